using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Toolkit720;

/// <summary>Authenticated HTTP client for the public S19k Pro-compatible local API.</summary>
public sealed class DeviceControl : IDisposable
{
    private const int MaxJsonSize = 64 * 1024;
    private const string MineControlApiProfile = "720-s19kpro-aml-nand-v1";
    private const string HydroApiProfile = "720-s19pro-plus-hydro-xil-nand-v1";
    private readonly HttpClient client;
    private readonly ToolkitLog? log;
    /// <summary>
    /// This is the text for any case where the command may or may not have run on the device.
    /// </summary>
    private static string Unknown => ToolkitLanguage.T("Результат команды неизвестен. Проверьте ASIC вручную; автоповтора не было.");

    /// <summary>Uses a bounded per-request transport instead of a shared pooled connection.</summary>
    public DeviceControl()
        : this(DirectHandler(), null)
    {
    }

    /// <summary>Uses the toolkit diagnostic log for sanitized transport events.</summary>
    internal DeviceControl(ToolkitLog? log)
        : this(DirectHandler(), log)
    {
    }

    /// <summary>
    /// Redirects are not followed, so a 3xx reply is returned as-is and counts as not accepted. A
    /// zero connection lifetime keeps connections from being reused between requests.
    /// </summary>
    internal static SocketsHttpHandler DirectHandler() => new()
    {
        AllowAutoRedirect = false,
        UseProxy = false,
        UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(2),
        PooledConnectionLifetime = TimeSpan.Zero,
    };
    internal DeviceControl(HttpMessageHandler handler, ToolkitLog? log = null)
    {
        // Every call carries its own Deadline token, so the client-wide timeout is disabled so
        // that it cannot cut an upload short first.
        client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        this.log = log;
    }

    public void Dispose() => client.Dispose();

    private readonly ConcurrentDictionary<string, byte> active = new();

    /// <summary>Read-only identification used before credentials or update files are sent.</summary>
    public Task<DeviceProfile?> IdentifyAsync(string ip, CancellationToken ct)
        => IdentifyAsync(ip, TimeSpan.FromMilliseconds(1200), ct);

    internal async Task<DeviceProfile?> IdentifyAsync(string ip, TimeSpan timeout, CancellationToken ct, bool diagnostic = false)
    {
        Uri? endpoint = LocalApi(ip);
        if (endpoint == null) return null;
        DeviceProfile? profile = await IdentifyAsync(endpoint, timeout, ct, diagnostic).ConfigureAwait(false);
        // The release file is fetched only for update-capable profiles that do not already carry a
        // release.
        if (profile?.CanUpdateFirmware != true || profile.Release != null)
            return profile;
        FirmwareRelease? release = await ReadFirmwareReleaseAsync(endpoint, ct, diagnostic).ConfigureAwait(false);
        FirmwareTarget target = profile.IsHydroCandidate ? FirmwareTarget.S19ProPlusHydroXilinxNand : FirmwareTarget.S19kProAmlNand;
        // The release is attached only if its target matches the Hydro or S19k Pro profile and it
        // matches the upstream firmware; otherwise the bare profile is returned.
        return release?.Target == target && release.MatchesUpstream(profile.Firmware)
            ? profile with { Release = release } : profile;
    }

    private async Task<FirmwareRelease?> ReadFirmwareReleaseAsync(Uri endpoint, CancellationToken ct, bool diagnostic)
    {
        using var deadline = Deadline(TimeSpan.FromMilliseconds(650), ct);
        try
        {
            using HttpRequestMessage request = Request(HttpMethod.Get, endpoint, "/720-release.json");
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using HttpResponseMessage response = await SendAsync(request, deadline.Token).ConfigureAwait(false);
            if (diagnostic)
                log?.Write("http", $"GET {endpoint.Host}/720-release.json: HTTP {(int)response.StatusCode}");
            // An HTML page is not read as release data, even with HTTP 200.
            if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentType?.MediaType == "text/html")
                return null;
            using JsonDocument document = await ReadJsonAsync(response, deadline.Token, FirmwareRelease.MaxSize).ConfigureAwait(false);
            return FirmwareRelease.Parse(document.RootElement);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (IsTransportFailure(e))
        {
            if (diagnostic)
                log?.Write("http", $"{endpoint.Host} /720-release.json failed: {e.GetType().Name}: {e.Message}");
            return null;
        }
    }

