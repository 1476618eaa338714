/*
 * Obtains, verifies and caches a fixed firmware toolkit ZIP, then runs its command-line utility
 * against one ASIC and reports progress and an outcome. The package reaches the per-user cache by
 * import or download, and StorePackageAsync writes it there only after an exact length check and a
 * SHA-256 check. RunAsync works under a single-slot semaphore. It extracts the cached ZIP into a
 * fresh job folder readable only by the current user, checks each extracted file's hash, writes a
 * settings JSON holding the credentials, and starts the utility on a hidden console. While the
 * utility runs, it polls that console's screen buffer for progress, then reads the buffer tail to
 * judge the result. Cleanup in finally disposes the held file streams, deletes the job folder and
 * always releases the semaphore.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Toolkit720;

public static class HashCoreControl
{
    /// <summary>
    /// Version and ExecutableName are public; the cache file name and the expected hashes below are
    /// tied to the same package.
    /// </summary>
    public const string Version = "1.7.5";
    public const string ExecutableName = "hashcore-toolkit.exe";
    /// <summary>
    /// Exact byte length the package must have: StorePackageAsync reads exactly this many bytes,
    /// and both the download and import paths reject any other declared or actual length.
    /// </summary>
    internal const long PackageSize = 29986637;
    internal const string PackageUrl = "https://hashcore.s3.eu-central-1.amazonaws.com/toolkit/release/HashcoreToolkit-1.7.5-Windows.zip";
    const string PackageSha256 = "2079465d9d6c68390f77d7270ca09645661ac8885ebbd403f1f4d2a9b7a957cb";
    const string InvalidPackage = "Выберите исходный HashCore Toolkit 1.7.5 Windows Portable ZIP. Файл не совпадает с официальным архивом.";
    const string UnavailablePackage = "Модуль прошивки недоступен или повреждён. Выберите исходный ZIP заново; команда не отправлена.";
    const string UnknownResult = "Результат операции не подтверждён. Проверьте прошивку после запуска ASIC. Автоповтора не было.";
    /// <summary>
    /// Allows one RunAsync at a time; RunAsync waits zero milliseconds, so a second caller gets an
    /// immediate "busy" result instead of queueing.
    /// </summary>
    static readonly SemaphoreSlim active = new(1, 1);
    /// <summary>
    /// Redirects are disabled, so any answer other than a direct 200 is rejected by
    /// DownloadPackageAsync; cookies are off and connecting is limited to 10 seconds.
    /// </summary>
    static readonly HttpClient packageClient = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(10),
    });
    /// <summary>
    /// Example: "Install firmware [===   ] 3 / 10 [30.5%]" gives task "Install firmware", done 3,
    /// total 10 and percent 30.5. A line with "..." and no counters matches with only the task
    /// group; NonBacktracking keeps matching time linear on arbitrary console text.
    /// </summary>
    static readonly Regex taskProgress = new(
        @"^(?<task>.+?)\s+(?:\[[ =]*\]|\.\.\.)(?:\s+(?<done>[0-9]+)\s*/\s*(?<total>[0-9]+)\s+\[(?<percent>[0-9]{1,3}(?:\.[0-9]+)?)%\])?$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Relative paths inside the extracted module, with the SHA-256 each must have before the
    /// utility is started; the files are checked in this order.
    /// </summary>
    static readonly (string Path, string Hash)[] ProgramFiles =
    [
        ("hashcore-toolkit.exe", "2e53e1f6874f9c512c9b73de0797b645841149e22cf7d38891da94f86709c2db"),
        ("audioplayers_windows_plugin.dll", "5e02b0fd42e779f9bd1eda8cb48b8046f971d95322c97a769c7388d8fd6c8a95"),
        ("desktop_drop_plugin.dll", "72c45169c85facfe8311639c74415f26f8b5310ad90943617a18445ca3474957"),
        ("flutter_windows.dll", "92e7aa320afe026e90780e4049dc6f6a480696400a269c179b1cca0ef751d175"),
        ("msvcp140.dll", "0f885b509a685d2bbfa652fed26b5fb31d88fbdab0a978c641d1c7b8aa460aa9"),
        ("permission_handler_windows_plugin.dll", "457a8dba3bbf666d73cf6824644f584188d8e313b85f162c415f6b42ab6ace69"),
        ("rust_ffi_plugin.dll", "1df81f57df53400af27c1a9d70a54ceaf6f792cc79fc640a9bcdea76df8ec87a"),
        ("screen_retriever_windows_plugin.dll", "b3409618c8599c321d15ce1031964458ebb68c17dcfb5f4344a8b040160af0f4"),
        ("url_launcher_windows_plugin.dll", "5c1071049a2d5a2ca229ee3602a434976e74999ee1eaa842d46e627855b90c48"),
        ("vcruntime140.dll", "d5e4d9a3e835fa679450145d6a7d94e36573a509317111904d9b3712c30d9066"),
        ("vcruntime140_1.dll", "1f2d41c4aa5db0bc33ebf7b66d72943a817d7ce6cbe880502a9403823633093f"),
        ("window_manager_plugin.dll", "7a5777c638f1a930be6bca70fff5c5236cdf34c5f13d9449b0c2552c415f7c8f"),
        ("data/app.so", "4ab3e2e7ce0d7048c715523bd82703ab1f1cf0c479f69658cf8d21d83f33ff71"),
        ("data/icudtl.dat", "998367809a821d595928089c197b3f7959f0420f81f79d4d0daee53378492ed5"),
    ];
    /// <summary>
    /// Keys of the "unlocks" object in the settings JSON; WriteSettingsAsync sets every key to
    /// doNotUnlock before changing individual entries.
    /// </summary>
    static readonly string[] UnlockFamilies =
    [
        "unknown", "hashcore", "oldVnish", "bitmain", "canaan", "microBt", "luxor",
        "braiins", "auradine", "epic", "sunLune", "pitBit", "iceRiver", "bitdeer", "mock",
    ];
    /// <summary>
    /// Sequential layout lets the marshaler pass these two shorts in the shape the console API
    /// expects for a cell position or a buffer size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    readonly struct Coordinate(short x, short y)
    {
        public readonly short X = x;
        public readonly short Y = y;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct BufferInfo
    {
        public Coordinate Size;
        public Coordinate Cursor;
        public ushort Attributes;
        public short Left;
        public short Top;
        public short Right;
        public short Bottom;
        public Coordinate MaximumWindowSize;
    }
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool AllocConsole();
    [DllImport("kernel32.dll")] static extern bool FreeConsole();
    [DllImport("kernel32.dll")] static extern nint GetConsoleWindow();
    [DllImport("user32.dll")] static extern bool ShowWindow(nint window, int command);
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern Microsoft.Win32.SafeHandles.SafeFileHandle OpenConsole(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);
    [DllImport("kernel32.dll")] static extern bool SetConsoleScreenBufferSize(Microsoft.Win32.SafeHandles.SafeFileHandle console, Coordinate size);
    [DllImport("kernel32.dll")] static extern bool GetConsoleScreenBufferInfo(Microsoft.Win32.SafeHandles.SafeFileHandle console, out BufferInfo info);
    [DllImport("kernel32.dll", EntryPoint = "ReadConsoleOutputCharacterW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern bool ReadConsoleOutputCharacter(
        Microsoft.Win32.SafeHandles.SafeFileHandle console,
        [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U2)] char[] data,
        uint length,
        Coordinate coordinate,
        out uint read);

    /// <summary>
    /// Per-user local application data folder that holds both the cached package and the temporary
    /// job folders.
    /// </summary>
    static string DataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "720Toolkit");
    static string CachePath => Path.Combine(DataRoot, "Components", "HashCore-1.7.5.zip");
    /// <summary>
    /// Checks only that the file exists; VerifyCachedPackageAsync checks its length and hash.
    /// </summary>
    public static bool HasCachedPackage() => File.Exists(CachePath);
    public static Task<bool> VerifyCachedPackageAsync(CancellationToken ct) => VerifyCachedPackageAsync(CachePath, ct);
    /// <summary>
    /// Returns false when the length differs and otherwise hashes the whole file; a missing file
    /// throws from the open call instead of returning false.
    /// </summary>
    internal static async Task<bool> VerifyCachedPackageAsync(string cachePath, CancellationToken ct)
    {
        await using var archive = OpenCachedPackage(cachePath);
        return await IsOfficialPackageAsync(archive, ct).ConfigureAwait(false);
    }
    public static Task ImportPackageAsync(string source, CancellationToken ct)
        => ImportPackageAsync(source, CachePath, ct);
    /// <summary>
    /// The length check rejects a wrong file before anything is copied; StorePackageAsync then
    /// copies the file and checks its hash.
    /// </summary>
    internal static async Task ImportPackageAsync(string source, string cachePath, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        await using var input = OpenCachedPackage(source);
        if (input.Length != PackageSize)
        {
            throw new InvalidDataException(InvalidPackage);
        }
        await StorePackageAsync(input, cachePath, ct).ConfigureAwait(false);
    }
    public static Task DownloadPackageAsync(CancellationToken ct) => DownloadPackageAsync(packageClient, CachePath, ct);
    /// <summary>
    /// The linked token ends the whole request and body read after five minutes; the catch filter
    /// tells that timeout apart from caller cancellation, which still surfaces as
    /// OperationCanceledException.
    /// </summary>
    internal static async Task DownloadPackageAsync(HttpClient client, string cachePath, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromMinutes(5));
        try
        {
            using var response = await client.GetAsync(
                PackageUrl,
                HttpCompletionOption.ResponseHeadersRead,
                deadline.Token).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new IOException($"Источник модуля прошивки вернул HTTP {(int)response.StatusCode}.");
            }
            // A declared length is checked early; when the header is absent, StorePackageAsync
            // still enforces the exact length while reading.
            if (response.Content.Headers.ContentLength is { } length && length != PackageSize)
            {
                throw new InvalidDataException(InvalidPackage);
            }
            await using var input = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            await StorePackageAsync(input, cachePath, deadline.Token).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            throw new IOException("Не удалось связаться с источником модуля прошивки.", exception);
        }
        catch (OperationCanceledException exception) when (!ct.IsCancellationRequested)
        {
            throw new IOException("Истекло время загрузки модуля прошивки.", exception);
        }
    }
    /// <summary>
    /// Stages to a uniquely named temp file next to the cache, so a partial or rejected download
    /// never replaces a good cache file.
    /// </summary>
    static async Task StorePackageAsync(Stream input, string cachePath, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
        var candidate = $"{cachePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            // CreateNew fails if the temp name already exists; FileShare.None keeps other
            // processes out of the file while it is written and hashed.
            await using (var staged = new FileStream(candidate, FileMode.CreateNew, FileAccess.ReadWrite,
                FileShare.None, 128 * 1024, FileOptions.Asynchronous))
            {
                var buffer = new byte[128 * 1024];
                var remaining = PackageSize;
                while (remaining > 0)
                {
                    // Each read asks for at most the bytes still owed, so the loop never consumes
                    // past PackageSize; for example, with 100 bytes left only 100 are requested.
                    var read = await input.ReadAsync(
                        buffer.AsMemory(0, (int)Math.Min(remaining, buffer.Length)),
                        ct).ConfigureAwait(false);
                    if (read == 0)
                    {
                        throw new InvalidDataException(InvalidPackage);
                    }
                    await staged.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    remaining -= read;
                }
                // After exactly PackageSize bytes, any further byte means the source is longer
                // than the package, so the file is rejected.
                if (await input.ReadAsync(buffer.AsMemory(0, 1), ct).ConfigureAwait(false) != 0)
                {
                    throw new InvalidDataException(InvalidPackage);
                }
                await staged.FlushAsync(ct).ConfigureAwait(false);
                // Rewinds the staged file because the hash must cover the bytes just written from
                // the start.
                staged.Position = 0;
                if (!await IsOfficialPackageAsync(staged, ct).ConfigureAwait(false))
                {
                    throw new InvalidDataException(InvalidPackage);
                }
            }
            ct.ThrowIfCancellationRequested();
            // Replaces any existing cache only after the hash matched; once moved, the Delete in
            // finally finds no candidate file and does nothing.
            File.Move(candidate, cachePath, overwrite: true);
        }
        finally
        {
            try { File.Delete(candidate); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
    /// <summary>
    /// Hashes the cache again before extracting, because the file may have changed since it was
    /// stored. The stream opened here denies writers, so the bytes extracted are the bytes just
    /// checked.
    /// </summary>
    internal static async Task<string> StageExecutableAsync(string cachePath, string moduleFolder, CancellationToken ct)
    {
        await using var archive = OpenCachedPackage(cachePath);
        if (!await IsOfficialPackageAsync(archive, ct).ConfigureAwait(false))
        {
            throw new InvalidDataException(InvalidPackage);
        }
        ct.ThrowIfCancellationRequested();
        // Hashing read the stream to its end, so it must be rewound before ZipArchive reads the
        // central directory.
        archive.Position = 0;
        using (var zip = new ZipArchive(archive, ZipArchiveMode.Read, leaveOpen: true))
        {
            // The module folder lies inside a job folder created just before, so extraction starts
            // from an empty tree.
            zip.ExtractToDirectory(moduleFolder);
        }
        ct.ThrowIfCancellationRequested();
        var executable = Path.Combine(moduleFolder, ExecutableName);
        if (!File.Exists(executable))
        {
            throw new InvalidDataException(InvalidPackage);
        }
        return executable;
    }
    internal static bool IsSinglePrivateAddress(string ip)
    {
        if (!IPAddress.TryParse(ip, out var address) || ip != address.ToString())
        {
            return false;
        }
        try { return Validation.Expand(ip).Count == 1; }
        catch (ArgumentException) { return false; }
    }
    /// <summary>
    /// Checks the same rules as RunAsync again, since this is what builds the command line.
    /// ArgumentList passes each value as its own argument, so paths with spaces need no quoting.
    /// </summary>
    internal static ProcessStartInfo CreateStartInfo(
        string executable, string workingDirectory, string ip, HashCoreFirmwareAction action, PreparedInstall? prepared, string settingsPath)
    {
        if (!IsSinglePrivateAddress(ip)) throw new ArgumentException("Недопустимый IP ASIC.", nameof(ip));
        if (action != HashCoreFirmwareAction.Remove && !IsMatchingPackage(prepared!, action))
        {
            throw new ArgumentException("Архив не соответствует операции.", nameof(prepared));
        }
        var start = new ProcessStartInfo(executable) { WorkingDirectory = workingDirectory, UseShellExecute = false };
        start.ArgumentList.Add("cli");
        start.ArgumentList.Add(action switch
        {
            HashCoreFirmwareAction.Install => "install",
            HashCoreFirmwareAction.Update => "update",
            HashCoreFirmwareAction.Remove => "remove-firmware",
            _ => throw new ArgumentOutOfRangeException(nameof(action)),
        });
        AddOption(start, "--ips", ip);
        AddOption(start, "--model", "s19kpro");
        // Update and Remove add platform and install-type options; Install leaves them out.
        if (action != HashCoreFirmwareAction.Install)
        {
            AddOption(start, "--platform", "aml");
            AddOption(start, "--install-type", "nand");
        }
        // Install and Update point the utility at the prepared archive folder and its version and
        // build, with a limit of one.
        if (action != HashCoreFirmwareAction.Remove && prepared is not null)
        {
            AddOption(start, "--fw-dir", prepared.Folder);
            AddOption(start, "--fw-version", prepared.Version);
            AddOption(start, "--fw-name", prepared.Build);
            AddOption(start, "--limit", "1");
        }
        AddOption(start, "--settings", settingsPath);
        return start;
    }
    static void AddOption(ProcessStartInfo start, string key, string value)
    {
        start.ArgumentList.Add(key);
        start.ArgumentList.Add(value);
    }
    /// <summary>
    /// Writes the credentials as plain JSON; RunAsync places this file in the job folder, whose
    /// access rule allows only the current user, and deletes it in cleanup.
    /// </summary>
    internal static Task WriteSettingsAsync(
        Stream stream, HashCoreFirmwareAction action, string username, string password, CancellationToken ct)
    {
        var unlocks = UnlockFamilies.ToDictionary(
            family => family,
            _ => new Dictionary<string, string> { ["type"] = "doNotUnlock" });
        // Every family starts as doNotUnlock, and the "unknown" entry is switched to
        // doNotDiscover.
        unlocks["unknown"]["type"] = "doNotDiscover";
        // Install gives one entry a login and password; Update and Remove give a different entry
        // the password alone, and the username is ignored.
        if (action == HashCoreFirmwareAction.Install)
        {
            unlocks["bitmain"]["type"] = "loginPassword";
            unlocks["bitmain"]["login"] = username;
            unlocks["bitmain"]["password"] = password;
        }
        else
        {
            unlocks["hashcore"]["type"] = "password";
            unlocks["hashcore"]["password"] = password;
        }
        return JsonSerializer.SerializeAsync(stream, new
        {
            schemaVersion = 0,
            settings = new { unlocks, rebootOnUnlockFailure = false },
            notifications = new { mode = "off", webhook = "" },
        }, cancellationToken: ct);
    }
    /// <summary>
    /// Only a line reporting that no target was found yields false; every other outcome, exit code
    /// 0 included, yields true with a message that the result is unconfirmed. For example, exit 2
    /// yields true with "…кодом 2." followed by UnknownResult.
    /// </summary>
    internal static HashCoreFirmwareResult InterpretResult(int exitCode, string output)
    {
        if (output.Split(['\r', '\n']).Any(line => ReportsNoTarget(line.Trim())))
        {
            return new(false, "Утилита не нашла совместимый ASIC по выбранному IP. Команда прошивки не выполнена.");
        }
        return new(true, exitCode == 0
            ? UnknownResult
            : $"Утилита завершилась с кодом {exitCode}. {UnknownResult}");
    }
    /// <summary>
    /// Lines are compared after trimming; the first pattern may occur anywhere in a line, the
    /// second must start it and the third must be the whole line.
    /// </summary>
    static bool ReportsNoTarget(string line)
        => line.Contains("There is no miners with selected model", StringComparison.OrdinalIgnoreCase)
            || line.StartsWith("0 total miners found,", StringComparison.OrdinalIgnoreCase)
            || line.Equals("totalMiners: 0", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Scans lines from the bottom, so the latest recognised line decides the state; returns null
    /// when no line is recognised, and the caller then keeps its previous progress.
    /// </summary>
    internal static FirmwareProgress? ReadProgress(string output, HashCoreFirmwareAction action)
    {
        var lines = output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            var line = lines[i];
            if (ReportsNoTarget(line)) return new("Совместимый ASIC не найден");
            if (line.StartsWith("1 total miners found,", StringComparison.OrdinalIgnoreCase))
            {
                return new("ASIC найден; ожидаем следующий этап");
            }
            if (line.Equals("Task: Discover Miners completed", StringComparison.OrdinalIgnoreCase))
            {
                return new("Поиск ASIC завершён; ожидаем ответ утилиты");
            }
            // Any other "Task: … completed" line is reported as a generic finished stage; the
            // Discover Miners case has to stay above this check or it would never be reached.
            if (line.StartsWith("Task: ", StringComparison.OrdinalIgnoreCase)
                && line.EndsWith(" completed", StringComparison.OrdinalIgnoreCase))
            {
                return new("Этап завершён; ожидаем ответ утилиты");
            }
            if (!line.StartsWith("Current task: ", StringComparison.OrdinalIgnoreCase)) continue;
            // When the regex fails to match, every group is empty, so the task falls back to the
            // action's generic label and the percent stays null.
            var match = taskProgress.Match(line["Current task: ".Length..]);
            var task = match.Groups["task"].Value.ToUpperInvariant() switch
            {
                "DISCOVER MINERS" => "Поиск ASIC",
                "INSTALL FIRMWARE" => "Установка прошивки",
                "UPDATE FIRMWARE" => "Обновление прошивки",
                "REMOVE FIRMWARE" => "Удаление прошивки",
                _ => action switch
                {
                    HashCoreFirmwareAction.Install => "Текущий этап установки",
                    HashCoreFirmwareAction.Update => "Текущий этап обновления",
                    _ => "Текущий этап удаления",
                },
            };
            int? percent = null;
            // Percent is set only when the counters parse, total is positive, done is at most
            // total and the percentage lies between 0 and 100; 30.5 is truncated to 30.
            if (int.TryParse(match.Groups["done"].Value, out var done)
                && int.TryParse(match.Groups["total"].Value, out var total)
                && total > 0
                && done <= total
                && decimal.TryParse(match.Groups["percent"].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)
                && value is >= 0 and <= 100)
            {
                percent = (int)value;
            }
            return new(task, percent);
        }
        return null;
    }
    /// <summary>
    /// Convert.ToHexString gives uppercase text, so the comparison ignores case to match the
    /// lowercase hashes in this file.
    /// </summary>
    static async Task<bool> HasHashAsync(Stream stream, string expected, CancellationToken ct)
        => Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false))
            .Equals(expected, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// FileShare.Read lets other readers in but keeps writers out for as long as the stream stays
    /// open.
    /// </summary>
    static FileStream OpenForRead(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
    /// <summary>
    /// Also allows deletion by others, so the cache can still be deleted or replaced while a reader
    /// has it open.
    /// </summary>
    static FileStream OpenCachedPackage(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 128 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
    /// <summary>
    /// Compares the length first, so a file of the wrong size is rejected without hashing.
    /// </summary>
    static Task<bool> IsOfficialPackageAsync(FileStream archive, CancellationToken ct)
        => archive.Length == PackageSize
            ? HasHashAsync(archive, PackageSha256, ct)
            : Task.FromResult(false);
    /// <summary>
    /// The folder must be an absolute path, the file name must have no directory part, and
    /// InstallPackage.TryDescribe must accept it; its first-install flag must match Install, and
    /// its build and version must equal the prepared ones.
    /// </summary>
    static bool IsMatchingPackage(PreparedInstall prepared, HashCoreFirmwareAction action)
    {
        if (prepared is null
            || !Path.IsPathFullyQualified(prepared.Folder)
            || prepared.FileName != Path.GetFileName(prepared.FileName)
            || !InstallPackage.TryDescribe(prepared.FileName, out var package)) return false;
        return package.FirstInstall == (action == HashCoreFirmwareAction.Install)
            && package.Build == prepared.Build && package.Version == prepared.Version;
    }
    /// <summary>
    /// Input checks come before the semaphore is taken, so invalid calls return at once. Early
    /// returns inside the try still release the semaphore and delete the job folder through
    /// finally.
    /// </summary>
    public static async Task<HashCoreFirmwareResult> RunAsync(
        string ip, HashCoreFirmwareAction action, PreparedInstall? prepared,
        string username, string password, CancellationToken ct,
        IProgress<FirmwareProgress>? progress = null)
    {
        if (!IsSinglePrivateAddress(ip)) return new(false, "Допустим только один частный IPv4-адрес ASIC.");
        if (!Enum.IsDefined(action)) return new(false, "Неизвестная операция прошивки.");
        if (!OperatingSystem.IsWindows()) return new(false, "Утилита прошивки доступна только в Windows.");
        if (string.IsNullOrEmpty(password) || action == HashCoreFirmwareAction.Install && string.IsNullOrWhiteSpace(username))
        {
            return new(false, "Введите данные для входа на выбранный ASIC.");
        }
        if (action != HashCoreFirmwareAction.Remove && !IsMatchingPackage(prepared!, action))
        {
            return new(false, "Подготовленный архив не соответствует выбранной операции.");
        }
        // A zero timeout makes this a non-blocking try; a token that is already cancelled throws
        // here before any state is created.
        if (!await active.WaitAsync(0, ct).ConfigureAwait(false)) return new(false, "Другая операция прошивки ещё выполняется.");
        string? directory = null;
        string? settingsPath = null;
        var inputs = new List<FileStream>();
        var started = false;
        var cleanupFailed = false;
        HashCoreFirmwareResult result;
        try
        {
            if (!HasCachedPackage()) return new(false, UnavailablePackage);
            progress?.Report(new("Подготавливаем модуль прошивки"));
            // Breaks inheritance from the parent folder and grants FullControl to the current user
            // alone, inherited by every child, because the job folder will hold the extracted
            // module and the settings with the password.
            DirectorySecurity jobAccess = new();
            jobAccess.SetAccessRuleProtection(true, false);
            using var owner = WindowsIdentity.GetCurrent();
            jobAccess.AddAccessRule(new FileSystemAccessRule(
                owner.User!, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            directory = Path.Combine(DataRoot, "Jobs", Guid.NewGuid().ToString("N"));
            new DirectoryInfo(directory).Create(jobAccess);
            var moduleFolder = Path.Combine(directory, "Module");
            string executable;
            try
            {
                executable = await StageExecutableAsync(CachePath, moduleFolder, ct).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException or InvalidDataException)
            {
                return new(false, UnavailablePackage);
            }
            // Each verified stream stays in inputs until cleanup, so none of these files can be
            // written between its hash check and the utility's exit.
            foreach (var (path, hash) in ProgramFiles)
            {
                var file = Path.Combine(moduleFolder, path);
                if (!File.Exists(file)) return new(false, UnavailablePackage);
                var stream = OpenForRead(file);
                inputs.Add(stream);
                if (!await HasHashAsync(stream, hash, ct).ConfigureAwait(false)) return new(false, UnavailablePackage);
            }
            if (action != HashCoreFirmwareAction.Remove && prepared is not null)
            {
                var archive = Path.Combine(prepared.Folder, prepared.FileName);
                // The folder must contain exactly the selected archive and nothing else; names are
                // compared without case.
                if (!Directory.GetFileSystemEntries(prepared.Folder).SequenceEqual(new[] { archive }, StringComparer.OrdinalIgnoreCase))
                {
                    return new(false, "В папке прошивки должен находиться только выбранный архив. Команда не отправлена.");
                }
                var file = OpenForRead(archive);
                inputs.Add(file);
                if (!await HasHashAsync(file, prepared.Sha256, ct).ConfigureAwait(false))
                {
                    return new(false, "Подготовленный архив изменился. Команда не отправлена.");
                }
            }
            settingsPath = Path.Combine(directory, "toolkit_settings.json");
            await using (var settings = new FileStream(settingsPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, true))
            {
                await WriteSettingsAsync(settings, action, username, password, ct).ConfigureAwait(false);
            }
            ct.ThrowIfCancellationRequested();
            // When the process already has a console, AllocConsole fails but GetConsoleWindow is
            // non-zero, so the run goes on without hiding, resizing or reading the screen buffer.
            var allocated = AllocConsole();
            var consoleWindow = GetConsoleWindow();
            if (!allocated && consoleWindow == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                // Show command 0 hides the console window that was just allocated; a console that
                // existed before is left as it is.
                if (allocated && consoleWindow != 0) ShowWindow(consoleWindow, 0);
                // Opens the active console screen buffer for reading and writing, so its size can
                // be set and its text read back while the child writes to it.
                using var consoleOutput = OpenConsole("CONOUT$", 0xC0000000,
                    0x3, 0, 0x3, 0, 0);
                // 160 columns by 300 rows leaves enough history for the 121-row tail read after
                // exit.
                if (allocated && !consoleOutput.IsInvalid) SetConsoleScreenBufferSize(consoleOutput, new Coordinate(160, 300));
                using var process = Process.Start(CreateStartInfo(
                    executable, directory, ip, action, prepared, settingsPath))
                    ?? throw new InvalidOperationException("Не удалось запустить утилиту прошивки.");
                // From here on, any caught failure is reported as an unconfirmed result, since the
                // command may already have reached the ASIC.
                started = true;
                var processExit = process.WaitForExitAsync();
                try
                {
                    await ReportWhileRunningAsync(processExit, allocated ? consoleOutput : null, action, progress).ConfigureAwait(false);
                }
                finally
                {
                    // Even if progress reporting throws, the process is awaited before the console
                    // is freed and the job folder deleted.
                    await processExit.ConfigureAwait(false);
                }
                // Without an allocated console there is no output to read, so only the exit code
                // can affect the message.
                result = InterpretResult(process.ExitCode, allocated ? ReadConsoleTail(consoleOutput, 121) : "");
            }
            finally
            {
                if (allocated) FreeConsole();
            }
        }
        catch (Exception exception) when (exception is Win32Exception or IOException or UnauthorizedAccessException or
                                              ArgumentException or InvalidOperationException)
        {
            result = started
                ? new(true, UnknownResult)
                : new(false, "Не удалось подготовить или запустить утилиту. Команда прошивки не отправлена.");
        }
        finally
        {
            // Streams are disposed before the files are deleted, because their handles block
            // deletion of those files.
            try
            {
                foreach (var input in inputs) input.Dispose();
                if (settingsPath is not null) File.Delete(settingsPath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                cleanupFailed = true;
            }
            finally
            {
                try
                {
                    if (directory is not null && Directory.Exists(directory))
                    {
                        Directory.Delete(directory, recursive: true);
                    }
                    cleanupFailed = false;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    cleanupFailed = true;
                }
                finally
                {
                    // Released in the innermost finally, so the slot is freed even if cleanup
                    // throws something these filters do not catch.
                    active.Release();
                }
            }
        }
        // When cleanup failed, a note is appended to the message of whatever result was computed.
        return !cleanupFailed
            ? result
            : result with
            { Message = result.Message + " Не удалось полностью очистить временные файлы." };
    }
    /// <summary>
    /// Posts a "started" message, then polls the console every 350 ms until the exit task wins the
    /// race, posting only updates that compare unequal to the last one.
    /// </summary>
    static async Task ReportWhileRunningAsync(
        Task exited, Microsoft.Win32.SafeHandles.SafeFileHandle? console,
        HashCoreFirmwareAction action, IProgress<FirmwareProgress>? progress)
    {
        if (progress is null) return;
        var last = new FirmwareProgress("Утилита запущена; ожидаем данные о ходе операции");
        progress.Report(last);
        if (console is null || console.IsInvalid) return;
        while (await Task.WhenAny(exited, Task.Delay(350)).ConfigureAwait(false) != exited)
        {
            var update = ReadProgress(ReadConsoleTail(console, 24), action);
            if (update is not null && update != last)
            {
                progress.Report(update);
                last = update;
            }
        }
    }
    /// <summary>
    /// Reads from the start of the row that is rows-1 above the cursor up to the cursor. Example:
    /// width 160, cursor at row 50 column 20 and rows 24 give firstRow 27 and length 23×160+20 =
    /// 3700 characters.
    /// </summary>
    static string ReadConsoleTail(Microsoft.Win32.SafeHandles.SafeFileHandle console, int rows)
    {
        if (console.IsInvalid || !GetConsoleScreenBufferInfo(console, out var info)) return "";
        var width = info.Size.X;
        // Bounds the width so the row count times width stays a small allocation and a bad buffer
        // report returns empty text.
        if (width is < 1 or > 1024) return "";
        var firstRow = Math.Max(0, info.Cursor.Y - rows + 1);
        var length = (info.Cursor.Y - firstRow) * width + info.Cursor.X;
        // At row 0 column 0 nothing has been written yet, so the length is zero and empty text is
        // returned.
        if (length <= 0) return "";
        var text = new char[length];
        if (!ReadConsoleOutputCharacter(console, text, (uint)length, new(0, (short)firstRow), out var read) || read > text.Length)
        {
            return "";
        }
        var builder = new StringBuilder();
        // Slices the flat character run back into screen rows of the buffer's width and trims the
        // padding spaces and nulls from each row; the last slice may be shorter than a full row.
        for (var offset = 0; offset < read; offset += width)
        {
            builder.Append(text.AsSpan(offset, Math.Min(width, (int)read - offset)).TrimEnd([' ', '\0']));
            builder.AppendLine();
        }
        return builder.ToString();
    }
}
