/*
 * Decides what a device at an IP address reports after a firmware install or a restore, and parses
 * the release record that identifies managed builds. WaitAsync polls the device until a deadline.
 * For an install, it hands each profile to AssessManagedFirmware, which compares it with the
 * profile captured beforehand and with the prepared package. For a restore, it asks IsStockAsync
 * whether factory firmware answers. Stock detection needs an HTTP Digest challenge and a VERSION
 * reply accepted by HasStockVersion, which HasStockTelemetry and AuthenticateStockAsync also use.
 */
namespace Toolkit720;

using Microsoft.Win32;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Formats.Tar;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

/// <summary>
/// Profile is null for a factory-firmware result, because in that case the managed identify call
/// returned no profile.
/// </summary>
public sealed record FirmwareReadbackResult(FirmwareReadbackKind Kind, string Message, DeviceProfile Profile);

public static class FirmwareReadback
{
    /// <summary>
    /// The device gets 7 seconds before the first probe and is then polled every 5 seconds; the
    /// whole wait, grace included, is capped at 100 seconds.
    /// </summary>
    static readonly TimeSpan BootGrace = TimeSpan.FromSeconds(7), WholeTimeout = TimeSpan.FromSeconds(100), PollInterval = TimeSpan.FromSeconds(5);

    public static async Task<FirmwareReadbackResult> WaitAsync(DeviceControl control, string ip, DeviceProfile before, DeviceAction action, PreparedInstall prepared, CancellationToken ct)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source fires on either the caller's token or the cap; the catch filter below
        // tells the two apart through ct.
        deadline.CancelAfter(WholeTimeout);
        using HttpClient client = new(DeviceControl.DirectHandler()) { Timeout = TimeSpan.FromSeconds(2) };
        FirmwareReadbackResult? lastObservation = null;
        try
        {
            await Task.Delay(BootGrace, deadline.Token);
            while (true)
            {
                DeviceProfile? now = await control.IdentifyAsync(ip, TimeSpan.FromSeconds(3), deadline.Token);
                if (action == DeviceAction.RestoreStock)
                {
                    // A restore is confirmed only when a device was identified before, the managed
                    // identify now gets nothing, and the factory checks pass; otherwise polling
                    // continues.
                    if (before != null && now == null && await IsStockAsync(client, ip, deadline.Token)) return new(FirmwareReadbackKind.FactoryFirmwareObserved, "По этому IP отвечает заводская Bitmain S19k Pro (проверка после перезапуска).", null);
                }
                else if (AssessManagedFirmware(before, now, prepared) is { } result)
                {
                    // Stop on a confirmed expected version, or on any managed observation when the
                    // package names no release, since no stronger result can follow; weaker
                    // results are kept for the deadline.
                    if (result.Kind == FirmwareReadbackKind.ExpectedVersionObserved || (result.Kind == FirmwareReadbackKind.ManagedFirmwareObserved && prepared?.Release == null))
                    {
                        return result;
                    }
                    lastObservation = result;
                }
                await Task.Delay(PollInterval, deadline.Token);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // When only the cap fired, the latest weaker observation is returned, which stays null
            // if no poll produced one, as for every restore that timed out; caller cancellation
            // propagates instead.
            return lastObservation!;
        }
    }

    /// <summary>
    /// Returns null when the device cannot report updatable firmware, no package was prepared, or a
    /// known earlier serial differs, meaning another device now answers at that IP. FirmwareRelease
    /// is a record, so release comparisons below are by value.
    /// </summary>
    internal static FirmwareReadbackResult? AssessManagedFirmware(DeviceProfile before, DeviceProfile current, PreparedInstall? package)
    {
        if (current?.CanUpdateFirmware != true || package is null) return null;
        if (!string.IsNullOrEmpty(before?.Serial) && before.Serial != current.Serial) return null;
        string observed = current.Firmware;
        bool sameAsCaptured = string.Equals(before?.Firmware, observed, StringComparison.OrdinalIgnoreCase);
        // An unchanged release label counts as no update when the raw version also matches or a
        // label is present; two missing labels with differing versions fall through.
        if (before?.Release == current.Release && (sameAsCaptured || current.Release is not null))
        {
            return new(FirmwareReadbackKind.UnchangedVersionObserved, "ASIC сообщает прежнюю версию " + current.DisplayFirmware + "; запись обновления не подтверждена.", current);
        }
        FirmwareRelease selected = package.Release!;
        if (selected != null)
        {
            if (current.Release != selected) return new(FirmwareReadbackKind.ManagedFirmwareObserved, $"ASIC сообщает {current.DisplayFirmware}; метка выбранного выпуска {selected.Label} не подтверждена.", current);
            // If the device had no label before but its base version already fit the selected
            // release's upstream, seeing the label now cannot prove a write happened.
            if (before?.Release is null && selected.MatchesUpstream(before?.Firmware)) return new(FirmwareReadbackKind.ManagedFirmwareObserved, "ASIC сообщает " + selected.Label + ", но метка до операции неизвестна; запись обновления не подтверждена.", current);
            return new(FirmwareReadbackKind.ExpectedVersionObserved, "ASIC сообщает ожидаемую метку " + selected.Label + "; точные байты записи не проверены.", current);
        }
        if (current.Release is not null)
        {
            return new(FirmwareReadbackKind.ManagedFirmwareObserved, $"ASIC сообщает {current.DisplayFirmware}; одна версия базы {observed} не подтверждает выбранный пакет.", current);
        }
        // Without a selected release, a base version matching the earlier release's upstream is
        // what the old labelled firmware would also report, so it proves nothing.
        if (before?.Release?.MatchesUpstream(observed) == true) return new(FirmwareReadbackKind.ManagedFirmwareObserved, "ASIC сообщает " + observed + " без метки drasato; запись обновления не подтверждена.", current);
        string expected = package.ReportedVersion ?? package.Version;
        if (string.Equals(observed, expected, StringComparison.OrdinalIgnoreCase))
        {
            return new(FirmwareReadbackKind.ExpectedVersionObserved, "ASIC отвечает с ожидаемой версией прошивки " + observed + ".", current);
        }
        string fact = "ASIC отвечает с версией прошивки " + observed + ".";
        // Example: with no reported version, expected "1.2.3-abc" and observed "1.2.3", the prefix
        // test passes and the message blames the API's short version instead of calling the
        // version unconfirmed.
        string detail = package.ReportedVersion == null && expected.StartsWith(observed + "-", StringComparison.OrdinalIgnoreCase)
            ? " API не сообщает полный идентификатор сборки."
            : " Ожидаемая версия " + expected + " по API не подтверждена.";
        return new(FirmwareReadbackKind.ManagedFirmwareObserved, fact + detail, current);
    }

