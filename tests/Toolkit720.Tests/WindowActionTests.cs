using static Toolkit720.ToolkitLanguage;

namespace Toolkit720.Tests;

/// <summary>The window's device actions, run from the window against the ASIC stand-in.</summary>
public class WindowActionTests
{
    [Fact]
    public void RebootAndStopMiningReachEachCheckedDeviceAndReportEveryAnswer()
    {
        AsicStandIn first = WindowJobsTests.Device("managed"), second = Window("window-24");
        using var window = Scanned(first.Address, second.Address);
        // The 15 s refresh would mark a restarting device offline, which disables the commands.
        window.Ui(() => window.Field<System.Windows.Forms.Timer>("refreshTimer").Stop());
        window.ClickCell(first.Address, "Checked").Wait();
        window.ClickCell(second.Address, "Checked").Wait();
        void Run(string button, string password, string title, int accepted, string answer)
        {
            window.Click(button);
            window.Answer(dialog => { WindowDriver.Find<TextBox>(dialog, box => box.UseSystemPasswordChar).Text = password; Confirm(dialog); });
            string report = window.Answer(dialog => dialog.Close());
            Assert.Contains($"{first.Address}: {answer}{Environment.NewLine}{second.Address}: {answer}", report);
            Assert.Equal(F("{0}: принято {1} из {2}.", T(title), accepted, 2), window.Status);
        }
        Run("stopMining", first.Password, "Остановка майнинга", 2, T("ASIC принял остановку майнинга; питание не отключается."));
        Run("reboot", "wrong", "Перезагрузка", 0, T("ASIC не принял пароль."));
        Run("reboot", first.Password, "Перезагрузка", 2, F("ASIC ответил: перезагрузка через {0} сек. Проверьте результат после запуска.", 5));
        // Both devices are restarting and do not answer.
        Run("stopMining", first.Password, "Остановка майнинга", 0, T("Не удалось подтвердить совместимый API устройства; пароль не отправлен."));
    }

