using System.Diagnostics;

namespace Toolkit720.Tests;

public class MainWindowTests
{
    /// <summary>Opens the window with its own smoke test, as Program starts it; needs an X display.</summary>
    [Fact]
    public void SmokeTestPasses()
    {
        string output = Path.Combine(Path.GetTempPath(), $"toolkit720-smoke-{Guid.NewGuid():N}.json");
        var start = new ProcessStartInfo("mono") { UseShellExecute = false, RedirectStandardError = true };
        // The program's own build folder, whose config binds the versions it was built with.
        var folder = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        start.ArgumentList.Add(Path.Combine(folder.Parent!.Parent!.Parent!.Parent!.Parent!.FullName, "src", "bin", folder.Parent.Name, folder.Name, "Toolkit720.exe"));
        start.ArgumentList.Add("--smoke-test");
        start.ArgumentList.Add(output);
        using var process = Process.Start(start)!;
        string errors = process.StandardError.ReadToEnd();
        Assert.True(process.WaitForExit(300_000), "the smoke test did not finish");
        string result = File.Exists(output) ? File.ReadAllText(output) : "";
        File.Delete(output);
        Assert.True(process.ExitCode == 0 && result.StartsWith("{\"result\":\"PASS\"", StringComparison.Ordinal), result + errors);
    }

    /// <summary>The language box relabels the window and keeps the choice in the local data folder.</summary>
    [Fact]
    public void LanguageBoxRelabelsAndSaves()
    {
        using var window = new WindowDriver();
        string english = window.Ui(() => window.Field<Button>("scan").Text);
        window.Ui(() => window.Field<ComboBox>("language").SelectedItem = ToolkitLanguage.Languages.Single(l => l.Code == "fr"));
        Assert.Equal("fr", FleetPreferences.LoadLanguage());
        Assert.Equal(ToolkitLanguage.T("Сканирование диапазонов"), window.Ui(() => window.Field<Button>("scan").Text));
        Assert.NotEqual(english, window.Ui(() => window.Field<Button>("scan").Text));
    }
}
