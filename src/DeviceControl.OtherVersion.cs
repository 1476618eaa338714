/*
 * Sends commands to a device's local HTTP API and first identifies the device, so the password is
 * only sent after the device is confirmed compatible. A command runs in this order: check the
 * inputs, take a per-address lock, optionally open the update archive, identify the device, unlock
 * with the password to get a bearer token, post the command, then read the reply. One HttpClient
 * is shared, and each step gets its own deadline linked to the caller's token. The `active` set
 * allows one command per address at a time. A command is never retried: once it may have been
 * sent, any transport failure is reported as an unknown outcome.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Toolkit720;

public sealed class DeviceControl : IDisposable
{
    /// <summary>
    /// Uses DirectHandler; the internal constructor lets any other handler be supplied.
    /// </summary>
    public DeviceControl() : this(DirectHandler()) { }
    /// <summary>
    /// Redirects, proxies and cookies are off, and the connect timeout is 2 s. A zero
    /// PooledConnectionLifetime stops pooled connections from being reused.
    /// </summary>
    internal static SocketsHttpHandler DirectHandler() => new()
    {
        AllowAutoRedirect = false, UseProxy = false, UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(2), PooledConnectionLifetime = TimeSpan.Zero
    };
    /// <summary>
    /// Default byte cap for JSON bodies in ReadJsonAsync: 64 × 1024 = 65536 bytes.
    /// </summary>
    const int MaxJsonSize = 64 * 1024;
    /// <summary>
    /// Message for any case where the command may have reached the device but its outcome cannot be
    /// confirmed.
    /// </summary>
    const string Unknown = "Результат команды неизвестен. Проверьте ASIC вручную; автоповтора не было.";
    /// <summary>
    /// Timeout is infinite because each call's Deadline source governs the time instead.
    /// </summary>
    readonly HttpClient client;
    /// <summary>
    /// Keys are the addresses with a command in progress; the byte value is unused. A key is added
    /// at the start of ExecuteAsync and removed in its finally block.
    /// </summary>
    readonly ConcurrentDictionary<string, byte> active = new();
    internal DeviceControl(HttpMessageHandler handler)
        => client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    public void Dispose() => client.Dispose();

    public Task<DeviceProfile?> IdentifyAsync(string ip, CancellationToken ct)
        => IdentifyAsync(ip, TimeSpan.FromMilliseconds(1200), ct);
    /// <summary>
    /// Returns null for a rejected address or an unrecognised device. A release descriptor is only
    /// looked up for profiles that can update firmware.
    /// </summary>
    internal async Task<DeviceProfile?> IdentifyAsync(string ip, TimeSpan timeout, CancellationToken ct)
    {
        var endpoint = LocalApi(ip);
        if (endpoint is null) return null;
        var profile = await IdentifyAsync(endpoint, timeout, ct);
        if (profile?.CanUpdateFirmware != true) return profile;
        var release = await ReadFirmwareReleaseAsync(endpoint, ct);
        // Keep the ASIC's exact API version unless upstream proves it matches
        // this build or package; never relabel a close minor version as current.
        return release?.MatchesUpstream(profile.Firmware) == true
            ? profile with { Release = release }
            : profile;
    }

    /// <summary>
    /// Has its own 650 ms deadline. Returns null on a non-200 status, an HTML body, a transport or
    /// JSON failure, or a timeout; only cancellation by the caller propagates.
    /// </summary>
    async Task<FirmwareRelease?> ReadFirmwareReleaseAsync(Uri endpoint, CancellationToken ct)
    {
        using var deadline = Deadline(TimeSpan.FromMilliseconds(650), ct);
        try
        {
            // The leading slash makes the route resolve against the host root rather than under
            // /api/v1/.
            using var request = Request(HttpMethod.Get, endpoint, "/drasato-release.json");
            // Stock/unknown 1.2.6 builds intentionally do not serve or cache a
            // release descriptor; a stale copy must never label that firmware.
            request.Headers.CacheControl = new() { NoCache = true };
            using var response = await SendAsync(request, deadline.Token);
            // A 200 reply with an HTML media type counts as no descriptor instead of being parsed.
            if (response.StatusCode != HttpStatusCode.OK
                || response.Content.Headers.ContentType?.MediaType == "text/html")
                return null;
            // The descriptor is capped at 4096 bytes, not the default 64 KiB.
            using var document = await ReadJsonAsync(response, deadline.Token, 4096);
            return FirmwareRelease.Parse(document.RootElement);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception x) when (IsTransportFailure(x)) { return null; }
    }

    /// <summary>
    /// Gives a failed DeviceCommandResult for rejected input instead of throwing. It throws only
    /// for an unknown action, or when the caller cancels before the command is sent.
    /// </summary>
    public async Task<DeviceCommandResult> ExecuteAsync(
        string ip, DeviceAction action, string? password, string? packagePath, bool keepSettings,
        CancellationToken ct)
    {
        var endpoint = LocalApi(ip);
        if (endpoint is null) return new(false, "Допустим только частный IPv4-адрес ASIC.");
        if (string.IsNullOrEmpty(password)) return new(false, "Укажите пароль ASIC.");
        // An unmapped action throws before the lock is taken, so the lock needs no cleanup.
        var route = action switch
        {
            DeviceAction.Reboot => "system/reboot",
            DeviceAction.StopMining => "mining/stop",
            DeviceAction.UpdateFirmware => "firmware/update",
            DeviceAction.RestoreStock => "firmware/remove",
            _ => throw new ArgumentOutOfRangeException(nameof(action))
        };

        // LocalApi accepts only the canonical text of an address, so one device always maps to one
        // key. A second concurrent call returns at once without contacting the device.
        if (!active.TryAdd(ip, 0)) return new(false, "Для этого ASIC уже выполняется команда.");
        FileStream? archive = null;
        // Separates failures before sending, which can be reported as "not sent", from failures
        // after sending, which are reported as Unknown.
        var commandStarted = false;
        try
        {
            ct.ThrowIfCancellationRequested();
            FirmwarePackage? firmwarePackage = null;
            if (action == DeviceAction.UpdateFirmware)
            {
                // Requires a path, a package that InstallPackage can describe, and a package that
                // is not a first-install one.
                if (packagePath is null || !InstallPackage.TryDescribe(packagePath, out firmwarePackage)
                    || firmwarePackage.FirstInstall)
                    return new(false,
                        "Выберите пакет обновления S19k Pro / AML / NAND (*-update.tar.gz), а не пакет первой установки.");
                archive = OpenUpdateArchive(packagePath);
                if (archive is null)
                    return new(false,
                        "Файл недоступен или не похож на пакет обновления (fw.tar.gz внутри).");
            }

            // Gets 3 s instead of the default 1200 ms. Every check here runs before the password
            // leaves the process.
            var profile = await IdentifyAsync(endpoint, TimeSpan.FromSeconds(3), ct);
            if (profile is null)
                return new(false, "Не удалось подтвердить совместимый API устройства; пароль не отправлен.");
            if (action == DeviceAction.UpdateFirmware && !profile.CanUpdateFirmware)
                return new(false, "Для операции требуется S19k Pro / AML / NAND; пароль не отправлен.");
            if (action == DeviceAction.RestoreStock && !profile.CanRestoreStock)
                return new(false, "Возврат проверен только для API 1.2.6 на S19k Pro / AML / NAND; пароль не отправлен.");

            string? token;
            // The block disposes the login response and its 5 s deadline before the command is
            // built.
            using (var unlockDeadline = Deadline(TimeSpan.FromSeconds(5), ct))
            {
                using var unlock = Request(HttpMethod.Post, endpoint, "unlock");
                unlock.Content = new StringContent(
                    JsonSerializer.Serialize(new { pw = password }), Encoding.UTF8, "application/json");
                using var login = await SendAsync(unlock, unlockDeadline.Token);
                if (login.StatusCode != HttpStatusCode.OK)
                    return new(false, login.StatusCode switch
                    {
                        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "ASIC не принял пароль.",
                        HttpStatusCode.TooManyRequests => "Вход временно заблокирован ASIC. Команда не отправлена.",
                        _ => $"Авторизация не удалась (HTTP {(int)login.StatusCode}). Команда не отправлена."
                    });
                using var session = await ReadJsonAsync(login, unlockDeadline.Token);
                token = ReadString(session.RootElement, "token", 8192);
                // ReadString already limits the token to 8192 characters. This check also limits
                // it to letters, digits and .-_~+/=, the token68 characters allowed in a Bearer
                // header.
                if (token is null || !token.All(static c => char.IsAsciiLetterOrDigit(c) || ".-_~+/=".Contains(c)))
                    return new(false, "ASIC не вернул корректный токен. Команда не отправлена.");
            }

            using var command = Request(HttpMethod.Post, endpoint, route);
            command.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Builds a multipart body with a keep_settings field of "true" or "false" and a file
            // part that streams the archive from position 0.
            if (archive is not null && firmwarePackage is not null)
            {
                var data = new MultipartFormDataContent();
                command.Content = data;
                data.Add(new StringContent(keepSettings ? "true" : "false"), "keep_settings");
                var file = new StreamContent(archive);
                file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                data.Add(file, "file", firmwarePackage.FileName);
            }
            else command.Content = new ByteArrayContent([]);
            // Firmware upload allows 5 minutes; the other commands allow 45 s.
            using var commandDeadline = Deadline(
                action == DeviceAction.UpdateFirmware ? TimeSpan.FromMinutes(5) : TimeSpan.FromSeconds(45), ct);
            // Last point where caller cancellation throws. After commandStarted is set, cancelling
            // during the send falls through to the transport filter and returns Unknown.
            ct.ThrowIfCancellationRequested();
            commandStarted = true;
            using var reply = await SendAsync(command, commandDeadline.Token);
            return await ReadCommandReplyAsync(reply, action, commandDeadline.Token);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested && !commandStarted) { throw; }
        catch (Exception x) when (IsTransportFailure(x))
        {
            // Before the send, failures not caught inside IdentifyAsync come mostly from the
            // unlock step.
            return new(false, commandStarted ? Unknown : "Нет корректного ответа при авторизации. Команда не отправлена.");
        }
        finally { archive?.Dispose(); active.TryRemove(ip, out _); }
    }

    /// <summary>
    /// A device counts as identified only on a 200 reply whose fw_name is one of two accepted names
    /// (case-insensitive). It also needs miner, model and fw_version, a listed platform, and an
    /// install type of nand or sd. Model code, platform and install type are lowercased, firmware
    /// stays exact, and serial is optional.
    /// </summary>
    async Task<DeviceProfile?> IdentifyAsync(Uri endpoint, TimeSpan timeout, CancellationToken ct)
    {
        using var deadline = Deadline(timeout, ct);
        try
        {
            using var request = Request(HttpMethod.Get, endpoint, "info");
            using var response = await SendAsync(request, deadline.Token);
            if (response.StatusCode != HttpStatusCode.OK) return null;
            using var document = await ReadJsonAsync(response, deadline.Token);
            var root = document.RootElement;
            var firmwareKind = ReadString(root, "fw_name", 32);
            if (!string.Equals(firmwareKind, "Vnish", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(firmwareKind, "HashCore", StringComparison.OrdinalIgnoreCase))
                return null;
            var model = ReadString(root, "miner", 100);
            var modelCode = ReadString(root, "model", 64)?.ToLowerInvariant();
            var firmware = ReadString(root, "fw_version", 64);
            var platform = ReadString(root, "platform", 8)?.ToLowerInvariant();
            var installType = ReadString(root, "install_type", 8)?.ToLowerInvariant();
            if (model is null || modelCode is null || firmware is null
                || platform is not ("aml" or "bb" or "cv" or "stm" or "xil")
                || installType is not ("nand" or "sd"))
                return null;
            return new DeviceProfile(model, firmware, platform)
            {
                ModelCode = modelCode, InstallType = installType, Serial = ReadString(root, "serial", 80)
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception x) when (IsTransportFailure(x)) { return null; }
    }

    /// <summary>
    /// Returns the open stream only for a file of at most 256 MiB (268435456 bytes) that passes
    /// HasUpdateHeader. Position is reset to 0 so the upload starts from the first byte, whatever
    /// the header check read. The listed exceptions give null after disposing the stream.
    /// </summary>
    static FileStream? OpenUpdateArchive(string path)
    {
        FileStream? archive = null;
        try
        {
            archive = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            const long maxPackage = 256L * 1024 * 1024;
            if (archive.Length > maxPackage || !InstallPackage.HasUpdateHeader(archive))
            {
                archive.Dispose();
                return null;
            }
            archive.Position = 0;
            return archive;
        }
        catch (Exception x) when (x is IOException or InvalidDataException
            or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            archive?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Checks run in order: 401/403, then 400 for a restore, then any other 3xx/4xx as a definite
    /// refusal. Any status other than 200 left after that, such as 204 or 500, is Unknown.
    /// </summary>
    static async Task<DeviceCommandResult> ReadCommandReplyAsync(
        HttpResponseMessage reply, DeviceAction action, CancellationToken ct)
    {
        if (reply.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            return new(false, "ASIC отклонил авторизацию команды.");
        if (action == DeviceAction.RestoreStock && reply.StatusCode == HttpStatusCode.BadRequest)
            return new(false, "ASIC отклонил возврат к штатной прошивке (HTTP 400).");
        // Redirects are disabled, so a 3xx reply arrives here and counts as a refusal.
        if ((int)reply.StatusCode is >= 300 and < 500)
            return new(false, $"ASIC не принял команду (HTTP {(int)reply.StatusCode}).");
        if (reply.StatusCode != HttpStatusCode.OK)
            return new(false, $"HTTP {(int)reply.StatusCode}. {Unknown}");
        if (action == DeviceAction.StopMining)
        {
            using var body = await reply.Content.ReadAsStreamAsync(ct);
            // Reads at most one byte. An empty body means success; any content is treated as
            // Unknown.
            return await body.ReadAsync(new byte[1], ct) == 0
                ? new(true, "ASIC принял остановку майнинга; питание не отключается.")
                : new(false, Unknown);
        }
        using var document = await ReadJsonAsync(reply, ct);
        // For example, {"after": 10} gives success with 10 seconds, while {"after": -1} or
        // {"after": "10"} gives Unknown.
        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("after", out var delay)
            || delay.ValueKind != JsonValueKind.Number || !delay.TryGetInt64(out var seconds) || seconds < 0)
            return new(false, Unknown);
        return new(true, $"ASIC ответил: перезагрузка через {seconds} сек. Проверьте результат после запуска.");
    }

    static Uri? LocalApi(string ip)
    {
        // The text must equal the parsed address's own string form, and Validation.Expand must
        // yield exactly one entry; otherwise the result is null.
        if (!IPAddress.TryParse(ip, out var parsed) || ip != parsed.ToString()) return null;
        try { return Validation.Expand(ip).Count == 1 ? new UriBuilder("http", ip, 80, "/api/v1/").Uri : null; }
        catch (ArgumentException) { return null; }
    }
    /// <summary>
    /// The base URI ends in a slash, so "info" resolves to /api/v1/info. Every request asks for
    /// JSON and sends Connection: close.
    /// </summary>
    static HttpRequestMessage Request(HttpMethod method, Uri endpoint, string route)
        => new(method, new Uri(endpoint, route))
        {
            Headers = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") },
                ConnectionClose = true }
        };
    /// <summary>
    /// Completes once the headers arrive, so the body is read, and size-capped, by the caller
    /// instead of being buffered here.
    /// </summary>
    Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        => client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
    /// <summary>
    /// Cancels when the caller's token fires or the timeout passes. The caller must dispose the
    /// returned source.
    /// </summary>
    static CancellationTokenSource Deadline(TimeSpan timeout, CancellationToken ct)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(ct);
        source.CancelAfter(timeout);
        return source;
    }
    /// <summary>
    /// Rejects a declared Content-Length over the cap first, then counts the bytes actually read,
    /// since the header can be absent. With a cap of 4096, chunks of 4000 and then 200 bytes throw
    /// on the second chunk. The JSON is parsed straight from the buffer up to the written length.
    /// </summary>
    static async Task<JsonDocument> ReadJsonAsync(
        HttpResponseMessage response, CancellationToken ct, int maxSize = MaxJsonSize)
    {
        if (response.Content.Headers.ContentLength > maxSize) throw new IOException("Ответ API превышает допустимый размер.");
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var data = new MemoryStream();
        var buffer = new byte[4096];
        int count;
        while ((count = await stream.ReadAsync(buffer, ct)) != 0)
        {
            if (data.Length + count > maxSize) throw new IOException("Ответ API превышает допустимый размер.");
            data.Write(buffer, 0, count);
        }
        return JsonDocument.Parse(data.GetBuffer().AsMemory(0, (int)data.Length));
    }
    /// <summary>
    /// Returns null for a non-object root, a missing or non-string value, blank text, text longer
    /// than maxLength, or any control character.
    /// </summary>
    static string? ReadString(JsonElement root, string key, int maxLength)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(key, out var value)
            || value.ValueKind != JsonValueKind.String) return null;
        var text = value.GetString();
        return string.IsNullOrWhiteSpace(text) || text.Length > maxLength || text.Any(char.IsControl)
            ? null : text;
    }
    /// <summary>
    /// OperationCanceledException is included, so a deadline timeout counts as a failure unless an
    /// earlier filter rethrows it.
    /// </summary>
    static bool IsTransportFailure(Exception exception) => exception
        is HttpRequestException or IOException or JsonException or OperationCanceledException;
}
