using System.Text.Json;

namespace Toolkit720.Tests;

/// <summary>The parts of HashCoreControl that run off Windows: command line, settings, package pin, output.</summary>
public class HashCoreControlTests
{
    private static readonly string Folder = Path.Combine(Path.GetTempPath(), "t720-firmware");
    private const string Settings = "/job/toolkit_settings.json";

    [Fact]
    public void BuildsTheCommandLineForEachActionAndRefusesAMismatchedArchive()
    {
        PreparedInstall install = new(Folder, "vnishnet-s19kpro-aml-nand-v1.2.6-install.tar.gz", "vnishnet", "1.2.6", new string('0', 64));
        PreparedInstall update = new(Folder, "drasato-s19kpro-aml-nand-v1.4.0-update.tar.gz", "drasato", "1.4.0", new string('0', 64));
        PreparedInstall hydro = new(Folder, "drasato-s19pro-plus-hydro-xil-nand-v0.3.0-hydro.rc.8-install.tar.gz", "drasato", "0.3.0-hydro.rc.8", InstallPackage.HydroPublicSha256)
        {
            Target = FirmwareTarget.S19ProPlusHydroXilinxNand,
            Release = new FirmwareRelease("0.3.0-hydro.rc.8", "rc", "1.2.6-rc3", FirmwareRelease.HydroBaseSha256, "first-install")
                { Target = FirmwareTarget.S19ProPlusHydroXilinxNand, IsHydroInstallRelease = true },
        };
        string Arguments(HashCoreFirmwareAction action, PreparedInstall? prepared) =>
            HashCoreControl.CreateStartInfo("/module/hashcore-toolkit.exe", "/job", "10.0.0.7", action, prepared, Settings).Arguments;

        Assert.Equal($"cli install --ips 10.0.0.7 --model s19kpro --fw-dir {Folder} --fw-version 1.2.6 --fw-name vnishnet --limit 1 --settings {Settings}",
            Arguments(HashCoreFirmwareAction.Install, install));
        Assert.Equal($"cli update --ips 10.0.0.7 --model s19kpro --platform aml --install-type nand --fw-dir {Folder} --fw-version 1.4.0 --fw-name drasato --limit 1 --settings {Settings}",
            Arguments(HashCoreFirmwareAction.Update, update));
        Assert.Equal($"cli remove-firmware --ips 10.0.0.7 --model s19kpro --platform aml --install-type nand --settings {Settings}",
            Arguments(HashCoreFirmwareAction.Remove, null));
        Assert.StartsWith("cli install --ips 10.0.0.7 --force-model s19proPlusHydro --fw-dir ", Arguments(HashCoreFirmwareAction.Install, hydro));

        Assert.Throws<ArgumentException>(() => Arguments(HashCoreFirmwareAction.Update, install));
        Assert.Throws<ArgumentException>(() => Arguments(HashCoreFirmwareAction.Remove, update));
        Assert.Throws<ArgumentException>(() => Arguments(HashCoreFirmwareAction.Install, hydro with { Sha256 = new string('0', 64) }));
    }

    [Fact]
    public async Task WritesTheLoginOnlyForInstallAndThePasswordForTheOtherActions()
    {
        JsonElement install = await SettingsAsync(HashCoreFirmwareAction.Install);
        Assert.Equal("""{"type":"loginPassword","login":"root","password":"p4ss"}""", install.GetProperty("bitmain").GetRawText());
        Assert.Equal("doNotDiscover", install.GetProperty("unknown").GetProperty("type").GetString());
        Assert.Equal("doNotUnlock", install.GetProperty("hashcore").GetProperty("type").GetString());

        JsonElement update = await SettingsAsync(HashCoreFirmwareAction.Update);
        Assert.Equal("""{"type":"password","password":"p4ss"}""", update.GetProperty("hashcore").GetRawText());
        Assert.Equal("doNotUnlock", update.GetProperty("bitmain").GetProperty("type").GetString());
        Assert.DoesNotContain(update.EnumerateObject(), family => family.Value.TryGetProperty("login", out _));
    }

