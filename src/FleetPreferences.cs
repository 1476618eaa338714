/*
 * Persists fleet groups as a JSON list in the user's local application data folder. Load prefers
 * the groups file; otherwise it wraps the non-empty "ranges" array of a legacy settings file in
 * one group, or else returns one group holding a single range with an empty address. Both loading
 * and saving go through Validate, which throws JsonException on bad input. Save writes a uniquely
 * named temp file beside the target and then moves it over the target.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Toolkit720;

/// <summary>Per-user fleet groups below LocalApplicationData; saving replaces the whole file atomically and rejects invalid groups.</summary>
public static class FleetPreferences
{
    /// <summary>Maximum installed PC groups.</summary>
    public const int MaxGroups = 64;

    /// <summary>Maximum ranges in one group.</summary>
    public const int MaxRangesPerGroup = 128;

    private static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "720Toolkit", "groups.json");

    /// <summary>Returns saved groups, groups migrated from legacy settings, or one fresh default group.</summary>
    public static List<FleetGroup> Load() => Load(SettingsPath, Path.Combine(Path.GetDirectoryName(SettingsPath)!, "settings.json"));

    internal static List<FleetGroup> Load(string settingsPath, string legacyPath)
    {
        if (File.Exists(settingsPath))
        {
            var groups = JsonSerializer.Deserialize<List<FleetGroup>>(File.ReadAllText(settingsPath))!;
            Validate(groups);
            return groups;
        }
        // An empty legacy "ranges" array fails the Count pattern, so the fresh default group is
        // returned instead.
        if (File.Exists(legacyPath) && JsonNode.Parse(File.ReadAllText(legacyPath))?["ranges"] is { } rangesNode && JsonSerializer.Deserialize<List<ScanRange>>(rangesNode) is { Count: > 0 } ranges)
        {
            List<FleetGroup> legacy = [new("Основная", ranges)];
            Validate(legacy);
            return legacy;
        }
        return [new("Основная", new List<ScanRange> { new(true, "") })];
    }

    /// <summary>Replaces the complete JSON file atomically.</summary>
    public static void Save(IReadOnlyList<FleetGroup> groups)
    {
        Save(groups, SettingsPath);
    }

    internal static void Save(IReadOnlyList<FleetGroup> groups, string path)
    {
        Validate(groups);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(groups, WriteOptions));
            // The temp file sits in the same folder as the target, and the move overwrites any
            // existing file.
            File.Move(temp, path, true);
        }
        finally
        {
            // After a successful move the temp path no longer exists, so this delete only removes
            // a partial file left by a failed write.
            File.Delete(temp);
        }
    }

    private static void Validate(IReadOnlyList<FleetGroup>? groups)
    {
        if (groups is null || groups.Count is < 1 or > MaxGroups) throw new JsonException("Неверное количество групп.");
        // Names are compared case-insensitively, so "Main" and "main" count as duplicates.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only the upper bound is checked, so a group with zero ranges is accepted.
        foreach (var group in groups) if (group is null || string.IsNullOrWhiteSpace(group.Name) || group.Name.Length > 80 || !names.Add(group.Name) || group.Ranges is null || group.Ranges.Count > MaxRangesPerGroup || group.Ranges.Any(range => range is null || range.Address is null || range.Address.Length > 100)) throw new JsonException("Неверное имя группы или список диапазонов.");
    }

    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true
    };
}
