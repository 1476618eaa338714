namespace Toolkit720.Tests;

public class ValidationTests
{
    [Fact]
    public void ExpandsASingleAddressAndAnInclusiveRange()
    {
        Assert.Equal(["10.0.0.7"], Validation.Expand("10.0.0.7"));
        Assert.Equal(["192.168.1.254", "192.168.1.255", "192.168.2.0"], Validation.Expand("192.168.1.254-192.168.2.0"));
    }
}
