/*
 * Draws a themed WinForms button whose colours come from a MonitorPalette. ApplyPalette stores the
 * palette, sets rest, hover and pressed colours for either the primary or the ordinary style, and
 * repaints. OnPaint draws a disabled button by hand in muted colours and adds an inner outline to
 * the default button. Under High Contrast both custom paths are skipped and the base painting is
 * used.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Toolkit720;

// Standard button at rest. Only the default button is outlined with a
// padded inner border. High Contrast yields to the system button
// presentation.
internal sealed partial class MonitorButton : Button
{
    /// <summary>
    /// Light until ApplyPalette runs; OnPaint reads it for the disabled look, so it must never be
    /// null.
    /// </summary>
    private MonitorPalette palette = MonitorPalette.Light;
    public void ApplyPalette(MonitorPalette value, bool primary)
    {
        palette = value;
        BackColor = primary ? palette.Primary : palette.Surface;
        ForeColor = primary ? palette.PrimaryText : palette.Text;
        FlatAppearance.BorderColor = primary ? palette.Primary : palette.ControlBorder;
        // Primary hover and press colours move toward white when the primary text is dark and
        // toward black when it is light.
        var lift = palette.PrimaryText.GetBrightness() < 0.5f ? Color.White : Color.Black;
        FlatAppearance.MouseOverBackColor = primary
            ? Blend(palette.Primary, lift, 0.12f)
            : palette.AccentSurface;
        FlatAppearance.MouseDownBackColor = primary
            ? Blend(palette.Primary, lift, 0.22f)
            : palette.Selection;
        // Needed because the disabled and default outlines are drawn in OnPaint from the stored
        // palette.
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Custom disabled drawing replaces base painting entirely, so it honours Padding and the
        // mnemonic settings itself.
        if (!Enabled && !SystemInformation.HighContrast)
        {
            using var background = new SolidBrush(palette.Alternate);
            e.Graphics.FillRectangle(background, ClientRectangle);
            ControlPaint.DrawBorder(e.Graphics, ClientRectangle, palette.Border, ButtonBorderStyle.Solid);
            var bounds = Rectangle.FromLTRB(Padding.Left, Padding.Top, Width - Padding.Right, Height - Padding.Bottom);
            var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.PreserveGraphicsClipping;
            // NoPrefix shows an ampersand literally; HidePrefix keeps the mnemonic but hides its
            // underline until keyboard cues are on.
            if (!UseMnemonic) flags |= TextFormatFlags.NoPrefix;
            else if (!ShowKeyboardCues) flags |= TextFormatFlags.HidePrefix;
            TextRenderer.DrawText(e.Graphics, Text, Font, bounds, palette.Muted, flags);
            // Returning here skips base.OnPaint, so the default outline is never drawn on a
            // disabled button.
            return;
        }
        base.OnPaint(e);
        if (Enabled && IsDefault && !SystemInformation.HighContrast)
        {
            // Default emphasis is an inner outline rather than a filled
            // primary button. The inset is given in logical units so it
            // scales with DPI.
            var inset = LogicalToDeviceUnits(2);
            var bounds = Rectangle.Inflate(ClientRectangle, -inset, -inset);
            ControlPaint.DrawBorder(e.Graphics, bounds, ForeColor, ButtonBorderStyle.Solid);
        }
    }

    /// <summary>
    /// Per-channel linear mix truncated to int, with alpha forced to 255; for example red 0 toward
    /// 255 at 0.12 gives 30.
    /// </summary>
    private static Color Blend(Color from, Color to, float amount) => Color.FromArgb(
        (int)(from.R + (to.R - from.R) * amount),
        (int)(from.G + (to.G - from.G) * amount),
        (int)(from.B + (to.B - from.B) * amount));
}
