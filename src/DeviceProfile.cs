namespace Toolkit720;

public sealed record DeviceProfile(string Model, string Firmware, string Platform)
{
    internal const string StockRestoreApiVersion = "1.2.6";

    internal string ModelCode { get; init; } = "";
    internal string InstallType { get; init; } = "";
    internal string? Serial { get; init; }
    internal FirmwareRelease? Release { get; init; }

    public string DisplayFirmware => Release?.Label ?? Firmware;
    internal bool IsHydroCandidate => Release?.Target == FirmwareTarget.S19ProPlusHydroXilinxNand;
    public bool CanUpdateFirmware => ModelCode == "s19kpro" && Platform == "aml" && InstallType == "nand";
    /// <summary>
    /// Matches exactly "1.2.6" or "1.2.6-" followed by at least one character, so a bare "1.2.6-"
    /// fails the length check. Hydro restore qualifies on its own.
    /// </summary>
    public bool CanRestoreStock => CanRestoreHydro || (CanUpdateFirmware && (Firmware == StockRestoreApiVersion || (Firmware.Length > StockRestoreApiVersion.Length + 1 && Firmware.StartsWith($"{StockRestoreApiVersion}-", StringComparison.Ordinal))));
    /// <summary>
    /// A suffixed firmware such as "1.2.6-rc3" can restore stock but not directly. The release's
    /// upstream version must also be exactly "1.2.6".
    /// </summary>
    internal bool CanRestoreDirectly => CanRestoreHydro || (CanUpdateFirmware && Firmware == StockRestoreApiVersion && Release?.UpstreamVersion == StockRestoreApiVersion);
    internal bool CanRestoreHydro => IsHydroCandidate && Release is { IsHydroInstallRelease: true } hydro && FirmwareRelease.IsSupportedHydroInstallVersion(hydro.Version) && Firmware == FirmwareRelease.HydroBaseVersion && ModelCode == "s19pro-plus-hydro" && Platform == "xil" && InstallType == "nand";
    internal bool CanPairHydroPanel => CanRestoreHydro && FirmwareRelease.SupportsHydroPairedPanel(Release?.Version);
}