    internal static bool HasStockTelemetry(string raw)
    {
        // A null payload gives false, but malformed JSON makes Parse throw JsonException, which is
        // not caught here.
        if (raw is null) return false;
        using JsonDocument doc = JsonDocument.Parse(raw);
        return doc.RootElement.TryGetProperty("version", out JsonElement version) && HasStockVersion(version);
    }

    internal static async Task<bool> AuthenticateStockAsync(string ip, string username, string password, CancellationToken ct)
    {
        // The Digest credential is registered for this exact URI, so it answers only this
        // endpoint's challenge.
        Uri endpoint = new UriBuilder("http", ip, 80, "/cgi-bin/miner_type.cgi").Uri;
        using SocketsHttpHandler handler = DeviceControl.DirectHandler();
        using HttpClient probe = new(handler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(2) };
        // Credentials are sent only after the unauthenticated probe has seen the factory challenge
        // and version reply.
        if (!await IsStockAsync(probe, ip, ct)) return false;
        using SocketsHttpHandler authenticatedHandler = DeviceControl.DirectHandler();
        CredentialCache credentials = new();
        credentials.Add(endpoint, "Digest", new NetworkCredential(username, password));
        authenticatedHandler.Credentials = credentials;
        using HttpClient authenticated = new(authenticatedHandler) { Timeout = TimeSpan.FromSeconds(4) };
        try
        {
            using HttpResponseMessage response = await authenticated.GetAsync(endpoint, HttpCompletionOption.ResponseHeadersRead, ct);
            // Only 200 counts; a 401 after the Digest exchange means the credentials were refused.
            return response.StatusCode == HttpStatusCode.OK;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException)
        {
            return false;
        }
    }

    static async Task<bool> IsStockAsync(HttpClient client, string ip, CancellationToken ct)
    {
        try
        {
            Uri endpoint = new UriBuilder("http", ip, 80, "/cgi-bin/miner_type.cgi").Uri;
            using HttpResponseMessage response = await client.GetAsync(endpoint, HttpCompletionOption.ResponseHeadersRead, ct);
            // Factory firmware must refuse the unauthenticated request with 401 and a Digest
            // challenge; anything else returns false before the miner API is queried.
            if (response.StatusCode != HttpStatusCode.Unauthorized || !response.Headers.WwwAuthenticate.Any(header => header.Scheme.Equals("Digest", StringComparison.OrdinalIgnoreCase))) return false;
            using JsonDocument doc = JsonDocument.Parse(await MinerProtocol.QueryAsync(ip, "version", 1200, ct));
            return HasStockVersion(doc.RootElement);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is HttpRequestException or IOException or SocketException or JsonException or OperationCanceledException)
        {
            return false;
        }
    }

    internal static bool HasStockVersion(JsonElement root)
    {
        // Exactly one VERSION entry is required; an empty array or several entries reject the
        // reply.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("VERSION", out JsonElement versions) || versions.ValueKind != JsonValueKind.Array || versions.GetArrayLength() != 1) return false;
        JsonElement item = versions[0];
        if (item.ValueKind != JsonValueKind.Object) return false;
        string? model = Text(item, "Type");
        if (model is null) return false;
        // Whitespace is stripped, so a Type written with spaces between words still matches either
        // accepted spelling, in any case.
        string normalized = new string(model.Where(c => !char.IsWhiteSpace(c)).ToArray());
        // Besides the model, CompileTime must be non-blank, plus either a non-blank BMMiner field
        // or a Miner value starting with "uart_trans.".
        return (normalized.Equals("AntminerS19kPro", StringComparison.OrdinalIgnoreCase) || normalized.Equals("S19kPro", StringComparison.OrdinalIgnoreCase)) &&
            !string.IsNullOrWhiteSpace(Text(item, "CompileTime")) && (!string.IsNullOrWhiteSpace(Text(item, "BMMiner")) || (Text(item, "Miner")?.StartsWith("uart_trans.", StringComparison.Ordinal) ?? false));
    }

