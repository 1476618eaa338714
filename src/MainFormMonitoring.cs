using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Toolkit720;

internal sealed partial class MainForm
{
    /// <summary>
    /// Every check runs before firmware is touched. The finally block stops the progress timer and
    /// clears busy on every exit, including early Fail returns.
    /// </summary>
    private async Task RunFirmwareUpdateAsync(FleetDevice target, string login, string secret)
    {
        // A stock profile means the restore goes straight through the board login, with its own
        // starting phase.
        var directRestore = target.Profile is { IsStock: true };
        var elapsed = Stopwatch.StartNew();
        var phase = directRestore
            ? new FirmwareProgress(2, 20, L("Проверка образа и входа на плату"))
            : new(1, 12, L("Загрузка встроенному приёмнику"));
        void Render()
        {
            ShowFirmwareProgress(phase.Percent);
            var detail = phase.Percent is { } completed ? $" · {F("{0}% этапа", completed)}" : "";
            SetResult($"{target.Ip}: {phase.Message}{detail} · {elapsed.Elapsed:mm\\:ss}");
        }
        EventHandler tick = (_, _) => Render();
        progressTimer.Tick += tick;
        bool started = false;
        // This flag gates onProgress, so callbacks arriving after the engine returns or throws
        // cannot overwrite the phase.
        var receivingEngineProgress = false;
        try
        {
            Render();
            var deviceControl = new DeviceControl();
            // If the profile is unknown and identify finds nothing, before stays null and the run
            // is a first install.
            var before = target.Profile is { } beforeProfile ? beforeProfile : await deviceControl.IdentifyAsync(target.Ip);
            DeviceCommandResult? directResult = null;
            bool firstInstall = before is null;
            bool hydroInstall = stockInstall;
            StockControllerRead? hydroBoard = null;
            async Task<DeviceAuthenticationStatus> AuthenticateRestoreAsync(string login, string secret)
            {
                log?.Protect(login, secret);
                if (directRestore)
                {
                    // Set before the call so the refresh in finally still runs if the restore
                    // throws.
                    started = true;
                    directResult = await deviceControl.RestoreMineControlAsync(target.Ip, before!, secret);
                    return directResult.Authentication ?? DeviceAuthenticationStatus.Unavailable;
                }
                if (firstInstall)
                {
                    // A device that answers identify within 3 s already runs managed firmware, so
                    // the first install is refused.
                    if (await deviceControl.IdentifyAsync(target.Ip, TimeSpan.FromSeconds(3)) is not null)
                    {
                        log?.Write("preflight", "First install refused: target already reports managed firmware");
                        return DeviceAuthenticationStatus.Unavailable;
                    }
                    var firstAuth = await FirmwareReadback.AuthenticateStockAsync(target.Ip, login, secret, log: log, target: target.StockTarget.GetValueOrDefault());
                    // Non-hydro installs stop at stock authentication. Hydro also needs a
                    // successful board read reporting Zynq.
                    if (!hydroInstall || firstAuth != DeviceAuthenticationStatus.Verified) { return firstAuth; }
                    var firstBoard = await FleetTelemetryReader.ReadStockControllerAsync(target.Ip, new NetworkCredential(login, secret));
                    hydroBoard = firstBoard;
                    log?.Write("preflight", $"Hydro board status={firstBoard.Status}; board={firstBoard.ControlBoard ?? "not reported"}");
                    return firstBoard.Status == StockControllerReadStatus.Read && firstBoard.ControlBoard == "Zynq" ? firstAuth : DeviceAuthenticationStatus.Unavailable;
                }
                // Reached only when firstInstall is false, so before is non-null.
                return await deviceControl.AuthenticateRestoreAsync(target.Ip, before!, secret);
            }
            var auth = await AuthenticateRestoreAsync(login, secret);
            // Anything but Verified aborts. The log path is appended only when logging is on.
            if (auth != DeviceAuthenticationStatus.Verified) { Fail(log is null ? L("Существующий вход не прошёл проверку ключом авторизации.") : F("Существующий вход не прошёл проверку ключом авторизации. Журнал: {0}", log.FilePath)); return; }
            SpeedBoostPage speedBoost = default;
            SpeedBoostVerification? verifiedSpeedBoost = null;
            if (hydroInstall)
            {
                // hydroBoard is assigned only in the first-install preflight and must also report
                // TargetedStockFirmware.
                if (hydroBoard is not { Status: StockControllerReadStatus.Read, ControlBoard: "Zynq", TargetedStockFirmware: true })
                {
                    Fail(L("Open-умность можно установить только на прошивку Hydro на плате Zynq.")); return;
                }
                // A speed boost page must exist, and any setup lock must name the same page file.
                if (hydroBoard.Value.SpeedBoostPage is not { } speedBoostPage || await SetupLocks.ReadAsync(log) is { } setupLock && setupLock.PageFile != speedBoostPage.File)
                {
                    Fail(L("У этого устройства отсутствует вкладка “Буст скорости” в веб-интерфейсе, поэтому Open-умность установить нельзя.")); return;
                }
                // Any apply lock blocks the install, as does an unsupported save backend.
                if (hydroBoard.Value.SpeedBoostSaveBackend != SpeedBoostSaveBackend.Supported || await SetupLocks.ReadApplyLockAsync(log) is { })
                {
                    Fail(L("Open-умность не будет установлена до появления стабильного проверенного механизма сохранения буст-настроек.")); return;
                }
                speedBoost = speedBoostPage;
            }
            // The protected profile is passed only for gate installs or an existing stock profile.
            EnsureActionAllowed(isGate ? DeviceAction.InstallGateFirmware : DeviceAction.RestoreStockFirmware, target.Profile is { } protectedNow && (isGate || protectedNow.IsStock) ? protectedNow : null, secret);
            Action<FirmwareProgress> onProgress = update =>
            {
                if (!receivingEngineProgress) { return; }
                phase = update;
                Render();
            };
            var displayedIp = target.Ip;
            receivingEngineProgress = true;
            // Task.Run keeps the engine's synchronous start off the UI thread.
            var engine = await Task.Run(() => (isGate
                ? new FirmwareEngine(log: log).InstallGateAsync(displayedIp, gateZip!, gateDigest!, secret, target.Profile!, onProgress)
                : new FirmwareEngine(log: log).RestoreStockSafelyAsync(displayedIp, secret, target.Profile, directResult?.OutcomeUncertain ?? false, hydroBoard?.ControlBoard, onProgress)));
            receivingEngineProgress = false;
            if (isGate)
            {
                var installedTarget = new DeviceProfile { Vendor = FleetTelemetryReader.MaraVendor, Model = modelCombo.Text, CurrentFirmware = "Toolkit drasato" };
                verifiedSpeedBoost = await SpeedBoostReadback.VerifyAsync(target.Ip, engine.Credential!, installedTarget, log);
            }
            else if (hydroInstall)
            {
                if (engine.InstalledProfile is not { } installedProfile)
                {
                    throw new InvalidDataException("Hydro installation did not report an installed firmware profile.");
                }
                verifiedSpeedBoost = await SpeedBoostReadback.VerifyAsync(target.Ip, engine.Credential!, installedProfile, log);
                log?.Write("firmware", $"Hydro Open-умность v{ToolkitUpdates.AssemblyVersion}: {speedBoost.File}; checksum={verifiedSpeedBoost.SettingsChecksum}; first access token observed={verifiedSpeedBoost.FirstAccessTokenObserved}; history/token={verifiedSpeedBoost.HistoryTokenObserved}; quiesce={verifiedSpeedBoost.QuiesceAttempted}");
            }
            else if (target.StockTarget is { } restoreTarget)
            {
                if (await FirmwareReadback.AuthenticateStockAsync(displayedIp, engine.Credential!.UserName, engine.Credential.Password, log: log, target: restoreTarget) != DeviceAuthenticationStatus.Verified)
                {
                    Fail(L("ASIC отклонил данные входа. Проверьте логин и пароль.")); return;
                }
            }
        }
        catch (Exception ex)
        {
            var requestedIp = target.Ip;
            receivingEngineProgress = false;
            log?.Write("firmware", ex.ToString());
            // An indeterminate restore publishes a monitor result for the address instead of
            // showing a failure.
            if (ex is StockRestoreIndeterminateException)
            {
                await PublishMonitorResultAsync(new MonitorResult(requestedIp, null, MonitorSource.Bmminer, false, true));
                return;
            }
            Fail(Localize(ex.Message));
            return;
        }
        finally
        {
            progressTimer.Enabled = false;
            progressTimer.Tick -= tick;
            SetBusy(false);
            // Only a started direct restore triggers an automatic fleet refresh.
            if (started) { _ = RefreshFleetAsync(automatic: true); }
        }
    }
}
