using System.Collections.Concurrent;

namespace Toolkit720
{
    public sealed record HashCoreFirmwareResult(bool NeedsVerification, string Message)
    {
        /// <summary>
        /// Not positional; only this assembly can set it, by initializer.
        /// </summary>
        internal bool HasDeviceError { get; init; }
    }

    /// <summary>
    /// A null Percent means there is no percentage to report.
    /// </summary>
    public sealed record FirmwareProgress(string Message, int? Percent = null);
}

namespace Toolkit720
{
    public enum DeviceAction { Reboot, StopMining, UpdateFirmware, RestoreStock, InstallFirmware }

    public enum HashCoreFirmwareAction { Install, Update, Remove }

    public enum DeviceAuthenticationStatus { Accepted, Rejected, Unavailable }

    public sealed record DeviceCommandResult(bool Accepted, string Message)
    {
        public DeviceAuthenticationStatus? Authentication { get; init; }
        public bool NeedsReadback { get; init; }
    }

    /// <summary>The two firmware builds that the program tells apart.</summary>
    public enum FirmwareTarget
    {
        S19kProAmlNand = 0,
        S19ProPlusHydroXilinxNand
    }

    public enum FirmwareReadbackKind { ExpectedVersionObserved, ManagedFirmwareObserved, UnchangedVersionObserved, FactoryFirmwareObserved }
}
