using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
namespace Toolkit720;

internal sealed record FirmwareRelease(string Version, string Channel, string UpstreamVersion, string BaseSha256, string Scope)
{
    private static readonly Regex VersionPattern = new("\\A(?:0|[1-9][0-9]*)\\.(?:0|[1-9][0-9]*)\\.(?:0|[1-9][0-9]*)(?:-(?<channel>dev|rc)\\.[1-9][0-9]*)?\\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex HydroVersionPattern = new("\\A(?:0|[1-9][0-9]*)\\.(?:0|[1-9][0-9]*)\\.(?:0|[1-9][0-9]*)-hydro\\.(?<channel>rc)\\.[1-9][0-9]*\\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex UpstreamVersionPattern = new("\\A[0-9]+\\.[0-9]+\\.[0-9]+(?:-[a-zA-Z0-9]+(?:[.-][a-zA-Z0-9]+)*)?\\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    public const string FileName = "drasato-release.json";
    public const string ImagePath = "usr/share/dashd/ui/drasato-release.json";
    public const int MaxSize = 4096;
    internal const string AmlTarget = "s19kpro-aml-nand";
    internal const string HydroTarget = "s19pro-plus-hydro-xil-nand";
    internal const string HydroBaseVersion = "1.2.6-rc3";
    internal const string HydroBaseSha256 = "99e92c345ebe0c9cf897e984ed132734b7e9ce74eef8fff4c1b9e5015b1314b8";
    internal const string HydroVendorModel = "s19pro-hydro";
    internal const string HydroRc4Version = "0.3.0-hydro.rc.4";
    internal const string HydroPairedPanelVersion = "0.3.0-hydro.rc.6";
    internal const string HydroBrowserTitleVersion = "0.3.0-hydro.rc.7";
    internal const string HydroPublicVersion = "0.3.0-hydro.rc.8";

    /// <summary>
    /// Only these exact strings count; rc.5 and later rc numbers are not recognized.
    /// </summary>
    internal static bool SupportsHydroPairedPanel(string version) => version is HydroPairedPanelVersion or HydroBrowserTitleVersion or HydroPublicVersion;
    internal static bool IsSupportedHydroInstallVersion(string version) => version == HydroRc4Version || SupportsHydroPairedPanel(version);
    internal FirmwareTarget Target { get; init; } = FirmwareTarget.S19kProAmlNand;
    internal bool IsHydroInstallRelease { get; init; }
    internal bool IsOfflineCandidate => Target == FirmwareTarget.S19ProPlusHydroXilinxNand && !IsHydroInstallRelease;
    public string Label => "drasato " + Version;

    /// <summary>
    /// Accepts the exact upstream version or a hyphen extension of it: for "1.2.6", "1.2.6-rc3"
    /// matches but "1.2.60" does not.
    /// </summary>
    public bool MatchesUpstream(string? version) =>
        version is not null && UpstreamVersionPattern.IsMatch(version) &&
        (version == UpstreamVersion || version.StartsWith(UpstreamVersion + "-", StringComparison.Ordinal));

    internal static FirmwareRelease? Parse(JsonElement root)
    {
        try
        {
            // Text yields null for a missing, empty, overlong or non-string value, or one with
            // other characters, so each check also requires the field.
            if (!UniqueObject(root) ||
                !root.TryGetProperty("schema", out var schema) || schema.ValueKind != JsonValueKind.Number ||
                !schema.TryGetInt32(out var schemaVersion) || schemaVersion != 1 ||
                Text(root, "product", 64) != "drasato" ||
                Text(root, "target", 64) is not (AmlTarget or HydroTarget) ||
                !root.TryGetProperty("upstream", out var upstream) || !UniqueObject(upstream) ||
                Text(upstream, "name", 64) != "VNISH" ||
                Text(root, "version", 64) is not { } version ||
                Text(root, "channel", 64) is not { } channel ||
                Text(upstream, "version", 64) is not { } upstreamVersion ||
                Text(root, "scope", 128) is not { } scope ||
                Text(root, "base_sha256", 64) is not { Length: 64 } baseDigest ||
                !baseDigest.All(Uri.IsHexDigit))
                return null;
            bool hydro = Text(root, "target", 64) == HydroTarget;
            var artifactKind = Text(root, "artifact_kind", 64);
            // The or pattern binds inside is, so this reads hydro && (kind is first-install or
            // owner-test-first-install).
            bool hydroInstall = hydro && artifactKind is "first-install" or "owner-test-first-install";
            // Lowercased so an upper-case digest still matches the pinned value and is stored in
            // one form.
            string baseDigestValue = baseDigest.ToLowerInvariant();
            // Hydro releases must name the pinned upstream version and base digest and
            // arm/xil/nand hardware. Install artifacts must be installable, use their kind as
            // scope and set hardware_validated to false; any other hydro release must be a
            // non-installable offline candidate.
            if (hydro && (upstreamVersion != HydroBaseVersion ||
                          baseDigestValue != HydroBaseSha256 ||
                          Text(root, "vendor_model", 64) != HydroVendorModel ||
                          Text(root, "architecture", 64) != "arm" ||
                          Text(root, "platform", 64) != "xil" ||
                          Text(root, "storage", 64) != "nand" ||
                          !root.TryGetProperty("installable", out var installable) ||
                          (hydroInstall
                              ? installable.ValueKind != JsonValueKind.True || scope != artifactKind ||
                                !root.TryGetProperty("hardware_validated", out var hardwareValidated) ||
                                hardwareValidated.ValueKind != JsonValueKind.False
                              : installable.ValueKind != JsonValueKind.False || artifactKind != "offline-candidate")))
                return null;
            var versionPattern = hydro ? HydroVersionPattern : VersionPattern;
            var versionMatch = versionPattern.Match(version);
            // The channel must match the version suffix: "1.4.0" is stable, "1.4.0-rc.2" is rc,
            // "0.3.0-hydro.rc.8" is rc; hydro versions have no stable form.
            string expectedChannel = versionMatch.Groups["channel"].Success ? versionMatch.Groups["channel"].Value : "stable";
            if (!versionMatch.Success || !UpstreamVersionPattern.IsMatch(upstreamVersion) || channel != expectedChannel)
                return null;
            return new FirmwareRelease(version, channel,
                    upstreamVersion, baseDigestValue, scope)
                { Target = hydro ? FirmwareTarget.S19ProPlusHydroXilinxNand : FirmwareTarget.S19kProAmlNand, IsHydroInstallRelease = hydroInstall };
        }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// The release file found inside an image: it must parse, and it must describe the ramdisk it
    /// was found with (upstream version, platform and storage), or it throws.
    /// </summary>
    internal static FirmwareRelease ParseStrict(string json, string? ramdiskVersion, InstallPackage.RamdiskInfo? ramdisk, byte[]? bp1t)
    {
        using var document = JsonDocument.Parse(json);
        var release = Parse(document.RootElement) ?? throw new InvalidDataException("Invalid release");
        bool hydro = release.Target == FirmwareTarget.S19ProPlusHydroXilinxNand;
        if (ramdiskVersion is not null && !release.MatchesUpstream(ramdiskVersion) ||
            ramdisk is not null && (ramdisk.Platform != (hydro ? "xil" : "aml") || ramdisk.InstallType != "nand"))
            throw new InvalidDataException("Release does not match the image");
        return release;
    }

    /// <summary>
    /// Rejects repeated property names, compared ordinally, so every lookup sees one value.
    /// </summary>
    internal static bool UniqueObject(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object) return false;
        try
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            return element.EnumerateObject().All(property => names.Add(property.Name));
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private static string? Text(JsonElement element, string key, int maxLength = 64) =>
        element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String &&
        value.GetString() is { Length: > 0 } text && text.Length <= maxLength &&
        text.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or '+' or ',')
        ? text : null;
}

/// <summary>
/// Reads a FIT image, a flattened device tree, and returns the gzip data of the /images/ramdisk
/// node without copying it.
/// </summary>
internal static class FitRamdisk
{
    internal const uint Magic = 0xD00DFEED;
    internal const int MaxBp1t = 64 * 1024;
    private const int MaxFitInfo = 64 * 1024;

    /// <summary>The fit_info member of the ramdisk: a small JSON document, read whole.</summary>
    internal static byte[] ReadFitInfo(Stream cpio, long length)
    {
        if (length is <= 0 or > MaxFitInfo) throw new InvalidDataException("Invalid fit_info");
        var data = new byte[(int)length];
        cpio.ReadExactly(data);
        return data;
    }

    internal static MemoryStream Open(byte[] image)
    {
        // Header words are big-endian: the total size at offset 4 must equal the file length, and
        // version 17 at offset 20 fixes the 40-byte header read below.
        if (image.Length < 40 ||
            BinaryPrimitives.ReadUInt32BigEndian(image) != Magic ||
            ReadInt(image.AsSpan(4)) != image.Length ||
            ReadInt(image.AsSpan(20)) != 17)
            throw InvalidFit();

        int structureOffset = ReadInt(image.AsSpan(8));
        int stringOffset = ReadInt(image.AsSpan(12));
        int stringsLength = ReadInt(image.AsSpan(32));
        int structureLength = ReadInt(image.AsSpan(36));
        // The structure block must be 4-byte aligned, non-empty and end before the strings block,
        // which must itself fit inside the file.
        if (structureOffset < 40 || structureOffset % 4 != 0 ||
            structureLength < 4 || stringsLength < 1 ||
            stringOffset < structureOffset || structureLength > stringOffset - structureOffset ||
            stringOffset > image.Length || stringsLength > image.Length - stringOffset)
            throw InvalidFit();

        var structure = image.AsSpan(structureOffset, structureLength);
        var strings = image.AsSpan(stringOffset, stringsLength);
        var path = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        int dataOffset = 0, dataLength = 0, roots = 0, offset = 0;
        while (offset <= structure.Length - 4)
        {
            int token = ReadInt(structure[offset..]);
            offset += 4;
            // Tokens: 1 begins a node, 2 ends one, 3 is a property, 4 is a no-op and 9 ends the
            // tree; any other value rejects the image.
            switch (token)
            {
                case 1:
                    int nameLength = structure[offset..].IndexOf((byte)0);
                    // Only one root node is allowed and its name must be empty, so path[0] is
                    // always "" and path[1] is a first-level node.
                    if (nameLength < 0 || (path.Count == 0 && (nameLength != 0 || ++roots != 1)))
                        throw InvalidFit();
                    path.Add(System.Text.Encoding.ASCII.GetString(structure.Slice(offset, nameLength)));
                    // Names are zero-terminated and padded to 4 bytes: a 6-byte name at offset 8
                    // ends at 15, and the next token starts at 16.
                    offset = Align(offset + nameLength + 1);
                    break;
                case 2:
                    if (path.Count == 0) throw InvalidFit();
                    path.RemoveAt(path.Count - 1);
                    break;
                case 3:
                    // A property header holds the value length and the offset of its name in the
                    // strings block, 8 bytes in all.
                    if (path.Count == 0 || offset > structure.Length - 8) throw InvalidFit();
                    int length = ReadInt(structure[offset..]);
                    int nameOffset = ReadInt(structure[(offset + 4)..]);
                    offset += 8;
                    if (length < 0 || length > structure.Length - offset ||
                        nameOffset < 0 || nameOffset >= strings.Length)
                        throw InvalidFit();
                    int propertyNameLength = strings[nameOffset..].IndexOf((byte)0);
                    if (propertyNameLength <= 0) throw InvalidFit();
                    // Only a node named exactly "ramdisk" directly under "images" has its
                    // properties checked; other nodes are only walked.
                    if (path.Count == 3 && path[1] == "images" && path[2] == "ramdisk")
                    {
                        var name = System.Text.Encoding.ASCII.GetString(strings.Slice(nameOffset, propertyNameLength));
                        var data = structure.Slice(offset, length);
                        // A repeated property name rejects the image. String values must match
                        // byte for byte, including the terminating zero, and data must start with
                        // the gzip header for deflate.
                        if (!seen.Add(name) || name switch
                            {
                                "type" => !data.SequenceEqual("ramdisk\0"u8),
                                "arch" => !data.SequenceEqual("arm\0"u8),
                                "os" => !data.SequenceEqual("linux\0"u8),
                                "compression" => !data.SequenceEqual("gzip\0"u8),
                                "data" => !data.StartsWith(new byte[] { 0x1F, 0x8B, 0x08 }),
                                _ => false
                            })
                            throw InvalidFit();
                        // Stored relative to the whole image because the returned stream wraps the
                        // image array.
                        if (name == "data") { dataOffset = structureOffset + offset; dataLength = length; }
                    }
                    offset = Align(offset + length);
                    break;
                case 4:
                    break;
                case 9:
                    // The end token is accepted only with every node closed, a non-empty data
                    // value and all four descriptive properties present.
                    if (roots != 1 || path.Count != 0 || dataLength == 0 ||
                        !seen.IsSupersetOf(new[] { "type", "arch", "os", "compression" }))
                        throw InvalidFit();
                    // Read-only view over the same array, so later changes to image show through.
                    return new MemoryStream(image, dataOffset, dataLength, false);
                default:
                    throw InvalidFit();
            }
        }
        throw InvalidFit();
    }

    /// <summary>
    /// Rounds up to a multiple of 4: 13 becomes 16, and 16 stays 16.
    /// </summary>
    private static int Align(int value) => (value + 3) & ~3;
    private static int ReadInt(ReadOnlySpan<byte> bytes) => BinaryPrimitives.ReadInt32BigEndian(bytes);

    private static InvalidDataException InvalidFit() => new(ToolkitLanguage.T("Повреждён или не распознан FIT-образ Xilinx."));
}

public sealed record FleetGroup(string Name, List<ScanRange> Ranges);

public static class FleetPreferences
{
    public const int MaxGroups = 64;
    public const int MaxRangesPerGroup = 128;
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    private static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "720Toolkit", "groups.json");
    private static string LanguagePath => Path.Combine(Path.GetDirectoryName(SettingsPath)!, "language.txt");
    /// <summary>
    /// A read failure counts as no saved language.
    /// </summary>
    public static string? LoadLanguage() { try { return File.Exists(LanguagePath) ? File.ReadAllText(LanguagePath).Trim() : null; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; } }
    public static void SaveLanguage(string code) => WriteAtomically(LanguagePath, code);

    public static List<FleetGroup> Load() => Load(SettingsPath, Path.Combine(Path.GetDirectoryName(SettingsPath)!, "settings.json"));

    /// <summary>
    /// groups.json takes precedence over the legacy settings.json, whose "ranges" list alone
    /// becomes one default group; nothing is written back. Malformed or invalid files throw.
    /// </summary>
    internal static List<FleetGroup> Load(string settingsPath, string legacyPath)
    {
        if (File.Exists(settingsPath))
        {
            var groups = JsonSerializer.Deserialize<List<FleetGroup>>(File.ReadAllText(settingsPath));
            Validate(groups);
            return groups!;
        }
        if (File.Exists(legacyPath))
        {
            var ranges = JsonNode.Parse(File.ReadAllText(legacyPath))?["ranges"]?.Deserialize<List<ScanRange>>();
            if (ranges is { Count: > 0 })
            {
                var migrated = new[] { new FleetGroup(ToolkitLanguage.T("Основная"), ranges) }.ToList();
                Validate(migrated);
                return migrated;
            }
        }
        return new[] { new FleetGroup(ToolkitLanguage.T("Основная"), new List<ScanRange> { new(true, "") }) }.ToList();
    }

    public static void Save(IReadOnlyList<FleetGroup> groups) => Save(groups, SettingsPath);

    internal static void Save(IReadOnlyList<FleetGroup> groups, string path)
    {
        // Validating first keeps an invalid list from replacing the saved file.
        Validate(groups);
        WriteAtomically(path, JsonSerializer.Serialize(groups, WriteOptions));
    }

    /// <summary>
    /// A failed write deletes the temporary file and leaves the existing one untouched; after a
    /// successful move nothing is left to delete.
    /// </summary>
    private static void WriteAtomically(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temporary, content); File.Move(temporary, path, true); }
        finally { File.Delete(temporary); }
    }

    /// <summary>
    /// Allows 1 to 64 groups with non-blank names of at most 80 characters, unique ignoring case;
    /// each group holds 0 to 128 ranges with addresses up to 100 characters.
    /// </summary>
    private static void Validate(IReadOnlyList<FleetGroup>? groups)
    {
        if (groups is not { Count: >= 1 and <= MaxGroups }) throw new JsonException("Неверное количество групп.");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in groups)
            if (group is null || string.IsNullOrWhiteSpace(group.Name) || group.Name.Length > 80 || !names.Add(group.Name) ||
                group.Ranges is not { Count: <= MaxRangesPerGroup } || group.Ranges.Any(range => range is null || range.Address is null || range.Address.Length > 100))
                throw new JsonException("Неверное имя группы или список диапазонов.");
    }
}
