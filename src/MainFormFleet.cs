using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Toolkit720;

internal sealed partial class MainForm
{
    private sealed partial record FleetDevice;

    /// <summary>
    /// Probe tasks touch only Pending and CheckedCount, so ProbeAndQueueAsync can run concurrently;
    /// fleet and the form change only in DrainPending.
    /// </summary>
    private sealed class FleetRefreshPass
    {
        public MainForm Owner = null!;
        public bool Automatic;
        public CancellationTokenSource Cancel = null!;
        public ConcurrentQueue<(string Ip, FleetDevice? Device)> Pending = new();
        public int FoundCount;
        public int CheckedCount;
        public IReadOnlyList<string> Addresses = Array.Empty<string>();
        public Func<string, CancellationToken, Task<FleetDevice?>> ProbeDevice = null!;

        public void DrainPending()
        {
            // A cancelled automatic pass leaves its queued results undrained. The dispose check
            // keeps late ticks from touching a closed form.
            if (Owner.IsDisposed || Automatic && Cancel.IsCancellationRequested) { return; }
            var changed = false;
            while (Pending.TryDequeue(out var snapshot))
            {
                // An automatic pass only refreshes addresses still in the fleet, so a device
                // removed meanwhile is not re-added.
                if (Automatic && !Owner.fleet.ContainsKey(snapshot.Ip)) { continue; }
                var device = snapshot.Device;
                if (device is not null)
                {
                    // If the fresh probe reports no control board but model and firmware match the
                    // stored entry, the earlier board read is carried over instead of being lost.
                    if (Automatic && Owner.fleet.TryGetValue(device.Ip, out var stored) &&
                        !stored.Offline && CanSetStockWebLogin(device) &&
                        stored.Model == device.Model && stored.Firmware == device.Firmware &&
                        device.Live.ControlBoard is null && !device.Live.ConflictingControlBoard &&
                        stored.BoardRead is { } storedBoardRead)
                    {
                        device = device with { BoardRead = storedBoardRead };
                        if (storedBoardRead == StockControllerReadStatus.Read)
                        {
                            device = device with { Live = device.Live with { ControlBoard = stored.Live.ControlBoard } };
                        }
                    }
                    Owner.fleet[device.Ip] = device;
                    FoundCount++;
                    changed = true;
                }
                else if (Owner.fleet.TryGetValue(snapshot.Ip, out var offline))
                {
                    // A null probe marks a known device offline and keeps only its name and
                    // control board. A null for an unknown address is dropped.
                    Owner.fleet[snapshot.Ip] = offline with { Offline = true, Profile = null, Live = FleetTelemetry.Empty with { Name = offline.Live.Name, ControlBoard = offline.Live.ControlBoard } };
                    changed = true;
                }
            }
            if (changed)
            {
                Owner.ApplyFilters();
                Owner.RefreshMonitoringSummary();
            }
            // Volatile.Read pairs with the Interlocked increment made by probe tasks.
            var checkedDevices = Volatile.Read(in CheckedCount);
            Owner.ShowMonitorProgress(Automatic ? "Автообновление: {0} / {1} ASIC" : "Сканирование: {0} / {1} IP · найдено: {2}", checkedDevices, Addresses.Count, FoundCount);
        }

        public async ValueTask<FleetDevice?> ProbeAndQueueAsync(string ip, CancellationToken ct)
        {
            var device = await ProbeDevice(ip, ct);
            // Only manual scans with persist enabled pay for reading the configured stock board.
            if (Owner.persist && !Automatic && device?.Live is { ControlBoard: null } &&
                !device.Live.ConflictingControlBoard && CanSetStockWebLogin(device))
            {
                device = await Owner.ReadConfiguredStockBoardAsync(device, ct);
            }
            // Enqueue comes before the increment, so every counted check already has its result
            // queued.
            Pending.Enqueue((ip, device));
            Interlocked.Increment(ref CheckedCount);
            return device;
        }
    }
}
