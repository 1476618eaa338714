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