    [Fact]
    public async Task RefusesAZipThatIsNotThePinnedPackage()
    {
        string folder = Path.Combine(Path.GetTempPath(), "t720-hashcore-" + Guid.NewGuid().ToString("N"));
        string cache = Path.Combine(folder, "cache", "HashCore.zip"), source = Path.Combine(folder, "HashcoreToolkit-Windows.zip");
        Directory.CreateDirectory(folder);
        try
        {
            File.WriteAllBytes(source, [0x50, 0x4B, 0x05, 0x06, .. new byte[18]]);
            await Assert.ThrowsAsync<InvalidDataException>(() => HashCoreControl.ImportPackageAsync(source, cache, default));
            // The right size is not enough: the bytes must hash to the pinned digest.
            using (var sized = File.Create(source)) sized.SetLength(HashCoreControl.PackageSize);
            Assert.False(await HashCoreControl.VerifyCachedPackageAsync(source, default));
            await Assert.ThrowsAsync<InvalidDataException>(() => HashCoreControl.ImportPackageAsync(source, cache, default));
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(cache)!));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task RunRefusesOffWindowsBeforeAnythingIsStaged()
    {
        HashCoreFirmwareResult result = await HashCoreControl.RunAsync("10.0.0.7", HashCoreFirmwareAction.Remove, null, "", "p4ss", default);
        Assert.Equal((false, ToolkitLanguage.T("Утилита прошивки доступна только в Windows.")), (result.NeedsVerification, result.Message));
    }

    [Fact]
    public void ReadsTheOutcomeFromTheToolsOutput()
    {
        const string done = "Task: Discover Miners completed\n1 total miners found, 1 supported\nTask: Update firmware completed\n";
        HashCoreFirmwareResult unsupported = HashCoreControl.InterpretResult(0, done + "10.0.0.7: Action not supported\n", "10.0.0.7");
        Assert.True(unsupported is { NeedsVerification: false, HasDeviceError: true });
        HashCoreFirmwareResult errors = HashCoreControl.InterpretResult(0, done + "  Errors: 2  \r\nTask: Shutdown\n", "10.0.0.7");
        Assert.True(errors is { NeedsVerification: true, HasDeviceError: true });
        // An error count after the next task line belongs to another task.
        Assert.False(HashCoreControl.InterpretResult(0, done + "Task: Shutdown\nErrors: 2\n", "10.0.0.7").HasDeviceError);
        HashCoreFirmwareResult filtered = HashCoreControl.InterpretResult(1, "1 total miners found, 1 supported\nThere is no miners with selected model s19kpro\n");
        Assert.Equal((false, ToolkitLanguage.T("HashCore нашёл ASIC, но отклонил его по фильтру модели. Запись не началась.")), (filtered.NeedsVerification, filtered.Message));
        Assert.False(HashCoreControl.InterpretResult(1, "0 total miners found, 0 supported\n").NeedsVerification);
        HashCoreFirmwareResult unknown = HashCoreControl.InterpretResult(3, "something else\n");
        Assert.True(unknown is { NeedsVerification: true, HasDeviceError: false });
        Assert.StartsWith(ToolkitLanguage.F("Утилита завершилась с кодом {0}.", 3), unknown.Message);
    }

    [Fact]
    public void ReadsTheLatestProgressLine()
    {
        Assert.Equal(new FirmwareProgress(ToolkitLanguage.T("Установка прошивки"), 30),
            HashCoreControl.ReadProgress("Task: Discover Miners completed\nCurrent task: Install firmware [====    ] 3/10 [30.5%]\n", HashCoreFirmwareAction.Install));
        Assert.Equal(new FirmwareProgress(ToolkitLanguage.T("Текущий этап удаления"), null),
            HashCoreControl.ReadProgress("Current task: Wiping ...\n", HashCoreFirmwareAction.Remove));
        Assert.Null(HashCoreControl.ReadProgress("Current task: Update firmware [==] 12/10 [120%]", HashCoreFirmwareAction.Update)!.Percent);
        Assert.Equal(ToolkitLanguage.T("HashCore отклонил модель ASIC"),
            HashCoreControl.ReadProgress("1 total miners found, 1 supported\nThere is no miners with selected model s19kpro", HashCoreFirmwareAction.Update)!.Message);
        Assert.Null(HashCoreControl.ReadProgress("unrelated text\n", HashCoreFirmwareAction.Update));
    }

    private static async Task<JsonElement> SettingsAsync(HashCoreFirmwareAction action)
    {
        using var stream = new MemoryStream();
        await HashCoreControl.WriteSettingsAsync(stream, action, "root", "p4ss", default);
        using var document = JsonDocument.Parse(stream.ToArray());
        Assert.Equal(0, document.RootElement.GetProperty("version").GetInt32());
        return document.RootElement.GetProperty("unlock").GetProperty("minersUnlock").Clone();
    }
}
