using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Toolkit720;

public sealed record FirmwareReadbackResult(FirmwareReadbackKind Kind, string Message, DeviceProfile? Profile = null);

// Checks the miner's current state after a write.
public static class FirmwareReadback
{
    public static async Task<FirmwareReadbackResult> WaitAsync(
        DeviceControl control, string ip, DeviceProfile? before, DeviceAction action,
        PreparedInstall? prepared, CancellationToken ct, ToolkitLog? log = null)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(TimeSpan.FromSeconds(100));
        // Each HTTP probe gets 2 s, so one slow stock check cannot eat the whole 100 s window.
        using var client = new HttpClient(DeviceControl.DirectHandler()) { Timeout = TimeSpan.FromSeconds(2) };
        FirmwareReadbackResult? lastResult = null;
        log?.Write("readback", $"Checking {ip} after {action}; timeout=100s");
        try
        {
            // The device gets 7 s before the first probe; later probes are 5 s apart.
            await Task.Delay(TimeSpan.FromSeconds(7), linked.Token);
            while (true)
            {
                var current = await control.IdentifyAsync(
                    ip, TimeSpan.FromSeconds(3), linked.Token, log != null);
                log?.Write("readback", current == null
                    ? $"{ip}: no managed firmware profile"
                    : $"{ip}: observes {current.DisplayFirmware}");
                if (action == DeviceAction.RestoreStock)
                {
                    // This defaults to the S19k Pro target when the earlier profile or its release
                    // is unknown.
                    var requiredTarget = before?.Release?.Target ?? FirmwareTarget.S19kProAmlNand;
                    // If identify missed an original that still answers stock CGI,
                    // trust what is physically there so a real restart is confirmed.
                    if (before != null && current == null &&
                        await IsStockAsync(client, ip, linked.Token, log, requiredTarget))
                        return new(FirmwareReadbackKind.FactoryFirmwareObserved,
                            ToolkitLanguage.T(requiredTarget == FirmwareTarget.S19ProPlusHydroXilinxNand
                                ? "По этому IP отвечает заводская Bitmain S19 Pro+ Hydro (проверка после перезапуска)."
                                : "По этому IP отвечает заводская Bitmain S19k Pro (проверка после перезапуска)."));
                    // This is overwritten on every pass, so a later pass can reset it to null.
                    lastResult = ObserveUnchangedRestore(before, current);
                }
                else
                {
                    var assessed = AssessManagedFirmware(before, current, prepared);
                    if (assessed != null)
                    {
                        // Only a confirmed expected version, or a managed observation when no
                        // release was selected, ends polling early. Weaker results are kept while
                        // polling goes on until the cap.
                        if (assessed.Kind == FirmwareReadbackKind.ExpectedVersionObserved ||
                            (assessed.Kind == FirmwareReadbackKind.ManagedFirmwareObserved &&
                             prepared?.Release == null))
                            return assessed;
                        lastResult = assessed;
                    }
                }
                await Task.Delay(TimeSpan.FromSeconds(5), linked.Token);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only on the 100 s cap; caller cancellation is not caught and propagates. The
            // result may be null if no pass produced an assessment.
            log?.Write("readback", $"Readback timed out at original address {ip}; last result=" +
                (lastResult?.Kind.ToString() ?? "none"));
            return lastResult;
        }
    }

    internal static FirmwareReadbackResult? ObserveUnchangedRestore(DeviceProfile? before, DeviceProfile? current)
    {
        // Null unless both profiles exist and firmware, release and the known serial are all
        // unchanged.
        if (before == null || current == null || current.Firmware != before.Firmware ||
            current.Release != before.Release ||
            (before.Serial != null && current.Serial != before.Serial))
            return null;
        return new(FirmwareReadbackKind.UnchangedVersionObserved,
            ToolkitLanguage.F("ASIC по-прежнему сообщает {0}; возврат на Bitmain не подтверждён. Автоповтора не было.", current.DisplayFirmware), current);
    }

