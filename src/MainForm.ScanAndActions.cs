using System.Collections.Concurrent;
using System.Net;

namespace Toolkit720;

internal sealed partial class MainForm : Form
{
    private async Task ScanAsync()
    {
        if (inDemo || runningAction || scanCancellation != null || discover == null) return;
        IReadOnlyList<string> addresses;
        // An invalid range is reported and the scan never starts. No scan state has been set yet.
        try { addresses = ScanPlan.Expand(ReadRanges()); }
        catch (ArgumentException ex) { SetResult(F("Сканирование не запущено: {0}", L(ex.Message)), true); return; }
        using var cancel = new CancellationTokenSource();
        // Set before the first await, so ScanAsync, StartAutoRefresh and the action handlers see a
        // scan in progress and back off.
        scanCancellation = cancel;
        UpdateControls();
        // Cancel any running refresh and wait for it to finish, so its timer cannot write entries
        // into fleet after the scope is trimmed below.
        await PauseRefreshAsync();
        refreshTimer.Stop();
        var scopedIps = addresses.ToHashSet(StringComparer.Ordinal);
        // Entries outside the new ranges are dropped. ToArray takes a snapshot first, so the
        // removal does not change the sequence being enumerated.
        foreach (var address in fleet.Keys.Where(ip => !scopedIps.Contains(ip)).ToArray()) fleet.Remove(address);
        checkedIps.IntersectWith(scopedIps);
        UpdateScope();
        ApplyFilters();
        RefreshMonitoringSummary();
        try { await RunProbeBatchAsync(addresses, false, cancel); }
        finally
        {
            scanCancellation = null;
            if (!IsDisposed)
            {
                UpdateControls();
                // A close requested during the scan is carried out only now. Otherwise automatic
                // refresh resumes, and only in persistent mode.
                if (closeAfterScan) Close();
                else if (persist) refreshTimer.Start();
            }
        }
    }

    private Task PauseRefreshAsync()
    {
        refreshCancellation?.Cancel();
        return refreshWork;
    }

    private void StartAutoRefresh()
    {
        // An unfinished refresh is never overlapped.
        if (inDemo || runningAction || scanCancellation != null || !refreshWork.IsCompleted || discover == null) return;
        // The refresh probes only addresses already in fleet, never the scan ranges.
        var addresses = fleet.Keys.ToArray();
        if (addresses.Length > 0) refreshWork = AutoRefreshAsync(addresses);
    }

    private async Task AutoRefreshAsync(IReadOnlyList<string> addresses)
    {
        using var cancel = new CancellationTokenSource();
        // Published so PauseRefreshAsync can cancel this batch.
        refreshCancellation = cancel;
        try { await RunProbeBatchAsync(addresses, true, cancel); }
        finally { refreshCancellation = null; }
    }

