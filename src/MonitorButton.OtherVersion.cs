/*
 * A flat button that takes its colors from a MonitorPalette and paints its own disabled look.
 * ApplyPalette sets the colors and keeps the palette, which OnPaint uses when the button is
 * disabled.
 */
namespace Toolkit720;

sealed class MonitorButton : Button
{
    /// <summary>
    /// Light is used until ApplyPalette is first called.
    /// </summary>
    MonitorPalette palette = MonitorPalette.Light;

    public void ApplyPalette(MonitorPalette value, bool primary)
    {
        palette = value;
        BackColor = primary ? palette.Primary : palette.Surface;
        ForeColor = primary ? palette.PrimaryText : palette.Text;
        FlatAppearance.BorderColor = primary ? palette.Primary : palette.ControlBorder;
        // When the primary text is dark, the hover and pressed shades move toward white, and
        // otherwise toward black.
        Color lift = palette.PrimaryText.GetBrightness() < .5 ? Color.White : Color.Black;
        // For example, a Primary of (0,100,200) blended 12% toward white gives (30,118,206).
        FlatAppearance.MouseOverBackColor = primary ? Blend(palette.Primary, lift, .12f) : palette.AccentSurface;
        FlatAppearance.MouseDownBackColor = primary ? Blend(palette.Primary, lift, .22f) : palette.Selection;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Standard painting is used when the button is enabled or high contrast is on. An enabled
        // default button also gets a border inset by 2 logical pixels in its text color. All other
        // cases fall through to the disabled drawing below.
        if (Enabled || SystemInformation.HighContrast) { base.OnPaint(e); if (Enabled && IsDefault && !SystemInformation.HighContrast) { int inset = LogicalToDeviceUnits(2); var focus = Rectangle.Inflate(ClientRectangle, -inset, -inset); ControlPaint.DrawBorder(e.Graphics, focus, ForeColor, ButtonBorderStyle.Solid); } return; }
        using var fill = new SolidBrush(palette.Alternate);
        e.Graphics.FillRectangle(fill, ClientRectangle);
        ControlPaint.DrawBorder(e.Graphics, ClientRectangle, palette.Border, ButtonBorderStyle.Solid);
        Rectangle content = Rectangle.FromLTRB(Padding.Left, Padding.Top, Width - Padding.Right, Height - Padding.Bottom);
        TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.PreserveGraphicsClipping;
        // With mnemonics off, '&' is drawn literally. Otherwise the underline is hidden while
        // keyboard cues are off.
        if (!UseMnemonic) flags |= TextFormatFlags.NoPrefix;
        else if (!ShowKeyboardCues) flags |= TextFormatFlags.HidePrefix;
        TextRenderer.DrawText(e.Graphics, Text, Font, content, palette.Muted, flags);
    }

    /// <summary>
    /// Linear blend per channel, truncated. FromArgb with three arguments gives an opaque color.
    /// </summary>
    static Color Blend(Color from, Color to, float amount) => Color.FromArgb((int)(from.R + (to.R - from.R) * amount), (int)(from.G + (to.G - from.G) * amount), (int)(from.B + (to.B - from.B) * amount));
}