    // This diagnostic runs after a write. Never present equal codes as failure:
    // a same-code observation is at most an unchanged-version observation.
    internal static FirmwareReadbackResult? AssessManagedFirmware(DeviceProfile? before, DeviceProfile? current, PreparedInstall? package)
    {
        // A serial change means another device now holds this IP, so nothing is assessed.
        if (current == null || package == null || (!string.IsNullOrEmpty(before?.Serial) && before.Serial != current.Serial))
            return null;
        // The Hydro target needs both a Hydro candidate and a Hydro install release. Every other
        // target relies on CanUpdateFirmware.
        bool matchingPlatform = package.Target == FirmwareTarget.S19ProPlusHydroXilinxNand
            ? current.IsHydroCandidate && package.Release?.IsHydroInstallRelease == true
            : current.CanUpdateFirmware;
        if (!matchingPlatform) return null;
        var installedCode = current.Firmware;
        bool unchanged = string.Equals(before?.Firmware, installedCode, StringComparison.OrdinalIgnoreCase);
        // Equal release labels count as unchanged if the codes match case-insensitively, or if a
        // label exists at all. With no earlier profile and no label, the codes never match unless
        // both are null.
        if (before?.Release == current.Release && (unchanged || current.Release != null))
            return new(FirmwareReadbackKind.UnchangedVersionObserved,
                ToolkitLanguage.F("ASIC сообщает прежнюю версию {0}; запись обновления не подтверждена.", current.DisplayFirmware), current);
        var selected = package.Release;
        if (selected != null)
        {
            if (current.Release != selected)
                return new(FirmwareReadbackKind.ManagedFirmwareObserved,
                    ToolkitLanguage.F("ASIC сообщает {0}; метка выбранного выпуска {1} не подтверждена.", current.DisplayFirmware, selected.Label),
                    current);
            // The selected label is seen, but the device earlier ran unlabelled firmware whose
            // base code matches it, so the label may predate this write.
            if (before?.Release == null && selected.MatchesUpstream(before?.Firmware))
                return new(FirmwareReadbackKind.ManagedFirmwareObserved,
                    ToolkitLanguage.F("ASIC сообщает {0}, но метка до операции неизвестна; запись обновления не подтверждена.", selected.Label), current);
            return new(FirmwareReadbackKind.ExpectedVersionObserved,
                ToolkitLanguage.F("ASIC сообщает ожидаемую метку {0}.", selected.Label), current);
        }
        if (current.Release != null)
            return new(FirmwareReadbackKind.ManagedFirmwareObserved,
                ToolkitLanguage.F("ASIC сообщает {0}; одна версия базы {1} не подтверждает выбранный пакет.", current.DisplayFirmware, installedCode), current);
        if (before?.Release?.MatchesUpstream(installedCode) == true)
            return new(FirmwareReadbackKind.ManagedFirmwareObserved,
                ToolkitLanguage.F("ASIC сообщает {0} без метки drasato; запись обновления не подтверждена.", installedCode), current);
        // The reported version falls back to the package version.
        var expectedReported = package.ReportedVersion ?? package.Version;
        if (string.Equals(installedCode, expectedReported, StringComparison.OrdinalIgnoreCase))
            return new(FirmwareReadbackKind.ExpectedVersionObserved,
                ToolkitLanguage.F("ASIC отвечает с ожидаемой версией прошивки {0}.", installedCode), current);
        // The API may report only the prefix of the expected build identifier; that does not
        // confirm that the upload applied.
        var message = package.ReportedVersion == null
                      && expectedReported.StartsWith(installedCode + "-", StringComparison.OrdinalIgnoreCase)
            ? ToolkitLanguage.F(
                "ASIC отвечает с версией прошивки {0}. API не сообщает полный идентификатор сборки.",
                installedCode)
            : ToolkitLanguage.F(
                "ASIC отвечает с версией прошивки {0}. Ожидаемая версия {1} по API не подтверждена.",
                installedCode, expectedReported);
        return new(FirmwareReadbackKind.ManagedFirmwareObserved, message, current);
    }
    /// <summary>
    /// This is true only for the S19k Pro identity; a Hydro identity gives false.
    /// </summary>
    internal static bool HasStockTelemetry(string? raw) =>
        ReadStockTarget(raw) == FirmwareTarget.S19kProAmlNand;

