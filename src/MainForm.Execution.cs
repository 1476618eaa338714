using System.Diagnostics; using System.Drawing.Drawing2D; using System.IO; using System.Security.Principal; using System.Text.Json; using System.Threading;
using System.Net.Sockets;

namespace Toolkit720;

internal sealed partial class MainForm : System.Windows.Forms.Form
{
    private sealed partial record FleetDevice(string Ip, string Model, string Firmware, FleetTelemetry Live, DeviceProfile Profile, DateTime LastResponse,
        bool Offline = false, FirmwareTarget? StockTarget = null, StockControllerReadStatus? BoardRead = null)
    {
        /// <summary>
        /// Offline outranks everything. A warning needs a reading of at least 80 degrees, a
        /// hashrate of exactly zero, or a stopped fan. A null hashrate with no other warning falls
        /// through to Unknown, not Running.
        /// </summary>
        public MonitorStatus Status =>
            Offline ? MonitorStatus.Offline :
            Live.TempMax is >= 80 || Live.CurrentThs is 0 || Live.HasStoppedFan(Model) ? MonitorStatus.Warning :
            Live.CurrentThs is > 0 ? MonitorStatus.Running : MonitorStatus.Unknown;
        /// <summary>
        /// The warning reason follows the same priority as Status: overheat first, then zero
        /// hashrate, and only then the fan.
        /// </summary>
        public string StateText => Status switch {
            MonitorStatus.Offline => L("Нет связи"), MonitorStatus.Warning => Live.TempMax is >= 80 ? L("Перегрев") : Live.CurrentThs is 0 ? L("Нет хешрейта") : L("Стоит вент."),
            MonitorStatus.Running => L("В работе"), _ => L("Нет данных") };
        /// <summary>The miner runs the maker's firmware, identified by its stock target.</summary>
        public bool StockFirmware => StockTarget is not null;
    }

            private static readonly MonitorStatus?[] FilterStatuses = [null, MonitorStatus.Running, MonitorStatus.Warning, MonitorStatus.Offline, MonitorStatus.Unknown, null];
            private static readonly Color Canvas = Color.FromArgb(242, 246, 250), Ink = Color.FromArgb(22, 36, 56), Muted = Color.FromArgb(69, 85, 106);
            internal static int ButtonWidth(Button button) => button.GetPreferredSize(Size.Empty).Width + button.Margin.Horizontal;
            internal static void SmokeCheck(bool condition, string step) { if (!condition) throw new InvalidOperationException("Smoke: " + step); }
            /// <summary>
            /// Walks the whole control tree depth first and descends into every child, but yields
            /// only MonitorButton instances.
            /// </summary>
            internal static IEnumerable<Button> ButtonsIn(Control parent)
            {
                foreach (Control child in parent.Controls)
                {
                    if (child is MonitorButton button) yield return button;
                    foreach (var descendant in ButtonsIn(child)) yield return descendant;
                }
            }

            /// <summary>
            /// The list must open showing every language in the declared order with the current one
            /// selected, and choosing an item must switch the current language immediately.
            /// </summary>
            private void SmokeDropDownLanguage(string code)
            {
                language.DroppedDown = true;
                SmokeCheck(language.DroppedDown && ToolkitLanguage.Languages.SequenceEqual(language.Items.Cast<ToolkitLanguage.Language>()) &&
                    ((ToolkitLanguage.Language)language.SelectedItem!).Code == ToolkitLanguage.CurrentCode,
                    "language list opens with current selection");

                language.SelectedItem = ToolkitLanguage.Languages.Single(option => option.Code == code);
                language.DroppedDown = false;
                SmokeCheck(!language.DroppedDown && ToolkitLanguage.CurrentCode == code, "language list selection applies: " + code);
            }
    /// <summary>
    /// The refresh timer restarts only when persist is set.
    /// </summary>
    private void RestoreSelectionAndResumeRefresh(object? sender, EventArgs e) { RestoreSelection(-1); if (persist) refreshTimer.Start(); }