    [Fact]
    public void InstallPreparesTheArchiveUnderItsGivenNameAndStopsAtTheFirmwareModule()
    {
        AsicStandIn stock = WindowJobsTests.Device("stock");
        using var files = new InstallPackageTests();
        string archive = files.Archive("firmware.tar.gz", InstallPackageTests.Image("devicetree.dtb"), InstallPackageTests.Image("vmlinux.bin"), InstallPackageTests.Image("uramdisk.image.gz"));
        string module = files.Archive("HashcoreToolkit-1.7.5-Windows.zip", InstallPackageTests.Image("hashcore-toolkit.exe"));
        // The module's download is pointed at a closed port of this machine.
        Environment.SetEnvironmentVariable("TOOLKIT720_HASHCORE_URL", "http://127.0.0.1:9/HashcoreToolkit-1.7.5-Windows.zip");
        try
        {
            using var window = Scanned(stock.Address);
            window.ClickCell(stock.Address, "Status").Wait();
            window.Click("install");
            window.Answer(dialog => Open(dialog, archive));
            window.Answer(dialog => { WindowDriver.Find<TextBox>(dialog).Text = "vnishnet-s19kpro-aml-nand-v1.2.6-install.tar.gz"; Confirm(dialog); });
            string confirmation = window.Answer(dialog => { WindowDriver.Find<CheckBox>(dialog).Checked = true; Confirm(dialog); });
            Assert.Contains("1.2.6", confirmation);
            string question = window.Answer(dialog => WindowDriver.Find<Button>(dialog, button => button.Text.Replace("&", "") == "Yes").PerformClick());
            Assert.StartsWith("drasato — Firmware module", question);
            window.Answer(dialog => Open(dialog, module));
            window.Until(() => !window.Field<bool>("runningAction") && window.Status.StartsWith(F("Запись не началась: {0}", "")), "the refusal");
            Assert.Equal(F("Запись не началась: {0}", T("Выберите исходный HashCore Toolkit 1.7.5 Windows Portable ZIP. Файл не совпадает с официальным архивом.")), window.Status);
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(window.DataFolder, "720Toolkit", "Firmware")));
        }
        finally { Environment.SetEnvironmentVariable("TOOLKIT720_HASHCORE_URL", null); }
    }

    [Fact]
    public void RestoreGoesDirectlyThroughTheDeviceOrThroughTheFirmwareModuleAndReadsBackWhatRuns()
    {
        // window-26 reports Vnish 1.2.6-rc1, which only HashCore restores; window-27 stays down past the readback's 100 s.
        AsicStandIn managed = Window("window-25"), module = Window("window-26"), slow = Window("window-27");
        using var files = new InstallPackageTests();
        string zip = files.Archive("HashcoreToolkit-1.7.5-Windows.zip", InstallPackageTests.Image("hashcore-toolkit.exe"));
        Environment.SetEnvironmentVariable("TOOLKIT720_HASHCORE_URL", "http://127.0.0.1:9/HashcoreToolkit-1.7.5-Windows.zip");
        try
        {
            using var window = Scanned(managed.Address, module.Address, slow.Address);
            void Restore(AsicStandIn target)
            {
                window.ClickCell(target.Address, "Status").Wait();
                window.Click("remove");
                window.Answer(dialog => { WindowDriver.Find<TextBox>(dialog, box => box.UseSystemPasswordChar).Text = target.Password; Confirm(dialog); });
            }
            Restore(module);
            window.Answer(dialog => WindowDriver.Find<Button>(dialog, button => button.Text.Replace("&", "") == "Yes").PerformClick());
            window.Answer(dialog => Open(dialog, zip));
            window.Until(() => window.Status.StartsWith(F("Запись не началась: {0}", "")), "the module refused");
            Assert.Equal(F("Запись не началась: {0}", T("Выберите исходный HashCore Toolkit 1.7.5 Windows Portable ZIP. Файл не совпадает с официальным архивом.")), window.Status);

            Restore(managed);
            window.Until(() => window.Status == T("По этому IP отвечает заводская Bitmain S19k Pro (проверка после перезапуска)."), "the readback", 120);
            object device = window.Fleet[managed.Address];
            Assert.Equal(FirmwareTarget.S19kProAmlNand, WindowDriver.Property<FirmwareTarget?>(device, "StockTarget"));
            Assert.Null(WindowDriver.Property<DeviceProfile?>(device, "Profile"));

            Restore(slow);
            window.Until(() => window.Status == T("Результат операции не подтверждён. Проверьте прошивку после запуска ASIC. Автоповтора не было."), "the readback's limit", 150);
            Assert.True(WindowDriver.Property<bool>(window.Fleet[slow.Address], "Offline"));
        }
        finally { Environment.SetEnvironmentVariable("TOOLKIT720_HASHCORE_URL", null); }
    }

    private static AsicStandIn Window(string hostname) =>
        AsicStandIn.Find("managed", d => d.TryGetProperty("hostname", out var name) && name.GetString() == hostname);

    /// <summary>Each address is a range of its own.</summary>
    private static WindowDriver Scanned(params string[] addresses)
    {
        var window = new WindowDriver(addresses);
        window.Scan(addresses);
        return window;
    }

    private static void Confirm(Form dialog) => WindowDriver.Find<Button>(dialog, button => button.DialogResult == DialogResult.OK).PerformClick();

    /// <summary>
    /// Mono's file dialog takes a full path in its file name box. It goes to the file's folder first: the
    /// dialog refuses a file while the folder it shows (Desktop) does not exist, in a message box of its own.
    /// </summary>
    private static void Open(Form dialog, string path)
    {
        ComboBox name = WindowDriver.Find<ComboBox>(dialog, box => box.Text.Length == 0 || box.Text.EndsWith(".gz") || box.Text.EndsWith(".zip"));
        Button open = WindowDriver.Find<Button>(dialog, button => button.Text.Replace("&", "") == "Open");
        foreach (string entry in new[] { Path.GetDirectoryName(path)!, path })
        {
            name.Text = entry;
            open.PerformClick();
        }
    }
}
