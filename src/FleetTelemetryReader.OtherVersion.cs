/*
 * Merges a miner's HTTP telemetry into a Miner record first built from TCP data. MergeAsync either
 * reads one CGI endpoint, for Antminer-model rows without a compatible profile, or reads five JSON
 * API routes in parallel. Each read goes through ReadAsync, which limits time and size and turns
 * endpoint failures into a default JsonElement. MergeCompatible and ReadBoards prefer HTTP values
 * and fall back to the TCP values field by field. Apply then writes the merged telemetry into the
 * miner's Metrics dictionary and display strings.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Toolkit720;

/// <summary>Read-only HTTP-метрики для ASIC поверх строки, полученной по TCP.</summary>
public sealed class FleetTelemetryReader : IDisposable
{
    /// <summary>
    /// 262,144 bytes, checked against both the Content-Length header and the bytes actually read.
    /// </summary>
    private const int MaxResponseBytes = 256 * 1024;
    /// <summary>
    /// Used as the connect timeout and as the per-route deadline in ReadAsync.
    /// </summary>
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromMilliseconds(1250);
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly HttpClient client;

    /// <summary>
    /// With redirects, proxy and cookies off, each request goes straight to the given address.
    /// </summary>
    public FleetTelemetryReader() : this(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseProxy = false,
        UseCookies = false,
        ConnectTimeout = ReadTimeout
    }) { }

    /// <summary>
    /// The timeout is infinite because ReadAsync sets its own deadline on every call. The
    /// HttpClient owns the handler and disposes it in Dispose.
    /// </summary>
    internal FleetTelemetryReader(HttpMessageHandler handler) =>
        client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };

    public void Dispose() => client.Dispose();

    /// <summary>Дополняет TCP-строку hostname/state по HTTP; ошибки endpoint дают пустой ответ и не прерывают опрос.</summary>
    public async Task<Miner?> MergeAsync(string ip, Miner? tcp, bool hasCompatibleHttpProfile, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // If there is no compatible profile, only rows whose TCP model contains "Antminer" (any
        // case) go on. A null tcp gives null here, not true, so it is returned at once, and tcp is
        // non-null below.
        if (!hasCompatibleHttpProfile && tcp?.Model.Contains("Antminer", StringComparison.OrdinalIgnoreCase) != true) return tcp;
        IReadOnlyList<string> addresses;
        // If Expand throws ArgumentException, the TCP row is returned unchanged.
        try { addresses = Validation.Expand(ip); }
        catch (ArgumentException) { return tcp; }
        // Only a single resolved address is queried; zero or several addresses return tcp as is.
        if (addresses.Count != 1) return tcp;
        // The trailing slash makes the relative routes in ReadAsync append to the host root.
        var endpoint = new Uri($"http://{addresses[0]}/");
        if (!hasCompatibleHttpProfile)
        {
            // If this read fails, the element is default and every Text/Field lookup gives null,
            // so the TCP values stay.
            var raw = await ReadAsync(endpoint, "cgi-bin/get_system_info.cgi", ct);
            var live = tcp!.Live with { Name = Text(raw, "hostname") ?? tcp.Live.Name };
            live = live with { UptimeSeconds = Uptime(Field(raw, "uptime")) ?? tcp.Live.UptimeSeconds };
            // A null firmware keeps the miner's existing Firmware in Apply.
            return Apply(tcp, live, Text(raw, "system_filesystem_version"));
        }
        // All five reads start before any await, so they run at once and the wait is about one
        // ReadTimeout, not five.
        var infoTask = ReadAsync(endpoint, "api/v1/info", ct);
        var summaryTask = ReadAsync(endpoint, "api/v1/summary", ct);
        var factoryTask = ReadAsync(endpoint, "api/v1/chains/factory-info", ct);
        var modelTask = ReadAsync(endpoint, "api/v1/model", ct);
        var chipsTask = ReadAsync(endpoint, "api/v1/chains", ct);
        // ReadAsync throws only when the caller's token is cancelled; otherwise every task ends
        // with an element, possibly default.
        await Task.WhenAll(infoTask, summaryTask, factoryTask, modelTask, chipsTask);
        return MergeCompatible(ip, tcp, await infoTask, await summaryTask, await factoryTask, await modelTask, await chipsTask);
    }

    private async Task<JsonElement> ReadAsync(Uri endpoint, string route, CancellationToken ct)
    {
        // The linked source stops the request when either the caller cancels or the deadline
        // passes.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            deadline.CancelAfter(ReadTimeout);
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(endpoint, route));
            // Reading headers first lets the status and Content-Length be checked before the body
            // downloads.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            // With no Content-Length header the comparison is false, and the read loop enforces
            // the limit instead.
            if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength > MaxResponseBytes ||
                response.Content.Headers.ContentType?.MediaType == "text/html") return default;
            await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
            using var content = new MemoryStream();
            var buffer = new byte[8192]; int n;
            while ((n = await stream.ReadAsync(buffer, deadline.Token)) != 0)
            {
                // The check comes before the write, so the buffer never exceeds the limit: 258,000
                // buffered plus an 8,192 chunk is 266,192, which abandons the read.
                if (content.Length + n > MaxResponseBytes) return default;
                content.Write(buffer, 0, n);
            }
            // GetBuffer returns the internal array, which may be longer than the data, so it is
            // sliced to Length.
            using var doc = JsonDocument.Parse(content.GetBuffer().AsMemory(0, checked((int)content.Length)));
            // Clone is needed because the document is disposed when the method returns.
            return doc.RootElement.Clone();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or OperationCanceledException) { return default; }
    }

    /// <summary>
    /// Any input may be a default element; lookups on it give null, so the TCP values win. Returns
    /// null only when there is no TCP row and HTTP gave no model, no firmware version and no
    /// summary miner object.
    /// </summary>
    internal static Miner? MergeCompatible(string ip, Miner? tcp, JsonElement info, JsonElement summary, JsonElement factory, JsonElement model, JsonElement chips)
    {
        // tcpLive is the fallback for every field below.
        FleetTelemetry tcpLive = tcp?.Live ?? FleetTelemetry.Empty;
        var telemetry = Field(summary, "miner");
        var minerModel = Text(info, "miner") ?? Text(telemetry, "miner_type");
        var firmwareName = Text(info, "fw_name");
        var firmwareVersion = Text(info, "fw_version");
        if (tcp is null && minerModel is null && firmwareVersion is null && telemetry.ValueKind is not JsonValueKind.Object) return null;
        var system = Field(info, "system");
        var network = Field(system, "network_status");
        // A minimum of 1 treats a chips_per_chain of zero or less as unknown.
        var expectedPerBoard = Count(Field(model, "chain"), "chips_per_chain", 1);
        var boards = ReadBoards(tcpLive.Boards, Field(telemetry, "chains"), Field(factory, "chains"), chips, expectedPerBoard);
        // Keeps fans that have a whole-number id and an rpm or a status, sorted by id. A negative
        // rpm becomes null.
        var fans = Array(Field(Field(telemetry, "cooling"), "fans")).Select(f => (Index: Count(f, "id"), Rpm: Nonnegative(Field(f, "rpm")), Status: Text(f, "status")))
            .Where(f => f.Index is not null && (f.Rpm is not null || f.Status is not null)).Select(f => new FleetFan(f.Index!.Value, f.Rpm, f.Status)).OrderBy(f => f.Index).ToArray();
        // Active is true or false from a case-insensitive match of status to "active", and null
        // when there is no status. Pools with no id sort first.
        var pools = Array(Field(telemetry, "pools")).Select(p => { var url = Text(p, "url"); var status = Text(p, "status"); var index = Count(p, "id");
            return new FleetPool(index, url is null ? null : TelemetryParser.SafeText(url, true), Text(p, "user"), status, status?.Equals("active", StringComparison.OrdinalIgnoreCase)); })
            .Where(p => p.Url is not null || p.Worker is not null).OrderBy(p => p.Index).ToArray();
        // Fallback order: the summary range, then the highest board temperature, then the TCP
        // value.
        double? pcbTempMax = TemperatureMax(Field(telemetry, "pcb_temp")) ?? Max(boards.SelectMany(b => b.PcbTemperatures)) ?? tcpLive.PcbTempMax;
        double? chipTempMax = TemperatureMax(Field(telemetry, "chip_temp")) ?? Max(boards.SelectMany(b => b.ChipTemperatures)) ?? tcpLive.ChipTempMax;
        var hashRateUnit = Text(info, "hr_measure") ?? Text(model, "hr_measure");
        // Example: hr_realtime 110000 with unit "GH/s" gives 110 TH/s. instant_hashrate is always
        // read as MH/s.
        double? currentThs = Hashrate(Field(telemetry, "hr_realtime"), hashRateUnit) ?? Hashrate(Field(telemetry, "instant_hashrate"), "MH/s") ?? tcpLive.CurrentThs;
        double? averageThs = Hashrate(Field(telemetry, "hr_average"), hashRateUnit) ?? Hashrate(Field(telemetry, "average_hashrate"), "MH/s") ?? tcpLive.AverageThs;
        var live = new FleetTelemetry
        {
            Name = Text(network, "hostname") ?? Text(system, "miner_name") ?? tcpLive.Name,
            CurrentThs = currentThs,
            AverageThs = averageThs,
            UptimeSeconds = Uptime(Field(system, "uptime")) ?? tcpLive.UptimeSeconds,
            BoardCount = boards.Count > (tcpLive.BoardCount ?? 0) ? boards.Count : tcpLive.BoardCount,
            TotalChips = boards.Count > 0 && boards.Count >= (tcpLive.BoardCount ?? 0) && boards.All(b => b.DetectedChips is not null)
                ? boards.Sum(b => b.DetectedChips!.Value) : tcpLive.TotalChips,
            TempMax = Max(new[] { pcbTempMax, chipTempMax, tcpLive.TempMax }.OfType<double>()),
            PcbTempMax = pcbTempMax, ChipTempMax = chipTempMax,
            Boards = boards, Fans = fans.Length > 0 ? fans : tcpLive.Fans, Pools = pools.Length > 0 ? pools : tcpLive.Pools
        };
        // Without a TCP row, a Miner is created with placeholder fields.
        Miner result = tcp ?? new Miner(ip, minerModel ?? "ASIC", "—", "—", "—", "Доступен", "");
        // Joins name and version with a space, uses the version alone if there is no name, and
        // ignores a name without a version.
        var firmware = firmwareVersion is null ? null : firmwareName is null ? firmwareVersion : $"{firmwareName} {firmwareVersion}";
        return Apply(result, live, firmware);
    }

    /// <summary>
    /// Board ids are the sorted union of ids from summary chains, factory info and chip lists. With
    /// no ids, the TCP boards are returned with only the expected chip count replaced.
    /// </summary>
    private static IReadOnlyList<FleetBoard> ReadBoards(IReadOnlyList<FleetBoard> tcp, JsonElement chains, JsonElement factory, JsonElement chips, int? expected)
    {
        var summaryBoards = ById(chains);
        var factoryBoards = ById(factory);
        var chipBoards = ById(chips);
        var ids = summaryBoards.Keys.Concat(factoryBoards.Keys).Concat(chipBoards.Keys).Distinct().Order().ToArray();
        if (ids.Length == 0) return tcp.Select(b => b with { ExpectedChips = expected ?? b.ExpectedChips }).ToArray();
        var tcpBoards = tcp.ToDictionary(b => b.Index);
        // TCP boards are used as fallback only when their id set is exactly the same, which also
        // keeps the lookup below from missing a key.
        bool exactMapping = ids.SequenceEqual(tcpBoards.Keys.Order());
        return ids.Select(index =>
        {
            var summaryChain = summaryBoards.GetValueOrDefault(index);
            var factoryChain = factoryBoards.GetValueOrDefault(index);
            var chipChain = chipBoards.GetValueOrDefault(index);
            var chipList = Field(chipChain, "chips");
            FleetBoard? previous = exactMapping ? tcpBoards[index] : null;
            // Counts distinct whole-number chip ids, so ids 0, 1, 1, 2 give 3.
            var detected = chipList.ValueKind == JsonValueKind.Array
                ? Array(chipList).Select(i => Count(i, "id")).OfType<int>().Distinct().Count() : previous?.DetectedChips;
            // min=0 является неинициализированным диапазоном: не отображается и не выбирает worst-case цепи.
            var pcb = TemperatureRange(Field(summaryChain, "pcb_temp"));
            var chip = TemperatureRange(Field(summaryChain, "chip_temp"));
            // State comes from the summary chain's status, then the chip chain's, then the TCP
            // board.
            return new FleetBoard(index, Text(factoryChain, "board_model") ?? previous?.Model, detected, expected ?? previous?.ExpectedChips,
                pcb.Count > 0 ? pcb : previous?.PcbTemperatures ?? System.Array.Empty<double>(),
                chip.Count > 0 ? chip : previous?.ChipTemperatures ?? System.Array.Empty<double>(),
                Text(Field(summaryChain, "status"), "state") ?? Text(Field(chipChain, "status"), "state") ?? previous?.Status);
        }).ToArray();
    }

    /// <summary>
    /// Items without a whole-number id are skipped, and the first item for each id is kept.
    /// </summary>
    private static Dictionary<int, JsonElement> ById(JsonElement value)
    {
        var result = new Dictionary<int, JsonElement>();
        foreach (var item in Array(value)) { var id = Count(item, "id"); if (id is not null) result.TryAdd(id.Value, item); }
        return result;
    }

    /// <summary>
    /// Copies the existing metrics and overwrites the listed keys. Fan, pool, chain, chip and
    /// firmware keys are written only when there is data, so older values stay otherwise.
    /// </summary>
    internal static Miner Apply(Miner miner, FleetTelemetry live, string? firmware = null)
    {
        var metrics = new Dictionary<string, object?>(miner.Metrics)
        {
            ["Name"] = live.Name, ["Pcb"] = live.PcbSummary, ["Chips"] = live.ChipSummary,
            ["CurrentThs"] = live.CurrentThs, ["AverageThs"] = live.AverageThs, ["UptimeSeconds"] = live.UptimeSeconds,
            ["TempMax"] = live.TempMax, ["ChipTempMax"] = live.ChipTempMax, ["PcbTempMax"] = live.PcbTempMax,
            ["Temperatures"] = live.TemperatureSummary
        };
        // Writes one key per fan (Fan0, Fan1, …) and a summary such as "0: 5400 | 1: —".
        if (live.Fans.Count > 0) { foreach (var f in live.Fans) metrics[$"Fan{f.Index}"] = f.Rpm;
            metrics["Fans"] = string.Join(" | ", live.Fans.Select(f => $"{f.Index}: {f.Rpm?.ToString("0", Inv) ?? "—"}")); }
        if (live.Pools.Count > 0)
        {
            metrics["PoolCount"] = (double)live.Pools.Count; metrics["PoolUrls"] = live.PoolSummary;
            // Joins the URLs of pools whose Active is true.
            metrics["ActivePool"] = string.Join(" | ", live.Pools.Where(p => p.Active == true).Select(p => p.Url).OfType<string>());
            metrics["PoolStates"] = string.Join(" | ", live.Pools.Select(p => $"{p.Index?.ToString() ?? "?"}: {p.Status}"));
            // worker не является secret (в отличие от кошелька/credentials), но может быть лично-идентифицирующим.
            metrics["Workers"] = live.WorkerSummary;
        }
        if (live.BoardCount is not null) metrics["ChainCount"] = (double)live.BoardCount.Value;
        if (live.TotalChips is not null) metrics["AsicCount"] = (double)live.TotalChips.Value;
        if (firmware is not null) metrics["FirmwareVersion"] = firmware;
        // Example: 110 gives "110.00 TH/s" and 74.56 gives "74.6 °C". A null value shows "—".
        return miner with { Live = live, Metrics = metrics, Firmware = firmware ?? miner.Firmware,
            Hashrate = live.CurrentThs is { } s ? $"{s.ToString("0.00", Inv)} TH/s" : "—",
            Temp = live.TempMax is { } t ? $"{t.ToString("0.#", Inv)} °C" : "—" };
    }

    /// <summary>
    /// Gives default for a non-object row or a missing key, so nested Field calls can be chained.
    /// </summary>
    private static JsonElement Field(JsonElement row, string key) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(key, out var value) ? value : default;

    /// <summary>
    /// Accepts trimmed strings of 1 to 512 characters with no control characters; anything else
    /// gives null.
    /// </summary>
    private static string? Text(JsonElement row, string key) =>
        Field(row, key).ValueKind == JsonValueKind.String ? Field(row, key).GetString()?.Trim() is { Length: > 0 and <= 512 } t && !t.Any(char.IsControl) ? t : null : null;

    private static IEnumerable<JsonElement> Array(JsonElement value) => value.ValueKind == JsonValueKind.Array ? value.EnumerateArray() : default;

    /// <summary>
    /// Accepts JSON numbers or numeric strings in invariant format, so "1e3" gives 1000. NaN and
    /// infinities give null.
    /// </summary>
    private static double? Number(JsonElement value) =>
        value.ValueKind is JsonValueKind.Number or JsonValueKind.String && double.TryParse(value.ToString(), NumberStyles.Float, Inv, out var n) && double.IsFinite(n) ? n : null;

    private static double? Nonnegative(JsonElement value) => Number(value) is >= 0 and var n ? n : null;

    /// <summary>
    /// Accepts only whole numbers from min to int.MaxValue: "3.0" gives 3 and 2.5 gives null.
    /// </summary>
    private static int? Count(JsonElement row, string key, int min = 0)
    {
        var n = Number(Field(row, key));
        return n is not null && n >= min && n <= int.MaxValue && n == Math.Truncate(n.Value) ? (int)n.Value : null;
    }

    /// <summary>
    /// Converts to TH/s, so 110,000 GH/s gives 110. An unknown or null unit gives null and the
    /// caller falls back.
    /// </summary>
    private static double? Hashrate(JsonElement value, string? unit) => unit?.ToUpperInvariant() switch
    {
        "TH/S" => Nonnegative(value),
        "GH/S" => Nonnegative(value) is { } n ? n / 1_000d : null,
        "MH/S" => Nonnegative(value) is { } n ? n / 1_000_000d : null,
        "KH/S" => Nonnegative(value) is { } n ? n / 1_000_000_000d : null,
        _ => null
    };

    /// <summary>
    /// Accepts values strictly between -50 and 200, and rejects 0.
    /// </summary>
    private static double? ValidTemperature(JsonElement value) => Number(value) is > -50d and < 200d and var n && n != 0 ? n : null;

    /// <summary>Нормализует вложенный QuantityRange; равноправные null/0 не дают ложного 0 °C.</summary>
    private static IReadOnlyList<double> TemperatureRange(JsonElement value) =>
        new[] { ValidTemperature(Field(value, "min")), ValidTemperature(Field(value, "max")) }.OfType<double>().Distinct().ToArray();

    /// <summary>
    /// Min 0 and max 71 give the range [71] and a result of 71; if both bounds are invalid the
    /// result is null.
    /// </summary>
    private static double? TemperatureMax(JsonElement value) => Max(TemperatureRange(value));

    /// <summary>
    /// The cast to nullable makes an empty sequence give null instead of throwing.
    /// </summary>
    private static double? Max(IEnumerable<double> values) => values.Select(n => (double?)n).Max();

    /// <summary>Uptime действительно приходит строкой d,hh:mm:ss; legacy numeric секунды тоже поддержаны.</summary>
    internal static double? Uptime(JsonElement value) => Nonnegative(value) is { } n && n < TimeSpan.MaxValue.TotalSeconds ? n :
        value.ValueKind != JsonValueKind.String ? null :
        Regex.Match(value.GetString()!.Trim(), @"^(?:(?<days>\d{1,6})\s*(?:d|days?)[,\s]+)?(?<hh>\d{1,7}):(?<mm>[0-5]\d):(?<ss>[0-5]\d)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) is { Success: true } clock
            ? Quantity(clock, "days") * 86_400d + Quantity(clock, "hh") * 3_600d + Quantity(clock, "mm") * 60 + Quantity(clock, "ss")
        : Regex.Match(value.GetString()!.Trim(), @"^(?:(?<days>\d{1,6})\s*(?:days?|d)[,\s]*)?(?:(?<hh>\d{1,7})\s*(?:hours?|hrs?|h)[,\s]*)?(?:(?<mm>\d{1,7})\s*(?:minutes?|mins?|m)[,\s]*)?(?:(?<ss>\d{1,7})\s*(?:seconds?|secs?|s))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) is { Success: true } parts && value.GetString()!.Trim().Length > 0
            ? Quantity(parts, "days") * 86_400d + Quantity(parts, "hh") * 3_600d + Quantity(parts, "mm") * 60 + Quantity(parts, "ss") : null;

    /// <summary>
    /// A group that did not match is empty and parses to 0. For example, "1,02:03:04" gives 86,400
    /// + 7,200 + 180 + 4 = 93,784 seconds.
    /// </summary>
    private static double Quantity(Match m, string name) => double.TryParse(m.Groups[name].Value, NumberStyles.None, Inv, out var n) && double.IsFinite(n) ? n : 0;
}