    /// <summary>
    /// Non-string values count as absent, so a numeric Type fails the check.
    /// </summary>
    static string? Text(JsonElement element, string key) => element.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}

/// <summary>Parsed and validated external release/base identity record.</summary>
internal sealed record FirmwareRelease(string Version, string Channel, string UpstreamVersion, string BaseSha256, string Scope)
{
    public const string FileName = "drasato-release.json";
    public const string ImagePath = "usr/share/dashd/ui/drasato-release.json";
    public const int MaxSize = 4096;
    /// <summary>
    /// Three numbers without leading zeros, optionally followed by -dev.N or -rc.N with N at least
    /// 1: "1.4.0-rc.2" matches, "01.4.0" and "1.4.0-rc.0" do not. The named group feeds the channel
    /// check in Parse.
    /// </summary>
    static readonly Regex VersionPattern = new(@"\A(?:0|[1-9][0-9]*)\.(?:0|[1-9][0-9]*)\.(?:0|[1-9][0-9]*)(?:-(?<channel>dev|rc)\.[1-9][0-9]*)?\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Looser than release versions: leading zeros are allowed, and one hyphen may introduce ASCII
    /// letter-and-digit segments joined by dots or hyphens.
    /// </summary>
    static readonly Regex UpstreamVersionPattern = new(@"\A[0-9]+\.[0-9]+\.[0-9]+(?:-[a-zA-Z0-9]+(?:[.-][a-zA-Z0-9]+)*)?\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    public string Label => "drasato " + Version;

    /// <summary>
    /// With UpstreamVersion "2.0.1", "2.0.1-beta" matches but "2.0.10" does not, because a bare
    /// prefix without the hyphen is not enough.
    /// </summary>
    public bool MatchesUpstream(string? version)
        => version != null && UpstreamVersionPattern.IsMatch(version) &&
           (version == UpstreamVersion || version.StartsWith(UpstreamVersion + "-", StringComparison.Ordinal));

    internal static FirmwareRelease? Parse(JsonElement root)
    {
        try
        {
            // Null results from any missing or malformed field, a schema other than 1, fixed
            // product, target or upstream names that differ, duplicate keys, or a digest that is
            // not 64 hex digits.
            if (!UniqueObject(root) || !root.TryGetProperty("schema", out JsonElement schema) || schema.ValueKind != JsonValueKind.Number || !schema.TryGetInt32(out int schemaVersion) || schemaVersion != 1 ||
                Text(root, "product") != "drasato" || Text(root, "target") != "s19kpro-aml-nand" || !root.TryGetProperty("upstream", out JsonElement upstream) ||
                !UniqueObject(upstream) || Text(upstream, "name") != "VNISH" || Text(root, "version") is not { } version ||
                Text(root, "channel") is not { } channel ||
                Text(upstream, "version") is not { } upstreamVersion || Text(root, "scope") is not { } scope || Text(root, "base_sha256") is not { Length: 64 } baseDigest || !baseDigest.All(char.IsAsciiHexDigit)) return null;
            Match versionMatch = VersionPattern.Match(version);
            // The channel must agree with the version: "1.2.0-dev.3" requires "dev", and a version
            // without a suffix requires "stable".
            if (!versionMatch.Success || !UpstreamVersionPattern.IsMatch(upstreamVersion) || channel != (versionMatch.Groups["channel"].Success ? versionMatch.Groups["channel"].Value : "stable")) return null;
            // The digest is lowercased so equal hashes compare equal whatever case the input used.
            return new FirmwareRelease(version, channel, upstreamVersion, baseDigest.ToLowerInvariant(), scope);
        }
        catch (InvalidOperationException) { return null; }
    }

    static bool UniqueObject(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object) return false;
        HashSet<string> names = new(StringComparer.Ordinal);
        // Duplicate property names are rejected so every field read later has one unambiguous
        // value.
        return element.EnumerateObject().All(property => names.Add(property.Name));
    }

    /// <summary>
    /// Accepts 1 to 64 characters of ASCII letters, digits, plus, hyphen, dot or underscore,
    /// treating anything else as missing; a 64-character hex digest just fits.
    /// </summary>
    static string? Text(JsonElement element, string key) => element.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 and <= 64 } text && text.All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '-' or '.' or '_') ? text : null;
}

/// <summary>One operator-named continuous block, scoped to one bounded validated scan.</summary>
public sealed record FleetGroup(string Name, List<ScanRange> Ranges);
