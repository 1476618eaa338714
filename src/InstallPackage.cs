using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Toolkit720;

public static partial class InstallPackage
{
    public const long MaxSize = 256L * 1024 * 1024;
    internal const string HydroVendorArchiveName = "vnish-s19pro-plus-hydro-xil-nand-vnish-install.tar.gz";
    internal const string HydroRc4Sha256 = "5ecf8c5f074924b5ed4a1550365eb612e57e624ce5b233a9acd1485577bc75a4";
    internal const string HydroInstallerBuild = "vnishnet";
    internal const string HydroPairedPanelSha256 = "01d594fe1f00bc746c6bcd484b1cf978fd56549742e3c2757bfc48e674d4641e";
    internal const string HydroBrowserTitleSha256 = "76a2b0f8522f7e9b0983ac1d8626fffec53b1783c17e4f00106a6cff85dc8bc9";
    internal const string HydroPublicSha256 = "51c0a13f200c6da7c4ca94724aac423b873c98eb36ffe8035f3609e59a0a78c1";
    private const string Hydro720ArchivePrefix = "drasato-s19pro-plus-hydro-xil-nand-v";
    private const string InstallArchiveSuffix = "-install.tar.gz";

    /// <summary>
    /// The pattern is anchored at both ends. NonBacktracking keeps matching linear on file names
    /// the user chooses.
    /// </summary>
    private static readonly Regex PackageName = new(
        @"\A(?<build>[a-z0-9][a-z0-9_]{0,63})-s19kpro-(?<board>aml(?:-nand|-xil)?|xil-aml)-v(?<version>[0-9]+\.[0-9]+\.[0-9]+(?:-[a-z0-9]+)*)-(?<mode>install|update)\.tar\.gz\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Keys are lowercase hex SHA-256, the same form produced when the snapshot is hashed.
    /// </summary>
    private static readonly Dictionary<string, (string RecommendedName, string UpstreamVersion)> KnownArchives = new()
    {
        ["5aca211f5b1d5117c3628c9d7ee52cc862512f9d14c404ef4e7b2d08d853cac2"] = ("vnishnet-s19kpro-aml-nand-v1.2.6-install.tar.gz", "1.2.6"),
        ["76ff0099d6e93d9ca6f6959051384c0a0504eaa4165c859921e33f459694a769"] = ("vnishnet-s19kpro-aml-nand-v1.2.6-install.tar.gz", "1.2.6"),
        ["27cc6aaf44bdb62fdcfff76a7a2d3d26a7a88503f0fc2f24c965ded0b1d35b4b"] = ("vnish-s19kpro-aml-nand-v1.2.6-alpha-install.tar.gz", "1.2.6")
    };
    /// <summary>
    /// True only for a Hydro install release whose version has a pinned hash that equals sha256;
    /// every other version gives false.
    /// </summary>
    internal static bool IsPinnedHydro(FirmwareRelease? release, string sha256) => release is
    {
        IsHydroInstallRelease: true
    } && (release.Version switch
    {
        FirmwareRelease.HydroRc4Version => sha256 == HydroRc4Sha256,
        FirmwareRelease.HydroPairedPanelVersion => sha256 == HydroPairedPanelSha256,
        FirmwareRelease.HydroBrowserTitleVersion => sha256 == HydroBrowserTitleSha256,
        FirmwareRelease.HydroPublicVersion => sha256 == HydroPublicSha256,
        _ => false
    });

    public static bool TryDescribe(string path, [NotNullWhen(true)] out FirmwarePackage? package)
    {
        var fileName = Path.GetFileName(path);
        package = null;
        if (fileName.Length > 255)
        {
            return false;
        }
        // Hydro names are matched before the regex and case-sensitively, because they do not fit
        // the s19kpro pattern.
        if (fileName.StartsWith(Hydro720ArchivePrefix, StringComparison.Ordinal) &&
            fileName.EndsWith(InstallArchiveSuffix, StringComparison.Ordinal))
        {
            // For example, "drasato-s19pro-plus-hydro-xil-nand-v0.3.0-hydro.rc.4-install.tar.gz"
            // yields "0.3.0-hydro.rc.4".
            var version = fileName[Hydro720ArchivePrefix.Length..^InstallArchiveSuffix.Length];
            if (!FirmwareRelease.IsSupportedHydroInstallVersion(version))
            {
                return false;
            }
            package = new(fileName, "drasato", version, true)
            {
                Target = FirmwareTarget.S19ProPlusHydroXilinxNand
            };
            return true;
        }
        var match = PackageName.Match(fileName);
        if (!match.Success)
        {
            return false;
        }

        var firstInstall = match.Groups["mode"].Value.Equals("install", StringComparison.OrdinalIgnoreCase);
        // Install archives are accepted only for the aml-nand board; update archives accept any
        // board the pattern allows.
        if (firstInstall && !match.Groups["board"].Value.Equals("aml-nand", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        package = new(fileName, match.Groups["build"].Value, match.Groups["version"].Value, firstInstall);
        return true;
    }

    /// <summary>
    /// Decided from the file name alone; PrepareAsync decides from the archive content instead.
    /// </summary>
    public static bool IsFirstInstall(string path) => TryDescribe(path, out var package) && package.FirstInstall;

    public static Task<PreparedInstall> PrepareAsync(
        string path,
        CancellationToken ct,
        string? canonicalName = null) =>
        PrepareAsync(
            path,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "720Toolkit", "Firmware"),
            ct,
            canonicalName);

    internal static async Task<PreparedInstall> PrepareAsync(
        string path,
        string root,
        CancellationToken ct,
        string? canonicalName = null)
    {
        ct.ThrowIfCancellationRequested();
        using var input = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            128 * 1024,
            useAsync: true);
        // Empty files are rejected along with anything over 256 MB.
        if (input.Length is <= 0 or > MaxSize)
        {
            throw new InvalidDataException(ToolkitLanguage.T("Размер файла прошивки должен быть от 1 байта до 256 МБ."));
        }

        // A fresh folder per call keeps concurrent preparations apart; CreateNew below also
        // refuses to reuse an existing file.
        var folder = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var copy = Path.Combine(folder, "archive.tmp");
        try
        {
            bool firstInstall;
            (FirmwareTarget Target, RamdiskMetadata Metadata) layout;
            string sha256;
            using (var output = new FileStream(
                copy,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                128 * 1024,
                useAsync: true))
            {
                await input.CopyToAsync(output, ct).ConfigureAwait(false);
                await output.FlushAsync(ct).ConfigureAwait(false);
                // The copy must match the length measured before copying and stay within the size
                // limit, or validation never starts.
                if (output.Length != input.Length ||
                    output.Length is <= 0 or > MaxSize)
                {
                    throw new IOException(ToolkitLanguage.T("Размер архива изменился при копировании."));
                }

                // Validation reads one immutable Toolkit-owned snapshot from the start.
                output.Position = 0;
                // Install mode comes from the archive content, not its name, so renaming a file
                // cannot switch between install and update checks.
                firstInstall = !HasUpdateHeader(output);
                // Each pass leaves the stream at an arbitrary position, so rewind before the next
                // one; the hash must cover the whole snapshot.
                output.Position = 0;
                layout = await CheckLayoutAsync(output, firstInstall, ct).ConfigureAwait(false);
                output.Position = 0;
                sha256 = Convert.ToHexString(
                    await SHA256.HashDataAsync(output, ct).ConfigureAwait(false)).ToLowerInvariant();
            }
            var describedPackage = layout.Target == FirmwareTarget.S19ProPlusHydroXilinxNand
                ? ResolveHydroPackage(
                    sha256,
                    layout.Metadata,
                    out var resolvedReportedVersion,
                    out var resolvedRelease)
                : ResolvePackage(
                    path,
                    canonicalName,
                    sha256,
                    firstInstall,
                    layout.Metadata.Info,
                    layout.Metadata.Release,
                    out resolvedReportedVersion,
                    out resolvedRelease);
            ct.ThrowIfCancellationRequested();
            // The rename happens only after every check and the last cancellation check. The
            // folder then holds exactly one file under the resolved name, which is what Cleanup
            // expects.
            File.Move(copy, Path.Combine(folder, describedPackage.FileName));
            return new(
                folder,
                describedPackage.FileName,
                describedPackage.Build,
                describedPackage.Version,
                sha256)
            {
                ReportedVersion = resolvedReportedVersion,
                Release = resolvedRelease,
                Target = describedPackage.Target
            };
        }
        catch
        {
            // Before the rename only archive.tmp can exist in the folder, so a non-recursive
            // delete of the folder follows.
            File.Delete(copy);
            Directory.Delete(folder);
            throw;
        }
    }

    private static FirmwarePackage ResolveHydroPackage(
        string sha256,
        RamdiskMetadata metadata,
        out string reportedVersion,
        out FirmwareRelease release)
    {
        // Verify format before the SHA lookup so ambiguous changed archives keep the exact diagnostic.
        if (metadata.Info is not
            {
            Build: HydroInstallerBuild,
            Version: FirmwareRelease.HydroBaseVersion,
            Model: FirmwareRelease.HydroVendorModel,
            Platform: "xil",
            InstallType: "nand"
        })
        {
            throw new InvalidDataException(ToolkitLanguage.T("Архив не соответствует формату установки S19 Pro+ Hydro / Xilinx / NAND."));
        }

        reportedVersion = FirmwareRelease.HydroBaseVersion;
        release = null!;
        // This exact hash is accepted as the vendor archive in update mode, with no release
        // attached.
        if (sha256 == FirmwareRelease.HydroBaseSha256)
        {
            return new(HydroVendorArchiveName, HydroInstallerBuild, reportedVersion, false)
            {
                Target = FirmwareTarget.S19ProPlusHydroXilinxNand
            };
        }

        // A pinned Hydro install release is tried before the offline candidate, so a supported
        // version with a wrong hash fails instead of falling through.
        if (metadata.Release is { IsHydroInstallRelease: true } hydro)
        {
            if (!FirmwareRelease.IsSupportedHydroInstallVersion(hydro.Version))
            {
                throw new InvalidDataException(ToolkitLanguage.T("Эта версия прошивки Hydro не поддерживается данной версией Toolkit."));
            }

            // Each supported rc version is bound to exactly one archive hash.
            if (!IsPinnedHydro(hydro, sha256))
            {
                throw new InvalidDataException(ToolkitLanguage.T("Контрольная сумма архива прошивки Hydro не совпала."));
            }

            release = hydro;
            return new(Hydro720ArchivePrefix + hydro.Version + InstallArchiveSuffix, "drasato", hydro.Version, true)
            {
                Target = hydro.Target
            };
        }

        if (metadata.Release is not { IsOfflineCandidate: true } candidate)
        {
            throw new InvalidDataException(ToolkitLanguage.T("В архиве Hydro отсутствуют или повреждены данные выпуска drasato."));
        }

        release = candidate;
        return new("drasato-XIL-HYDRO-" + candidate.Version + "-offline-candidate.tar.gz", "drasato", candidate.Version, false)
        {
            Target = candidate.Target
        };
    }

    private static FirmwarePackage ResolvePackage(
        string path,
        string? canonicalName,
        string sha256,
        bool firstInstall,
        RamdiskInfo? info,
        FirmwareRelease? marker,
        out string? reportedVersion,
        out FirmwareRelease? release)
    {
        release = null;
        if (marker?.Target == FirmwareTarget.S19ProPlusHydroXilinxNand)
        {
            throw new InvalidDataException(ToolkitLanguage.T("Архив и выбранная модель не совпадают. Запись не началась."));
        }
        // A known hash wins only when its recommended name describes the same install mode that
        // the archive content shows.
        if (KnownArchives.TryGetValue(sha256, out var known) &&
            TryDescribe(known.RecommendedName, out var knownPackage) &&
            knownPackage.FirstInstall == firstInstall)
        {
            reportedVersion = known.UpstreamVersion;
            return knownPackage;
        }
        FirmwarePackage? fromInfo = null;
        if (info is not null)
        {
            if (!string.Equals(info.Model, "s19kpro", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(info.Platform, "aml", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(info.InstallType, "nand", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(ToolkitLanguage.T("Данные внутри архива указывают, что он не предназначен для S19k Pro AML / NAND."));
            }
            var suggested = (info.Build + "-s19kpro-aml-nand-v" + info.Version + InstallArchiveSuffix).ToLowerInvariant();
            // A name that still equals its own file-name part has no directory separators taken
            // from the ramdisk data. Example: build "vnishnet", version "1.2.6" gives
            // "vnishnet-s19kpro-aml-nand-v1.2.6-install.tar.gz".
            if (suggested == Path.GetFileName(suggested))
            {
                TryDescribe(suggested, out fromInfo);
            }
        }
        reportedVersion = fromInfo?.Version;
        // The release marker is attached only when it matches the upstream version read from the
        // ramdisk.
        if (fromInfo is not null && marker is not null && marker.MatchesUpstream(info?.Version))
        {
            release = marker;
            return fromInfo;
        }
        // A name typed by the user overrides the original file name. It must describe S19k Pro AML
        // / NAND in the same mode; otherwise this throws instead of falling back.
        if (canonicalName is not null)
        {
            var trimmed = canonicalName.Trim();
            if (trimmed == Path.GetFileName(trimmed) &&
                TryDescribe(trimmed, out var retyped) &&
                retyped.Target == FirmwareTarget.S19kProAmlNand &&
                retyped.FirstInstall == firstInstall)
            {
                return retyped;
            }
            throw new InvalidDataException(firstInstall
                ? ToolkitLanguage.T("Введённое имя должно соответствовать архиву первой установки S19k Pro AML / NAND.")
                : ToolkitLanguage.T("Введённое имя должно соответствовать архиву обновления S19k Pro."));
        }
        // The original name is used only when it agrees with the detected mode. After that comes
        // the name built from ramdisk info, and failing both, the user is asked for a name.
        if (TryDescribe(path, out var original) &&
            original.Target == FirmwareTarget.S19kProAmlNand &&
            original.FirstInstall == firstInstall)
        {
            return original;
        }
        return fromInfo ?? throw new FirmwareArchiveNameRequiredException(firstInstall);
    }

    /// <summary>
    /// The non-recursive delete fails if anything other than the prepared file is left in the
    /// folder.
    /// </summary>
    public static void Cleanup(PreparedInstall prepared)
    {
        File.Delete(Path.Combine(prepared.Folder, prepared.FileName));
        Directory.Delete(prepared.Folder, recursive: false);
    }

    private static async Task<(FirmwareTarget Target, RamdiskMetadata Metadata)> CheckLayoutAsync(
        Stream archive, bool firstInstall, CancellationToken ct)
    {
        // The snapshot stays open after the layout check because the hash pass still needs it.
        using var gzip = new GZipStream(archive, CompressionMode.Decompress, leaveOpen: true);
        await using var reader = new TarReader(gzip, leaveOpen: true);
        var expected = new HashSet<string>(StringComparer.Ordinal)
        {
            "devicetree.dtb",
            "vmlinux.bin",
            "uramdisk.image.gz"
        };
        var metadata = new RamdiskMetadata();
        long size = 0;
        TarEntry? entry;
        while ((entry = await reader.GetNextEntryAsync(cancellationToken: ct).ConfigureAwait(false)) is not null)
        {
            // Written as a subtraction so the running total never overflows; size stays at or
            // below MaxSize. With 200 MB already counted, any entry over 56 MB is rejected.
            if (entry.Length > MaxSize - size)
            {
                throw new InvalidDataException(ToolkitLanguage.T("Распакованный архив прошивки превышает 256 МБ."));
            }

            if (firstInstall)
            {
                var name = entry.Name.StartsWith("./", StringComparison.Ordinal) ? entry.Name[2..] : entry.Name;
                // In first-install mode every member must be a regular file with one of the
                // expected names. Remove fails on a repeated name, so each name may appear only
                // once, and each member needs at least 4 bytes. Only one leading "./" is stripped.
                if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile) ||
                    !expected.Remove(name) ||
                    entry.Length < sizeof(uint))
                {
                    throw new InvalidDataException(ToolkitLanguage.T("Архив не соответствует формату первой установки S19k Pro AML / NAND."));
                }
                if (name == "uramdisk.image.gz")
                {
                    if (entry.DataStream is { } ramdisk)
                    {
                        metadata = await ReadRamdiskInfoAsync(ramdisk, entry.Length, ct).ConfigureAwait(false);
                    }
                }
            }
            size += entry.Length;
        }
        // Hydro layout: the only member is uramdisk.image.gz and it is a FIT image. Any unexpected
        // or repeated name has already thrown in the loop, so a Count of 2 with the ramdisk
        // removed means nothing else was present.
        if (firstInstall && expected.Count == 2 && !expected.Contains("uramdisk.image.gz") && metadata.IsFit)
        {
            return (FirmwareTarget.S19ProPlusHydroXilinxNand, metadata);
        }
        // The S19k first-install layout needs all three members and a legacy (non-FIT) ramdisk;
        // any partial set is rejected.
        if (firstInstall && (expected.Count != 0 || metadata.IsFit))
        {
            throw new InvalidDataException(ToolkitLanguage.T("В архиве нет всех компонентов первой установки."));
        }
        return (FirmwareTarget.S19kProAmlNand, metadata);
    }

    private static async Task<RamdiskMetadata> ReadRamdiskInfoAsync(
        Stream ramdisk, long length, CancellationToken ct)
    {
        // The first 64 bytes are either the start of a FIT image or a legacy image header with the payload size.
        var header = new byte[64];
        if (length >= header.Length &&
            await ramdisk.ReadAtLeastAsync(header, header.Length, false, ct).ConfigureAwait(false) == header.Length)
        {
            var magic = BinaryPrimitives.ReadUInt32BigEndian(header);
            if (magic == FitRamdisk.Magic)
            {
                // The FIT image is loaded whole. Its length is already capped at 256 MB by the tar
                // check, so the int cast cannot overflow.
                var image = new byte[(int)length];
                header.CopyTo(image, 0);
                await ramdisk.ReadExactlyAsync(image.AsMemory(header.Length), ct).ConfigureAwait(false);
                using var data = FitRamdisk.Open(image);
                using var fitGzip = new GZipStream(data, CompressionMode.Decompress);
                return await ReadCpioInfoAsync(fitGzip, ct, isFit: true).ConfigureAwait(false);
            }
            const uint imageMagic = 0x27051956u;
            // The legacy header's size field at offset 12 must equal the bytes after the 64-byte
            // header. A 1,000,064-byte entry must declare 1,000,000.
            if (magic == imageMagic &&
                BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(12)) == length - header.Length)
            {
                using var gzip = new GZipStream(ramdisk, CompressionMode.Decompress, leaveOpen: true);
                return await ReadCpioInfoAsync(gzip, ct).ConfigureAwait(false);
            }
        }
        // Anything else yields empty metadata: no info, and not FIT.
        return new();
    }

    private static async Task<RamdiskMetadata> ReadCpioInfoAsync(
        Stream cpio, CancellationToken ct, bool isFit = false)
    {
        const int maxInfo = 64 * 1024;
        string? build = null, version = null, model = null, platform = null, installType = null;
        byte[]? releaseJson = null;
        byte[]? bp1t = null;
        long releaseJsonSize = 0, size = 0;
        // newc header: a 6-byte magic followed by thirteen 8-digit hex fields, 110 bytes in all.
        var header = new byte[110];
        var names = new byte[256];
        while (true)
        {
            var read = await cpio.ReadAtLeastAsync(header, header.Length, false, ct).ConfigureAwait(false);
            if (read == 0)
            {
                throw new EndOfStreamException("cpio member");
            }
            if (read != header.Length ||
                !Encoding.ASCII.GetString(header, 0, 6).Equals("070701", StringComparison.Ordinal) ||
                !ReadHex(header.AsSpan(14, 8), out var mode) ||
                !ReadHex(header.AsSpan(94, 8), out var nameSize) ||
                !ReadHex(header.AsSpan(6, 8), out var inode) ||
                !ReadHex(header.AsSpan(22, 8), out var nlink) ||
                !ReadHex(header.AsSpan(38, 8), out var mtime) ||
                !ReadHex(header.AsSpan(54, 8), out var entrySize) ||
                !ReadHex(header.AsSpan(70, 8), out var devMajor) ||
                !ReadHex(header.AsSpan(78, 8), out var devMinor) ||
                !ReadHex(header.AsSpan(86, 8), out var rdevMajor) ||
                !ReadHex(header.AsSpan(102, 8), out var checksum))
            {
                throw new InvalidDataException("Invalid cpio header");
            }
            // nameSize counts the trailing NUL, so at least one character is required, and it must
            // fit the 256-byte buffer.
            if (nameSize < 2 || nameSize > names.Length)
            {
                throw new InvalidDataException("Invalid cpio filename");
            }
            await cpio.ReadExactlyAsync(names, 0, (int)nameSize, ct).ConfigureAwait(false);
            var nameLength = (int)nameSize - 1;
            var name = Encoding.UTF8.GetString(names, 0, nameLength);
            // Header plus name are padded to 4 bytes. A nameSize of 11 gives 121 bytes and 3 bytes
            // of padding.
            var namePadding = Padding(110 + nameSize);
            await cpio.ReadExactlyAsync(names.AsMemory(0, namePadding), ct).ConfigureAwait(false);
            size += 110 + nameSize + namePadding + entrySize;
            if (size > MaxSize)
            {
                throw new InvalidDataException("Excessive unpacked size");
            }
            // Entries after the trailer are never read.
            if (name == "TRAILER!!!")
            {
                break;
            }
            // Only the first fit_info is used. Its build value also blocks any later
            // vnish_install_info.
            if (name.EndsWith("fit_info", StringComparison.Ordinal) && build is null)
            {
                byte[] data;
                try
                {
                    data = FitRamdisk.ReadFitInfo(cpio, entrySize);
                }
                catch (EndOfStreamException exception)
                {
                    throw new InvalidDataException(ToolkitLanguage.T("Архив не соответствует формату установки S19 Pro+ Hydro / Xilinx / NAND."), exception);
                }
                var info = ParseRamdiskInfo(data);
                if (info is not null)
                {
                    build = info.Build;
                    version = info.Version;
                    model = info.Model;
                    platform = info.Platform;
                    installType = info.InstallType;
                }
                // The header buffer is reused as scratch for the at most 3 padding bytes.
                await cpio.ReadExactlyAsync(header.AsMemory(0, Padding(entrySize)), ct).ConfigureAwait(false);
            }
            else if (name == "release.json" && isFit &&
                     entrySize is > 0 and <= FirmwareRelease.MaxSize &&
                     releaseJsonSize + entrySize <= FirmwareRelease.MaxSize)
            {
                // Mixed duplicates have no authority; retain only bounded data for strict parsing.
                var current = new byte[(int)entrySize];
                await cpio.ReadExactlyAsync(current, ct).ConfigureAwait(false);
                await cpio.ReadExactlyAsync(header.AsMemory(0, Padding(entrySize)), ct).ConfigureAwait(false);
                try
                {
                    // Parse only to check that the bytes are well-formed JSON; strict parsing
                    // happens after the loop.
                    JsonDocument.Parse(current).Dispose();
                    if (releaseJson is null)
                    {
                        releaseJson = current;
                        releaseJsonSize = entrySize;
                    }
                    else if (!releaseJson.AsSpan().SequenceEqual(current))
                    {
                        // An empty array marks conflicting copies. Every later copy differs from
                        // it, so it stays empty and is never parsed.
                        releaseJson = [];
                        releaseJsonSize = 0;
                    }
                }
                catch (JsonException)
                {
                    releaseJson = [];
                    releaseJsonSize = 0;
                }
            }
            else if (isFit && bp1t is null && name.EndsWith("bp1t", StringComparison.Ordinal))
            {
                bp1t = CpioEntryData(cpio, entrySize, maxLength: FitRamdisk.MaxBp1t);
                await cpio.ReadExactlyAsync(header.AsMemory(0, Padding(entrySize)), ct).ConfigureAwait(false);
            }
            else if (build is null && name.EndsWith("vnish_install_info", StringComparison.Ordinal) &&
                     entrySize is > 0 and <= maxInfo)
            {
                build = EntryData(cpio, entrySize, maxInfo);
                await cpio.ReadExactlyAsync(header.AsMemory(0, Padding(entrySize)), ct).ConfigureAwait(false);
            }
            else if (version is null && name.EndsWith("fw_version", StringComparison.Ordinal) &&
                     entrySize is > 0 and <= 128)
            {
                version = EntryData(cpio, entrySize);
                await cpio.ReadExactlyAsync(header.AsMemory(0, Padding(entrySize)), ct).ConfigureAwait(false);
            }
            else if (model is null && name.EndsWith("model", StringComparison.Ordinal) &&
                     entrySize is > 0 and <= 128)
            {
                model = EntryData(cpio, entrySize);
                await cpio.ReadExactlyAsync(header.AsMemory(0, Padding(entrySize)), ct).ConfigureAwait(false);
            }
            else if (platform is null && name.EndsWith("platform", StringComparison.Ordinal) &&
                     entrySize is > 0 and <= 128)
            {
                platform = EntryData(cpio, entrySize);
                await cpio.ReadExactlyAsync(header.AsMemory(0, Padding(entrySize)), ct).ConfigureAwait(false);
            }
            else if (installType is null && name.EndsWith("install_type", StringComparison.Ordinal) &&
                     entrySize is > 0 and <= 128)
            {
                installType = EntryData(cpio, entrySize);
                await cpio.ReadExactlyAsync(header.AsMemory(0, Padding(entrySize)), ct).ConfigureAwait(false);
            }
            else
            {
                // Unused entries are skipped in buffer-sized chunks, padding included.
                var remaining = entrySize + Padding(entrySize);
                while (remaining > 0)
                {
                    var chunk = (int)Math.Min(remaining, names.Length);
                    await cpio.ReadExactlyAsync(names.AsMemory(0, chunk), ct).ConfigureAwait(false);
                    remaining -= chunk;
                }
            }
        }
        var ramdiskInfo = build is null
            ? null
            : new RamdiskInfo(build, version!, model!, platform!, installType!);
        FirmwareRelease? release = null;
        if (releaseJson is { Length: > 0 })
        {
            try
            {
                // A release that fails strict parsing is dropped rather than failing the archive
                // here.
                release = FirmwareRelease.ParseStrict(Encoding.UTF8.GetString(releaseJson), ramdiskInfo?.Version, ramdiskInfo, bp1t);
            }
            catch (JsonException)
            {
                release = null;
            }
            catch (InvalidDataException)
            {
                release = null;
            }
        }
        return new(ramdiskInfo, release, isFit);
    }

    /// <summary>
    /// A small text member of the ramdisk, such as fw_version, without its trailing newline or NULs.
    /// </summary>
    private static string EntryData(Stream stream, long length, int maxLength = 128) =>
        Encoding.UTF8.GetString(CpioEntryData(stream, length, maxLength)).TrimEnd('\0', '\r', '\n', ' ', '\t');

    /// <summary>
    /// An update archive is a gzip'd tar with a member header for fw.tar.gz, the firmware image
    /// that the device unpacks. The stream is left where reading stopped.
    /// </summary>
    internal static bool HasUpdateHeader(Stream archive)
    {
        try
        {
            using var gzip = new GZipStream(archive, CompressionMode.Decompress, leaveOpen: true);
            using var reader = new TarReader(gzip, leaveOpen: true);
            while (reader.GetNextEntry() is { } entry)
                if ((entry.Name.StartsWith("./", StringComparison.Ordinal) ? entry.Name[2..] : entry.Name) == "fw.tar.gz")
                    return true;
            return false;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or ICSharpCode.SharpZipLib.SharpZipBaseException)
        {
            return false;
        }
    }

    private static byte[] CpioEntryData(Stream stream, long length, int maxLength)
    {
        if (length is <= 0 || length > maxLength)
        {
            throw new InvalidDataException("Invalid release bp1t");
        }
        var result = new byte[(int)length];
        stream.ReadExactly(result);
        return result;
    }

    /// <summary>
    /// Bytes needed to reach the next 4-byte boundary: length 5 gives 3, length 8 gives 0.
    /// </summary>
    private static int Padding(long length) => (int)((4 - (length % 4)) % 4);

    private static bool ReadHex(ReadOnlySpan<byte> field, out uint value) =>
        Utf8Parser.TryParse(field, out value, out var consumed, 'X') && consumed == field.Length;

    // Bounded metadata only; ReadInfoValue rejects nested containers and other non-string members.
    private static RamdiskInfo? ParseRamdiskInfo(ReadOnlyMemory<byte> data)
    {
        using var document = JsonDocument.Parse(data);
        var root = document.RootElement;
        if (!FirmwareRelease.UniqueObject(root) ||
            ReadInfoValue(root, "build_name") is not { } build || ReadInfoValue(root, "fw_version") is not { } version ||
            ReadInfoValue(root, "model") is not { } model || ReadInfoValue(root, "platform") is not { } platform ||
            ReadInfoValue(root, "install_type") is not { } installType)
        {
            return null;
        }
        return new(build, version, model, platform, installType);
    }

    private static string? ReadInfoValue(JsonElement json, string name) =>
        json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String &&
            value.GetString() is { Length: > 0 and <= 128 } result
            ? result
            : null;
    internal sealed record RamdiskInfo(string Build, string Version, string Model, string Platform, string InstallType);
    private sealed record RamdiskMetadata(RamdiskInfo? Info = null, FirmwareRelease? Release = null, bool IsFit = false);
}