    // A single source of monitor probes for the manual scan and the automatic refresh.
    private async Task RunProbeBatchAsync(IReadOnlyList<string> addresses, bool automatic, CancellationTokenSource cancel)
    {
        Func<string, CancellationToken, Task<FleetDevice?>> probeDevice = discover
            ?? throw new InvalidOperationException("Device discovery is unavailable.");
        var logArea = automatic ? "refresh" : "scan";
        log?.Write(logArea, $"Started; addresses={addresses.Count}");
        // The pass probes, reads the configured stock board on a manual scan and queues the
        // results; fleet changes only when it drains them on the UI thread.
        var pass = new FleetRefreshPass
        {
            Owner = this, Automatic = automatic, Cancel = cancel, Addresses = addresses, ProbeDevice = probeDevice
        };
        using var timer = new System.Windows.Forms.Timer { Interval = 170 };
        // The Windows Forms timer ticks on the UI thread, so fleet is only written there.
        timer.Tick += (_, _) => pass.DrainPending();
        string outcome;
        string? failure;
        pass.DrainPending();
        timer.Start();
        outcome = L("Сканирование завершено");
        failure = null;
        try
        {
            await Parallel.ForEachAsync(addresses, new ParallelOptions
            {
                MaxDegreeOfParallelism = 24,
                CancellationToken = cancel.Token
            }, async (ip, token) =>
            {
                // One cancelled, silent host must not keep the whole sweep alive.
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
                // Each host gets at most 6000 ms on top of the batch token. For example, 240
                // silent hosts at 24 in parallel take about 10 rounds of 6 s, so about 60 s.
                limit.CancelAfter(6000);
                // A per-host timeout (the linked source fired but the batch token did not) and any
                // other probe failure count as a checked miss. Cancelling the whole batch instead
                // escapes and stops Parallel.ForEachAsync.
                try
                {
                    // A miss is queued too, so that the refresh can mark a known miner offline.
                    var device = await pass.ProbeAndQueueAsync(ip, limit.Token);
                    if (device != null)
                    {
                        var displayed = ip == "10.44.0.3" && smokeProbes.IsEmpty &&
                            fleet.TryGetValue(ip, out var previous) ? previous : device;
                        await StockControllerReadSmokeFixture.CompletedAsync(ip, displayed);
                    }
                }
                catch (Exception ex) when (
                    ex is OperationCanceledException && !token.IsCancellationRequested ||
                    ex is not OperationCanceledException)
                {
                    // Count only requests which completed without discovering a device.
                    pass.Pending.Enqueue((ip, null));
                    Interlocked.Increment(ref pass.CheckedCount);
                }
            });
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            outcome = L("Сканирование остановлено");
        }
        catch (Exception ex)
        {
            failure = ex.Message;
            outcome = F("Сканирование прервано: {0}", failure);
        }
        finally
        {
            timer.Stop();
            // Takes in the last results; the pass leaves a form closed during the batch alone.
            pass.DrainPending();
            // Logged before the IsDisposed check, so the outcome is recorded even if the form
            // closed during the batch.
            log?.Write(logArea, $"Finished; checked={pass.CheckedCount}/{addresses.Count}; found={pass.FoundCount}; {outcome}");
            // The form can be closed while the batch is awaited, so controls are only touched
            // while it still exists.
            if (!IsDisposed)
            {
                monitorProgress.Visible = false;
                if (!automatic)
                {
                    // Even a manual stop carries the useful part: the fleet that was already seen.
                    lastScan = DateTime.Now;
                    RefreshMonitoringSummary();
                    SetResult(F("{0}. Проверено {1} / {2} IP · найдено: {3}.", outcome, pass.CheckedCount,
                        addresses.Count, pass.FoundCount), true);
                    SetRefreshStatus(L("Автообновление каждые 15 с"));
                }
                else if (!cancel.IsCancellationRequested)
                {
                    // Only a refresh that ran to its end shows the found count or its error. A
                    // cancelled one, for example one paused by a scan, falls back to the plain
                    // interval text, which is empty in demo mode.
                    SetRefreshStatus(failure == null
                        ? F("Автообновление: {0:HH:mm:ss} · {1} / {2} ASIC на связи", DateTime.Now,
                            pass.FoundCount, addresses.Count)
                        : F("Автообновление: ошибка — {0}", failure));
                }
                else SetRefreshStatus(inDemo ? "" : L("Автообновление каждые 15 с"));
            }
        }
    }