    internal static FirmwareTarget? ReadStockTarget(string? raw)
    {
        if (raw == null) return null;
        // Malformed JSON throws JsonException here; the telemetry is expected under a lowercase
        // "version" key.
        using var document = JsonDocument.Parse(raw);
        return document.RootElement.TryGetProperty("version", out var version)
            ? ReadStockTarget(version)
            : null;
    }

    // Validate the stock endpoint directly so Digest state is per candidate.
    internal static async Task<DeviceAuthenticationStatus> AuthenticateStockAsync(
            string ip, string username, string password, CancellationToken ct, ToolkitLog? log = null,
            FirmwareTarget target = FirmwareTarget.S19kProAmlNand)
    {
        // This requires a single private address, a non-blank username and a non-empty password;
        // otherwise no request is sent.
        if (!HashCoreControl.IsSinglePrivateAddress(ip) ||
            string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            return DeviceAuthenticationStatus.Unavailable;
        using var handler = DeviceControl.DirectHandler();
        using var probe = new HttpClient(handler, false) { Timeout = TimeSpan.FromSeconds(2) };
        // Credentials are registered before any log line in this method, so their values are
        // masked.
        log?.Protect([username, password]);
        if (!await IsStockAsync(probe, ip, ct, log, target)) return DeviceAuthenticationStatus.Unavailable;
        // A fresh handler keeps the anonymous probe's connection and challenge state out of the
        // Digest attempt.
        using var authenticatedHandler = DeviceControl.DirectHandler();
        return await AuthenticateStockDigestAsync(ip, username, password, authenticatedHandler, ct, log);
    }

    internal static async Task<DeviceAuthenticationStatus> AuthenticateStockDigestAsync(
            string ip, string username, string password, SocketsHttpHandler handler,
            CancellationToken ct, ToolkitLog? log = null)
    {
        if (!HashCoreControl.IsSinglePrivateAddress(ip)) return DeviceAuthenticationStatus.Unavailable;
        var endpoint = StockMetadataEndpoint(ip);
        // A credential cache responds only to the endpoint's Digest challenge.
        var cache = new CredentialCache();
        cache.Add(endpoint, "Digest", new NetworkCredential(username, password));
        // With redirects off, a 3xx reply maps to Unavailable instead of being followed.
        handler.AllowAutoRedirect = false;
        // This mutates the caller's handler, so a handler should serve one candidate only.
        handler.Credentials = cache;
        using var client = new HttpClient(handler, false) { Timeout = TimeSpan.FromSeconds(4) };
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            using var response = await client.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, ct);
            log?.Write("http", $"GET {ip}/cgi-bin/miner_type.cgi with Digest: HTTP {(int)response.StatusCode}");
            // The handler sets the Authorization header it actually sent on the request. Without a
            // Digest header, the status code says nothing about these credentials.
            if (request.Headers.Authorization?.Scheme != "Digest")
                return DeviceAuthenticationStatus.Unavailable;
            return response.StatusCode switch
            {
                HttpStatusCode.OK => DeviceAuthenticationStatus.Accepted,
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => DeviceAuthenticationStatus.Rejected,
                _ => DeviceAuthenticationStatus.Unavailable
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
        {
            log?.Write("http", "Bitmain Digest authentication failed: " + ex.GetType().Name + ": " + ex.Message);
            return DeviceAuthenticationStatus.Unavailable;
        }
    }

    private static Uri StockMetadataEndpoint(string ip) =>
        new UriBuilder("http", ip, 80, "/cgi-bin/miner_type.cgi").Uri;

    private static async Task<bool> IsStockAsync(HttpClient client, string ip, CancellationToken ct,
        ToolkitLog? log = null, FirmwareTarget target = FirmwareTarget.S19kProAmlNand)
    {
        try
        {
            // The anonymous probe must be answered with a Digest challenge.
            using var response = await client.GetAsync(StockMetadataEndpoint(ip),
                HttpCompletionOption.ResponseHeadersRead, ct);
            log?.Write("http", $"GET {ip}/cgi-bin/miner_type.cgi: HTTP {(int)response.StatusCode}; " +
                $"Digest offered={response.Headers.WwwAuthenticate.Any(header =>
                    header.Scheme.Equals("Digest", StringComparison.OrdinalIgnoreCase))}");
            // Stock firmware must refuse anonymous access with 401 and offer Digest; any other
            // reply is not stock.
            if (response.StatusCode != HttpStatusCode.Unauthorized ||
                !response.Headers.WwwAuthenticate.Any(header =>
                    header.Scheme.Equals("Digest", StringComparison.OrdinalIgnoreCase)))
                return false;
            // The TCP/4028 version command supplies Type and CompileTime, which identify the stock model.
            using var doc = JsonDocument.Parse(await MinerProtocol.QueryAsync(ip, "version", 1200, ct));
            var tcpTarget = ReadStockTarget(doc.RootElement);
            // A stock device of a different model than the target returns false.
            var matchesTarget = tcpTarget == target;
            log?.Write("readback", $"{ip} TCP/4028 version: Bitmain stock identity={matchesTarget}");
            return matchesTarget;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or IOException or System.Net.Sockets.SocketException or JsonException or OperationCanceledException)
        {
            log?.Write("readback", $"{ip} stock check failed: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    internal static bool HasStockVersion(JsonElement root) =>
        ReadStockTarget(root) == FirmwareTarget.S19kProAmlNand;

    private static FirmwareTarget? ReadStockTarget(JsonElement root)
    {
        // Exactly one VERSION entry is accepted; an empty or multi-entry array yields null.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("VERSION", out var versions) ||
            versions.ValueKind != JsonValueKind.Array || versions.GetArrayLength() != 1) return null;
        var version = versions[0];
        if (version.ValueKind != JsonValueKind.Object) return null;
        var type = Text(version, "Type");
        // Type and a non-blank CompileTime are required, plus either a BMMiner value or a Miner
        // value starting with "uart_trans.".
        if (type is null || string.IsNullOrWhiteSpace(Text(version, "CompileTime")) ||
            (string.IsNullOrWhiteSpace(Text(version, "BMMiner")) &&
             !(Text(version, "Miner") ?? "").StartsWith("uart_trans.", StringComparison.Ordinal))) return null;
        // Whitespace is ignored; only exact model names match, not a substring.
        var model = string.Concat(type.Where(character => !char.IsWhiteSpace(character)));
        if (model.Equals("AntminerS19kPro", StringComparison.OrdinalIgnoreCase) ||
            model.Equals("S19kPro", StringComparison.OrdinalIgnoreCase)) return FirmwareTarget.S19kProAmlNand;
        // The raw type is passed, because IsHydroPlusModel does its own compaction.
        return IsHydroPlusModel(type) ? FirmwareTarget.S19ProPlusHydroXilinxNand : null;
    }

    internal static bool IsHydroPlusModel(string model)
    {
        // Whitespace, trailing dots and the Antminer prefix are ignored.
        var compact = string.Concat(model.Where(character => !char.IsWhiteSpace(character))).TrimEnd('.');
        if (compact.StartsWith("Antminer", StringComparison.OrdinalIgnoreCase))
            compact = compact[8..];
        return compact.Equals("S19Pro+Hydro", StringComparison.OrdinalIgnoreCase) ||
               compact.Equals("S19Pro+Hyd", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Non-string values such as numbers read as null.
    /// </summary>
    private static string? Text(JsonElement element, string key) =>
        element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
