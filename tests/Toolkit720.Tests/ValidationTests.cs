namespace Toolkit720.Tests;

public class ValidationTests
{
    [Fact]
    public void ExpandsASingleAddressAndAnInclusiveAscendingRange()
    {
        Assert.Equal(["10.0.0.7"], Validation.Expand("10.0.0.7"));
        Assert.Equal(["192.168.1.254", "192.168.1.255", "192.168.2.0"], Validation.Expand("192.168.1.254-192.168.2.0"));
        Assert.Equal(256, Validation.Expand("172.16.0.0-172.16.0.255").Count);
    }

    [Theory]
    [InlineData("", "Укажите IP или диапазон IP-IP.")]
    [InlineData("10.0.0", "Укажите IP или диапазон IP-IP.")]
    [InlineData("10.0.0.256", "Укажите IP или диапазон IP-IP.")]
    [InlineData("10.0.0.x", "Укажите IP или диапазон IP-IP.")]
    [InlineData("10.0.0.9-10.0.0.1", "Диапазон: максимум 256 адресов, по возрастанию.")]
    [InlineData("10.0.0.0-10.0.1.0", "Диапазон: максимум 256 адресов, по возрастанию.")]
    [InlineData("8.8.8.8", "Разрешены только RFC1918 IPv4.")]
    public void RefusesWithTheTableKey(string text, string message)
    {
        var error = Assert.Throws<ArgumentException>(() => Validation.Expand(text));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void ScanPlanTakesCheckedRowsDeduplicatedAndAscending()
    {
        var plan = ScanPlan.Expand([
            new ScanRange(true, "10.1.0.3-10.1.0.5"),
            new ScanRange(false, "10.9.9.9"),
            new ScanRange(true, "10.1.0.1-10.1.0.4"),
            new ScanRange(true, "10.0.255.255")]);
        Assert.Equal(["10.0.255.255", "10.1.0.1", "10.1.0.2", "10.1.0.3", "10.1.0.4", "10.1.0.5"], plan);
    }

    [Fact]
    public void ScanPlanRefusesAnEmptyPlanABlankRowAndMoreThan4096()
    {
        Assert.Equal("Отметьте хотя бы один диапазон.",
            Assert.Throws<ArgumentException>(() => ScanPlan.Expand([new ScanRange(false, "10.0.0.1")])).Message);
        Assert.Equal("В отмеченной строке не указан IP или диапазон.",
            Assert.Throws<ArgumentException>(() => ScanPlan.Expand([new ScanRange(true, "10.0.0.1"), new ScanRange(true, " ")])).Message);
        var seventeen = Enumerable.Range(0, 17).Select(i => new ScanRange(true, $"10.0.{i}.0-10.0.{i}.255"));
        Assert.Equal("За один поиск — максимум 4096 уникальных адресов.",
            Assert.Throws<ArgumentException>(() => ScanPlan.Expand(seventeen)).Message);
        Assert.Equal(4096, ScanPlan.Expand(seventeen.Take(16)).Count);
    }
}
