using System.Buffers.Binary;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace Toolkit720 {
    sealed record MonitorRange(string Key, string Caption, uint Start, uint End) {
        /// <summary>
        /// Both ends are inclusive; an unparsable address falls outside every range.
        /// </summary>
        public bool Contains(string ip) => MonitorNetworkMap.TryAddress(ip, out uint address) && address >= Start && address <= End;
    }

    sealed record MonitorDevice(string Ip, MonitorStatus Status);

    sealed partial class MainForm : Form {
        private sealed partial class SmokeDialogCheck {
            internal OperationChecks checks = null!;
            internal Form dialog = null!;
            /// <summary>
            /// Records the dialog first, then closes it with Cancel in finally even when a check
            /// fails, so a mismatch lands in DialogErrors instead of escaping.
            /// </summary>
            internal void Inspect() {
        checks.Dialogs.Add(dialog.Name);
        try {
            checks.CheckedButtons += checks.Owner.CheckButtonLayout(dialog);
            if (checks.ExpectedConfirmation is { } expected) {
                var boxes = dialog.Controls[0].Controls;
                // One expected line must begin the first box's text, followed by the "  ·  "
                // separator; several lines must match some read-only box's lines in any order.
                bool present = expected.Ips.Length == 1
                    ? boxes[0].Text.StartsWith($"{expected.Ips[0]}  ·  ", StringComparison.Ordinal)
                    : boxes.OfType<TextBox>().Any(box => box.ReadOnly && box.Lines.Order().SequenceEqual(expected.Ips.Order()));
                if (dialog.Name != "confirmActionDialog" || dialog.Text != $"720 — {expected.Title}" || !present)
                    throw new InvalidOperationException($"Incorrect confirmation for {expected.Title}: {dialog.Text}.");
            }
        }
        catch (Exception ex) { checks.DialogErrors.Add(ex.Message); }
        finally { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); }
            }
        }

        private sealed class ConfirmationMatch { public (string Action, string[] Lines) expected; public ConfirmationMatch() { }
internal bool MatchesLines(TextBox box) => box.ReadOnly && box.Lines.Order().SequenceEqual(expected.Lines.Order());
        }

        [StructLayout(LayoutKind.Auto)]
        private struct DialogLayoutCheck { public Form window; public MainForm owner; public int buttonCount; }
    }
}