    private (string Username, string Password)? ConfirmAction(IReadOnlyList<FleetDevice> targets, string title, string prompt, bool askPassword = true,
        bool stockInstall = false)
    {
        // Hydro applies only to a single-target stock install whose stock target is the Xilinx
        // NAND variant.
        var hydro = stockInstall && targets.Count == 1 &&
            targets[0].StockTarget == FirmwareTarget.S19ProPlusHydroXilinxNand;
        // A username is asked for only when a stock install also needs a password.
        var askUsername = askPassword && stockInstall;
        using var passwordInput = new TextBox { UseSystemPasswordChar = true, Width = 300, AccessibleName = L("Пароль устройства"), MaxLength = 1024, BackColor = palette.Background, ForeColor = palette.Text };
        using var usernameInput = new TextBox { Text = "root", Width = 300, MaxLength = 128, AccessibleName = L("Логин устройства"), BackColor = palette.Background, ForeColor = palette.Text };
        using var stockBoard = new CheckBox { Text = L(hydro ? "Подтверждаю: плата Xilinx (Zynq), загрузка NAND" : "Подтверждаю: плата AML, загрузка NAND"), AutoSize = true };
        var confirm = MakeButton(inDemo ? L("Имитировать") : L("Выполнить"), true);
        var cancel = MakeButton(L("Отмена"), false);
        StyleButton(confirm, true);
        StyleButton(cancel, false);
        confirm.DialogResult = DialogResult.OK;
        cancel.DialogResult = DialogResult.Cancel;
        using var dialog = CreateMonitorDialog("confirmActionDialog", "720 — " + title);
        dialog.CancelButton = cancel;
        var layout = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(14), Dock = DockStyle.Fill };
        void inputsChanged(object? sender, EventArgs e)
        {
            bool needPassword = askPassword && !inDemo;
            // Board confirmation is required for a stock install without a password, or for a
            // hydro target. Demo mode skips both the password and the board confirmation.
            bool needBoard = !inDemo && stockInstall && (!askPassword || hydro);
            // The username is trimmed before the emptiness test, but the password is not, so a
            // password of spaces counts as entered.
            confirm.Enabled = (!needPassword || ((!askUsername || usernameInput.Text.Trim().Length > 0) && passwordInput.Text.Length > 0)) &&
                (!needBoard || stockBoard.Checked);
        }
        passwordInput.TextChanged += inputsChanged;
        usernameInput.TextChanged += inputsChanged;
        stockBoard.CheckedChanged += inputsChanged;
        // Runs once before the dialog is shown, so Confirm starts disabled until the inputs
        // satisfy the rules.
        inputsChanged(this, EventArgs.Empty);
        layout.Controls.Add(DialogLine(targets.Count == 1 ? $"{targets[0].Ip}  ·  {targets[0].Model}" : F("Будет затронуто ASIC: {0}", targets.Count), true));
        if (targets.Count > 1) layout.Controls.Add(new TextBox
        {
            ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical,
            Width = 440, Height = 110, Text = string.Join(Environment.NewLine, targets.Select(target => target.Ip)),
            AccessibleName = L("Адреса выбранных ASIC"),
            BackColor = palette.Background, ForeColor = palette.Text
        });
        layout.Controls.Add(DialogLine(prompt));
        if (inDemo) layout.Controls.Add(DialogLine(L("Демо: команда не отправляется.")));
        else if (askPassword)
        {
            if (askUsername) layout.Controls.AddRange([DialogLine(L("Логин веб-интерфейса ASIC")), usernameInput]);
            layout.Controls.AddRange([DialogLine(targets.Count == 1 ? L("Пароль веб-интерфейса ASIC") : L("Общий пароль веб-интерфейса выбранных ASIC")), passwordInput]);
        }
        // Mirrors the needBoard test in inputsChanged, since hydro implies stockInstall; the
        // checkbox is shown exactly when it is required.
        if (!inDemo && ((stockInstall && !askPassword) || hydro)) layout.Controls.Add(stockBoard);
        layout.Controls.Add(Bar([confirm, cancel]));
        dialog.Controls.Add(layout);
        if (ShowMonitorDialog(dialog) != DialogResult.OK) return null;
        // The password is copied out and the box cleared before the dialog is disposed. Username
        // is returned empty when it was not asked.
        var passwordText = passwordInput.Text;
        passwordInput.Clear();
        return (askUsername ? usernameInput.Text.Trim() : "", passwordText);
    }
    private async Task ExecuteConfirmedAsync(FleetDevice[] targets, DeviceAction action,
        string password = "", bool showReport = false)
    {
        // All or nothing: if any target cannot take the action, no command is sent to any of them.
        if (targets.Length == 0 || targets.Any(target => !CanExecute(target, action))) return;
        runningAction = true;
        UpdateControls();
        var responses = new List<string>(targets.Length);
        int accepted = 0;
        // The password is registered with the log before the first write of this command.
        log?.Protect(password);
        log?.Write("command", $"{action}: confirmed targets={targets.Length}");
        try
        {
            await PauseRefreshAsync();
            foreach (var target in targets)
            {
                // The counter is 1-based and taken from responses, which grows by one per target.
                SetResult($"{ActionTitle(action)} · {responses.Count + 1}/{targets.Length} · {target.Ip}", true);
                var result = inDemo
                    ? new DeviceCommandResult(true, F("Демо: «{0}». Сетевых запросов не было.", ActionTitle(action)))
                    : await control!.ExecuteAsync(target.Ip, action, password, null, false, CancellationToken.None);
                // A rejected target does not stop the loop. Each device is tried in turn, and only
                // thrown exceptions end the batch early.
                if (result.Accepted) accepted++;
                responses.Add($"{target.Ip}: {result.Message}");
            }
            SetResult(responses.Count == 1
                ? responses[0]
                : F("{0}: принято {1} из {2}.", ActionTitle(action), accepted, targets.Length) + (inDemo ? " " + L("Сетевых запросов не было.") : ""), true);
        }
        finally { runningAction = false; UpdateControls(); }

        // The per-device report opens only after controls are re-enabled, and only for more than
        // one response.
        if (showReport && responses.Count > 1)
            ShowTextDetails(ActionTitle(action), string.Join(Environment.NewLine, responses));
    }

    private void ShowFirmwareProgress(int? percent = null)
    {
        // A null percent shows an indeterminate bar. The value is clamped, so 120 shows as 100 and
        // null as 0.
        firmwareProgress.Style = percent is null ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        firmwareProgress.Value = Math.Clamp(percent ?? 0, 0, 100);
        firmwareProgress.Visible = true;
    }
    private async Task<bool> PrepareFirmwareComponentAsync(CancellationToken ct)
    {
        // Order is cached package, then download, then a user-chosen ZIP. Only the listed
        // exception types lead to the import prompt; import failures propagate to the caller.
        if (await HashCoreControl.VerifyCachedPackageAsync(ct))
        {
            log?.Write("component", "HashCore 1.7.5 cache checksum verified");
            return true;
        }
        log?.Write("component", "HashCore 1.7.5 cache missing or invalid; downloading official ZIP");
        try
        {
            await HashCoreControl.DownloadPackageAsync(ct);
            log?.Write("component", "Official download verified and cached");
            return true;
        }
        catch (Exception error) when (error is HttpRequestException or IOException or OperationCanceledException or InvalidDataException)
        {
            log?.Write("component", $"Download failed: {error.GetType().Name}: {error.Message}");
            using var dialog = new OpenFileDialog
            {
                Title = L("drasato — выберите оригинальный ZIP HashCore Toolkit 1.7.5 для Windows"),
                Filter = L("Переносимый ZIP (*.zip)|*.zip"), CheckFileExists = true, RestoreDirectory = true
            };
            if (MessageBox.Show(this, L("Не удалось загрузить официальный модуль прошивки. Указать уже скачанный ZIP Windows Portable 1.7.5?"),
                L("drasato — модуль прошивки"), MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes ||
                dialog.ShowDialog(this) != DialogResult.OK)
                return false;
            await HashCoreControl.ImportPackageAsync(dialog.FileName, ct);
            log?.Write("component", "Imported ZIP verified and cached");
            return true;
        }
    }
    private async Task ExecuteFirmwareAsync(FleetDevice target, DeviceAction action, PreparedInstall? prepared = null,
        (string Username, string Password)? credentials = null)
    {
        // A restore goes directly through the device's API where its profile allows it, anything
        // else through HashCore. The component is prepared before runningAction is set, so declining
        // the import returns with controls untouched; a demo touches nothing.
        bool direct = action == DeviceAction.RestoreStock && target.Profile?.CanRestoreDirectly == true;
        if (!CanExecute(target, action) || !inDemo && !direct &&
            !await PrepareFirmwareComponentAsync(CancellationToken.None)) return;
        runningAction = true;
        UpdateControls();
        log?.Protect(credentials?.Username, credentials?.Password);
        log?.Write("command", $"{action}: confirmed target={target.Ip} imageSha256={prepared?.Sha256}");
        try
        {
            await PauseRefreshAsync();
            if (inDemo)
            {
                SetResult(F("{0}: Демо: «{1}». Сетевых запросов не было, файлы не изменены.", target.Ip, ActionTitle(action)));
                return;
            }
            bool accepted;
            string message;
            if (direct)
            {
                // The device may have acted on any reply but a refusal, so the readback follows
                // whenever the device layer asks for it.
                var restore = await control!.RestoreMineControlAsync(target.Ip, target.Profile!, credentials?.Password ?? "", CancellationToken.None);
                (accepted, message) = (restore.NeedsReadback, restore.Message);
            }
            else
            {
                var run = await HashCoreControl.RunAsync(target.Ip,
                    action == DeviceAction.RestoreStock ? HashCoreFirmwareAction.Remove : HashCoreFirmwareAction.Install, prepared,
                    credentials?.Username ?? "", credentials?.Password ?? "", CancellationToken.None,
                    new Progress<FirmwareProgress>(step => ShowFirmwareProgress(step.Percent)), log);
                (accepted, message) = (run.NeedsVerification, run.Message);
            }
            log?.Write(accepted ? "complete" : "diagnostic", $"{action}: {message}");
            SetResult(message, accepted);
            if (!accepted) return;

            // The readback waits for the miner to come back and reports what it now runs.
            ShowFirmwareProgress(null);
            SetResult(L("Ожидаем ASIC и читаем версию после перезапуска"));
            var readback = await FirmwareReadback.WaitAsync(control!, target.Ip, target.Profile, action, prepared, CancellationToken.None, log);
            FleetDevice? refreshed = null;
            try { refreshed = await discover!(target.Ip, CancellationToken.None); }
            catch (Exception error) when (error is not OperationCanceledException) { log?.Write("firmware", $"Refresh failed: {error.GetType().Name}"); }
            SetResult(readback?.Message ?? L("Результат операции не подтверждён. Проверьте прошивку после запуска ASIC. Автоповтора не было."));
            ApplyFirmwareRefresh(target.Ip, refreshed, readback);
        }
        catch (Exception error)
        {
            log?.Write("error", $"{action}: {error.GetType().Name}: {error.Message}");
            SetResult(F("{0}: не выполнено на устройстве {1}: {2} {3}", ActionTitle(action), target.Ip, error.GetType().Name, error.Message) + " " + L("Натяжные команды повторными попытками не повторялись."), false);
        }
        finally { firmwareProgress.Visible = false; runningAction = false; UpdateControls(); }
    }

    private void ApplyFirmwareRefresh(string ip, FleetDevice? refreshed, FirmwareReadbackResult? readback)
    {
        // A device removed from the fleet meanwhile is left removed.
        if (!fleet.TryGetValue(ip, out var existing)) return;
        // Without a fresh reading the device becomes an offline placeholder that keeps only its
        // name and control board.
        var device = refreshed ?? existing with
        {
            Live = FleetTelemetry.Empty with { Name = existing.Live.Name, ControlBoard = existing.Live.ControlBoard },
            Profile = null,
            Offline = true,
            StockTarget = null
        };
        // A readback profile is used only when the fresh reading carries none, and it marks the
        // device online.
        var readProfile = readback?.Profile;
        if (readProfile != null && refreshed?.Profile == null)
            device = device with
            {
                Model = readProfile.Model,
                Firmware = readProfile.DisplayFirmware,
                Profile = readProfile,
                StockTarget = null,
                LastResponse = DateTime.Now,
                Offline = false,
                Live = device.Live with { ControlBoard = FleetTelemetry.ControlBoardName(readProfile.Platform) ?? device.Live.ControlBoard }
            };
        else if (readback?.Kind == FirmwareReadbackKind.FactoryFirmwareObserved && refreshed?.Profile == null)
            device = device with
            {
                Firmware = "Bitmain",
                StockTarget = existing.Profile?.Release?.Target ?? FirmwareTarget.S19kProAmlNand,
                LastResponse = DateTime.Now,
                Offline = false
            };
        fleet[ip] = device;
        ApplyFilters(); RefreshMonitoringSummary();
    }
    private Form CreateMonitorDialog(string name, string title)
    {
        var dialog = new Form
        {
            Name = name,
            Text = title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            StartPosition = FormStartPosition.CenterParent, Font = Font, FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            BackColor = palette.Surface, ForeColor = palette.Text
        };
        // Layout stays suspended until ShowMonitorDialog resumes it, so every dialog made here
        // must be shown through that method.
        dialog.SuspendLayout();
        dialog.AutoScaleMode = AutoScaleMode.Dpi;
        dialog.AutoScaleDimensions = new SizeF(96F, 96F);
        return dialog;
    }
    private DialogResult ShowMonitorDialog(Form dialog)
    {
        dialog.ResumeLayout(true);
        // The inspection hook runs once the dialog is actually visible.
        if (inspectSmokeDialog is { } inspect)
            dialog.Shown += (_, _) => inspect(dialog);
        return dialog.ShowDialog(this);
    }
    /// <summary>
    /// The width range makes long text wrap between 440 and 530 pixels.
    /// </summary>
    private Label DialogLine(string text, bool bold = false) => new()
    {
        Text = text, AutoSize = true, MinimumSize = new Size(440, 0), MaximumSize = new Size(530, 0),
        ForeColor = palette.Text,
        Font = bold ? new Font(Font, FontStyle.Bold) : Font,
        Margin = new Padding(3, 4, 3, 5)
    };
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            refreshTimer.Dispose();
            control?.Dispose();
            telemetryReader?.Dispose();
            hints.Dispose();
        }
        base.Dispose(disposing);
    }
    private sealed record Issue(FleetDevice Device)
    {
        public override string ToString() => Device.Ip + "   ·   " + Device.StateText;
    }
}