    internal async Task<DeviceAuthenticationStatus> AuthenticateRestoreAsync(string ip, DeviceProfile expected, string password, CancellationToken ct)
    {
        Uri? endpoint = LocalApi(ip);
        if (endpoint is null || !expected.CanRestoreStock || string.IsNullOrEmpty(password))
        {
            log?.Write("preflight", $"Restore refused before identification: target={ip}; compatible={expected.CanRestoreStock}; hasCredential={!string.IsNullOrEmpty(password)}");
            return DeviceAuthenticationStatus.Unavailable;
        }
        log?.Protect(password);
        DeviceProfile? identity = await IdentifyAsync(ip, TimeSpan.FromSeconds(3), ct, true).ConfigureAwait(false);
        // The password is sent only if a fresh identification still reports restore support and
        // the same firmware and release, plus the same serial when one was selected.
        if (identity?.CanRestoreStock != true || identity.Firmware != expected.Firmware
            || identity.Release != expected.Release
            || expected.Serial is { } serial && identity.Serial != serial)
        {
            log?.Write("preflight", "Restore refused: " + ip + " identity or firmware no longer matches selected device");
            return DeviceAuthenticationStatus.Unavailable;
        }
        try { return (await UnlockAsync(endpoint, password, ct).ConfigureAwait(false)).Status; }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (IsTransportFailure(e))
        {
            log?.Write("preflight", $"{ip} /api/v1/unlock failed: {e.GetType().Name}: {e.Message}");
            return DeviceAuthenticationStatus.Unavailable;
        }
    }

    /// <summary>Sends a device command after a fresh device identification.</summary>
    public Task<DeviceCommandResult> ExecuteAsync(
        string ip, DeviceAction action, string password, string? packagePath, bool keepSettings, CancellationToken ct)
        => ExecuteAsync(ip, action, password, packagePath, keepSettings, ct, null);

    internal Task<DeviceCommandResult> RestoreMineControlAsync(
        string ip, DeviceProfile expected, string password, CancellationToken ct)
        => ExecuteAsync(ip, DeviceAction.RestoreStock, password, null, false, ct, expected);

