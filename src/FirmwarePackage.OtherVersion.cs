/*
 * Holds the records that describe a firmware package and a prepared install. It also defines an
 * IOException that carries a first-install flag and reports that the archive format was recognised
 * but its install name could not be determined.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices.ComTypes;
using System.Security;

namespace Toolkit720;

public sealed record FirmwarePackage(string FileName, string Build, string Version, bool FirstInstall);
// Результат подготовки установки.
public sealed record PreparedInstall(
    string Folder,
    string FileName,
    string Build,
    string Version,
    string Sha256)
{
    // Способ установки выводится из имени архива.
    public bool FirstInstall => InstallPackage.IsFirstInstall(FileName);

    public string? ReportedVersion { get; init; }

    internal FirmwareRelease? Release { get; init; }
    /// <summary>
    /// Falls back to Version when Release is null or its Label is null, so a prepared install with
    /// no Release always shows its plain Version.
    /// </summary>
    public string DisplayVersion => Release?.Label ?? Version;
}

public sealed class FirmwareArchiveNameRequiredException : IOException
{
    public FirmwareArchiveNameRequiredException(bool firstInstall) : base(
        "Формат архива распознан, но по содержимому нельзя определить его имя для установки или обновления.")
    {
        // Keeps the install-or-update flag so the code that catches this exception can tell which
        // kind of archive lacked a usable name.
        FirstInstall = firstInstall;
    }

    public bool FirstInstall { get; }
}