    private async Task<FleetDevice?> DiscoverAsync(string ip, CancellationToken ct)
    {
        var deviceIdentity = control.IdentifyAsync(ip, ct);
        var telemetry = MinerProtocol.ReadOnlyAsync(ip, 1100, ct);
        // Identity and telemetry are read concurrently. WhenAll lets a failure of either one
        // surface here as the probe's failure.
        await Task.WhenAll(deviceIdentity, telemetry);
        var profile = await deviceIdentity;
        var live = await telemetryReader.MergeAsync(ip, await telemetry, profile != null, ct);
        // A host that answers neither is not added to the fleet. Past this line, live is non-null
        // whenever profile is null.
        if (profile == null && live == null) return null;
        // The display falls back from the release label to the platform firmware, then the
        // telemetry firmware, then a dash.
        var display = profile?.Release?.Label ?? profile?.DisplayFirmware ?? live?.Firmware ?? "—";
        var liveTelemetry = live?.Live ?? FleetTelemetry.Empty;
        // When telemetry does not name the control board, the platform identity supplies it.
        if (liveTelemetry.ControlBoard == null && profile != null)
            liveTelemetry = liveTelemetry with { ControlBoard = FleetTelemetry.ControlBoardName(profile.Platform) };
        // Without a platform identity the stock target is read from the miner's firmware data.
        return new FleetDevice(ip, profile?.Model ?? live!.Model, display, liveTelemetry, profile, DateTime.Now, false,
            profile == null ? FirmwareReadback.ReadStockTarget(live?.Raw) : null);
    }

    private async Task<FleetDevice?> DiscoverSmokeFixtureAsync(string ip, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Recorded before the hold, so a test can see the probe arrive while it is paused. Waiting
        // with ct lets the per-host timeout or the batch cancellation release a held probe.
        smokeProbes.Enqueue(ip);
        // The pause is in the discover path, not after the scan.
        if (smokeHold != null) await smokeHold.Task.WaitAsync(ct);
        var target = ip == "10.44.0.3"
            ? new FleetDevice(ip, "S19kPro", "Тест", new FleetTelemetry { ControlBoard = "AML" }, null, DateTime.Now, false)
            : null;
        return smokeMiss ? null : target;
    }

    /// <summary>
    /// Only an online miner without platform identity qualifies, and only if it runs stock firmware
    /// or its model name contains Antminer.
    /// </summary>
    private static bool CanSetStockWebLogin(FleetDevice device) => !device.Offline && device.Profile == null &&
        (device.StockFirmware || device.Model.Contains("Antminer", StringComparison.OrdinalIgnoreCase));

    private async Task<FleetDevice> ReadConfiguredStockBoardAsync(FleetDevice device, CancellationToken ct)
    {
        NetworkCredential? credential;
        // A credential store failure marks the board read Unavailable, which later misses keep.
        // Only the native error code is logged.
        try { credential = StockWebCredentials.Load(device.Ip, device.Model); }
        catch (System.ComponentModel.Win32Exception ex)
        {
            log?.Write("board", $"{device.Ip}: credential store error {ex.NativeErrorCode}");
            return device with { BoardRead = StockControllerReadStatus.Unavailable };
        }
        // With no saved login the device is returned unchanged and the board is not read.
        if (credential == null) return device;
        var read = await FleetTelemetryReader.ReadStockControllerAsync(device.Ip, credential, ct);
        log?.Write("board", $"{device.Ip}: {read.Status}");
        return device with
        {
            BoardRead = read.Status,
            Live = device.Live with { ControlBoard = read.ControlBoard }
        };
    }

