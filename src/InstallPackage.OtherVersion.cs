/*
 * Validates a firmware archive and stages it for installation. Names are checked against a fixed
 * pattern, and the archive is copied into a fresh per-call folder under a root directory. The copy
 * is classified as first install or update and its tar layout is checked. For first installs,
 * build data is read from the embedded ramdisk. The copy is then hashed and renamed to a resolved
 * package name. ResolvePackage chooses that name from a known-hash table, ramdisk metadata, a
 * caller-supplied name or the source file name, in that order, and Cleanup removes what
 * PrepareAsync staged.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Toolkit720;

public static partial class InstallPackage
{
    /// <summary>
    /// 256 MiB, i.e. 268,435,456 bytes. It bounds both the archive file size and the summed entry
    /// lengths inside it.
    /// </summary>
    public const long MaxSize = 256 * 1024 * 1024;
    /// <summary>
    /// Example: "abc-s19kpro-aml-nand-v1.2.6-install.tar.gz" gives build "abc", board "aml-nand",
    /// version "1.2.6" and mode "install". The build part is 1 to 64 characters and must start with
    /// a letter or digit.
    /// </summary>
    private static readonly Regex PackageName = new(
        @"\A(?<build>[a-z0-9][a-z0-9_]{0,63})-s19kpro-(?<board>aml(?:-nand|-xil)?|xil-aml)-v(?<version>[0-9]+\.[0-9]+\.[0-9]+(?:-[a-z0-9]+)*)-(?<mode>install|update)\.tar\.gz\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Keyed by the lowercase hex SHA-256 of the whole archive, as produced in PrepareAsync. A hit
    /// supplies the file name and the version string directly.
    /// </summary>
    private static readonly Dictionary<string, (string File, string Version)> KnownArchives = new()
    {
        ["5aca211f5b1d5117c3628c9d7ee52cc862512f9d14c404ef4e7b2d08d853cac2"] = ("vnishnet-s19kpro-aml-nand-v1.2.6-install.tar.gz", "1.2.6"),
        ["76ff0099d6e93d9ca6f6959051384c0a0504eaa4165c859921e33f459694a769"] = ("vnishnet-s19kpro-aml-nand-v1.2.6-install.tar.gz", "1.2.6"),
        ["27cc6aaf44bdb62fdcfff76a7a2d3d26a7a88503f0fc2f24c965ded0b1d35b4b"] = ("vnish-s19kpro-aml-nand-v1.2.6-alpha-install.tar.gz", "1.2.6"),
    };

    /// <summary>
    /// Only the file-name part of the path is matched, so any directory part is ignored. An
    /// install-mode name is accepted only for board "aml-nand", while update names may carry any
    /// board the pattern allows.
    /// </summary>
    public static bool TryDescribe(string path, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out FirmwarePackage? package)
    {
        var name = Path.GetFileName(path);
        package = null;
        if (name.Length > 255) return false;
        var match = PackageName.Match(name);
        if (!match.Success) return false;
        var firstInstall = match.Groups["mode"].Value.Equals("install", StringComparison.OrdinalIgnoreCase);
        if (firstInstall && !match.Groups["board"].Value.Equals("aml-nand", StringComparison.OrdinalIgnoreCase)) return false;
        package = new(name, match.Groups["build"].Value, match.Groups["version"].Value, firstInstall);
        return true;
    }

    public static bool IsFirstInstall(string path) => TryDescribe(path, out var package) && package.FirstInstall;

    public static Task<PreparedInstall> PrepareAsync(string path, CancellationToken ct, string? canonicalName = null) =>
        PrepareAsync(path, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "720Toolkit", "Firmware"), ct, canonicalName);

    /// <summary>
    /// The source is only read. All work happens on a private copy, so the size, layout and hash
    /// checks all see the same bytes that end up staged.
    /// </summary>
    internal static async Task<PreparedInstall> PrepareAsync(string path, string root, CancellationToken ct, string? canonicalName = null)
    {
        ct.ThrowIfCancellationRequested();
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131_072, true);
        // A file of 0 bytes or larger than MaxSize is rejected before any folder is created.
        if (input.Length is <= 0 or > MaxSize) throw new InvalidDataException("Размер файла прошивки должен быть от 1 байта до 256 МБ.");
        // A new GUID folder keeps concurrent preparations from colliding on "archive.tmp" or on
        // the final name.
        var folder = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var copy = Path.Combine(folder, "archive.tmp");
        try
        {
            string sha256;
            (RamdiskInfo? Info, FirmwareRelease? Marker) metadata;
            bool firstInstall;
            await using (var output = new FileStream(copy, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 131_072, true))
            {
                await input.CopyToAsync(output, ct).ConfigureAwait(false);
                await output.FlushAsync(ct).ConfigureAwait(false);
                // Both lengths are compared after the copy because the source stays open to other
                // writers' reads and may have changed size mid-copy.
                if (output.Length != input.Length || output.Length is <= 0 or > MaxSize) throw new IOException("Размер архива изменился при копировании.");
                output.Position = 0;
                // The stream is rewound before each pass because every check reads from the start.
                // Absence of an update header is what marks a first install here.
                firstInstall = !HasUpdateHeader(output);
                output.Position = 0;
                metadata = await CheckLayoutAsync(output, firstInstall, ct).ConfigureAwait(false);
                output.Position = 0;
                sha256 = Convert.ToHexString(await SHA256.HashDataAsync(output, ct).ConfigureAwait(false)).ToLowerInvariant();
            }
            // Hashing happens after the output stream is closed-scoped work, but the copy must be
            // released before File.Move can rename it.
            var package = ResolvePackage(path, canonicalName, sha256, firstInstall, metadata.Info, metadata.Marker, out var reportedVersion, out var release);
            ct.ThrowIfCancellationRequested();
            File.Move(copy, Path.Combine(folder, package.FileName));
            return new PreparedInstall(folder, package.FileName, package.Build, package.Version, sha256) { ReportedVersion = reportedVersion, Release = release };
        }
        catch
        {
            // On any failure, including cancellation, the temporary copy and its folder are
            // removed and the exception is rethrown.
            File.Delete(copy);
            Directory.Delete(folder);
            throw;
        }
    }

    /// <summary>
    /// Precedence is: known hash, then ramdisk metadata with a matching release marker, then
    /// canonicalName, then the source file name, then metadata alone. In each case the chosen
    /// name's mode must agree with the firstInstall value detected from the content.
    /// </summary>
    private static FirmwarePackage ResolvePackage(string path, string? canonicalName, string sha256, bool firstInstall, RamdiskInfo? info, FirmwareRelease? marker, out string? reportedVersion, out FirmwareRelease? release)
    {
        release = null;
        if (KnownArchives.TryGetValue(sha256, out var known) && TryDescribe(known.File, out var package) &&
            package.FirstInstall == firstInstall)
        {
            reportedVersion = known.Version;
            return package;
        }
        FirmwarePackage? derived = null;
        if (info is not null)
        {
            // Ramdisk metadata that names another model, platform or install type is a hard error
            // rather than a fallback to other naming sources.
            if (!string.Equals(info.Model, "s19kpro", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(info.Platform, "aml", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(info.InstallType, "nand", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Данные внутри архива указывают, что он не предназначен для S19k Pro AML / NAND.");
            var canonical = $"{info.Build}-s19kpro-aml-nand-v{info.Version}-install.tar.gz".ToLowerInvariant();
            // This equality rejects Build or Version values containing path separators before the
            // name is parsed.
            if (canonical == Path.GetFileName(canonical)) TryDescribe(canonical, out derived);
        }
        reportedVersion = derived?.Version;
        if (derived is not null && marker is not null && marker.MatchesUpstream(info?.Version))
        {
            release = marker;
            return derived;
        }
        if (canonicalName is not null)
        {
            var name = canonicalName.Trim();
            // A supplied name that is blank after Trim, has a directory part, or has the wrong
            // mode throws instead of falling through.
            if (name == Path.GetFileName(name) && TryDescribe(name, out var requested) && requested.FirstInstall == firstInstall) return requested;
            throw new InvalidDataException(firstInstall
                ? "Введённое имя должно соответствовать архиву первой установки S19k Pro AML / NAND."
                : "Введённое имя должно соответствовать архиву обновления S19k Pro.");
        }
        if (TryDescribe(path, out var file) && file.FirstInstall == firstInstall) return file;
        return derived ?? throw new FirmwareArchiveNameRequiredException(firstInstall);
    }

    /// <summary>
    /// The non-recursive Directory.Delete fails if anything besides the staged archive is left in
    /// the folder.
    /// </summary>
    public static void Cleanup(PreparedInstall prepared)
    {
        File.Delete(Path.Combine(prepared.Folder, prepared.FileName));
        Directory.Delete(prepared.Folder, false);
    }

    private static async Task<(RamdiskInfo? Info, FirmwareRelease? Marker)> CheckLayoutAsync(Stream archive, bool firstInstall, CancellationToken ct)
    {
        using var gzip = new GZipStream(archive, CompressionMode.Decompress, true);
        using var reader = new TarReader(gzip, true);
        var expected = new HashSet<string>(StringComparer.Ordinal) { "devicetree.dtb", "vmlinux.bin", "uramdisk.image.gz" };
        (RamdiskInfo? Info, FirmwareRelease? Marker) metadata = default;
        long size = 0;
        while (await reader.GetNextEntryAsync(false, ct).ConfigureAwait(false) is { } entry)
        {
            // The comparison is written as a subtraction so that size + entry.Length can never
            // overflow. With size at 200 MiB, any entry over 56 MiB is rejected.
            if (entry.Length > MaxSize - size) throw new InvalidDataException("Распакованный архив прошивки превышает 256 МБ.");
            if (firstInstall)
            {
                var name = entry.Name.StartsWith("./", StringComparison.Ordinal) ? entry.Name[2..] : entry.Name;
                // Every entry must be a regular file of at least 4 bytes named in the expected
                // set. Remove returns false for unknown names and for a second copy of a name, so
                // extra or duplicate members fail.
                if (entry.EntryType is not (TarEntryType.V7RegularFile or TarEntryType.RegularFile) || !expected.Remove(name) || entry.Length < 4)
                {
                    throw new InvalidDataException("Архив не соответствует формату первой установки S19k Pro AML / NAND.");
                }
                // The ramdisk's data stream is read in place while the reader is positioned on
                // that entry. Update archives skip this, so they yield no metadata.
                if (name == "uramdisk.image.gz" && entry.DataStream is { } ramdisk) metadata = await ReadRamdiskInfoAsync(ramdisk, entry.Length, ct).ConfigureAwait(false);
            }
            size += entry.Length;
        }
        // After the loop, any name still in the set means a required component was absent.
        if (firstInstall && expected.Count != 0) throw new InvalidDataException("В архиве нет всех компонентов первой установки.");
        return metadata;
    }

    private static async Task<(RamdiskInfo? Info, FirmwareRelease? Marker)> ReadRamdiskInfoAsync(Stream ramdisk, long length, CancellationToken ct)
    {
        var header = new byte[64];
        // The 64-byte header must start with a fixed big-endian word. Its 32-bit value at offset
        // 12 must equal the bytes after the header, so a 1,064-byte entry needs 1,000 there.
        // Otherwise no metadata is returned and nothing throws.
        if (length < header.Length || await ramdisk.ReadAtLeastAsync(header, header.Length, false, ct).ConfigureAwait(false) != header.Length ||
            BinaryPrimitives.ReadUInt32BigEndian(header) != 0x27051956 ||
            BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(12)) != length - header.Length) return (null, null);
        using var gzip = new GZipStream(ramdisk, CompressionMode.Decompress, true);
        return await ReadCpioInfoAsync(gzip, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Bytes needed to reach the next 4-byte boundary: length 5 gives 3, and length 8 gives 0.
    /// </summary>
    private static int Padding(long length) => (int)((4 - length % 4) % 4);

    /// <summary>
    /// Parses an uppercase-or-lowercase hex field and succeeds only if every byte of the field is
    /// consumed, so "1A" gives 26 but "1AZ" fails.
    /// </summary>
    private static bool ReadHex(ReadOnlySpan<byte> field, out uint value) =>
        Utf8Parser.TryParse(field, out value, out var consumed, 'X') && consumed == field.Length;

    private sealed record RamdiskInfo(string? Build, string? Version, string? Model, string? Platform, string? InstallType);

    /// <summary>
    /// Returns null unless the root is an object carrying all five keys as non-empty strings.
    /// Malformed JSON throws from JsonDocument.Parse.
    /// </summary>
    private static RamdiskInfo? ParseRamdiskInfo(ReadOnlyMemory<byte> data)
    {
        using var json = JsonDocument.Parse(data);
        var root = json.RootElement;
        return root.ValueKind == JsonValueKind.Object
            && ReadInfoValue(root, "build_name") is { } build
            && ReadInfoValue(root, "fw_version") is { } version
            && ReadInfoValue(root, "model") is { } model
            && ReadInfoValue(root, "platform") is { } platform
            && ReadInfoValue(root, "install_type") is { } installType
            ? new(build, version, model, platform, installType)
            : null;
    }

    /// <summary>
    /// Strings longer than 128 characters are treated as missing, which caps the size of names
    /// later built from them.
    /// </summary>
    private static string? ReadInfoValue(JsonElement json, string name) =>
        json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String &&
            value.GetString() is { Length: > 0 and <= 128 } text ? text : null;
}
