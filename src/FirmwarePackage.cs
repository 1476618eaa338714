using System;
using System.IO;

namespace Toolkit720;

public sealed record FirmwarePackage(string FileName, string Build, string Version, bool FirstInstall)
{
    internal FirmwareTarget Target { get; init; }
}

public sealed record PreparedInstall(string Folder, string FileName, string Build,
    string Version, string Sha256)
{
    /// <summary>
    /// For the hydro target, a missing Release yields false. Other targets decide by file name.
    /// </summary>
    public bool FirstInstall => Target == FirmwareTarget.S19ProPlusHydroXilinxNand
        ? Release is { IsHydroInstallRelease: true } release
            && FirmwareRelease.IsSupportedHydroInstallVersion(release.Version)
        : InstallPackage.IsFirstInstall(FileName);

    public string? ReportedVersion { get; init; }

    /// <summary>
    /// Falls back to the raw Version when no release is known.
    /// </summary>
    public string DisplayVersion => Release?.Label ?? Version;

    internal FirmwareRelease? Release { get; init; }

    internal FirmwareTarget Target { get; init; }
}

public sealed class FirmwareArchiveNameRequiredException(bool firstInstall)
    : IOException("Provide the firmware archive path on the command line.")
{
    /// <summary>
    /// Tells the handler which kind of install needed the archive.
    /// </summary>
    public bool FirstInstall { get; } = firstInstall;
}
