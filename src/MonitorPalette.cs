/*
 * Holds one positional set of eighteen colors for a monitoring UI, with light and dark presets,
 * and maps a status to a color and a short label. The same palette instance also supplies a
 * WinForms menu renderer: its color table and its text and check-mark drawing all read from that
 * palette, so a menu follows whichever preset it was created from.
 */
#nullable enable

namespace Toolkit720;

sealed record MonitorPalette(
    Color Background,
    Color Surface,
    Color Alternate,
    Color Border,
    Color Text,
    Color Muted,
    Color Accent,
    Color AccentSurface,
    Color Running,
    Color Warning,
    Color Offline,
    Color Unknown,
    Color Selection,
    Color Header,
    Color HeaderText,
    Color Primary,
    Color PrimaryText,
    Color ControlBorder)
{
    /// <summary>
    /// Reads an int as 0xRRGGBB and builds an opaque color, so 0x2457d3 gives red 36, green 87,
    /// blue 211; any bits above the low 24 are masked away.
    /// </summary>
    static Color FromHex(int value) => Color.FromArgb((value >> 16) & 0xff, (value >> 8) & 0xff, value & 0xff);

    /// <summary>
    /// Any status other than the three named ones, including an undefined enum value, falls back to
    /// the Unknown color.
    /// </summary>
    public Color StatusColor(MonitorStatus status) => status switch
    {
        MonitorStatus.Running => Running,
        MonitorStatus.Warning => Warning,
        MonitorStatus.Offline => Offline,
        _ => Unknown
    };

    /// <summary>
    /// Uses the same fallback as StatusColor, so the label and color of a status always agree.
    /// </summary>
    public static string StatusText(MonitorStatus status) =>
        status switch { MonitorStatus.Running => "В работе", MonitorStatus.Warning => "Внимание", MonitorStatus.Offline => "Нет связи", _ => "Нет данных" };

    public ToolStripRenderer CreateMenuRenderer() => new PaletteMenuRenderer(this);

    sealed class PaletteMenuRenderer(MonitorPalette palette) : ToolStripProfessionalRenderer(new PaletteMenuColors(palette))
    {
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Disabled items are drawn in the Muted color, enabled ones in Text.
            e.TextColor = e.Item.Enabled ? palette.Text : palette.Muted;
            base.OnRenderItemText(e);
        }

        /// <summary>
        /// The base method is not called, so only this tick is drawn in place of the default check
        /// glyph.
        /// </summary>
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            var image = e.ImageRectangle;
            // Stroke width is an eighth of the image width but never under 2, so a 16-pixel box
            // gives a 2-pixel line.
            using var pen = new Pen(palette.Accent, Math.Max(2, image.Width / 8));
            e.Graphics.DrawLines(pen, new Point[]
            {
                new(image.Left + image.Width / 5, image.Top + image.Height / 2),
                new(image.Left + image.Width * 2 / 5, image.Top + image.Height * 7 / 10),
                new(image.Left + image.Width * 4 / 5, image.Top + image.Height * 3 / 10)
            });
        }
    }

    /// <summary>
    /// Each gradient has the same begin and end color, so the selection and image margin render as
    /// flat fills.
    /// </summary>
    sealed class PaletteMenuColors(MonitorPalette palette) : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => palette.Surface;
        public override Color MenuBorder => palette.ControlBorder;
        public override Color MenuItemBorder => palette.Accent;
        public override Color MenuItemSelected => palette.Selection;
        public override Color MenuItemSelectedGradientBegin => palette.Selection;
        public override Color MenuItemSelectedGradientEnd => palette.Selection;
        public override Color ImageMarginGradientBegin => palette.Surface;
        public override Color ImageMarginGradientMiddle => palette.Surface;
        public override Color ImageMarginGradientEnd => palette.Surface;
        public override Color SeparatorDark => palette.Border;
        public override Color SeparatorLight => palette.Surface;
    }

    /// <summary>
    /// Arguments bind by position to the record's parameters, so reordering those parameters
    /// silently swaps colors in both presets.
    /// </summary>
    public static MonitorPalette Light { get; } = new(
        FromHex(0xf6f8fd), Color.White, FromHex(0xf4f7fc), FromHex(0xd9e2f0),
        FromHex(0x1b2940), FromHex(0x4d5f79), FromHex(0x2457d3), FromHex(0xedf3ff),
        FromHex(0x117452), FromHex(0x914900), FromHex(0xaa2644), FromHex(0x536782),
        FromHex(0xdfeaff), Color.White, FromHex(0x1b2940), FromHex(0x2457d3), Color.White, FromHex(0x818faa));

    public static MonitorPalette Dark { get; } = new(
        FromHex(0x111925), FromHex(0x182334), FromHex(0x1c293c), FromHex(0x314055),
        FromHex(0xebf3ff), FromHex(0xadbed4), FromHex(0x76c7ff), FromHex(0x233650),
        FromHex(0x5bd2a0), FromHex(0xffd17a), FromHex(0xff879f), FromHex(0xacb9cf),
        FromHex(0x273e58), FromHex(0x141f2e), FromHex(0xebf3ff), FromHex(0x76c7ff), FromHex(0x102033), FromHex(0x617899));

    public static MonitorPalette Get(bool dark) => dark ? Dark : Light;
}
