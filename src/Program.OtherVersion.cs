/*
 * Starts the main form, with switches for demo data, a dark theme and an automated smoke test. The
 * smoke test gathers the URLs the form reports, writes a JSON result to the given path and then
 * closes the form, which ends Application.Run.
 */
using System.Text.Json;

namespace Toolkit720;
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // This requires exactly two arguments, so adding any other flag turns smoke mode off.
        bool smokeTest = args.Length == 2 && args[0] == "--smoke-test";
        bool demo = args.Contains("--demo");
        bool dark = args.Contains("--dark");
        List<string> smokeUrls = [];
        using var form = new MainForm(smokeTest, demo, smokeTest ? smokeUrls.Add : null, dark);
        if (smokeTest) form.Shown += async (_, _) =>
        {
            try
            {
                await Task.Yield();
                var result = await form.RunSmokeTest(smokeUrls);
                File.WriteAllText(args[1], JsonSerializer.Serialize(result));
            }
            catch (Exception ex) { Environment.ExitCode = 1; File.WriteAllText(args[1], JsonSerializer.Serialize(new { Status = "FAIL", Error = ex.ToString() })); }
            finally { form.Close(); }
        };
        Application.Run(form);
    }
}
