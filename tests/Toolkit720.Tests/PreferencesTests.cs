namespace Toolkit720.Tests;

/// <summary>Groups, language and log: what the program keeps in the local data folder.</summary>
public sealed class PreferencesTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "t720-" + Guid.NewGuid().ToString("N"));
    private readonly string? previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public PreferencesTests()
    {
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
        ToolkitLanguage.Set("en");
        Directory.Delete(folder, true);
    }

    [Fact]
    public void SavesAndLoadsGroupsAndRefusesAMalformedFile()
    {
        string path = Path.Combine(folder, "groups.json"), legacy = Path.Combine(folder, "settings.json");
        ToolkitLanguage.Set("ru");
        Assert.Equal("Основная", Assert.Single(FleetPreferences.Load(path, legacy)).Name);
        FleetGroup[] groups = [new("Цех 1", [new(true, "10.0.0.1-10.0.0.9"), new(false, "10.0.1.1")]), new("Цех 2", [])];
        FleetPreferences.Save(groups, path);
        var loaded = FleetPreferences.Load(path, legacy);
        Assert.Equal(["Цех 1", "Цех 2"], loaded.Select(g => g.Name));
        Assert.Equal(groups[0].Ranges, loaded[0].Ranges);
        // A list the loader would refuse is never written over the saved one.
        Assert.Throws<System.Text.Json.JsonException>(() => FleetPreferences.Save([new("a", []), new("A", [])], path));
        Assert.Equal(2, FleetPreferences.Load(path, legacy).Count);
        File.WriteAllText(path, "{\"not\":\"a list\"}");
        Assert.Throws<System.Text.Json.JsonException>(() => FleetPreferences.Load(path, legacy));
        File.Delete(path);
        File.WriteAllText(legacy, "{\"ranges\":[{\"Active\":true,\"Address\":\"192.168.0.1\"}]}");
        Assert.Equal("192.168.0.1", Assert.Single(Assert.Single(FleetPreferences.Load(path, legacy)).Ranges).Address);
    }

    [Fact]
    public void TranslatesByLanguageCodeAndFallsBackToEnglishAndToTheKey()
    {
        ToolkitLanguage.Set("RU-ru");
        Assert.Equal("Основная", ToolkitLanguage.T("Основная"));
        Assert.Equal("Не удалось записать журнал: x", ToolkitLanguage.F("Не удалось записать журнал: {0}", "x"));
        ToolkitLanguage.Set("de");
        Assert.Equal("en", ToolkitLanguage.CurrentCode);
        Assert.Equal("Could not read the control board through the ASIC's web interface.", ToolkitLanguage.T("Не удалось прочитать плату через веб-интерфейс ASIC."));
        Assert.Equal("no such key", ToolkitLanguage.T("no such key"));
    }

    [Fact]
    public void LogMasksProtectedValuesAndReportsAFolderItCannotUse()
    {
        var log = ToolkitLog.Open(Path.Combine(folder, "logs"), out string? failure)!;
        Assert.Null(failure);
        log.Write("unlock", "before pw=hunter2");
        log.Protect("hunter2", null, "");
        log.Write("unlock", "after pw=hunter2 token hunter2x");
        string text = File.ReadAllText(log.FilePath);
        Assert.Contains("before pw=hunter2", text);
        Assert.DoesNotContain("after pw=hunter2", text);
        Assert.Contains("[unlock] after pw=*** token ***x", text);
        Assert.Null(log.Failure);
        File.WriteAllText(Path.Combine(folder, "file"), "");
        Assert.Null(ToolkitLog.Open(Path.Combine(folder, "file", "logs"), out failure));
        Assert.NotNull(failure);
    }
}
