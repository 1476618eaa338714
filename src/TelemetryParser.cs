/*
 * Turns the raw text of a miner API exchange into a Miner record. Parse accepts either one JSON
 * object or several newline-separated objects, keeps the command replies, and returns null unless
 * some reply holds a VERSION, SUMMARY, STATS, DEVS or POOLS section. The replies are redacted
 * through Sanitize and SafeText and then reparsed, so every later lookup reads only redacted data.
 * Section gathers rows by section name, Pick and Num read the first matching scalar in key
 * priority order, and further helpers derive rates, temperatures, boards, fans, pools and the
 * control board before FleetTelemetryReader.Apply combines the Miner with a FleetTelemetry.
 * ReadBootLogControlBoard applies the same single-board rule to a boot log.
 */
using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Toolkit720;

public static class TelemetryParser
{
    /// <summary>
    /// Numbers are parsed with the invariant culture so a decimal point reads the same under any
    /// system locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Matched case-insensitively, these property names have their string value passed to
    /// ControlBoardName as it stands; subtype and miner_version are pattern-matched instead.
    /// </summary>
    static readonly HashSet<string> ControlBoardFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "platform",
        "control_board",
        "controlboard",
        "ctrl_board",
        "controller",
        "controller_type",
        "board_type",
        "soc",
        "machine"
    };

    /// <summary>
    /// The key is lowercased and stripped to letters and digits first, so "api_key" becomes
    /// "apikey" and "X-Auth-Token" becomes "xauthtoken", which contains "token"; short names such
    /// as "pass" must match whole.
    /// </summary>
    static bool Secret(string key) =>
        Regex.Replace(key.ToLowerInvariant(), "[^a-z0-9]", "") is { } normalized &&
        (normalized.Contains("password") || normalized.Contains("passwd") || normalized.Contains("secret") || normalized.Contains("token") ||
         normalized is "pass" or "pwd" or "authorization" or "cookie" or "apikey" or "accesskey" or "privatekey");

    /// <summary>
    /// Returns the text with any credentials and secret-named query values removed; when poolUrl is
    /// set, text that cannot be read as a URL yet holds '@' or '?' is replaced by a placeholder,
    /// because it may carry credentials.
    /// </summary>
    internal static string SafeText(string value, bool poolUrl = false)
    {
        bool schemeless = poolUrl && !value.Contains("://", StringComparison.Ordinal);
        if (!Uri.TryCreate(schemeless ? "stratum+tcp://" + value : value, UriKind.Absolute, out Uri? url) ||
            string.IsNullOrEmpty(url.Host)) return poolUrl && (value.Contains('@') || value.Contains('?')) ?
                "[неверный URL]" : value;
        // With neither user info nor a query there is nothing to remove, so the caller's exact
        // text is returned.
        if (url.UserInfo.Length == 0 && url.Query.Length == 0) return value;
        try
        {
            // Blanking both parts removes the whole user-info section from the rebuilt URI.
            UriBuilder safe = new(url) { UserName = "", Password = "" };
            if (!string.IsNullOrEmpty(url.Query))
                safe.Query = string.Join('&', url.Query.TrimStart('?').Split('&').Select(p =>
                {
                    // Splitting at the first '=' keeps values that contain '=' intact; a parameter
                    // without '=' is judged by its whole text.
                    string[] kv = p.Split('=', 2);
                    // The name is unescaped only for the check, so an encoded secret name is still
                    // caught while the output keeps the original spelling.
                    return Secret(Uri.UnescapeDataString(kv[0])) ? kv[0] + "=[redacted]" : p;
                }));
            return schemeless ? safe.Uri.ToString()["stratum+tcp://".Length..] : safe.Uri.ToString();
        }
        catch (UriFormatException) { return "[неверный URL]"; }
    }

    /// <summary>
    /// Walks a JSON tree and redacts it in place: values under secret keys become a placeholder,
    /// and strings pass through SafeText, as pool URLs when their key is "URL"; array items carry
    /// no key, so their strings are never treated as pool URLs.
    /// </summary>
    static JsonNode? Sanitize(JsonNode? node, string? key = null)
    {
        // Keys are copied to an array because the object is written while it is walked, and each
        // child is deep-cloned because a node that still has a parent cannot be assigned again.
        if (node is JsonObject obj)
            foreach (string k in obj.Select(p => p.Key).ToArray())
                obj[k] = Secret(k) ? JsonValue.Create("[скрыто]") : Sanitize(obj[k]?.DeepClone(), k);
        else if (node is JsonArray arr)
            for (int i = 0; i < arr.Count; i++) arr[i] = Sanitize(arr[i]?.DeepClone());
        else if (node is JsonValue value && value.TryGetValue<string>(out string? text))
            return JsonValue.Create(SafeText(text, string.Equals(key, "URL", StringComparison.OrdinalIgnoreCase)));
        // Objects and arrays come back as the same, now edited node; numbers, booleans and nulls
        // are returned unchanged.
        return node;
    }

    /// <summary>
    /// Writes one entry per leaf, keyed by dotted path with array indexes, so a temperature inside
    /// the second STATS row becomes "STATS[1].temp1"; an empty object or array adds nothing, and a
    /// JSON null is stored as the text "null".
    /// </summary>
    static void Flatten(JsonElement node, string path, Dictionary<string, string> output)
    {
        if (node.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty p in node.EnumerateObject()) Flatten(p.Value, path.Length == 0 ? p.Name : path + "." + p.Name, output);
        else if (node.ValueKind == JsonValueKind.Array)
        {
            int i = 0;
            foreach (JsonElement item in node.EnumerateArray()) Flatten(item, path + "[" + i++ + "]", output);
        }
        else output[path] = node.ValueKind == JsonValueKind.Null ? "null" : node.ToString();
    }

    /// <summary>
    /// Collects the object rows stored under any of the given section names in each reply, ordered
    /// by reply and then by name; non-object replies and non-object array items are skipped.
    /// </summary>
    static List<JsonElement> Section(IEnumerable<JsonElement> replies, params string[] names)
    {
        List<JsonElement> rows = [];
        foreach (JsonElement reply in replies)
            foreach (string name in names)
                if (reply.ValueKind == JsonValueKind.Object && reply.TryGetProperty(name, out JsonElement s))
                {
                    if (s.ValueKind == JsonValueKind.Array) rows.AddRange(s.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object));
                    else if (s.ValueKind == JsonValueKind.Object) rows.Add(s);
                }
        return rows;
    }

    /// <summary>
    /// Key order decides priority: the first key found in any row wins over every later key. Names
    /// match case-insensitively, and only non-blank strings, numbers and booleans count, with a
    /// boolean returned as "True" or "False".
    /// </summary>
    static string? Pick(IEnumerable<JsonElement> rows, params string[] keys)
    {
        foreach (string key in keys)
            foreach (JsonElement row in rows.Where(r => r.ValueKind == JsonValueKind.Object))
                foreach (JsonProperty p in row.EnumerateObject())
                    if (p.Name.Equals(key, StringComparison.OrdinalIgnoreCase) &&
                        p.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False &&
                        !string.IsNullOrWhiteSpace(p.Value.ToString()))
                        return p.Value.ToString();
        return null;
    }

    /// <summary>
    /// Null, unparsable, NaN and infinite input all give null.
    /// </summary>
    static double? Number(string? value) => double.TryParse(value, NumberStyles.Float, Inv, out double n) && double.IsFinite(n) ? n : null;
    static double? Num(IEnumerable<JsonElement> rows, params string[] keys) => Number(Pick(rows, keys));

    /// <summary>
    /// Reads control board names from the top level of each reply and from its INFO, STATS and
    /// VERSION rows; two names are enough to prove a conflict, in which case the result is null and
    /// conflicting is true.
    /// </summary>
    internal static string? ReadControlBoard(IEnumerable<JsonElement> replies, out bool conflicting)
    {
        JsonElement[] rows = replies.Where(row => row.ValueKind == JsonValueKind.Object).ToArray();
        string[] boards = rows.Concat(Section(rows, "INFO", "STATS", "VERSION"))
            .SelectMany(ControlBoards).Distinct(StringComparer.Ordinal).Take(2).ToArray();
        conflicting = boards.Length > 1;
        return boards.Length == 1 ? boards[0] : null;
    }

    /// <summary>
    /// Only string properties are read; a subtype or miner_version that does not match its pattern
    /// yields an empty group value, and any name that ControlBoardName maps to null is dropped.
    /// </summary>
    static IEnumerable<string> ControlBoards(JsonElement row)
    {
        foreach (JsonProperty p in row.EnumerateObject())
        {
            if (p.Value.ValueKind != JsonValueKind.String) continue;
            string value = p.Value.GetString()!.Trim();
            if (p.Name.Equals("subtype", StringComparison.OrdinalIgnoreCase))
                value = Regex.Match(
                    value,
                    "^(?<platform>[a-z]+)ctrl(?:[_-]|$)|^(?<platform>zynq7007)_HHB[0-9X]+$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Groups["platform"].Value;
            else if (p.Name.Equals("miner_version", StringComparison.OrdinalIgnoreCase))
                value = Regex.Match(
                    value,
                    @"\bplatform\s*\[\s*(?<platform>[a-z0-9_-]+)\s*\]",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Groups["platform"].Value;
            else if (!ControlBoardFields.Contains(p.Name)) continue;
            string? board = FleetTelemetry.ControlBoardName(value);
            if (board != null) yield return board;
        }
    }

    internal static string? ReadBootLogControlBoard(string log, out bool conflicting)
    {
        // The byte-order mark is removed so that neither the HTML check nor the start-of-line
        // patterns see it.
        log = log.TrimStart('\uFEFF');
        // For an HTML page only the HTML-decoded text of its pre blocks is kept, one block per
        // line; a page without pre blocks leaves nothing to match.
        if (log.TrimStart().StartsWith("<", StringComparison.Ordinal))
            log = string.Join('\n', Regex.Matches(
                    log,
                    @"<pre(?:\s[^>]*)?>(?<text>[\s\S]*?)</pre\s*>",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)
                .Select(match => System.Net.WebUtility.HtmlDecode(match.Groups["text"].Value)));

        // Each line may start with a kernel timestamp such as "[   12.345678]" and must then show
        // a kernel command line with androidboot.hardware, a Machine model line, or the Zynq
        // Hardware line; as in ReadControlBoard, two distinct names mean a conflict.
        string[] boards = Regex.Matches(
                log,
                @"^[ \t]*(?:\[[ \t]*\d+(?:\.\d+)?(?:@\d+)?\][ \t]*)?(?:" +
                @"Kernel command line:[^\r\n]*?[ \t]androidboot\.hardware=(?<platform>[a-z0-9_-]+)(?=\s|$)|" +
                @"(?:OF: fdt:[ \t]*)?Machine model:[ \t]*(?<platform>[^\r\n]+)|" +
                @"Hardware[ \t]*:[ \t]*(?<platform>Xilinx Zynq Platform)[ \t]*\r?$)",
                RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant)
            .Select(match => FleetTelemetry.ControlBoardName(match.Groups["platform"].Value))
            .OfType<string>().Distinct(StringComparer.Ordinal).Take(2).ToArray();
        conflicting = boards.Length > 1;
        return boards.Length == 1 ? boards[0] : null;
    }

    /// <summary>
    /// Keys are tried one at a time, so an earlier key outranks later ones even in a later row, and
    /// a negative reading falls through to the next key.
    /// </summary>
    static double? ReadPowerWatts(IEnumerable<JsonElement> rows)
    {
        foreach (string key in new[] { "power_watts", "power_watt", "Power Watts", "Power Consumption (W)",
            "power_consumption", "Power Consumption" })
        {
            double? power = Num(rows, key);
            if (power is >= 0) return power;
        }
        return null;
    }

    /// <summary>
    /// Returns the hashrate for the window in TH/s, trying the THS, GHS, MHS and KHS keys in that
    /// order; for example "GHS 5s" = 95000 gives 95000 / 1000 = 95. A missing or negative value
    /// moves on to the next unit.
    /// </summary>
    static double? Rate(IEnumerable<JsonElement> rows, string window)
    {
        foreach ((string prefix, double factor) in new[]
            { ("THS ", 1d), ("GHS ", 1000d), ("MHS ", 1_000_000d), ("KHS ", 1_000_000_000d) })
        {
            double? value = Num(rows, prefix + window);
            if (value >= 0) return value!.Value / factor;
        }
        return null;
    }

    /// <summary>
    /// Nested arrays are flattened; objects, booleans and nulls give an empty list.
    /// </summary>
    static IReadOnlyList<double> Temperatures(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Array)
            return value.EnumerateArray().SelectMany(Temperatures).ToArray();
        if (value.ValueKind is not (JsonValueKind.Number or JsonValueKind.String)) return [];
        string text = value.ToString().Trim();
        // Text such as "65-70-68" is split on dashes; any other text is split on commas, so a lone
        // "-5" stays one negative value.
        char separator = Regex.IsMatch(text, @"^\d+(?:\.\d+)?(?:-\d+(?:\.\d+)?)+$") ? '-' : ',';
        // Readings of 0, and any at or outside -50 and 200, are dropped.
        return text.Split(separator).Select(part => part.Trim())
            .Select(Number).OfType<double>().Where(n => n is > -50 and < 200 && n != 0).ToArray();
    }

    /// <summary>
    /// Gives null when no matching sensor holds a reading, because Max over nullable values returns
    /// null for an empty sequence.
    /// </summary>
    static double? MaxTemp(IEnumerable<JsonElement> rows, Func<string, bool> isSensorKey) =>
        rows.SelectMany(r => r.EnumerateObject()).Where(p => isSensorKey(p.Name)).SelectMany(p => Temperatures(p.Value)).Select(n => (double?)n).Max();
    /// <summary>
    /// Matches names such as temp_chip1, temp_chip_1 and temp2_1.
    /// </summary>
    static bool ChipSensor(string key) => Regex.IsMatch(key, @"^(?:temp_chip_?|temp2_)\d+$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches names such as temp1, temp_pcb1 and temp_pcb_1.
    /// </summary>
    static bool PcbSensor(string key) => Regex.IsMatch(key, @"^temp(?:_pcb_?)?\d+$", RegexOptions.IgnoreCase);
    static bool MeasuredSensor(string key) => ChipSensor(key) || PcbSensor(key) ||
        Regex.IsMatch(key, @"^temp_(?:max|pic\d+)$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Accepts only whole values from 0 up to int.MaxValue, so 3.5, -1 and null all give null.
    /// </summary>
    static int? Count(double? value) => value is >= 0 and <= int.MaxValue && value == Math.Truncate(value!.Value) ? (int)value.Value : null;
    static bool? Boolean(string? text) => text?.ToLowerInvariant() switch { "true" or "1" => true, "false" or "0" => false, _ => null };
    /// <summary>
    /// Builds one FleetBoard per chain index that has any real data, in ascending index order.
    /// </summary>
    static IReadOnlyList<FleetBoard> Boards(IReadOnlyList<JsonElement> stats)
    {
        // Indexes come from the per-chain key names; a bare temp{n} key only adds readings to an
        // index found here, it never creates one.
        IEnumerable<int> ids = stats.SelectMany(r => r.EnumerateObject())
            .Select(p => Regex.Match(p.Name, @"^(?:chain_(?:acn|acs|model|status|acn_expected)|pcb_(?:model|version)|temp_chip|temp_pcb|temp2)_?(\d+)$", RegexOptions.IgnoreCase))
            .Where(m => m.Success && int.TryParse(m.Groups[1].Value, out _))
            .Select(m => int.Parse(m.Groups[1].Value, Inv))
            .Distinct().Order();
        List<FleetBoard> boards = [];
        foreach (int i in ids)
        {
            int? detected = Count(Num(stats, $"chain_acn{i}", $"chain_acn_{i}"));
            int? expected = Count(Num(stats, $"chain_acn_expected{i}", $"chain_acn_expected_{i}"));
            string? model = Pick(stats, $"chain_model{i}", $"chain_model_{i}", $"pcb_model{i}", $"pcb_model_{i}", $"pcb_version{i}", $"pcb_version_{i}");
            string? status = Pick(stats, $"chain_status{i}", $"chain_status_{i}");
            string? chipStatus = Pick(stats, $"chain_acs{i}", $"chain_acs_{i}");
            IReadOnlyList<double> pcb = BoardSensors(stats, $"temp_pcb{i}", $"temp_pcb_{i}", $"temp{i}");
            IReadOnlyList<double> chip = BoardSensors(stats, $"temp_chip{i}", $"temp_chip_{i}", $"temp2_{i}");
            // Zero counts are not evidence, so a chain listed only with zeros and no other data is
            // left out.
            if (detected is > 0 || expected is > 0 || model is not null || status is not null ||
                chipStatus is not null || pcb.Count > 0 || chip.Count > 0)
                boards.Add(new FleetBoard(i, model, detected, expected, pcb, chip, status));
        }
        return boards;
    }

    /// <summary>
    /// Readings from every row and every listed key are combined into one list.
    /// </summary>
    static IReadOnlyList<double> BoardSensors(IEnumerable<JsonElement> rows, params string[] keys) =>
        rows.SelectMany(r => r.EnumerateObject()).Where(p => keys.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
            .SelectMany(p => Temperatures(p.Value)).ToArray();

    static IReadOnlyDictionary<string, string> Fields(JsonElement row)
    {
        Dictionary<string, string> fields = [];
        Flatten(row, "", fields);
        return fields;
    }

    /// <summary>
    /// Returns null when the text is not a JSON object, has no readable line objects, or holds no
    /// known API section.
    /// </summary>
    public static Miner? Parse(string ip, string raw)
    {
        Dictionary<string, JsonElement> commands = [];
        try
        {
            using JsonDocument document = JsonDocument.Parse(raw);
            // A root that is not an object is rejected outright and is not retried line by line.
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            // When some top-level name is one of MinerProtocol.Commands, each property is kept as
            // its own reply; otherwise the whole root is one reply. Clone keeps the elements valid
            // after the document is disposed.
            if (document.RootElement.EnumerateObject().Any(p => MinerProtocol.Commands.Contains(p.Name)))
                foreach (JsonProperty p in document.RootElement.EnumerateObject())
                    commands[p.Name] = p.Value.Clone();
            else commands["response"] = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // The index grows only for object lines, so the keys run response0, response1 and so
            // on without gaps.
            int index = 0;
            foreach (string part in raw.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    using JsonDocument partDoc = JsonDocument.Parse(part.TrimEnd('\0'));
                    // Trailing NUL characters are trimmed before each line is parsed; lines that
                    // still fail are ignored.
                    if (partDoc.RootElement.ValueKind == JsonValueKind.Object) commands["response" + index++] = partDoc.RootElement.Clone();
                }
                catch (JsonException) { }
            }
        }
        if (Section(commands.Values, "VERSION", "SUMMARY", "STATS", "DEVS", "POOLS").Count == 0) return null;
        // The replies are serialized, redacted and reparsed, and the reply table is rebuilt from
        // the result, so every value read below, the flattened fields and the stored raw text all
        // come from redacted data.
        JsonNode? sanitized = Sanitize(JsonSerializer.SerializeToNode(commands));
        using JsonDocument doc = JsonDocument.Parse(sanitized!.ToJsonString());
        commands = doc.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value);
        Dictionary<string, string> fields = [];
        Flatten(doc.RootElement, "", fields);
        List<JsonElement> version = Section(commands.Values, "VERSION");
        List<JsonElement> summary = Section(commands.Values, "SUMMARY");
        List<JsonElement> stats = Section(commands.Values, "STATS");
        List<JsonElement> pools = Section(commands.Values, "POOLS");
        List<JsonElement> devs = Section(commands.Values, "DEVS");
        Dictionary<string, object?> metrics = new();
        // SUMMARY is preferred for every hashrate, with STATS as the fallback.
        double? currentThs = Rate(summary, "5s") ?? Rate(stats, "5s");
        double? averageThs = Rate(summary, "av") ?? Rate(stats, "av");
        foreach ((string window, string key) in new[] { ("1m", "Rate1mThs"), ("15m", "Rate15mThs"), ("30m", "Rate30mThs") })
            metrics[key] = Rate(summary, window) ?? Rate(stats, window);
        // The sorted map orders fans by their number, and a repeated number keeps the last reading
        // seen.
        SortedDictionary<int, double> fans = [];
        foreach (JsonProperty p in stats.SelectMany(s => s.EnumerateObject()))
        {
            Match fanName = Regex.Match(p.Name, @"^fan_?([0-9]+)$", RegexOptions.IgnoreCase);
            if (fanName.Success && int.TryParse(fanName.Groups[1].Value, out int fanIndex) &&
                Number(p.Value.ToString()) is double speed && speed >= 0)
                fans[fanIndex] = speed;
        }
        metrics["Fans"] = null;
        // Null means no reply carried a POOLS section, which keeps that case apart from a POOLS
        // section holding zero rows.
        metrics["PoolCount"] = commands.Values.Any(v => v.ValueKind == JsonValueKind.Object && v.TryGetProperty("POOLS", out _)) ? (double)pools.Count : null;
        // Pools without a POOL index sort first, because null orders before any number.
        FleetPool[] poolRows = pools.Select(p => new FleetPool(
            Count(Num([p], "POOL")), Pick([p], "URL"), Pick([p], "User"),
            Pick([p], "Status"), Boolean(Pick([p], "Stratum Active")))).OrderBy(p => p.Index).ToArray();
        // STATS firmware fields outrank VERSION fields.
        metrics["FirmwareVersion"] = Pick(stats, "firmware_version", "FirmwareVersion", "firmware", "fw_version") ??
            Pick(version, "firmware_version", "firmware", "BMMiner", "CGMiner");
        metrics["MinerVersion"] = Pick(version, "BMMiner", "CGMiner");
        metrics["DriverVersion"] = Pick(stats, "miner_version");
        metrics["FirmwareDate"] = Pick(version, "CompileTime") ?? Pick(stats, "CompileTime");
        metrics["ApiVersion"] = Pick(version, "API");
        foreach ((string field, string apiName) in new[]
        {
            ("Accepted", "Accepted"), ("Rejected", "Rejected"), ("Stale", "Stale"),
            ("HardwareErrors", "Hardware Errors"), ("RejectedPercent", "Pool Rejected%"),
            ("HardwarePercent", "Device Hardware%")
        }) metrics[field] = Num(summary, apiName);
        metrics["Frequency"] = Num(stats, "frequency", "total_freqavg");
        metrics["AsicCount"] = Num(stats, "total_acn");
        List<string> notes = [];
        bool ok = false;
        // Every reply with an error property, and every E, F or W status entry, adds a note; one S
        // status anywhere is enough to mark the API as reachable.
        foreach ((string cmd, JsonElement v) in commands)
            if (v.ValueKind == JsonValueKind.Object)
            {
                if (v.TryGetProperty("error", out JsonElement error)) notes.Add(cmd + ": " + error);
                if (v.TryGetProperty("STATUS", out JsonElement status) && status.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement st in status.EnumerateArray())
                    {
                        string? code = Pick([st], "STATUS");
                        if (code == "S") ok = true;
                        if (code is "E" or "F" or "W") notes.Add(cmd + ": " + (Pick([st], "Msg") ?? code));
                    }
            }
        metrics["ApiNotes"] = string.Join(" | ", notes);
        // Local time is used, not UTC.
        metrics["ReadTime"] = DateTime.Now;
        // Joins firmware and build date. When both are missing, Firmware shows a dash.
        string firmware = string.Join(" / ", new object?[] { metrics["FirmwareVersion"], metrics["FirmwareDate"] }.Where(v => v is not null));
        IReadOnlyList<FleetBoard> boards = Boards(stats);
        // The control board is read from the redacted replies.
        string? controlBoard = ReadControlBoard(commands.Values, out bool controlBoardConflict);
        FleetTelemetry parsed = new()
        {
            Name = Pick(stats, "hostname", "miner_name") ?? Pick(version, "hostname", "miner_name"),
            ControlBoard = controlBoard,
            ConflictingControlBoard = controlBoardConflict,
            CurrentThs = currentThs, AverageThs = averageThs, UptimeSeconds = Count(Num(summary, "Elapsed")) ?? Count(Num(stats, "Elapsed")),
            BoardCount = Count(Num(stats, "miner_count", "chain_num")) ?? (boards.Count > 0 ? boards.Count : null),
            TotalChips = Count(Num(stats, "total_acn")), TempMax = MaxTemp(stats, MeasuredSensor),
            ChipTempMax = MaxTemp(stats, ChipSensor), PcbTempMax = MaxTemp(stats, PcbSensor),
            PowerWatts = ReadPowerWatts(stats) ?? ReadPowerWatts(summary),
            Boards = boards, Pools = poolRows,
            Fans = fans.Select(f => new FleetFan(f.Key, f.Value)).ToArray()
        };
        // The model comes from VERSION, then STATS, then defaults to "ASIC"; the status text
        // follows the S status found above, and the stored raw JSON is the indented redacted copy.
        return FleetTelemetryReader.Apply(new Miner(ip, Pick(version, "Type", "Model") ?? Pick(stats, "Type", "Model") ?? "ASIC",
            firmware.Length == 0 ? "—" : firmware, "—", "—", ok ? "Доступен" : "Проверьте API", sanitized.ToJsonString(new JsonSerializerOptions { WriteIndented = true }))
        {
            // Pools and devices are flattened per row, and devices also include any DEVDETAILS
            // rows.
            Metrics = metrics,
            Fields = fields,
            Pools = pools.Select(Fields).ToArray(),
            Devices = devs.Concat(Section(commands.Values, "DEVDETAILS")).Select(Fields).ToArray()
        }, parsed);
    }
}
