using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Toolkit720;

public sealed class FleetTelemetryReader : IDisposable
{
    /// <summary>
    /// This caps each response body at 256 KiB, both when declared and when actually read.
    /// </summary>
    private const int MaxResponseBytes = 256 * 1024;
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromMilliseconds(1250);
    private static readonly TimeSpan StockRouteTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan StockDiagnosticTimeout = TimeSpan.FromSeconds(6);
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private const string StockSystemRoute = "cgi-bin/get_system_info.cgi";
    private const string StockTypeRoute = "cgi-bin/miner_type.cgi";
    private const string StockStatsRoute = "cgi-bin/stats.cgi";
    private const string StockLogRoute = "cgi-bin/log.cgi";
    private readonly HttpClient client;

    /// <summary>
    /// Redirects, proxies and cookies are off, and connecting gets the same 1.25 s as reading.
    /// </summary>
    public FleetTelemetryReader() : this(new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false, UseCookies = false, ConnectTimeout = ReadTimeout }) { }

    /// <summary>
    /// The client-wide timeout is off because every request carries its own deadline.
    /// </summary>
    internal FleetTelemetryReader(HttpMessageHandler handler) => client = new(handler) { Timeout = Timeout.InfiniteTimeSpan };

    public void Dispose() => client.Dispose();

    public static bool IsStockModelCandidate(string model)
        => model.Contains("Antminer", StringComparison.OrdinalIgnoreCase) || System.Text.RegularExpressions.Regex.IsMatch(
            FleetTelemetry.ShortModel(model), "^(?:s|t|l|z|d|e|k|x|ks|ka|hs|al|dr|ae)\\d{1,2}(?:$|[a-z _+.-])", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Add compatible HTTP identity/pool/per-board telemetry. HTTP absence or failure is unavailable, not zero.</summary>
    public async Task<Miner> MergeAsync(string ip, Miner? tcp, bool hasCompatibleHttpProfile, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Without a compatible HTTP profile, only a TCP-found miner whose model looks stock is
        // probed. Otherwise the TCP result passes through unchanged.
        if (!hasCompatibleHttpProfile && (tcp is null || !IsStockModelCandidate(tcp.Model))) return tcp!;
        IReadOnlyList<string> addresses;
        try { addresses = Validation.Expand(ip); } catch (ArgumentException) { return tcp!; }
        // An address range or a malformed address is never probed. Only a single expanded address
        // is read.
        if (addresses.Count != 1) return tcp!;
        Uri endpoint = new($"http://{addresses[0]}/");

        if (!hasCompatibleHttpProfile)
        {
            JsonElement info = await ReadAsync(endpoint, StockSystemRoute, ct);
            FleetTelemetry previous = tcp!.Live;
            string? controller = TelemetryParser.ReadControlBoard([info], out bool conflicting);
            // A conflict is sticky. It stays set once recorded, and it is also set when this read
            // names a different board than the one already known.
            conflicting = previous.ConflictingControlBoard || conflicting
                || controller is not null && previous.ControlBoard is not null && controller != previous.ControlBoard;
            // On conflict no board is reported. Otherwise a missing reading falls back to the
            // previous board.
            controller = conflicting ? null : controller ?? previous.ControlBoard;
            // The type and stats routes are read only when the system page and earlier data name
            // no board. The two reads run concurrently.
            if (!conflicting && controller is null)
            {
                Task<JsonElement> typeTask = ReadAsync(endpoint, StockTypeRoute, ct);
                Task<JsonElement> statsTask = ReadAsync(endpoint, StockStatsRoute, ct);
                controller = TelemetryParser.ReadControlBoard(await Task.WhenAll(typeTask, statsTask), out conflicting);
            }
            return Apply(tcp, previous with { Name = Text(info, "hostname") ?? previous.Name,
                ControlBoard = controller, ConflictingControlBoard = conflicting,
                UptimeSeconds = Uptime(Field(info, "uptime")) ?? previous.UptimeSeconds }, Text(info, "system_filesystem_version"));
        }

        Task<JsonElement> infoTask = ReadAsync(endpoint, "api/v1/info", ct);
        Task<JsonElement> summaryTask = ReadAsync(endpoint, "api/v1/summary", ct);
        Task<JsonElement> factoryTask = ReadAsync(endpoint, "api/v1/chains/factory-info", ct);
        Task<JsonElement> modelTask = ReadAsync(endpoint, "api/v1/model", ct);
        Task<JsonElement> chipsTask = ReadAsync(endpoint, "api/v1/chains", ct);
        // The reads cannot fault on transport errors, which become default elements. So this
        // throws only when the caller cancels.
        await Task.WhenAll(infoTask, summaryTask, factoryTask, modelTask, chipsTask);

        return MergeCompatible(ip, tcp, await infoTask, await summaryTask, await factoryTask, await modelTask, await chipsTask)!;
    }

    public static async Task<StockControllerRead> ReadStockControllerAsync(string ip, System.Net.NetworkCredential credential, CancellationToken ct)
        => await ReadStockControllerAsync(ip, credential, ct, DeviceControl.DirectHandler);

    internal static async Task<StockControllerRead> ReadStockControllerAsync(string ip, System.Net.NetworkCredential credential, CancellationToken ct, Func<SocketsHttpHandler> createHandler)
    {
        ct.ThrowIfCancellationRequested();
        if (!HashCoreControl.IsSinglePrivateAddress(ip) || string.IsNullOrWhiteSpace(credential.UserName) || string.IsNullOrEmpty(credential.Password)) return new(StockControllerReadStatus.Unavailable, null);
        Uri endpoint = new UriBuilder(Uri.UriSchemeHttp, ip, 80).Uri;
        CredentialCache digestCredentials = new();
        // The credential is registered for Digest under the cgi-bin/ prefix only, so the handler
        // will not answer a Basic challenge with it.
        digestCredentials.Add(new(endpoint, "cgi-bin/"), "Digest", credential);
        using SocketsHttpHandler handler = createHandler();
        handler.Credentials = digestCredentials;
        // The first request goes out without credentials. The handler answers the server's Digest
        // challenge.
        handler.PreAuthenticate = false;
        using HttpClient authenticated = new(handler, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan };
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One 6 s budget covers all four routes, each also capped at 2 s. When the budget runs
        // out, what was learned so far is returned.
        deadline.CancelAfter(StockDiagnosticTimeout);
        bool available = false;
        try
        {
            // The order matters: the first route that yields a board or a conflict ends the scan.
            foreach (string route in new[] { StockTypeRoute, StockStatsRoute, StockSystemRoute, StockLogRoute })
            {
                (ReadOnlyMemory<byte> body, HttpStatusCode? status, bool digest) = await ReadContentAsync(
                    authenticated, new(endpoint, route), StockRouteTimeout, deadline.Token,
                    requireDigest: true, allowHtml: route is StockTypeRoute or StockLogRoute);
                // Only a Digest attempt that was refused stops the scan as Rejected. A 401 with no
                // Digest exchange is skipped like any other unusable route.
                if (digest && status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return new(StockControllerReadStatus.Rejected, null);
                // A 200 that was not Digest-authenticated is ignored. ReadContentAsync already
                // drops its body when requireDigest is set.
                if (!digest || status != HttpStatusCode.OK || body.IsEmpty) continue;
                string? controller;
                bool conflicting;
                if (route == StockLogRoute)
                {
                    controller = TelemetryParser.ReadBootLogControlBoard(Encoding.UTF8.GetString(body.Span), out conflicting);
                }
                else
                {
                    JsonElement root = ParseJson(body);
                    if (root.ValueKind != JsonValueKind.Object) continue;
                    controller = TelemetryParser.ReadControlBoard([root], out conflicting);
                }
                // Available means at least one route answered under Digest with a parseable body,
                // even if it named no board.
                available = true;
                if (conflicting) return new(StockControllerReadStatus.Conflicting, null);
                if (controller is not null) return new(StockControllerReadStatus.Read, controller);
            }
            return new(available ? StockControllerReadStatus.Available : StockControllerReadStatus.Unavailable, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the internal deadline lands here. Cancellation by the caller propagates.
            return new(available ? StockControllerReadStatus.Available : StockControllerReadStatus.Unavailable, null);
        }
    }
    private async Task<JsonElement> ReadAsync(Uri endpoint, string route, CancellationToken ct) =>
        ParseJson((await ReadContentAsync(client, new(endpoint, route), ReadTimeout, ct)).Body);

    private static JsonElement ParseJson(ReadOnlyMemory<byte> content)
    {
        // Empty or malformed content gives a default element, which Field and Text treat as
        // absent.
        if (content.IsEmpty) return default;
        // The clone outlives the disposed document.
        try { using JsonDocument document = JsonDocument.Parse(content); return document.RootElement.Clone(); }
        catch (JsonException) { return default; }
    }

    private static async Task<(ReadOnlyMemory<byte> Body, HttpStatusCode? Status, bool UsedDigest)> ReadContentAsync(HttpClient http, Uri uri, TimeSpan timeout, CancellationToken ct, bool requireDigest = false, bool allowHtml = false)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Each request gets its own deadline, linked to the caller's token.
        deadline.CancelAfter(timeout);
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, uri);
            using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            // This is read after sending, so it reflects any Authorization header attached while
            // answering the server's challenge. A plain 200 with no Digest exchange reports false.
            bool sentDigest = request.Headers.Authorization?.Scheme == "Digest";
            HttpStatusCode status = response.StatusCode;
            // Rejected responses come back with an empty body but keep their status. That lets the
            // caller tell a 401 or 403 apart from a timeout, which has a null status.
            if (status != HttpStatusCode.OK || requireDigest && !sentDigest || response.Content.Headers.ContentLength is > MaxResponseBytes
                || !allowHtml && string.Equals(response.Content.Headers.ContentType?.MediaType, "text/html", StringComparison.OrdinalIgnoreCase))
                return (default, status, sentDigest);
            using Stream stream = await response.Content.ReadAsStreamAsync(deadline.Token);
            using MemoryStream content = new();
            byte[] buffer = new byte[8192];
            int n;
            while ((n = await stream.ReadAsync(buffer, deadline.Token)) != 0)
            {
                // The cap is enforced while streaming because Content-Length may be missing. An
                // oversized body yields nothing, not a truncated prefix.
                if (content.Length + n > MaxResponseBytes) return (default, status, sentDigest);
                content.Write(buffer, 0, n);
            }
            return (content.GetBuffer().AsMemory(0, (int)content.Length), status, sentDigest);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception error) when (error is HttpRequestException or IOException or OperationCanceledException) { return default; }
    }

    internal static Miner? MergeCompatible(string ip, Miner? tcp, JsonElement info, JsonElement summary, JsonElement factory, JsonElement model, JsonElement chips)
    {
        FleetTelemetry previous = tcp?.Live ?? FleetTelemetry.Empty;
        JsonElement miner = Field(summary, "miner");
        string? minerModel = Text(info, "miner") ?? Text(miner, "miner_type");
        string? firmwareName = Text(info, "fw_name"), firmwareVersion = Text(info, "fw_version");
        // With no TCP record and nothing identifying over HTTP, no miner is invented.
        if (tcp is null && minerModel is null && firmwareVersion is null && miner.ValueKind != JsonValueKind.Object)
            return null;

        JsonElement system = Field(info, "system");
        JsonElement network = Field(system, "network_status");

        // A nominal chip count must be at least 1.
        int? nominalChipsPerBoard = Count(Field(model, "chain"), "chips_per_chain", 1);
        IReadOnlyList<FleetBoard> boards = ReadBoards(previous.Boards, Field(miner, "chains"), Field(factory, "chains"), chips, nominalChipsPerBoard);

        // A fan needs an id and either an rpm or a status. Fans are sorted by id.
        FleetFan[] fans = [.. Array(Field(Field(miner, "cooling"), "fans")).Select(f => (Index: Count(f, "id"), Rpm: Nonnegative(Field(f, "rpm")), Status: Text(f, "status"))).Where(f => f.Index is not null && (f.Rpm is not null || f.Status is not null)).Select(f => new FleetFan(f.Index!.Value, f.Rpm, f.Status)).OrderBy(f => f.Index)];
        // Pools with neither URL nor user are dropped. A missing pool_type counts as a user pool,
        // and a missing status leaves Active null.
        FleetPool[] pools = [.. Array(Field(miner, "pools")).Select(p => { string? url = Text(p, "url"), status = Text(p, "status"), kind = Text(p, "pool_type"); int? id = Count(p, "id"); return new FleetPool(id, url is null ? null : TelemetryParser.SafeText(url, true), Text(p, "user"), status, status is null ? null : status.Equals("active", StringComparison.OrdinalIgnoreCase)) { IsUserPool = kind is null || kind.Equals("UserPool", StringComparison.OrdinalIgnoreCase) }; }).Where(p => p.Url is not null || p.Worker is not null).OrderBy(p => p.Index)];

        // The order is the summary-wide reading, then the highest per-board reading, then the
        // previous value.
        double? pcbTempMax = TemperatureMax(Field(miner, "pcb_temp")) ?? Max(boards.SelectMany(b => b.PcbTemperatures)) ?? previous.PcbTempMax;
        double? chipTempMax = TemperatureMax(Field(miner, "chip_temp")) ?? Max(boards.SelectMany(b => b.ChipTemperatures)) ?? previous.ChipTempMax;
        string? hashRateUnit = Text(info, "hr_measure") ?? Text(model, "hr_measure");
        // The hr_measure unit applies to hr_realtime and hr_average only. The instant and average
        // fields are read as MH/s, so 95000000 becomes 95 TH/s.
        double? current = Hashrate(Field(miner, "hr_realtime"), hashRateUnit) ?? Hashrate(Field(miner, "instant_hashrate"), "MH/s") ?? previous.CurrentThs;
        double? average = Hashrate(Field(miner, "hr_average"), hashRateUnit) ?? Hashrate(Field(miner, "average_hashrate"), "MH/s") ?? previous.AverageThs;
        string? controller = FleetTelemetry.ControlBoardName(Text(info, "platform"));
        // BoardCount never shrinks. For example, a previous 3 with 2 boards now stays 3. A board
        // name from platform clears an earlier conflict flag.
        FleetTelemetry live = new()
        {
            Name = Text(network, "hostname") ?? Text(system, "miner_name") ?? previous.Name,
            ControlBoard = controller ?? previous.ControlBoard, ConflictingControlBoard = controller is null && previous.ConflictingControlBoard,
            CurrentThs = current, AverageThs = average,
            UptimeSeconds = Uptime(Field(system, "uptime")) ?? previous.UptimeSeconds,
            BoardCount = boards.Count > (previous.BoardCount ?? 0) ? boards.Count : previous.BoardCount,
            // Detected chip totals replace the previous value only when no board has dropped
            // out and every board reports its chips.
            TotalChips = boards.Count > 0 && boards.Count >= (previous.BoardCount ?? 0) && boards.All(b => b.DetectedChips is not null) ? boards.Sum(b => b.DetectedChips) : previous.TotalChips,
            NominalChipsPerBoard = nominalChipsPerBoard ?? previous.NominalChipsPerBoard,
            TempMax = Max(new double?[] { pcbTempMax, chipTempMax, previous.TempMax }.OfType<double>()),
            PcbTempMax = pcbTempMax, ChipTempMax = chipTempMax,
            PowerWatts = Nonnegative(Field(miner, "power_consumption")) ?? previous.PowerWatts,
            ReportedEfficiencyJoulesPerTh = VnishEfficiency(miner, minerModel ?? tcp?.Model) ?? previous.ReportedEfficiencyJoulesPerTh,
            Boards = boards, Fans = fans.Length > 0 ? fans : previous.Fans, Pools = pools.Length > 0 ? pools : previous.Pools
        };

        tcp ??= new(ip, minerModel ?? "ASIC", "—", "—", "—", "Доступен", "");
        // fw_name without fw_version gives null, which leaves the existing Firmware untouched in
        // Apply.
        string? firmware = firmwareVersion is null ? null : firmwareName is null ? firmwareVersion : $"{firmwareName} {firmwareVersion}";
        return Apply(tcp, live, firmware);
    }

    private static IReadOnlyList<FleetBoard> ReadBoards(IReadOnlyList<FleetBoard> tcp, JsonElement chains, JsonElement factory, JsonElement chips, int? expected)
    {
        var summaryBoards = ById(chains);
        var factoryBoards = ById(factory);
        var chipBoards = ById(chips);
        // Board ids are the union of all three sources, in ascending order.
        int[] indexes = [.. summaryBoards.Keys.Concat(factoryBoards.Keys).Concat(chipBoards.Keys).Distinct().Order()];
        // When HTTP reports no boards, the TCP boards are kept and only their expected chip count
        // is updated.
        if (indexes.Length == 0) return [.. tcp.Select(b => b with { ExpectedChips = expected ?? b.ExpectedChips })];

        var tcpBoards = tcp.ToDictionary(b => b.Index);
        // Earlier TCP boards are reused by index only when both id sets are identical. One extra
        // or missing id means no board falls back to TCP values.
        bool exactMapping = indexes.SequenceEqual(tcpBoards.Keys.Order());

        return [.. indexes.Select(index =>
        {
            JsonElement summaryBoard = summaryBoards.GetValueOrDefault(index), factoryBoard = factoryBoards.GetValueOrDefault(index), chipBoard = chipBoards.GetValueOrDefault(index);
            JsonElement chipArray = Field(chipBoard, "chips");
            FleetBoard? mapped = exactMapping ? tcpBoards[index] : null;
            // Distinct chip ids are counted, so duplicated or id-less entries add nothing. Without
            // a chips array, the mapped TCP count is used.
            int? detected = chipArray.ValueKind == JsonValueKind.Array ? Array(chipArray).Select(i => Count(i, "id")).OfType<int>().Distinct().Count() : mapped?.DetectedChips;
            var pcb = TemperatureRange(Field(summaryBoard, "pcb_temp"));
            var chip = TemperatureRange(Field(summaryBoard, "chip_temp"));
            // The status comes from the summary first, then from the chips endpoint, then from
            // TCP.
            return new FleetBoard(index, Text(factoryBoard, "board_model") ?? mapped?.Model, detected, expected ?? mapped?.ExpectedChips, pcb.Count > 0 ? pcb : mapped?.PcbTemperatures ?? [], chip.Count > 0 ? chip : mapped?.ChipTemperatures ?? [], Text(Field(summaryBoard, "status"), "state") ?? Text(Field(chipBoard, "status"), "state") ?? mapped?.Status);
        })];
    }

    private static Dictionary<int, JsonElement> ById(JsonElement value)
    {
        Dictionary<int, JsonElement> result = [];
        foreach (var row in Array(value))
            if (Count(row, "id") is int index) result.TryAdd(index, row);
        return result;
    }

    internal static Miner Apply(Miner miner, FleetTelemetry live, string? firmware = null)
    {
        // Existing metrics are kept, but every listed key is overwritten, even with a null value.
        Dictionary<string, object> metrics = new(miner.Metrics)
        {
            ["Name"] = live.Name!, ["Pcb"] = live.PcbSummary, ["Chips"] = live.ChipSummary,
            ["ControlBoard"] = live.ControlBoard!, ["ChipsPerBoard"] = live.ChipsPerBoard,
            ["CurrentThs"] = live.CurrentThs!, ["AverageThs"] = live.AverageThs!,
            ["UptimeSeconds"] = live.UptimeSeconds!, ["TempMax"] = live.TempMax!,
            ["ChipTempMax"] = live.ChipTempMax!, ["PcbTempMax"] = live.PcbTempMax!,
            ["Temperatures"] = live.TemperatureSummary, ["PowerWatts"] = live.PowerWatts!,
            ["EfficiencyJoulesPerTh"] = live.EfficiencyJoulesPerTh!
        };
        // Fan and pool keys are written only when present, so earlier entries survive an empty
        // read.
        if (live.Fans.Count > 0)
        {
            foreach (var fan in live.Fans) metrics[$"Fan{fan.Index}"] = fan.Rpm!;
            metrics["Fans"] = string.Join(" | ", live.Fans.Select(f => $"{f.Index}: {f.Rpm?.ToString("0", Inv) ?? "—"}"));
        }
        if (live.Pools.Count > 0)
        {
            metrics["PoolCount"] = (double)live.Pools.Count;
            metrics["PoolUrls"] = live.PoolSummary;
            metrics["ActivePool"] = string.Join(" | ", live.Pools.Where(p => p.Active == true).Select(p => p.Url).OfType<string>());
            metrics["PoolStates"] = string.Join(" | ", live.Pools.Select(p => $"{p.Index?.ToString() ?? "?"}: {p.Status}"));
            metrics["Workers"] = live.WorkerSummary;
        }
        if (live.BoardCount is not null) metrics["ChainCount"] = (double)live.BoardCount.Value;
        if (live.TotalChips is not null) metrics["AsicCount"] = (double)live.TotalChips.Value;
        if (firmware is not null) metrics["FirmwareVersion"] = firmware;
        // For example, 95.126 becomes "95.13 TH/s".
        return miner with { Live = live, Metrics = metrics, Firmware = firmware ?? miner.Firmware, Hashrate = live.CurrentThs is double ths ? ths.ToString("0.00", Inv) + " TH/s" : "—", Temp = live.TempMax is double temp ? temp.ToString("0.#", Inv) + " °C" : "—" };
    }

    private static JsonElement Field(JsonElement row, string key) => row.ValueKind == JsonValueKind.Object && row.TryGetProperty(key, out var value) ? value : default;
    private static string? Text(JsonElement row, string key)
    {
        var value = Field(row, key);
        if (value.ValueKind != JsonValueKind.String) return null;
        string? result = value.GetString()?.Trim();
        // Text must be 1 to 512 characters after trimming, with no control characters.
        return result is { Length: > 0 and <= 512 } && !result.Any(char.IsControl) ? result : null;
    }
    private static IEnumerable<JsonElement> Array(JsonElement value) => value.ValueKind == JsonValueKind.Array ? value.EnumerateArray() : default;
    private static double? Number(JsonElement value)
    {
        if (value.ValueKind is not JsonValueKind.Number and not JsonValueKind.String) return null;
        // Numeric strings are accepted with invariant culture. NaN and infinities are rejected.
        return double.TryParse(value.ToString(), NumberStyles.Float, Inv, out double result) && double.IsFinite(result) ? result : null;
    }

    private static double? Nonnegative(JsonElement value) => Number(value) is double n && n >= 0 ? n : null;
    private static double? VnishEfficiency(JsonElement miner, string? model)
    {
        if (model is null) return null;
        // power_efficiency takes precedence over power_usage. Zero counts as no reading.
        double? reported = Nonnegative(Field(miner, "power_efficiency")) ?? Nonnegative(Field(miner, "power_usage"));
        if (reported is not > 0) return null;
        // Only an L7 or L9 short model not followed by another digit is scaled. For example, 0.38
        // becomes 380.
        if (System.Text.RegularExpressions.Regex.IsMatch(FleetTelemetry.ShortModel(model), "^L[79](?!\\d)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            reported *= 1000;
        // Scaling can overflow to infinity, which is treated as unavailable.
        return double.IsFinite(reported.Value) ? reported : null;
    }
    /// <summary>
    /// The value must be whole and between min and int.MaxValue, so 2.5 or -1 gives null.
    /// </summary>
    private static int? Count(JsonElement row, string key, int min = 0) => Number(Field(row, key)) is double n && n >= min && n <= int.MaxValue && n == Math.Truncate(n) ? (int)n : null;

    private static double? Hashrate(JsonElement value, string? unit)
    {
        // A missing or unknown unit gives null rather than a guessed scale. For example, 95000
        // GH/s becomes 95.
        return unit?.ToUpperInvariant() switch
        {
            "TH/S" => Nonnegative(value),
            "GH/S" => Nonnegative(value) / 1000,
            "MH/S" => Nonnegative(value) / 1000000,
            "KH/S" => Nonnegative(value) / 1000000000,
            _ => null
        };
    }

    /// <summary>
    /// The range is exclusive at both ends, and an exact 0 is treated as no reading.
    /// </summary>
    private static double? ValidTemperature(JsonElement value) => Number(value) is double n && n > -50 && n < 200 && n != 0 ? n : null;
    /// <summary>
    /// Equal min and max collapse, so {min 60, max 60} gives [60].
    /// </summary>
    private static IReadOnlyList<double> TemperatureRange(JsonElement value) => [.. new double?[] { ValidTemperature(Field(value, "min")), ValidTemperature(Field(value, "max")) }.OfType<double>().Distinct()];
    private static double? TemperatureMax(JsonElement value) => Max(TemperatureRange(value));
    /// <summary>
    /// An empty sequence gives null, not 0.
    /// </summary>
    private static double? Max(IEnumerable<double> values) => values.Select(n => (double?)n).Max();

    /// <summary>Accepts plain seconds, "[D d,] H:MM:SS" or unit-suffixed text such as "1d 2h 3m 4s".</summary>
    internal static double? Uptime(JsonElement value)
    {
        // A plain number is seconds and must fit in a TimeSpan.
        if (Nonnegative(value) is double seconds) return seconds < TimeSpan.MaxValue.TotalSeconds ? seconds : null;
        if (value.ValueKind != JsonValueKind.String) return null;
        string text = value.GetString()!.Trim();
        // For example, "2 days, 03:04:05" gives 172800 + 10800 + 240 + 5 = 183845.
        var clock = System.Text.RegularExpressions.Regex.Match(text, @"^(?:(?<days>\d{1,6})\s*(?:d|days?)[,\s]+)?(?<hh>\d{1,7}):(?<mm>[0-5]\d):(?<ss>[0-5]\d)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (clock.Success) return Quantity(clock, "days") * 86_400 + Quantity(clock, "hh") * 3_600 + Quantity(clock, "mm") * 60 + Quantity(clock, "ss");
        var parts = System.Text.RegularExpressions.Regex.Match(
            text, @"^(?:(?<days>\d{1,6})\s*(?:days?|d)[,\s]*)?(?:(?<hh>\d{1,7})\s*(?:hours?|hrs?|h)[,\s]*)?(?:(?<mm>\d{1,7})\s*(?:minutes?|mins?|m)[,\s]*)?(?:(?<ss>\d{1,7})\s*(?:seconds?|secs?|s))?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        // Every group is optional, so the pattern also matches empty text, which the length check
        // rejects. For example, "1d 2h 3m 4s" gives 93784.
        return parts.Success && text.Length > 0
            ? Quantity(parts, "days") * 86_400
            + Quantity(parts, "hh") * 3_600 + Quantity(parts, "mm") * 60 + Quantity(parts, "ss") : null;
    }

    private static double Quantity(System.Text.RegularExpressions.Match m, string name)
    {
        // An absent group counts as 0.
        return double.TryParse(m.Groups[name].Value, NumberStyles.None, Inv, out double value) && double.IsFinite(value) ? value : 0;
    }
}