    private void EditStockWebLogin()
    {
        // Logins are edited only in persistent mode, and never during an action or a scan.
        if (!persist || selected is not { } device || !CanSetStockWebLogin(device) ||
            runningAction || scanCancellation != null) return;
        using var dialog = CreateMonitorDialog("stockWebLoginDialog", "drasato — " + L("Веб-доступ"));
        var panel = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, Padding = new Padding(14), Dock = DockStyle.Fill
        };
        var username = new TextBox { AccessibleName = L("Логин веб-интерфейса ASIC"), Width = 300, MaxLength = 128 };
        username.BackColor = palette.Background; username.ForeColor = palette.Text;
        var password = new TextBox
        {
            AccessibleName = L("Пароль веб-интерфейса ASIC"), Width = 300, MaxLength = StockWebCredentials.MaxPasswordLength,
            UseSystemPasswordChar = true
        };
        password.BackColor = palette.Background; password.ForeColor = palette.Text;
        var saveButton = MakeButton(L("Сохранить"), true);
        var removeButton = MakeButton(L("Удалить данные входа"), false);
        var cancelButton = MakeButton(L("Отмена"), false);
        StyleButton(saveButton, true); StyleButton(removeButton, false); StyleButton(cancelButton, false);
        saveButton.Enabled = false;
        saveButton.DialogResult = DialogResult.OK;
        // Abort stands for deleting the stored login.
        removeButton.DialogResult = DialogResult.Abort;
        cancelButton.DialogResult = DialogResult.Cancel;
        dialog.AcceptButton = saveButton; dialog.CancelButton = cancelButton;
        // Save stays disabled until there is a trimmed login of 1–128 characters and a password of
        // 1–1024 characters, matching the MaxLength limits. The password is not trimmed.
        username.TextChanged += (_, _) => saveButton.Enabled = username.Text.Trim().Length is >= 1 and <= 128 &&
            password.Text.Length is >= 1 and <= StockWebCredentials.MaxPasswordLength;
        password.TextChanged += (_, _) => saveButton.Enabled = username.Text.Trim().Length is >= 1 and <= 128 &&
            password.Text.Length is >= 1 and <= StockWebCredentials.MaxPasswordLength;
        panel.Controls.AddRange(new Control[]
        {
            DialogLine($"{device.Ip}  ·  {device.Model}", true),
            DialogLine(L("Данные сохраняются в Windows только для чтения платы этого ASIC."), false),
            DialogLine(L("Логин веб-интерфейса ASIC"), false), username,
            DialogLine(L("Пароль веб-интерфейса ASIC"), false), password,
            Bar(saveButton, removeButton, cancelButton)
        });
        dialog.Controls.Add(panel);
        var choice = ShowMonitorDialog(dialog);
        if (choice is not DialogResult.OK and not DialogResult.Abort) return;
        try
        {
            // If the store throws, the fleet entry below is left as it was.
            if (choice == DialogResult.OK)
                StockWebCredentials.Save(device.Ip, device.Model, username.Text.Trim(), password.Text);
            else StockWebCredentials.Delete(device.Ip);
            // The board read depended on the old login, so it is reset to be read again. A control
            // board that came from that read is dropped with it.
            if (fleet.TryGetValue(device.Ip, out var old))
            {
                if (old.BoardRead == StockControllerReadStatus.Read)
                    old = old with { Live = old.Live with { ControlBoard = null } };
                fleet[device.Ip] = old with { BoardRead = null };
                ApplyFilters();
            }
            SetResult(choice == DialogResult.OK
                ? L("Веб-доступ сохранён. Запустите сканирование.")
                : L("Данные входа удалены."), true);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            SetResult(L("Не удалось обновить данные входа в хранилище Windows."), true);
        }
        finally { password.Clear(); }
    }

    /// <summary>
    /// Offline miners accept no action. Install targets only miners without platform identity. An
    /// AML NAND stock target always qualifies. A Xilinx NAND Hydro target qualifies only when no
    /// conflicting control board was seen, the board is unknown or Zynq, and the board read did not
    /// report a conflict.
    /// </summary>
    private static bool CanExecute(FleetDevice target, DeviceAction action)
    {
        if (target.Offline) return false;
        return action switch
        {
            DeviceAction.Reboot => target.Profile is { IsHydroCandidate: false },
            DeviceAction.StopMining => target.Profile is { IsHydroCandidate: false },
            DeviceAction.InstallFirmware => target.Profile == null &&
                (target.StockTarget == FirmwareTarget.S19kProAmlNand ||
                 (target.StockTarget == FirmwareTarget.S19ProPlusHydroXilinxNand &&
                  !target.Live.ConflictingControlBoard && target.Live.ControlBoard is null or "Zynq" &&
                  target.BoardRead is not StockControllerReadStatus.Conflicting)),
            DeviceAction.RestoreStock => target.Profile?.CanRestoreStock == true,
            _ => false
        };
    }

    /// <summary>
    /// The package must be a first install built for the miner's identified stock target. A miner
    /// with no identified target never matches.
    /// </summary>
    private static bool CanUseInstallPackage(FleetDevice target, PreparedInstall package) =>
        CanExecute(target, DeviceAction.InstallFirmware) && package.FirstInstall &&
        target.StockTarget is { } identified && identified == package.Target;

    private static string ActionTitle(DeviceAction action) => action switch
    {
        DeviceAction.Reboot => L("Перезагрузка"),
        DeviceAction.StopMining => L("Остановка майнинга"),
        DeviceAction.InstallFirmware => L("Установка прошивки"),
        DeviceAction.RestoreStock => L("Возврат к заводской прошивке"),
        _ => throw new ArgumentOutOfRangeException(nameof(action))
    };

    private async Task AskForCommandAsync(DeviceAction action)
    {
        // If any selected target does not allow the action, nothing runs.
        if (CommandTargets() is not { Length: > 0 } targets || runningAction || scanCancellation != null ||
            targets.Any(target => !CanExecute(target, action))) return;
        // Every action other than Reboot gets the stop-mining text.
        var impact = action == DeviceAction.Reboot
            ? L("ASIC временно пропадут из сети.")
            : L("Майнинг остановится. Электропитание останется включённым.");
        if (ConfirmAction(targets, ActionTitle(action), impact, true, false) is
            not { } confirmation) return;
        await ExecuteConfirmedAsync(targets, action, confirmation.Password, true);
    }

    private async Task AskForInstallAsync()
    {
        if (selected is not { } target || runningAction || scanCancellation != null ||
            !CanExecute(target, DeviceAction.InstallFirmware)) return;
        bool hydroInstall = target.StockTarget == FirmwareTarget.S19ProPlusHydroXilinxNand;
        using var dialog = new OpenFileDialog
        {
            Title = L("drasato — выберите архив прошивки"), CheckFileExists = true,
            RestoreDirectory = true,
            Filter = L("Архивы прошивки (*.tar.gz)|*.tar.gz|Все файлы (*.*)|*.*")
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        PreparedInstall? prepared = null;
        // Set before the archive is prepared, so scans and other actions stay blocked until the
        // finally below.
        runningAction = true;
        UpdateControls();
        try
        {
            var name = Path.GetFileName(dialog.FileName);
            // In demo mode no archive is read, so prepared stays null and the version shows a
            // dash.
            if (!inDemo)
            {
                SetResult(F("Проверяем архив: {0}…", name), true);
                ShowFirmwareProgress();
                try { prepared = await InstallPackage.PrepareAsync(dialog.FileName, CancellationToken.None); }
                catch (FirmwareArchiveNameRequiredException ex)
                {
                    // A Hydro archive never gets the name fallback, which accepts only AML NAND
                    // names. For other miners, only a first-install archive may be named by hand.
                    if (hydroInstall)
                    {
                        SetResult(L("Выберите архив Xilinx / NAND для S19 Pro+ Hydro."), true);
                        return;
                    }
                    if (!ex.FirstInstall) { SetResult(L("Для заводской Bitmain нужен архив первой установки (*-install.tar.gz)."), true); return; }
                    var fallback = AskForArchiveIdentity() is { } explicitName
                        ? await InstallPackage.PrepareAsync(dialog.FileName, CancellationToken.None, explicitName)
                        : null;
                    if (fallback == null) { SetResult(L("Выбор архива отменён."), true); return; }
                    prepared = fallback;
                }
                finally { firmwareProgress.Visible = false; }
                // A stock Bitmain miner only accepts a first install.
                if (!prepared.FirstInstall && prepared.Target == target.StockTarget)
                {
                    SetResult(L("Для заводской Bitmain нужен архив первой установки (*-install.tar.gz)."), true); return;
                }
                // Any other mismatch of target or archive kind stops here, before confirmation.
                if (!CanUseInstallPackage(target, prepared))
                {
                    SetResult(L("Архив и выбранная модель не совпадают. Запись не началась."), true);
                    return;
                }
            }
            var impact = F("Файл: {0}\r\nВерсия: {1}\r\nASIC перезагрузится. Текущие настройки могут измениться.",
                name, prepared?.DisplayVersion ?? "—");
            // The confirmation is passed on to the firmware step only for a Hydro install.
            if (ConfirmAction(new[] { target }, ActionTitle(DeviceAction.InstallFirmware), impact, hydroInstall, true) is
                { } installConfirmation)
                await ExecuteFirmwareAsync(target, DeviceAction.InstallFirmware, prepared,
                    hydroInstall ? installConfirmation : null);
            else SetResult(L("Операция отменена. Прошивка не менялась."), true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentException)
        {
            SetResult(F("Запись не началась: {0}", L(ex.Message)), true);
        }
        finally
        {
            // The temporary archive is removed even when the install was cancelled or failed. A
            // cleanup failure is appended to the current message instead of replacing it.
            if (prepared != null)
                try { InstallPackage.Cleanup(prepared); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { SetResult(result.Text + " " + L("Временный архив не удалось убрать."), true); }
            firmwareProgress.Visible = false;
            runningAction = false;
            UpdateControls();
        }
    }

    private string? AskForArchiveIdentity()
    {
        using var dialog = CreateMonitorDialog("archiveIdentityDialog", L("drasato — данные архива"));
        var name = new TextBox { Width = 465, MaxLength = 255, AccessibleName = L("Исходное имя пакета") };
        name.BackColor = palette.Background; name.ForeColor = palette.Text;
        var apply = MakeButton(L("Продолжить"), true);
        var cancel = MakeButton(L("Отмена"), false);
        StyleButton(apply, true); StyleButton(cancel, false);
        apply.DialogResult = DialogResult.OK; cancel.DialogResult = DialogResult.Cancel;
        dialog.AcceptButton = apply; dialog.CancelButton = cancel; apply.Enabled = false;
        name.TextChanged += (_, _) =>
        {
            var trimmed = name.Text.Trim();
            // The name must be a bare file name with no directory part, and it must describe a
            // first-install AML NAND package.
            apply.Enabled = trimmed == Path.GetFileName(trimmed) &&
                InstallPackage.TryDescribe(trimmed, out var hinted) &&
                hinted is { FirstInstall: true, Target: FirmwareTarget.S19kProAmlNand };
        };
        var panel = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, Padding = new Padding(14), Dock = DockStyle.Fill
        };
        panel.Controls.AddRange(new Control[]
        {
            DialogLine(L("В архиве нет данных, по которым можно восстановить имя. Введите исходное имя пакета. Сам файл переименовывать не нужно."), false),
            DialogLine(F("Например: {0}", "vnish-s19kpro-aml-nand-v1.2.6-install.tar.gz"), false),
            name, Bar(apply, cancel)
        });
        dialog.Controls.Add(panel);
        return ShowMonitorDialog(dialog) == DialogResult.OK ? name.Text.Trim() : null;
    }

    private async Task AskForRemoveAsync()
    {
        if (selected is not { } target || runningAction || scanCancellation != null ||
            !CanExecute(target, DeviceAction.RestoreStock))
            return;
        var impact = L("ASIC перезапустится с заводской прошивкой Bitmain. Текущие настройки могут быть потеряны.");
        // Every restore sends the device's password, directly or through HashCore, so it is asked
        // and passed on.
        try
        {
            if (ConfirmAction(new[] { target }, ActionTitle(DeviceAction.RestoreStock), impact,
                    true, false) is
                { } confirmation)
                await ExecuteFirmwareAsync(target, DeviceAction.RestoreStock, null,
                    confirmation);
            else log?.Write("firmware", "RestoreStock cancelled before confirmation; target=" + target.Ip);
        }
        // A firmware module that cannot be imported is reported as the install reports it.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            SetResult(F("Запись не началась: {0}", L(ex.Message)), true);
        }
    }
}
