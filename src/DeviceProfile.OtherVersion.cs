/*
 * Describes an identified device. Updating requires one model code on the aml platform with a NAND
 * install; restoring also needs firmware 1.2.6 or a 1.2.6- build.
 */
namespace Toolkit720;

public sealed record DeviceProfile(string Model, string Firmware, string Platform)
{
    internal string ModelCode { get; init; } = "";
    internal string InstallType { get; init; } = "";
    internal string? Serial { get; init; }
    internal FirmwareRelease? Release { get; init; }
    public string DisplayFirmware => Release?.Label ?? Firmware;
    public bool CanUpdateFirmware => ModelCode == "s19kpro" && Platform == "aml" && InstallType == "nand";
    /// <summary>
    /// "1.2.6" and "1.2.6-b2" pass; "1.2.6-" alone fails the length check, and "1.2.60" fails the
    /// prefix.
    /// </summary>
    public bool CanRestoreStock => CanUpdateFirmware && (Firmware == "1.2.6"
        || Firmware.Length > "1.2.6-".Length && Firmware.StartsWith("1.2.6-", StringComparison.Ordinal));
}
