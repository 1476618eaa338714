using System.Windows.Forms;

namespace Toolkit720;

internal sealed partial class MainForm
{
    private void BindFirmwareConfirmation(Button confirm, bool askPassword, TextBox password, bool askUsername, TextBox username, bool stockInstall, bool hydro, CheckBox stockBoard)
    {
        // Demo mode always enables Confirm. A stock install also needs the stock-board box ticked,
        // unless a password is asked and it is not a hydro install.
        void UpdateConfirmation() =>
            confirm.Enabled = inDemo || (!askPassword || password.TextLength > 0 && (!askUsername || !string.IsNullOrWhiteSpace(username.Text))) && (!stockInstall || askPassword && !hydro || stockBoard.Checked);
        username.TextChanged += (_, _) => UpdateConfirmation();
        password.TextChanged += (_, _) => UpdateConfirmation();
        stockBoard.CheckedChanged += (_, _) => UpdateConfirmation();
    }
}
