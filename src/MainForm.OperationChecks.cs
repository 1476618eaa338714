using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Toolkit720;

internal sealed partial class MainForm
{
    /// <summary>
    /// Self-check of the action buttons. A confirmation is detected by a new entry in Dialogs.
    /// </summary>
    private sealed class OperationChecks
    {
        public List<string> Dialogs = new();
        public int CheckedButtons;
        public MainForm Owner = null!;
        public (string Title, string[] Ips)? ExpectedConfirmation;
        public List<string> DialogErrors = new();

        public void VerifyOperationConfirmations(string[] ips)
        {
            VerifyOperationConfirmation(Owner.reboot, ActionTitle(DeviceAction.Reboot), ips);
            VerifyOperationConfirmation(Owner.stopMining, ActionTitle(DeviceAction.StopMining), ips);
        }

        /// <summary>
        /// While commands are blocked, clicking must leave both buttons disabled and add no dialog.
        /// </summary>
        public void VerifyBlocked(string reason)
        {
            int before = Dialogs.Count;
            Owner.reboot.PerformClick();
            Owner.stopMining.PerformClick();
            if (Owner.reboot.Enabled || Owner.stopMining.Enabled || Dialogs.Count != before)
            {
                throw new InvalidOperationException("An operation was allowed when " + reason + ".");
            }
        }

        public void VerifyOperationConfirmation(Button button, string title, string[] statedIps)
        {
            int before = Dialogs.Count;
            // Set only during the click so the dialog hook can compare the title and addresses.
            ExpectedConfirmation = (title, statedIps);
            button.PerformClick();
            ExpectedConfirmation = null;
            // Exactly one new dialog must appear; none or several fails the check.
            if (Dialogs.Count != before + 1)
            {
                throw new InvalidOperationException($"No confirmation was shown by {button.Text} ({title}).");
            }
        }
    }
}
