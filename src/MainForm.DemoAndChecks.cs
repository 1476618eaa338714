using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;

namespace Toolkit720;

internal sealed partial class MainForm : Form
{
    private void ShowTextDetails(string title, string text)
    {
        using var window = CreateMonitorDialog("actionReportDialog", $"drasato — {title}");
        window.AutoSize = false;
        window.FormBorderStyle = FormBorderStyle.Sizable;
        // AutoSize is switched off first so that this fixed 620×400 client size holds and the user
        // can resize the report window.
        window.ClientSize = new Size(620, 400);
        window.Controls.Add(new TextBox
        {
            ReadOnly = true,
            Multiline = true,
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Text = text,
            BackColor = palette.Surface,
            ForeColor = palette.Text
        });
        ShowMonitorDialog(window);
    }

    private void LoadMonitoringDemo()
    {
        string[] firstOctets = ["10.64.1", "10.64.2", "10.64.3"];
        for (var block = 0; block < firstOctets.Length; block++)
        {
            var prefix = firstOctets[block];
            AddMapRange($"{prefix}.1", $"{prefix}.80");
            AddMapRange($"{prefix}.81", $"{prefix}.160");

            for (var host = 1; host <= 160; host++)
            {
                var ip = $"{prefix}.{host}";
                // Runs 1–480 across the three blocks and is unique per device. For example, block
                // 1 with host 5 gives 165.
                var index = block * 160 + host;

                // The sparse holes make the map unmistakable in the zoomed
                // screenshots instead of reading as a missing scan.
                var missing = index % 59 == 0 || index == 9 || index == 42;

                var overheating = host == 13 || host == 5 || host == 20 || host == 27 || index % 31 == 0;
                // Matches hosts 1, 8, 15 and so on in every block, so host 1 is always a Bitmain
                // entry.
                var bitmain = host % 7 == 1;
                var firmware = bitmain ? "Bitmain" : "drasato 0.1.0-dev.1";

                // (index % 27) steps by 0.56 TH/s. For example, index 30 on a cool host gives
                // 109 + 3 × 0.56 = 110.68, rounded to 110.7.
                var rate = Math.Round((overheating ? 97.0 : 109.0) + index % 27 * .56, 1);
                // Overheating hosts fall in 81–87 °C and the others in 61–77 °C.
                double temp = overheating ? 81 + index % 7 : 61 + index % 17;

                // Missing hosts get empty telemetry rather than simulated values.
                var live = missing ? new FleetTelemetry() : DemoTelemetry(index, rate, temp);

                if (index == 1)
                {
                    // The green “installed controller” marker has to be present
                    // in the demonstration as well as in the real result.
                    live = live with { ControlBoard = null };
                }

                // Only reachable non-Bitmain hosts get a device profile. Bitmain hosts get a
                // firmware target instead, unless they are missing.
                var profile = missing || bitmain
                    ? null
                    : new DeviceProfile("Antminer S19k Pro", "1.2.6", "aml")
                    {
                        ModelCode = "s19kpro",
                        InstallType = "nand"
                    };

                // The IP is the key. Each block has a different prefix, so no key repeats.
                fleet.Add(
                    ip,
                    new FleetDevice(
                        ip,
                        "Antminer S19k Pro",
                        firmware,
                        live,
                        profile,
                        DateTime.Today.AddHours(14).AddMinutes(32).AddSeconds(16),
                        missing,
                        !bitmain || missing ? null : FirmwareTarget.S19kProAmlNand,
                        null));
            }
        }

        lastScan = DateTime.Today.AddHours(14).AddMinutes(32).AddSeconds(18);
        UpdateScopeText();
        ApplyFilters();
        RefreshMonitoringSummary();
        RevealDevice("10.64.1.13");
        if (devices.DisplayedRowCount(false) >= 13)
            devices.FirstDisplayedScrollingRowIndex = 0;
    }

    private static FleetTelemetry DemoTelemetry(int index, double rate, double temp)
    {
        // Uptime is 104200 + (index × 9871 mod 1000000). For example, index 2 gives 123942
        // seconds.
        return new FleetTelemetry
        {
            Name = $"asic-{index:000}",
            CurrentThs = rate,
            AverageThs = Math.Round(rate + (index % 7 - 3) * .4, 1),
            UptimeSeconds = 104200 + index * 9871 % 1000000,
            BoardCount = 3,
            TotalChips = 231,
            ControlBoard = "AML",
            PowerWatts = 3050 + index % 15 * 20,
            TempMax = temp,
            ChipTempMax = temp,
            PcbTempMax = temp - 13,
            Boards = Enumerable.Range(1, 3).Select(board => new FleetBoard(board, "BHB56902", 77, 77, [temp - 13, temp - 15], [temp - board + 1, temp - board - 4], null)).ToArray(),
            Fans = Enumerable.Range(1, 4).Select(fan => new FleetFan(fan, 5200 + index % 20 * 30 + fan * 20, null)).ToArray(),
            Pools =
            [
                new FleetPool(0, "stratum+tcp://pool.example:3333", $"demo.asic-{index:000}", "Alive", true),
                new FleetPool(1, "stratum+tcp://backup.example:3333", $"demo.asic-{index:000}", "Alive", false)
            ]
        };
    }

