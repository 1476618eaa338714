/*
 * Starts the application: reads command-line switches, opens the diagnostics log, picks the
 * interface language and runs the main form. With "--smoke-test" and an output path, the form runs
 * its own smoke test once shown, writes the result as JSON to that path and closes. "--demo" and
 * "--dark" are passed through to the form, and demo mode also skips the saved language preference.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Toolkit720;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // The second argument is the JSON output path, hence the length check.
        var smoke = args.Length >= 2 && args[0] == "--smoke-test";
        var demo = args.Contains("--demo");
        var dark = args.Contains("--dark");
        string? logFailure = null;
        // Smoke tests must remain hermetic: diagnostics are useful for an operator
        // but must never create files in the developer or CI profile.
        var log = smoke ? null : ToolkitLog.Open(ToolkitLog.DirectoryPath, out logFailure);
        log?.Write("app", $"drasato Toolkit {Application.ProductVersion}; {Environment.OSVersion.VersionString}; .NET {Environment.Version}; demo={demo}");
        if (log is not null)
        {
            AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
            {
                // Logs only the exception type and message, not the stack trace.
                if (eventArgs.ExceptionObject is Exception exception) log.Write("app", $"Unhandled exception: {exception.GetType().Name}: {exception.Message}");
            };
        }
        // Slices off the seven characters of "--lang=", so "--lang=en" gives "en".
        var languageArg = args.FirstOrDefault(arg => arg.StartsWith("--lang=", StringComparison.Ordinal))?[7..];
        // An explicit argument wins; otherwise smoke runs and demo runs use the default (null) and
        // normal runs load the saved preference.
        var language = smoke ? null : languageArg ?? (demo ? null : FleetPreferences.LoadLanguage());
        ToolkitLanguage.Set(language);
        var smokeUrls = new List<string>();
        // In smoke mode the form reports URLs through this callback into smokeUrls, which the test
        // later receives.
        using var form = new MainForm(smoke, demo, smoke ? smokeUrls.Add : null, dark, log, logFailure);
        if (smoke)
        {
            form.Shown += async (_, _) =>
            {
                try
                {
                    // Lets the Shown event return before the test starts, so the form is fully
                    // shown first.
                    await Task.Yield();
                    var result = await form.RunSmokeTest(smokeUrls);
                    File.WriteAllText(args[1], JsonSerializer.Serialize(result));
                }
                catch (Exception ex)
                {
                    // A nonzero exit code marks failure for the caller even though a JSON file is
                    // still written.
                    Environment.ExitCode = 1;
                    File.WriteAllText(args[1], JsonSerializer.Serialize(new { result = "FAIL", error = ex.ToString() }));
                }
                finally
                {
                    // Closing the form ends Application.Run below, so the process exits after the
                    // test.
                    form.Close();
                }
            };
        }
        Application.Run(form);
        log?.Write("app", "Session closed");
    }
}