    /// <summary>Registers a local Hydro touch panel with the selected neighboring ASIC and returns a RAM-only ticket.</summary>
    internal async Task<(DeviceAuthenticationStatus Status, string? Ticket)> PairHydroPanelAsync(
        string ip, DeviceProfile expected, string password, CancellationToken ct)
    {
        Uri? endpoint = LocalApi(ip);
        if (endpoint is null || !expected.CanPairHydroPanel || string.IsNullOrEmpty(password))
            return (DeviceAuthenticationStatus.Unavailable, null);
        log?.Protect(password);
        try
        {
            DeviceProfile? identity = await IdentifyAsync(
                ip, TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
            if (identity?.CanPairHydroPanel != true
                || identity.Release != expected.Release || identity.Serial != expected.Serial)
                return (DeviceAuthenticationStatus.Unavailable, null);
            var (authentication, token, _) = await UnlockAsync(endpoint, password, ct).ConfigureAwait(false);
            if (token == null) return (authentication, null);
            using var deadline = Deadline(TimeSpan.FromSeconds(5), ct);
            using HttpRequestMessage request = Request(HttpMethod.Post, endpoint, "/api/720/panel/pair");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("X-720-Panel", "1");
            request.Content = new ByteArrayContent([]);
            using HttpResponseMessage response = await SendAsync(request, deadline.Token).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.OK) return (DeviceAuthenticationStatus.Unavailable, null);
            using JsonDocument document = await ReadJsonAsync(response, deadline.Token).ConfigureAwait(false);
            string? ticket = ReadString(document.RootElement, "ticket", 64);
            // The ticket must be exactly 64 lowercase hex characters; uppercase hex is rejected.
            if (ticket is not { Length: 64 } || ticket.Any(static c => !char.IsAsciiDigit(c) && c is not (>= 'a' and <= 'f')))
                return (DeviceAuthenticationStatus.Unavailable, null);
            // The ticket is registered for log masking only after it passes validation.
            log?.Protect(ticket);
            return (DeviceAuthenticationStatus.Accepted, ticket);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (IsTransportFailure(e))
        { return (DeviceAuthenticationStatus.Unavailable, null); }
    }

    private async Task<DeviceCommandResult> ExecuteAsync(
        string ip, DeviceAction action, string password, string? packagePath, bool keepSettings,
        CancellationToken ct, DeviceProfile? expected)
    {
        Uri? endpoint = LocalApi(ip);
        if (endpoint == null)
            return new DeviceCommandResult(false, ToolkitLanguage.T("Допустим только частный IPv4-адрес ASIC."));
        if (string.IsNullOrEmpty(password))
            return new DeviceCommandResult(false, ToolkitLanguage.T("Укажите пароль ASIC."));
        if (expected != null && !expected.CanRestoreDirectly)
            return new DeviceCommandResult(false, ToolkitLanguage.T("Не удалось подтвердить совместимый API устройства; пароль не отправлен."));
        log?.Protect(password);

        string route = action switch
        {
            DeviceAction.Reboot => "system/reboot",
            DeviceAction.StopMining => "mining/stop",
            DeviceAction.UpdateFirmware => "firmware/update",
            DeviceAction.RestoreStock => "firmware/remove",
            _ => throw new ArgumentOutOfRangeException(nameof(action)),
        };
        // Only one command per IP string may run at a time; the finally block always removes the
        // entry, including on the early returns inside the try.
        if (!active.TryAdd(ip, 0))
            return new DeviceCommandResult(false, ToolkitLanguage.T("Для этого ASIC уже выполняется команда."));
        FileStream? package = null;
        bool commandStarted = false;
        try
        {
            ct.ThrowIfCancellationRequested();
            FirmwarePackage? packageInfo = null;
            if (action == DeviceAction.UpdateFirmware)
            {
                if (packagePath == null || !InstallPackage.TryDescribe(packagePath, out packageInfo)
                    || packageInfo.FirstInstall
                    || packageInfo.Target != FirmwareTarget.S19kProAmlNand)
                    return new DeviceCommandResult(false, ToolkitLanguage.T("Выберите пакет обновления S19k Pro / AML / NAND (*-update.tar.gz), а не пакет первой установки."));
                package = OpenUpdateArchive(packagePath);
                if (package == null)
                    return new DeviceCommandResult(false, ToolkitLanguage.T("Файл недоступен или не похож на пакет обновления (fw.tar.gz внутри)."));
            }
            // Without an expected profile the endpoint overload is used, which skips the release
            // fallback and diagnostics; the restore flow uses the ip overload with diagnostic
            // logging.
            DeviceProfile? identity = expected == null
                ? await IdentifyAsync(endpoint, TimeSpan.FromSeconds(3), ct).ConfigureAwait(false)
                : await IdentifyAsync(ip, TimeSpan.FromSeconds(3), ct, true).ConfigureAwait(false);
            if (expected != null)
            {
                // Serial and release must match exactly; a null serial matches only another null
                // serial.
                if (identity?.CanRestoreDirectly != true || identity.Serial != expected.Serial
                    || identity.Release != expected.Release)
                {
                    log?.Write("preflight", "Direct restore refused: " + endpoint.Host +
                        " identity or release no longer matches selected ASIC");
                    return new DeviceCommandResult(false, ToolkitLanguage.T("Модель, серийный номер или прошивка ASIC больше не совпадают с выбранным устройством. Команда не отправлена."));
                }
                log?.Write("preflight", $"Direct restore identity confirmed: target={endpoint.Host}; release={identity.DisplayFirmware}; serialReported={identity.Serial != null}");
            }
            if (identity == null)
                return new DeviceCommandResult(false, ToolkitLanguage.T("Не удалось подтвердить совместимый API устройства; пароль не отправлен."));
            if (identity.IsHydroCandidate)
            {
                // A Hydro device only accepts stock restore, and only through the restore flow
                // whose expected profile allows it, so the public ExecuteAsync never sends a
                // command to a Hydro.
                if (action != DeviceAction.RestoreStock || expected?.CanRestoreHydro != true)
                    return new DeviceCommandResult(false, ToolkitLanguage.T("Для этого профиля Hydro команда не поддерживается; запрос не отправлен."));
            }
            if (action == DeviceAction.UpdateFirmware && !identity.CanUpdateFirmware)
                return new DeviceCommandResult(false, ToolkitLanguage.T("Для операции требуется S19k Pro / AML / NAND; пароль не отправлен."));
            if (action == DeviceAction.RestoreStock && !identity.CanRestoreStock)
                return new DeviceCommandResult(false, ToolkitLanguage.T("Возврат проверен только для API 1.2.6 на S19k Pro / AML / NAND; пароль не отправлен."));
            var (authentication, token, unlockError) = await UnlockAsync(endpoint, password, ct).ConfigureAwait(false);
            if (token is null)
            {
                // The authentication status is only reported to the restore flow; public callers
                // see just the error text.
                return new DeviceCommandResult(false, unlockError) with
                {
                    Authentication = expected is null ? null : authentication
                };
            }
            using HttpRequestMessage request = Request(HttpMethod.Post, endpoint, route);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (package != null && packageInfo != null)
            {
                var multipart = new MultipartFormDataContent();
                request.Content = multipart;
                multipart.Add(new StringContent(keepSettings ? "true" : "false"), "keep_settings");
                var file = new StreamContent(package);
                file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                multipart.Add(file, "file", packageInfo.FileName);
            }
            else request.Content = new ByteArrayContent([]);
            // A firmware upload gets five minutes; every other command gets 45 seconds.
            TimeSpan timeout = action == DeviceAction.UpdateFirmware ? TimeSpan.FromMinutes(5) : TimeSpan.FromSeconds(45);
            using var deadline = Deadline(timeout, ct);
            // This is the last point where cancellation is rethrown to the caller; a cancellation
            // after it is turned into a result by the transport catch.
            ct.ThrowIfCancellationRequested();
            // From here on the POST may already have reached the device, so any failure or
            // cancellation is reported as an unknown result with no automatic retry instead of
            // being rethrown.
            commandStarted = true;
            using HttpResponseMessage reply = await SendAsync(request, deadline.Token).ConfigureAwait(false);
            log?.Write("command", $"POST {endpoint.Host}/api/v1/{route}: HTTP {(int)reply.StatusCode}");
            var result = await ReadCommandReplyAsync(reply, action, deadline.Token).ConfigureAwait(false);
            // Readback is requested for 2xx and 5xx replies, where the device may have acted; 3xx
            // and 4xx replies are treated as refusals that changed nothing.
            return expected is null ? result : result with
            {
                Authentication = authentication,
                NeedsReadback = (int)reply.StatusCode is < 300 or >= 500
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested && !commandStarted)
        { throw; }
        catch (Exception e) when (IsTransportFailure(e))
        {
            log?.Write("command", $"{action} target={endpoint.Host}; commandStarted={commandStarted}; {e.GetType().Name}: {e.Message}");
            return new DeviceCommandResult(false, commandStarted ? Unknown : ToolkitLanguage.T("Нет корректного ответа при авторизации. Команда не отправлена.")) with
            {
                Authentication = expected is null
                    ? null : commandStarted ? DeviceAuthenticationStatus.Accepted : DeviceAuthenticationStatus.Unavailable,
                NeedsReadback = expected is not null && commandStarted
            };
        }
        finally
        {
            package?.Dispose();
            active.TryRemove(ip, out _);
        }
    }

    private async Task<(DeviceAuthenticationStatus Status, string? Token, string Error)> UnlockAsync(
        Uri endpoint, string password, CancellationToken ct)
    {
        using var deadline = Deadline(TimeSpan.FromSeconds(5), ct);
        using HttpRequestMessage request = Request(HttpMethod.Post, endpoint, "unlock");
        request.Content = new StringContent(
            JsonSerializer.Serialize(new { pw = password }), Encoding.UTF8, "application/json");
        using HttpResponseMessage login = await SendAsync(request, deadline.Token).ConfigureAwait(false);
        log?.Write("http", $"POST {endpoint.Host}/api/v1/unlock: HTTP {(int)login.StatusCode}");
        // 401 and 403 mean the password was refused; 429 is a temporary lockout and is reported as
        // unavailable, not rejected.
        if (login.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            return (DeviceAuthenticationStatus.Rejected, null, ToolkitLanguage.T("ASIC не принял пароль."));
        if (login.StatusCode == HttpStatusCode.TooManyRequests)
            return (DeviceAuthenticationStatus.Unavailable, null, ToolkitLanguage.T("Вход временно заблокирован ASIC. Команда не отправлена."));
        if (login.StatusCode != HttpStatusCode.OK)
            return (DeviceAuthenticationStatus.Unavailable, null, ToolkitLanguage.F("Авторизация не удалась (HTTP {0}). Команда не отправлена.", (int)login.StatusCode));
        using JsonDocument document = await ReadJsonAsync(login, deadline.Token).ConfigureAwait(false);
        string? token = ReadString(document.RootElement, "token", 8 * 1024);
        // The token is limited to letters, digits and .-_~+/= so that it can go into a Bearer
        // header; anything else is treated as no token.
        if (token == null || token.Any(static c => !char.IsAsciiLetterOrDigit(c) && ".-_~+/=".IndexOf(c) < 0))
        {
            log?.Write("http", endpoint.Host + " /api/v1/unlock did not return a valid session token");
            return (DeviceAuthenticationStatus.Unavailable, null,
                ToolkitLanguage.T("ASIC не вернул корректный токен. Команда не отправлена."));
        }
        // The token is masked in the log before any later request can write it.
        log?.Protect(token);
        return (DeviceAuthenticationStatus.Accepted, token, "");
    }

    private async Task<DeviceProfile?> IdentifyAsync(Uri endpoint, TimeSpan timeout, CancellationToken ct, bool diagnostic = false)
    {
        using var deadline = Deadline(timeout, ct);
        try
        {
            using HttpRequestMessage request = Request(HttpMethod.Get, endpoint, "info");
            using HttpResponseMessage response = await SendAsync(request, deadline.Token).ConfigureAwait(false);
            if (diagnostic)
                log?.Write("http", $"GET {endpoint.Host}/api/v1/info: HTTP {(int)response.StatusCode}");
            if (response.StatusCode != HttpStatusCode.OK)
                return null;
            using JsonDocument document = await ReadJsonAsync(response, deadline.Token).ConfigureAwait(false);
            JsonElement root = document.RootElement;
            string? family = ReadString(root, "fw_name", 32);
            bool managed = family == "720";
            bool hasProfile = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("api_profile", out _);
            string? apiProfile = hasProfile ? ReadString(root, "api_profile", 64) : null;
            bool hydroProfile = apiProfile == HydroApiProfile;
            // With an api_profile the body must be fw_name "720" with unique keys and one of the
            // two known profiles. Any mismatch fails identification rather than falling back.
            bool malformedProfile = hasProfile && (!managed || !FirmwareRelease.UniqueObject(root) ||
                                                   apiProfile is not (MineControlApiProfile or HydroApiProfile));
            // A profiled build must also report build_name "720" and must not carry
            // api_compatibility.
            if (hasProfile && (malformedProfile || ReadString(root, "build_name", 32) != "720" || root.TryGetProperty("api_compatibility", out _)))
                return null;
            // Only 720, Vnish and HashCore are accepted; the last two are compared
            // case-insensitively.
            if (!managed && !string.Equals(family, "Vnish", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(family, "HashCore", StringComparison.OrdinalIgnoreCase))
            {
                if (diagnostic) log?.Write("http", endpoint.Host + ": unrecognized managed firmware family=" + family);
                return null;
            }
            string? miner = ReadString(root, "miner", 100);
            string? model = ReadString(root, "model", 64)?.ToLowerInvariant();
            string? firmware = ReadString(root, "fw_version", 64);
            string? effectiveFirmware = firmware;
            if (hasProfile)
            {
                if (miner != (hydroProfile ? "Antminer S19 Pro+ Hydro" : "Antminer S19k Pro")) return null;
                // For profiled builds the effective firmware is fixed to the upstream version the
                // profile targets, not the reported fw_version.
                effectiveFirmware = hydroProfile ? FirmwareRelease.HydroBaseVersion : "1.2.6";
            }
            else if (managed)
            {
                // An unprofiled 720 build must declare Vnish compatibility, and that version
                // becomes the effective firmware.
                if (!root.TryGetProperty("api_compatibility", out JsonElement compatibility) ||
                    !string.Equals(ReadString(compatibility, "family", 32), "Vnish", StringComparison.OrdinalIgnoreCase))
                    return null;
                effectiveFirmware = ReadString(compatibility, "version", 64);
            }
            string? platform = ReadString(root, "platform", 8)?.ToLowerInvariant();
            string? installType = ReadString(root, "install_type", 8)?.ToLowerInvariant();
            // This is a non-secret model/platform diagnostic. It deliberately does not
            // print serials, tickets or any command material.
            if (diagnostic)
                log?.Write("http", $"{endpoint.Host} identity: family={family}; model={model}; firmware={firmware}; platform={platform}; storage={installType}");
            // Every field is required, and platform and storage must come from these fixed lists;
            // otherwise the device is not identified.
            if (miner is null || model is null || firmware is null || effectiveFirmware is null
                || platform is not ("aml" or "bb" or "cv" or "stm" or "xil")
                || installType is not ("nand" or "sd"))
                return null;
            DeviceProfile profileResult = new(miner, effectiveFirmware, platform)
            {
                ModelCode = model,
                InstallType = installType,
                Serial = ReadString(root, "serial", 80),
            };
            // Third-party firmware is returned without a release check.
            if (!managed) return profileResult;
            if (hydroProfile
                ? model != "s19pro-plus-hydro" || platform != "xil" || installType != "nand"
                : !profileResult.CanUpdateFirmware)
                return null;
            // The release read has its own 650 ms limit inside the remaining identification
            // deadline.
            FirmwareRelease? release = await ReadFirmwareReleaseAsync(endpoint, deadline.Token, diagnostic).ConfigureAwait(false);
            FirmwareTarget target = hydroProfile ? FirmwareTarget.S19ProPlusHydroXilinxNand : FirmwareTarget.S19kProAmlNand;
            // A managed build with no matching release is not identified at all. The release
            // version must equal fw_version, and for profiled builds its upstream version must
            // equal the fixed effective firmware.
            return release?.Version == firmware && release.Target == target
                   && (hasProfile ? release.UpstreamVersion == effectiveFirmware : release.MatchesUpstream(effectiveFirmware))
                ? profileResult with { Release = release } : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (IsTransportFailure(e))
        {
            if (diagnostic)
                log?.Write("http", $"{endpoint.Host} /api/v1/info failed: {e.GetType().Name}: {e.Message}");
            return null;
        }
    }

    private static async Task<DeviceCommandResult> ReadCommandReplyAsync(
        HttpResponseMessage reply, DeviceAction action, CancellationToken ct)
    {
        if (reply.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            return new DeviceCommandResult(false, ToolkitLanguage.T("ASIC отклонил авторизацию команды."));
        if (action == DeviceAction.RestoreStock && reply.StatusCode == HttpStatusCode.BadRequest)
            return new DeviceCommandResult(false, ToolkitLanguage.T("ASIC отклонил возврат к штатной прошивке (HTTP 400)."));
        if ((int)reply.StatusCode is >= 300 and < 500)
            return new DeviceCommandResult(false, ToolkitLanguage.F("ASIC не принял команду (HTTP {0}).", (int)reply.StatusCode));
        if (reply.StatusCode != HttpStatusCode.OK)
            return new DeviceCommandResult(false, $"HTTP {(int)reply.StatusCode}. {Unknown}");
        if (action == DeviceAction.StopMining)
        {
            using Stream body = await reply.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // Stop counts as accepted only when the 200 body is empty; reading one byte is enough
            // to tell.
            return await body.ReadAsync(new byte[1], ct).ConfigureAwait(false) == 0
                ? new DeviceCommandResult(true, ToolkitLanguage.T("ASIC принял остановку майнинга; питание не отключается."))
                : new DeviceCommandResult(false, Unknown);
        }
        using JsonDocument document = await ReadJsonAsync(reply, ct).ConfigureAwait(false);
        // Success requires a non-negative integer "after", for example {"after": 10} gives a
        // 10-second reboot notice.
        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("after", out JsonElement after)
            || after.ValueKind != JsonValueKind.Number || !after.TryGetInt64(out long seconds) || seconds < 0)
            return new DeviceCommandResult(false, Unknown);
        return new DeviceCommandResult(true,
            ToolkitLanguage.F("ASIC ответил: перезагрузка через {0} сек. Проверьте результат после запуска.", seconds));
    }

    private static Uri? LocalApi(string ip)
    {
        if (!IPAddress.TryParse(ip, out IPAddress? parsed) || ip != parsed.ToString())
            return null;
        try
        {
            // Validation.Expand must yield exactly one entry; an ArgumentException from it also
            // rejects the address.
            if (Validation.Expand(ip).Count != 1) return null;
        }
        catch (ArgumentException) { return null; }
        return new UriBuilder("http", ip, 80, "/api/v1/").Uri;
    }

    private static HttpRequestMessage Request(HttpMethod method, Uri endpoint, string route)
        => new(method, new Uri(endpoint, route))
        {
            Headers =
            {
                Accept = { new MediaTypeWithQualityHeaderValue("application/json") },
                ConnectionClose = true,
            },
        };

    private static FileStream? OpenUpdateArchive(string path)
    {
        FileStream? stream = null;
        try
        {
            stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Archives over 256 MiB or without the update header are refused; the header check
            // moves the stream, so it is rewound before upload.
            if (stream.Length > InstallPackage.MaxSize || !InstallPackage.HasUpdateHeader(stream))
            {
                stream.Dispose();
                return null;
            }
            stream.Position = 0;
            return stream;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            stream?.Dispose();
            return null;
        }
    }

    private Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        // Reading the body stays within the same deadline after headers have arrived.
        => client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);

    private static CancellationTokenSource Deadline(TimeSpan timeout, CancellationToken ct)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(ct);
        source.CancelAfter(timeout);
        return source;
    }

    private static async Task<JsonDocument> ReadJsonAsync(
        HttpResponseMessage response, CancellationToken ct, int maxSize = MaxJsonSize)
    {
        // Content-Length is checked first, but the streamed count below still applies when the
        // header is absent or understated.
        if (response.Content.Headers.ContentLength > maxSize)
            throw new IOException(ToolkitLanguage.T("Ответ API превышает допустимый размер."));
        using Stream stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var data = new MemoryStream();
        var buffer = new byte[4096];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) != 0)
        {
            if (data.Length + read > maxSize)
                throw new IOException(ToolkitLanguage.T("Ответ API превышает допустимый размер."));
            data.Write(buffer, 0, read);
        }
        // GetBuffer avoids a copy; the slice limits parsing to the bytes actually written.
        return JsonDocument.Parse(data.GetBuffer().AsMemory(0, (int)data.Length));
    }

    private static string? ReadString(JsonElement root, string key, int maxLength)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(key, out JsonElement value)
            || value.ValueKind != JsonValueKind.String)
            return null;
        try
        {
            string? text = value.GetString();
            // Empty, whitespace-only, overlong or control-character strings are all treated as
            // missing.
            return !string.IsNullOrWhiteSpace(text) && text.Length <= maxLength && !text.Any(char.IsControl) ? text : null;
        }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// OperationCanceledException covers the per-call deadlines; callers rethrow the caller's own
    /// cancellation in an earlier catch.
    /// </summary>
    private static bool IsTransportFailure(Exception exception)
        => exception is HttpRequestException or IOException or JsonException or OperationCanceledException;
}
