using System.Buffers.Binary;
using System.Diagnostics;
using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using static Toolkit720.ToolkitLanguage;

namespace Toolkit720;

public static class HashCoreControl
{
    public const string Version = "1.7.5";
    public const string ExecutableName = "hashcore-toolkit.exe";
    internal const long PackageSize = 29986637;
    /// <summary>TOOLKIT720_HASHCORE_URL points the download at another server, such as one on this machine.</summary>
    internal static string PackageUrl => Environment.GetEnvironmentVariable("TOOLKIT720_HASHCORE_URL") ??
        "https://hashcore.s3.eu-central-1.amazonaws.com/toolkit/release/" +
        $"HashcoreToolkit-{Version}-Windows.zip";
    const string PackageSha256 =
        "2079465d9d6c68390f77d7270ca09645661ac8885ebbd403f1f4d2a9b7a957cb";
    const ushort SwHide = 0;

    static readonly SemaphoreSlim active = new(1, 1);
    /// <summary>
    /// No redirects, no cookies and a 10-second connect limit; the overall time limit is applied
    /// per download.
    /// </summary>
    static readonly HttpClient packageClient = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(10)
    });
    /// <summary>
    /// Applied after the "Current task: " prefix is removed. It matches a name followed by a bar of
    /// spaces and "=" or by "...", optionally with counts and a percentage. Example: "Install
    /// firmware [====    ] 3/10 [30.5%]" gives task "Install firmware", done 3, total 10, percent
    /// 30.5. NonBacktracking keeps matching linear on arbitrary console text.
    /// </summary>
    static readonly Regex taskProgress = new(
        @"^(?<task>.+?)\s+(?:\[[ =]*\]|\.\.\.)" +
        @"(?:\s+(?<done>[0-9]+)\s*/\s*(?<total>[0-9]+)" +
        @"\s+\[(?<percent>[0-9]{1,3}(?:\.[0-9]+)?)%\])?$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    static readonly (string Path, string Sha256)[] ProgramFiles =
    [
        ("hashcore-toolkit.exe",
         "2e53e1f6874f9c512c9b73de0797b645841149e22cf7d38891da94f86709c2db"),
        ("audioplayers_windows_plugin.dll",
         "5e02b0fd42e779f9bd1eda8cb48b8046f971d95322c97a769c7388d8fd6c8a95"),
        ("desktop_drop_plugin.dll",
         "72c45169c85facfe8311639c74415f26f8b5310ad90943617a18445ca3474957"),
        ("flutter_windows.dll",
         "92e7aa320afe026e90780e4049dc6f6a480696400a269c179b1cca0ef751d175"),
        ("msvcp140.dll",
         "0f885b509a685d2bbfa652fed26b5fb31d88fbdab0a978c641d1c7b8aa460aa9"),
        ("permission_handler_windows_plugin.dll",
         "457a8dba3bbf666d73cf6824644f584188d8e313b85f162c415f6b42ab6ace69"),
        ("rust_ffi_plugin.dll",
         "1df81f57df53400af27c1a9d70a54ceaf6f792cc79fc640a9bcdea76df8ec87a"),
        ("screen_retriever_windows_plugin.dll",
         "b3409618c8599c321d15ce1031964458ebb68c17dcfb5f4344a8b040160af0f4"),
        ("url_launcher_windows_plugin.dll",
         "5c1071049a2d5a2ca229ee3602a434976e74999ee1eaa842d46e627855b90c48"),
        ("vcruntime140.dll",
         "d5e4d9a3e835fa679450145d6a7d94e36573a509317111904d9b3712c30d9066"),
        ("vcruntime140_1.dll",
         "1f2d41c4aa5db0bc33ebf7b66d72943a817d7ce6cbe880502a9403823633093f"),
        ("window_manager_plugin.dll",
         "7a5777c638f1a930be6bca70fff5c5236cdf34c5f13d9449b0c2552c415f7c8f"),
        ("data/app.so",
         "4ab3e2e7ce0d7048c715523bd82703ab1f1cf0c479f69658cf8d21d83f33ff71"),
        ("data/icudtl.dat",
         "998367809a821d595928089c197b3f7959f0420f81f79d4d0daee53378492ed5")
    ];
    /// <summary>
    /// Every family listed here is written as "doNotUnlock" unless WriteSettingsAsync sets it
    /// otherwise.
    /// </summary>
    static readonly string[] UnlockFamilies =
    [
        "unknown", "hashcore", "oldVnish", "bitmain", "canaan", "microBt",
        "luxor", "braiins", "auradine", "epic", "sunLune", "pitBit",
        "iceRiver", "bitdeer", "mock"
    ];

    static string InvalidPackage => T(
        "Выберите исходный HashCore Toolkit 1.7.5 Windows Portable ZIP. Файл не совпадает с официальным архивом.");
    static string UnavailablePackage => T(
        "Модуль прошивки недоступен или повреждён. Выберите исходный ZIP заново; команда не отправлена.");
    static string UnknownResult => T(
        "Результат операции не подтверждён. Проверьте прошивку после запуска ASIC. Автоповтора не было.");
    static string DataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "720Toolkit");
    static string CachePath => Path.Combine(
        DataRoot, "Components", $"HashCore-{Version}.zip");

    /// <summary>
    /// Checks presence only; contents are verified again on every staging.
    /// </summary>
    public static bool HasCachedPackage() => File.Exists(CachePath);

    public static Task<bool> VerifyCachedPackageAsync(CancellationToken ct) =>
        VerifyCachedPackageAsync(CachePath, ct);

    /// <summary>
    /// A missing or locked file yields false; cancellation still throws.
    /// </summary>
    internal static async Task<bool> VerifyCachedPackageAsync(
        string cachePath, CancellationToken ct)
    {
        try
        {
            using var archive = OpenCachedPackage(cachePath);
            return await IsOfficialPackageAsync(archive, ct).ConfigureAwait(false);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static Task ImportPackageAsync(string source, CancellationToken ct) =>
        ImportPackageAsync(source, CachePath, ct);

    internal static async Task ImportPackageAsync(
        string source, string cachePath, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var input = OpenCachedPackage(source);
        // A file of the wrong size is refused before anything is copied.
        if (input.Length != PackageSize)
            throw new InvalidDataException(InvalidPackage);
        await StorePackageAsync(input, cachePath, ct).ConfigureAwait(false);
    }

    public static Task DownloadPackageAsync(CancellationToken ct) =>
        DownloadPackageAsync(packageClient, CachePath, ct);

    internal static async Task DownloadPackageAsync(
        HttpClient client, string cachePath, CancellationToken ct)
    {
        // One five-minute limit covers headers and body. A timeout becomes IOException, while the
        // caller's own cancellation passes through the filter below unchanged.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromMinutes(5));
        try
        {
            using var response = await client.GetAsync(
                PackageUrl, HttpCompletionOption.ResponseHeadersRead,
                deadline.Token).ConfigureAwait(false);
            // Redirects are disabled on the shared client, so a 3xx response lands here too.
            if (response.StatusCode != HttpStatusCode.OK)
                throw new IOException(F(
                    "Источник модуля прошивки вернул HTTP {0}.",
                    (int)response.StatusCode));
            // Content-Length is optional; when it is absent, StorePackageAsync still enforces the
            // exact length while copying.
            if (response.Content.Headers.ContentLength is { } size &&
                size != PackageSize)
                throw new InvalidDataException(InvalidPackage);
            using var input = await response.Content
                .ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            await StorePackageAsync(input, cachePath, deadline.Token)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new IOException(T("Не удалось связаться с источником модуля прошивки."), ex);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new IOException(T("Истекло время загрузки модуля прошивки."), ex);
        }
    }

    /// <summary>
    /// Writes to a unique temporary name beside the cache. It moves that file over the cache only
    /// after exactly PackageSize bytes were copied and the written copy hashes correctly. Any
    /// failure or cancellation leaves the previous cache as it was.
    /// </summary>
    static async Task StorePackageAsync(
        Stream input, string cachePath, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
        string candidate = $"{cachePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var output = new FileStream(
                             candidate, FileMode.CreateNew, FileAccess.ReadWrite,
                             FileShare.None, 128 * 1024, FileOptions.Asynchronous))
            {
                var buffer = new byte[128 * 1024];
                long remaining = PackageSize;
                while (remaining > 0)
                {
                    int read = await input.ReadAsync(buffer.AsMemory(
                            0, (int)Math.Min(remaining, buffer.Length)), ct)
                        .ConfigureAwait(false);
                    // The source ended early, so it is shorter than PackageSize.
                    if (read == 0) throw new InvalidDataException(InvalidPackage);
                    await output.WriteAsync(buffer.AsMemory(0, read), ct)
                        .ConfigureAwait(false);
                    remaining -= read;
                }
                // One more byte means the source is longer than PackageSize.
                if (await input.ReadAsync(buffer.AsMemory(0, 1), ct)
                        .ConfigureAwait(false) != 0)
                    throw new InvalidDataException(InvalidPackage);
                await output.FlushAsync(ct).ConfigureAwait(false);
                // The copy on disk is hashed, not the incoming stream, so what is published is
                // what was checked.
                output.Position = 0;
                if (!await IsOfficialPackageAsync(output, ct).ConfigureAwait(false))
                    throw new InvalidDataException(InvalidPackage);
            }
            ct.ThrowIfCancellationRequested();
            // Same directory, so this is a rename; overwrite replaces an older cache.
            File.Move(candidate, cachePath, true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists and this does nothing;
            // otherwise it removes the partial copy.
            try { File.Delete(candidate); }
            catch (Exception ex)
                when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The hash is checked on the same handle that is then extracted, and that handle admits no
    /// writers, so the extracted files come from the bytes that were hashed.
    /// </summary>
    internal static async Task<string> StageExecutableAsync(
        string cachePath, string moduleFolder, CancellationToken ct)
    {
        using var archive = OpenCachedPackage(cachePath);
        if (!await IsOfficialPackageAsync(archive, ct).ConfigureAwait(false))
            throw new InvalidDataException(InvalidPackage);
        ct.ThrowIfCancellationRequested();
        archive.Position = 0;
        using var zip = new ZipArchive(archive, ZipArchiveMode.Read, leaveOpen: true);
        zip.ExtractToDirectory(moduleFolder);
        ct.ThrowIfCancellationRequested();
        string executable = Path.Combine(moduleFolder, ExecutableName);
        return File.Exists(executable)
            ? executable
            : throw new InvalidDataException(InvalidPackage);
    }

    internal static bool IsSinglePrivateAddress(string ip)
    {
        if (!IPAddress.TryParse(ip, out var address) || ip != address.ToString())
            return false;
        try { return Validation.Expand(ip).Count == 1; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Repeats the action and archive pairing checks of RunAsync, so no command line is built for a
    /// mismatched pair. ArgumentList passes each value as its own argument, so folder, version and
    /// build need no quoting.
    /// </summary>
    internal static ProcessStartInfo CreateStartInfo(
        string executable, string workingDirectory, string ip,
        HashCoreFirmwareAction action, PreparedInstall? prepared,
        string settingsPath)
    {
        if (!IsSinglePrivateAddress(ip))
            throw new ArgumentException(T("Недопустимый IP ASIC."), nameof(ip));
        if (action == HashCoreFirmwareAction.Remove
                ? prepared is not null
                : !IsMatchingPackage(prepared, action))
            throw new ArgumentException(
                T("Архив не соответствует операции."), nameof(prepared));
        var start = new ProcessStartInfo(executable)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false
        };
        start.ArgumentList.Add("cli");
        start.ArgumentList.Add(action switch
        {
            HashCoreFirmwareAction.Install => "install",
            HashCoreFirmwareAction.Update => "update",
            HashCoreFirmwareAction.Remove => "remove-firmware",
            _ => throw new ArgumentOutOfRangeException(nameof(action))
        });
        AddOption(start, "--ips", ip);
        // The Hydro target passes IsMatchingPackage only with Install, so only installs reach this
        // branch; Remove always takes the else branch.
        if (prepared?.Target == FirmwareTarget.S19ProPlusHydroXilinxNand)
        {
            AddOption(start, "--force-model", "s19proPlusHydro");
        }
        else
        {
            AddOption(start, "--model", "s19kpro");
            if (action != HashCoreFirmwareAction.Install)
            {
                AddOption(start, "--platform", "aml");
                AddOption(start, "--install-type", "nand");
            }
        }
        // Remove has no prepared archive, so its command never names a firmware folder.
        if (action != HashCoreFirmwareAction.Remove && prepared is not null)
        {
            AddOption(start, "--fw-dir", prepared.Folder);
            AddOption(start, "--fw-version", prepared.Version);
            AddOption(start, "--fw-name", prepared.Build);
            AddOption(start, "--limit", "1");
        }
        // The settings file lives inside the private job directory.
        AddOption(start, "--settings", settingsPath);
        return start;
    }

    static void AddOption(ProcessStartInfo start, string key, string value)
    {
        start.ArgumentList.Add(key);
        start.ArgumentList.Add(value);
    }

    /// <summary>
    /// Credentials go into this file, not onto the command line. Every family starts as
    /// "doNotUnlock", discovery of unknown devices is off, and only one family gets credentials: a
    /// login and password for Install, a password alone otherwise. The stream is left open for the
    /// caller to close.
    /// </summary>
    internal static Task WriteSettingsAsync(
        Stream stream, HashCoreFirmwareAction action, string username,
        string password, CancellationToken ct)
    {
        Dictionary<string, Dictionary<string, string>> auth =
            UnlockFamilies.ToDictionary(
                family => family,
                _ => new Dictionary<string, string> { ["type"] = "doNotUnlock" });
        auth["unknown"]["type"] = "doNotDiscover";
        if (action == HashCoreFirmwareAction.Install)
        {
            // HashCore's Bitmain authentication uses this account even in its
            // Install mode. A Stock Bitmain S19k Pro requires it; a MicroBt
            // or already-Vnish device may not.
            auth["bitmain"]["type"] = "loginPassword";
            auth["bitmain"]["login"] = username;
            auth["bitmain"]["password"] = password;
        }
        else
        {
            auth["hashcore"]["type"] = "password";
            auth["hashcore"]["password"] = password;
        }
        var settings = new
        {
            version = 0,
            unlock = new { minersUnlock = auth, restoreCvitekFirmware = false },
            logging = new { fileLoggingLevel = "off", logFilesPath = "" }
        };
        return JsonSerializer.SerializeAsync(
            stream, settings, cancellationToken: ct);
    }

    /// <summary>
    /// Per-device outcomes are searched only between the last "... firmware completed" line and the
    /// next "Task: " line. A clean exit is never reported as success: anything unmatched ends as
    /// the unconfirmed result, exit code 0 included. The first argument is false only for outputs
    /// saying no write took place.
    /// </summary>
    internal static HashCoreFirmwareResult InterpretResult(
        int exitCode, string output, string? targetIp = null)
    {
        string[] lines = output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
        int lastCompleted = Array.FindLastIndex(lines, line =>
            line.Equals("Task: Remove firmware completed", StringComparison.OrdinalIgnoreCase) ||
            line.Equals("Task: Install firmware completed", StringComparison.OrdinalIgnoreCase) ||
            line.Equals("Task: Update firmware completed", StringComparison.OrdinalIgnoreCase));
        if (lastCompleted >= 0)
        {
            var taskLines = lines.Skip(lastCompleted + 1)
                .TakeWhile(line => !line.StartsWith(
                    "Task: ", StringComparison.OrdinalIgnoreCase));
            string unsupported = targetIp + ": Action not supported";
            // Device lines carry the target address as a prefix, so these checks need targetIp;
            // with null they are skipped.
            if (targetIp is not null && taskLines.Any(line => line.Equals(
                    unsupported, StringComparison.OrdinalIgnoreCase)))
                return new HashCoreFirmwareResult(false, T(
                    "HashCore не поддерживает операцию для этого ASIC (Action not supported).")){ HasDeviceError = true };
            if (targetIp is not null && taskLines.Any(line =>
                    line.StartsWith(targetIp + ": check firmware file, package not found:",
                        StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith(targetIp + ": firmware package not found:",
                        StringComparison.OrdinalIgnoreCase)))
                return new HashCoreFirmwareResult(false, T(
                    "HashCore не нашёл архив под ожидаемым именем. Точное имя указано в журнале."))
                { HasDeviceError = true };
            // Only a positive count such as "Errors: 2" is a device error; "Errors: 0" passes.
            if (taskLines.Any(line =>
                    line.StartsWith("Errors:", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(line.AsSpan("Errors:".Length), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int errors) && errors > 0))
                return new HashCoreFirmwareResult(true, T(
                    "HashCore сообщил об ошибке операции на ASIC. Подробности в журнале."))
                { HasDeviceError = true };
        }
        // One found miner plus a model-filter line, before any completed firmware task, means
        // discovery worked but the filter refused the device. This is checked before the generic
        // case below, which also matches the model line.
        if (lastCompleted < 0 &&
                lines.Any(ReportsOneMiner) &&
                lines.Any(ReportsModelMismatch))
            return new HashCoreFirmwareResult(false, T(
                "HashCore нашёл ASIC, но отклонил его по фильтру модели. Запись не началась."));
        if (lines.Any(ReportsNoTarget) || lines.Any(ReportsModelMismatch))
            return new HashCoreFirmwareResult(false,
                T("Утилита не нашла совместимый ASIC по выбранному IP. Команда прошивки не выполнена."));
        return new HashCoreFirmwareResult(true,
            exitCode == 0 ? UnknownResult
                : F("Утилита завершилась с кодом {0}.", exitCode) + " " +
                  UnknownResult);
    }

    static bool ReportsNoTarget(string line) =>
        line.StartsWith("0 total miners found,", StringComparison.OrdinalIgnoreCase) ||
        line.Equals("totalMiners: 0", StringComparison.OrdinalIgnoreCase);

    static bool ReportsModelMismatch(string line) =>
        line.StartsWith("There is no miners with selected model",
            StringComparison.OrdinalIgnoreCase);

    static bool ReportsOneMiner(string line) =>
        line.StartsWith("1 total miners found,",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Parses only the latest supported HashCore console status. Unknown
    /// console text deliberately produces no additional progress information.
    /// </summary>
    internal static FirmwareProgress? ReadProgress(
        string output, HashCoreFirmwareAction action)
    {
        string[] lines = output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
        // Scans from the newest line upward and returns at the first recognised one, so the latest
        // status wins. Null means nothing was recognised, and the caller keeps its last report.
        for (int i = lines.Length - 1; i >= 0; i--)
        {
            string line = lines[i];
            // Checked before the found-one-miner line, so a rejection seen after discovery is not
            // shown as a find.
            if (ReportsModelMismatch(line) && lines.Any(ReportsOneMiner))
                return new FirmwareProgress(
                    T("HashCore отклонил модель ASIC"), null);
            if (ReportsNoTarget(line) || ReportsModelMismatch(line))
                return new FirmwareProgress(
                    T("Совместимый ASIC не найден"), null);
            if (ReportsOneMiner(line))
                return new FirmwareProgress(
                    T("ASIC найден; ожидаем следующий этап"), null);
            if (line.Equals("Task: Discover Miners completed",
                         StringComparison.OrdinalIgnoreCase))
                return new FirmwareProgress(
                    T("Поиск ASIC завершён; ожидаем ответ утилиты"), null);
            if (line.StartsWith("Task: ", StringComparison.OrdinalIgnoreCase) &&
                    line.EndsWith(" completed", StringComparison.OrdinalIgnoreCase))
                return new FirmwareProgress(
                    T("Этап завершён; ожидаем ответ утилиты"), null);
            if (!line.StartsWith("Current task: ",
                    StringComparison.OrdinalIgnoreCase))
                continue;

            Match match = taskProgress.Match(line["Current task: ".Length..]);
            // A line the pattern does not match leaves the group empty and falls to the label for
            // the requested action.
            string task = match.Groups["task"].Value.ToUpperInvariant() switch
            {
                "DISCOVER MINERS" => "Поиск ASIC",
                "INSTALL FIRMWARE" => "Установка прошивки",
                "UPDATE FIRMWARE" => "Обновление прошивки",
                "REMOVE FIRMWARE" => "Удаление прошивки",
                _ => action switch
                {
                    HashCoreFirmwareAction.Install => "Текущий этап установки",
                    HashCoreFirmwareAction.Update => "Текущий этап обновления",
                    _ => "Текущий этап удаления"
                }
            };
            int? percent = null;
            // A percentage is used only when the counts parse, total is positive, done does not
            // exceed total and the value is 0–100. It is truncated, so 99.9 shows as 99.
            if (int.TryParse(match.Groups["done"].Value, out int done) &&
                    int.TryParse(match.Groups["total"].Value, out int total) &&
                    total > 0 && done <= total &&
                    decimal.TryParse(
                        match.Groups["percent"].Value,
                        NumberStyles.AllowDecimalPoint,
                        CultureInfo.InvariantCulture, out decimal value) &&
                    value is >= 0 and <= 100)
                percent = (int)value;
            return new FirmwareProgress(T(task), percent);
        }
        return null;
    }

    /// <summary>
    /// Hashes from the current position to the end; hex case is ignored.
    /// </summary>
    static async Task<bool> HasHashAsync(
        Stream stream, string expected, CancellationToken ct)
    {
        byte[] digest = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(digest)
            .Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    static FileStream OpenForRead(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

    /// <summary>
    /// FileShare.Delete means an open verify or staging read does not block StorePackageAsync from
    /// replacing the cache with File.Move.
    /// </summary>
    static FileStream OpenCachedPackage(string path) =>
        new(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Delete, 128 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

    static Task<bool> IsOfficialPackageAsync(FileStream archive, CancellationToken ct)
    {
        // The size is checked first, so a wrong file is refused without hashing.
        if (archive.Length != PackageSize) return Task.FromResult(false);
        return HasHashAsync(archive, PackageSha256, ct);
    }

    /// <summary>
    /// Folder must be absolute and FileName a bare name, so the combined path stays inside Folder.
    /// The parsed description of the name must match every prepared field, and a first-install
    /// package goes only with Install, and vice versa. The Hydro target also requires Install and
    /// the pinned release check.
    /// </summary>
    static bool IsMatchingPackage(PreparedInstall? prepared, HashCoreFirmwareAction action)
    {
        if (prepared is null ||
            !Path.IsPathFullyQualified(prepared.Folder) ||
            prepared.FileName != Path.GetFileName(prepared.FileName) ||
            !InstallPackage.TryDescribe(prepared.FileName, out var package))
            return false;
        if (package.Target != prepared.Target ||
            package.FirstInstall != (action == HashCoreFirmwareAction.Install) ||
            package.Build != prepared.Build ||
            package.Version != prepared.Version)
            return false;
        if (prepared.Target == FirmwareTarget.S19ProPlusHydroXilinxNand)
            return action == HashCoreFirmwareAction.Install &&
                   prepared.Release?.Version == package.Version &&
                   InstallPackage.IsPinnedHydro(prepared.Release, prepared.Sha256);
        return true;
    }

    public static async Task<HashCoreFirmwareResult> RunAsync(
        string ip, HashCoreFirmwareAction action, PreparedInstall? prepared,
        string username, string password, CancellationToken ct,
        IProgress<FirmwareProgress>? progress = null,
        ToolkitLog? log = null)
    {
        // Only Install uses the login; other actions send an empty one. Both secrets are
        // registered with the log before its first write.
        string login = action == HashCoreFirmwareAction.Install ? username ?? "" : "";
        log?.Protect(login, password ?? "");
        log?.Write("hashcore", $"Requested {action}; component version {Version}");
        HashCoreFirmwareResult Reject(string reason, string message)
        {
            log?.Write("hashcore", "Not launched: " + reason);
            return new(false, message);
        }
        void LogException(string message, Exception ex) =>
            log?.Write("hashcore", $"{message}: {ex.GetType().Name}: {ex.Message}");
        if (!IsSinglePrivateAddress(ip))
            return Reject("invalid target IP",
                T("Допустим только один частный IPv4-адрес ASIC."));
        if (!Enum.IsDefined(action))
            return Reject("unsupported action",
                T("Неизвестная операция прошивки."));
        if (!OperatingSystem.IsWindows())
            return Reject("unsupported operating system",
                T("Утилита прошивки доступна только в Windows."));
        // A password is always required; a user name only for Install.
        if (string.IsNullOrEmpty(password) ||
                (action == HashCoreFirmwareAction.Install &&
                 string.IsNullOrWhiteSpace(username)))
            return Reject("missing credentials",
                T("Введите данные для входа на выбранный ASIC."));
        if (action == HashCoreFirmwareAction.Remove
                ? prepared is not null
                : !IsMatchingPackage(prepared, action))
            return Reject("firmware archive does not match action",
                T("Подготовленный архив не соответствует выбранной операции."));
        // With a zero timeout, a second run is refused, not queued. If ct is already cancelled,
        // this throws without taking the slot, outside the try, so nothing is released for it.
        if (!await active.WaitAsync(0, ct).ConfigureAwait(false))
            return Reject("another operation is active",
                T("Другая операция прошивки ещё выполняется."));
        string? job = null, settingsPath = null;
        var staged = new List<FileStream>();
        bool started = false, cleanupFailed = false;
        HashCoreFirmwareResult result;
        try
        {
            // Returns from here on still pass through the finally that deletes the job and
            // releases the slot.
            if (!HasCachedPackage())
                return Reject("component ZIP is not cached", UnavailablePackage);
            log?.Write("hashcore", "Component ZIP is cached; creating private job directory");
            progress?.Report(
                new FirmwareProgress(T("Подготавливаем модуль прошивки"), null));
            // Inheritance from the parent is cut and only the current user gets full control. That
            // right is inherited by everything created below, including the extracted module and
            // the settings file.
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            using var identity = WindowsIdentity.GetCurrent();
            security.AddAccessRule(new FileSystemAccessRule(
                identity.User!, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            job = Path.Combine(DataRoot, "Jobs", Guid.NewGuid().ToString("N"));
            // The ACL is applied as the directory is created, so the directory never exists with
            // inherited rights.
            new DirectoryInfo(job).Create(security);
            string folder = Path.Combine(job, "Module");
            log?.Write("hashcore", "Validating and extracting component ZIP");
            string executable;
            try
            {
                // A missing or mismatched cache maps to the unavailable-package message; other I/O
                // errors reach the outer handler.
                executable = await StageExecutableAsync(CachePath, folder, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is FileNotFoundException or
                DirectoryNotFoundException or InvalidDataException)
            {
                LogException("Component staging failed", ex);
                return new(false, UnavailablePackage);
            }
            log?.Write("hashcore", "Component ZIP validated and extracted; verifying executable files");
            foreach ((string path, string sha256) in ProgramFiles)
            {
                string local = Path.Combine(folder, path);
                if (!File.Exists(local))
                    return Reject("component file missing: " + path, UnavailablePackage);
                // Each verified file stays open with FileShare.Read in staged until cleanup, so no
                // other handle can write, rename or delete it between hashing and the CLI loading
                // it.
                var stream = OpenForRead(local);
                staged.Add(stream);
                if (!await HasHashAsync(stream, sha256, ct).ConfigureAwait(false))
                    return Reject("component file digest mismatch: " + path,
                        UnavailablePackage);
            }
            log?.Write("hashcore", $"All {ProgramFiles.Length} executable files verified");
            if (action != HashCoreFirmwareAction.Remove && prepared is not null)
            {
                string firmware = Path.Combine(prepared.Folder, prepared.FileName);
                // The folder must hold exactly the chosen archive, compared as full paths ignoring
                // case; any other file or subfolder refuses the run.
                if (!Directory.GetFileSystemEntries(prepared.Folder)
                        .SequenceEqual([firmware], StringComparer.OrdinalIgnoreCase))
                    return Reject("unexpected files in firmware directory",
                        T("В папке прошивки должен находиться только выбранный архив. Команда не отправлена."));
                // Kept open like the module files, so the archive cannot change after its hash is
                // checked.
                var archive = OpenForRead(firmware);
                staged.Add(archive);
                if (!await HasHashAsync(archive, prepared.Sha256, ct).ConfigureAwait(false))
                    return Reject("firmware archive digest mismatch",
                        T("Подготовленный архив изменился. Команда не отправлена."));
                log?.Write("hashcore", "Firmware archive verified");
            }
            settingsPath = Path.Combine(job, "toolkit_settings.json");
            // CreateNew inside a fresh job directory; the stream is closed before the CLI starts
            // so the CLI can open the file.
            using (var settings = new FileStream(
                             settingsPath, FileMode.CreateNew, FileAccess.Write,
                             FileShare.None, 4096, FileOptions.Asynchronous))
                await WriteSettingsAsync(settings, action, login, password, ct)
                    .ConfigureAwait(false);
            log?.Write("hashcore", "Private settings prepared; vendor file logging disabled; opening console");
            ct.ThrowIfCancellationRequested();
            // True only when this process got a new console, which is then read and freed; false
            // means an existing console that is never read.
            bool createdConsole = OpenHiddenConsole();
            try
            {
                // CONOUT$ opens the screen buffer of this process's current console.
                using var output = OpenConsole("CONOUT$",
                    0xC0000000, 3, 0, 3, 0, 0);
                // Without a new console an invalid handle is a launch failure; with one, reading
                // is just skipped.
                if (!createdConsole && output.IsInvalid)
                    throw new Win32Exception();
                var console = createdConsole && !output.IsInvalid ? output : null;
                if (console is not null)
                {
                    // 300 rows match the capture depth in ConsoleDiagnostics, and 160 columns stay
                    // under the 1024-column read limit.
                    bool sized = SetConsoleScreenBufferSize(console,
                        new Coordinate(160, 300));
                    log?.Write("hashcore", sized
                        ? "Private console ready (160 x 300)"
                        : "Private console ready at default size");
                }
                else
                    log?.Write("hashcore", createdConsole
                        ? "Unable to read the private console"
                        : "Console capture unavailable: no dedicated console (existing console is not read)");
                var diagnostics = log is not null && console is not null
                    ? new ConsoleDiagnostics(log, login, password)
                    : null;
                // This is the last cancellation point. Once the CLI starts, neither the reporting
                // loop nor the exit wait takes the token, so a started run is always waited out.
                ct.ThrowIfCancellationRequested();
                log?.Write("hashcore", $"Launching vendor CLI for {action} on a private Windows desktop");
                using (var process = HiddenWindowsProcess.Start(
                           CreateStartInfo(executable, job, ip, action,
                               prepared, settingsPath)))
                {
                    started = true;
                    log?.Write("hashcore", $"Vendor CLI started (PID {process.Id})");
                    // The exit task is taken before polling so the finally below can always wait
                    // for exit, even when progress reporting throws.
                    var exited = process.WaitForExitAsync();
                    try
                    {
                        await ReportWhileRunningAsync(
                            exited, console, action, progress, diagnostics)
                            .ConfigureAwait(false);
                    }
                    finally
                    {
                        await exited.ConfigureAwait(false);
                        // The exit notification can race the final console write.
                        if (console is not null)
                            diagnostics?.Capture(console, true);
                        log?.Write("hashcore", $"Vendor CLI exited with code {process.ExitCode}");
                    }
                    // Without a new console the text is empty, and the result is always
                    // unconfirmed.
                    result = InterpretResult(process.ExitCode,
                        createdConsole ? ReadConsoleTail(output, 121) : "",
                        ip);
                    log?.Write("hashcore", $"CLI result; verification required: {result.NeedsVerification}; {result.Message}");
                }
            }
            finally
            {
                if (createdConsole)
                {
                    // Only a console this process allocated is freed.
                    bool closed = FreeConsole();
                    log?.Write("hashcore", closed
                        ? "Private console closed" : "Unable to close private console");
                }
            }
        }
        catch (OperationCanceledException)
        {
            log?.Write("hashcore", $"Operation cancelled; process started: {started}");
            throw;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or
            IOException or UnauthorizedAccessException or ArgumentException or
            InvalidOperationException)
        {
            LogException(started ? "Vendor CLI execution failed" : "Preparation or launch failed", ex);
            // After launch any failure is reported as unconfirmed, since the device may already
            // have changed; before launch nothing was sent.
            result = started ? new(true, UnknownResult)
                : new(false,
                    T("Не удалось подготовить или запустить утилиту. Команда прошивки не отправлена."));
        }
        finally
        {
            try
            {
                // Handles are closed first, because files held open without FileShare.Delete would
                // block the directory deletion below.
                foreach (var stream in staged) stream.Dispose();
                // Secrets live only until the addressed CLI process exits.
                if (settingsPath is not null) File.Delete(settingsPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                cleanupFailed = true;
                LogException("Failed to close staged files or remove private settings", ex);
            }
            finally
            {
                try
                {
                    if (job is not null && Directory.Exists(job))
                        Directory.Delete(job, true);
                    cleanupFailed = false;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    cleanupFailed = true;
                    LogException("Unable to remove job directory", ex);
                }
                finally
                {
                    // Released in the innermost finally, so the slot is freed even if a cleanup
                    // step throws something not caught above.
                    active.Release();
                    log?.Write("hashcore", cleanupFailed
                        ? "Job cleanup incomplete" : "Job cleanup complete");
                }
            }
        }
        // A cleanup problem adds a note to the message but keeps the outcome.
        return cleanupFailed
            ? result with
              { Message = result.Message + " " +
                T("Не удалось полностью очистить временные файлы.") }
            : result;
    }

    /// <summary>
    /// These values are passed to and returned by AllocConsoleWithOptions, so their numbers must
    /// stay as they are.
    /// </summary>
    enum ConsoleAllocationMode { NoWindow = 2 }
    enum ConsoleAllocationResult { NewConsole = 1 }

    /// <summary>
    /// Field order and sizes must match the native options struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ConsoleOptions
    {
        public ConsoleAllocationMode Mode;
        [MarshalAs(UnmanagedType.Bool)] public bool UseShowWindow;
        public ushort ShowWindow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool AllocConsole();
    [DllImport("kernel32.dll")][return: MarshalAs(UnmanagedType.Bool)]
    static extern bool FreeConsole();
    [DllImport("kernel32.dll")]
    static extern nint GetConsoleWindow();
    [DllImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)]
    static extern bool ShowWindow(nint window, int command);
    [DllImport("kernel32.dll", ExactSpelling = true,
        EntryPoint = "AllocConsoleWithOptions")]
    static extern int AllocConsoleWithOptions(
        in ConsoleOptions options, out ConsoleAllocationResult result);
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", ExactSpelling = true,
        SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle OpenConsole(string name, uint access, uint share,
        nint security, uint creation, uint flags, nint template);
    [DllImport("kernel32.dll")]
    static extern bool SetConsoleScreenBufferSize(
        SafeFileHandle console, Coordinate size);
    [DllImport("kernel32.dll")]
    static extern bool GetConsoleScreenBufferInfo(
        SafeFileHandle console, out BufferInfo info);
    [DllImport("kernel32.dll", EntryPoint = "ReadConsoleOutputCharacterW",
        ExactSpelling = true, CharSet = CharSet.Unicode)]
    static extern bool ReadConsoleOutputCharacter(
        SafeFileHandle console, [Out, MarshalAs(UnmanagedType.LPArray,
        ArraySubType = UnmanagedType.U2)] char[] data, uint length,
        Coordinate coordinate, out uint read);

    [StructLayout(LayoutKind.Sequential)]
    readonly struct Coordinate(short x, short y)
    {
        public readonly short X = x, Y = y;
    }

    /// <summary>
    /// Field order mirrors the native screen-buffer info struct; only Size and Cursor are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct BufferInfo
    {
        public Coordinate Size, Cursor;
        public ushort Attributes;
        public short Left, Top, Right, Bottom;
        public Coordinate MaximumWindowSize;
    }

    /// <summary>
    /// On build 26100 and later a console is allocated with no window. A non-negative HRESULT is
    /// success, and true is returned only for a new console. Without that entry point it falls back
    /// to AllocConsole, which fails if the process already has a console, and hides the new window.
    /// </summary>
    internal static bool OpenHiddenConsole()
    {
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 26100))
        {
            try
            {
                int result = AllocConsoleWithOptions(
                    new ConsoleOptions
                    {
                        Mode = ConsoleAllocationMode.NoWindow
                    }, out var allocation);
                if (result >= 0) return allocation == ConsoleAllocationResult.NewConsole;
                throw new Win32Exception(
                    result, $"Unable to allocate a hidden console (HRESULT 0x{result:X8}).");
            }
            catch (EntryPointNotFoundException) { /* Use the legacy path. */ }
        }
        if (!AllocConsole()) return false;
        var window = GetConsoleWindow();
        if (window != 0) ShowWindow(window, SwHide);
        return true;
    }

    /// <summary>
    /// Does nothing without progress or a log. The loop reads at least once, even if the process
    /// has already exited; it polls every 100 ms when logging and every 350 ms otherwise. Only
    /// changed statuses are reported.
    /// </summary>
    static async Task ReportWhileRunningAsync(
        Task exited, SafeFileHandle? console, HashCoreFirmwareAction action,
        IProgress<FirmwareProgress>? progress, ConsoleDiagnostics? diagnostics)
    {
        if (progress is null && diagnostics is null) return;
        FirmwareProgress last = new(T(
            "Утилита запущена; ожидаем данные о ходе операции"), null);
        progress?.Report(last);
        if (console is null || console.IsInvalid) return;
        int interval = diagnostics is not null ? 100 : 350;
        do
        {
            diagnostics?.Capture(console, false);
            // Status parsing looks at 24 rows; the log capture reads its own 300.
            var value = ReadProgress(ReadConsoleTail(console, 24), action);
            if (value is not null && value != last)
            {
                progress?.Report(value);
                diagnostics?.ReportProgress(value);
                last = value;
            }
        }
        while (exited != await Task.WhenAny(exited, Task.Delay(interval))
            .ConfigureAwait(false));
    }

    /// <summary>
    /// Every row becomes its own line, so a line wrapped across rows is split here, unlike in
    /// FormatConsoleOutput.
    /// </summary>
    static string ReadConsoleTail(SafeFileHandle console, int rows)
    {
        char[]? cells = ReadConsoleCells(console, rows, out int width, out int read);
        if (cells is null) return "";
        var builder = new StringBuilder();
        for (int offset = 0; offset < read; offset += width)
        {
            builder.Append(cells.AsSpan(
                offset, Math.Min(width, read - offset)).TrimEnd(" \0".AsSpan()));
            builder.AppendLine();
        }
        return builder.ToString();
    }

    /// <summary>
    /// Reads from the start of the row rows-1 above the cursor up to the cursor. Example: width
    /// 160, cursor at column 5 of row 40, rows 24 gives a start at row 17 and 23 × 160 + 5 = 3685
    /// cells. Null means a failed read; an empty array means the cursor is at the origin.
    /// </summary>
    static char[]? ReadConsoleCells(
        SafeFileHandle console, int rows, out int width, out int read)
    {
        read = width = 0;
        if (console.IsInvalid || !GetConsoleScreenBufferInfo(console, out var info))
            return null;
        width = info.Size.X;
        // Refuse pathological dimensions before unconstrained allocation.
        if (width is < 1 or > 1024) return null;
        int firstRow = Math.Max(0, info.Cursor.Y - rows + 1);
        read = (info.Cursor.Y - firstRow) * width + info.Cursor.X;
        if (read <= 0) return [];
        var cells = new char[read];
        if (!ReadConsoleOutputCharacter(
                console, cells, unchecked((uint)read),
                new Coordinate(0, (short)firstRow), out uint cellsRead) ||
            cellsRead > cells.Length)
            return null;
        read = (int)cellsRead;
        return cells;
    }

    internal static string FormatConsoleOutput(ReadOnlySpan<char> cells, int width)
    {
        // Treat the console buffer as the fixed-width scroll-back grid HashCore
        // itself writes. A full row has no protocol newline, so do not infer a
        // break from the buffer width.
        var builder = new StringBuilder();
        for (int offset = 0; offset < cells.Length; offset += width)
        {
            var row = cells.Slice(offset, Math.Min(width, cells.Length - offset));
            var text = row.TrimEnd(" \0".AsSpan());
            builder.Append(text);
            // Only a full-width row runs on into the next. Example with width 4: "abcd" then "ef
            // " gives "abcdef\n"; a last short row gets no newline.
            if (row.Length == width && text.Length != width)
                builder.Append('\n');
        }
        return builder.ToString();
    }

    /// <summary>
    /// Returns how many leading entries of current were already in previous. An unscrolled buffer
    /// shows as a common prefix; a scrolled one as the longest tail of previous equal to the head
    /// of current. Example: previous [a, b, c] and current [b, c, d] give 2, so only d is new.
    /// </summary>
    internal static int GetConsoleOverlap(
        IReadOnlyList<string> previous, IReadOnlyList<string> current)
    {
        int maxOverlap = Math.Min(previous.Count, current.Count);
        int prefix = 0;
        while (prefix < maxOverlap && previous[prefix] == current[prefix])
            prefix++;
        for (int overlap = maxOverlap; overlap > prefix; overlap--)
        {
            int start = previous.Count - overlap;
            int matches = 0;
            while (matches < overlap &&
                   previous[start + matches] == current[matches])
                matches++;
            if (matches == overlap) return overlap;
        }
        return prefix;
    }

    /// <summary>
    /// Works in place with one '*' per character, so row widths and offsets stay the same. Without
    /// the empty check, IndexOf would find an empty secret at 0 forever.
    /// </summary>
    internal static void MaskConsoleSecret(Span<char> cells, string secret)
    {
        if (string.IsNullOrEmpty(secret)) return;
        int offset;
        while ((offset = cells.IndexOf(secret.AsSpan(),
                StringComparison.Ordinal)) >= 0)
        {
            cells.Slice(offset, secret.Length).Fill('*');
            cells = cells[(offset + secret.Length)..];
        }
    }

    /// <summary>
    /// Logs masked console lines, each once across successive snapshots.
    /// </summary>
    sealed class ConsoleDiagnostics(
        ToolkitLog log, string username, string password)
    {
        string[] previous = [];
        bool capturedOutput, readFailed;

        public void Capture(SafeFileHandle console, bool final)
        {
            // The same depth as the console height set at launch.
            char[]? cells = ReadConsoleCells(console, 300, out int width, out int read);
            if (cells is null)
            {
                // Repeated failures while polling are logged once; a failure of the final read is
                // always logged.
                if (final || !readFailed)
                    log.Write("hashcore", final ?
                        "Unable to read the final console snapshot" :
                        "Unable to read a console snapshot");
                readFailed = true;
                return;
            }
            var span = cells.AsSpan(0, read);
            // Avoid partial redaction when one secret contains the other.
            if (username.Length > password.Length)
            {
                MaskConsoleSecret(span, username);
                MaskConsoleSecret(span, password);
            }
            else
            {
                MaskConsoleSecret(span, password);
                MaskConsoleSecret(span, username);
            }
            string text = FormatConsoleOutput(span, width);
            // A non-final snapshot drops the unterminated last line, which may still be growing;
            // the final one keeps it.
            if (!final)
                text = text[..(text.LastIndexOf('\n') + 1)];
            // Empty lines are dropped, so they are never logged and never affect the overlap.
            var current = text.Split('\n',
                StringSplitOptions.RemoveEmptyEntries);
            int overlap = HashCoreControl.GetConsoleOverlap(
                previous, current);
            for (int i = overlap; i < current.Length; i++)
            {
                log.Write("hashcore", "console: " + current[i]);
                capturedOutput = true;
            }
            previous = current;
            if (final && !capturedOutput)
                log.Write("hashcore", "No vendor console output was captured");
        }

        public void ReportProgress(FirmwareProgress progress) =>
            log.Write("hashcore", "stage: " + progress.Message +
                (progress.Percent is { } p ? $" ({p}%)" : ""));
    }
}
