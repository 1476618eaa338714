using System.Windows.Forms;

namespace Toolkit720;

internal sealed partial class MainForm
{
    /// <summary>
    /// A password of spaces counts as entered, but the username must contain a non-whitespace
    /// character.
    /// </summary>
    private static void BindWebLoginValidation(Button save, TextBox username, TextBox password)
    {
        void UpdateSaveEnabled() => save.Enabled = !string.IsNullOrWhiteSpace(username.Text) && password.TextLength > 0;
        username.TextChanged += (_, _) => UpdateSaveEnabled();
        password.TextChanged += (_, _) => UpdateSaveEnabled();
    }
}