    private int CheckButtonLayout(Form window)
    {
        var count = 0;
        check(window);

        void check(Control parent)
        {
            foreach (Control element in parent.Controls)
            {
                // A hidden control is skipped together with all its children.
                if (!element.Visible) continue;
                if (element is Button button)
                {
                    // Screen coordinates let the button be compared with every ancestor, however
                    // deeply nested.
                    var bounds = button.RectangleToScreen(button.ClientRectangle);
                    // Size.Empty asks for the unconstrained preferred size. A button smaller than
                    // that would cut off its text.
                    var wanted = button.GetPreferredSize(Size.Empty);
                    // Buttons without text are reported by their accessible name.
                    var label = string.IsNullOrEmpty(button.Text)
                        ? button.AccessibleName
                        : button.Text;

                    if (button.Width < wanted.Width || button.Height < wanted.Height)
                        throw new InvalidOperationException(
                            $"Button {label}: {button.Size} < {wanted} " +
                            $"({window.Name}, {DeviceDpi} DPI).");

                    // Every ancestor up to the top-level window must fully contain the button.
                    // Partial clipping by any level fails.
                    for (Control? ancestor = parent; ancestor is not null; ancestor = ancestor.Parent)
                    {
                        var container = ancestor.RectangleToScreen(ancestor.ClientRectangle);
                        if (!container.Contains(bounds))
                            throw new InvalidOperationException(
                                $"Button {label}: clipped by {ancestor.Name} {ancestor.GetType().Name}: " +
                                $"{bounds} outside {container} ({window.Name} {window.Size}, {DeviceDpi} DPI).");
                    }

                    count++;
                }
                // Recursion also descends into buttons, so controls nested inside them are checked
                // too.
                check(element);
            }
        }
        return count;
    }

    private int VerifyMonitorButtons(FleetDevice selectedFixture)
    {
        var originalSize = Size;
        var dialogErrors = new List<string>();
        var dialogs = new List<string>();
        var checkedButtons = 0;
        var checks = new OperationChecks { Owner = this, Dialogs = dialogs, DialogErrors = dialogErrors };
        void inspect(Form dialog) => new SmokeDialogCheck { checks = checks, dialog = dialog }.Inspect();
        void verifyConfirmations(params string[] ips) => checks.VerifyOperationConfirmations(ips);
        void verifyConfirmation(Button button, string title, params string[] ips) => checks.VerifyOperationConfirmation(button, title, ips);
        void verifyBlocked(string reason) => checks.VerifyBlocked(reason);
        inspectSmokeDialog = inspect;
        try
        {
            foreach (var dark in (bool[])[false, true])
            {
                SetTheme(dark);
                checkedIps.Clear();
                ResetViewFilters();
                // Every check runs at both the starting size and the minimum size, in both themes.
                foreach (var size in new[] { originalSize, MinimumSize })
                {
                    Size = size;
                    // Pending resize messages are handled before layout, so the check sees the new
                    // bounds.
                    Application.DoEvents();
                    PerformLayout();
                    checkedButtons += CheckButtonLayout(this);

                    RevealDevice("10.64.1.1");
                    checkedButtons += CheckButtonLayout(this);
                    RevealDevice("10.64.1.9");
                    checkedButtons += CheckButtonLayout(this);
                    RevealDevice(selectedFixture.Ip);
                }
                verifyConfirmations(selectedFixture.Ip);

                ToggleCheck("10.64.1.12");
                verifyConfirmations("10.64.1.12");
                verifyConfirmation(remove, ActionTitle(DeviceAction.RestoreStock), selectedFixture.Ip);
                ToggleCheck(selectedFixture.Ip);
                verifyConfirmations(selectedFixture.Ip, "10.64.1.12");

                search.Text = selectedFixture.Live.Name;
                verifyConfirmations(selectedFixture.Ip);
                ToggleCheck(selectedFixture.Ip);
                verifyBlocked("all checked rows are hidden");

                ResetViewFilters();
                ToggleCheck("10.64.1.1");
                verifyBlocked("one of the checked ASICs does not support commands");

                // The archive identity dialog has to come back cancelled here.
                if (AskForArchiveIdentity() is not null) throw new InvalidOperationException("Archive dialog was not cancelled.");

                ToggleDemo();
                scope.PerformClick();
                EditGroupName(true);

                // The token source is assigned only for this layout check. It is cleared before
                // the using block disposes it.
                using (var cancellation = new CancellationTokenSource())
                {
                    scanCancellation = cancellation;
                    UpdateControls();
                    PerformLayout();
                    checkedButtons += CheckButtonLayout(this);
                    scanCancellation = null;
                    UpdateControls();
                }
                ToggleDemo();
            }

            if (dialogErrors.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, dialogErrors));
            // Each dialog must be recorded exactly twice, once per theme pass.
            foreach (var name in (string[])["rangesDialog", "groupNameDialog", "archiveIdentityDialog"])
            {
                if (dialogs.Count(value => value == name) != 2)
                    throw new InvalidOperationException("Missing dialog check in both themes: " + name + ".");
            }
            return checkedButtons + checks.CheckedButtons;
        }
        finally
        {
            // The hook, window size and light theme are restored even when a check throws.
            inspectSmokeDialog = null;
            Size = originalSize;
            SetTheme(false);
        }
    }
}
