using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Toolkit720;

internal sealed partial class MonitorStatusStrip : Control
{
    /// <summary>
    /// FilterValues, FilterLabels, counts and filters share one index order. Index 0 (null) is the
    /// all-machines filter, and Unknown must stay last because filters[^1] is the button that gets
    /// hidden.
    /// </summary>
    private static readonly MonitorStatus?[] FilterValues = [null, MonitorStatus.Running, MonitorStatus.Warning, MonitorStatus.Offline, MonitorStatus.Unknown];
    private static readonly string[] FilterLabels = ["Все ASIC", "В работе", "Внимание", "Нет связи", "Нет данных"];
    private const string HashrateTitle = "Суммарный хешрейт";
    private const TextFormatFlags CardText = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
    private readonly Button[] filters;
    private readonly Label total = new() { AccessibleRole = AccessibleRole.StaticText };
    private MonitorPalette palette = MonitorPalette.Light;
    private MonitorStatus? selected;
    private bool showUnknown;
    private int[] counts = new int[FilterValues.Length];
    private string totalHash = "—";

    public MonitorStatusStrip()
    {
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(800, 58);
        Margin = Padding.Empty;
        TabStop = false;
        AccessibleName = "Состояние парка";
        filters = FilterValues.Select((status, index) =>
        {
            var button = new Button
            {
                AccessibleName = FilterLabels[index],
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false,
                Margin = Padding.Empty,
                TabIndex = index
            };
            button.Click += (_, _) => StatusSelected?.Invoke(status);
            button.Paint += (_, e) => PaintFilter(button, index, e.Graphics);
            return button;
        }).ToArray();
        total.Paint += (_, e) => PaintTotal(e.Graphics);
        Controls.AddRange(filters);
        Controls.Add(total);
        SetData(0, 0, 0, 0, "—", null);
    }

    public event Action<MonitorStatus?>? StatusSelected;

    public void ApplyPalette(MonitorPalette value)
    {
        palette = value;
        BackColor = value.Background;
        total.BackColor = value.AccentSurface;
        total.ForeColor = ForeColor = value.Text;
        total.Invalidate();
        for (var i = 0; i < filters.Length; i++)
        {
            var button = filters[i];
            var status = FilterValues[i];
            // When selected is null, the "all" button matches, so one button is always
            // highlighted.
            button.BackColor = status == selected ? value.Selection : value.Surface;
            button.ForeColor = value.Text;
            button.FlatAppearance.BorderColor = status == selected ? value.Accent : value.Border;
            button.FlatAppearance.MouseOverBackColor = value.AccentSurface;
            button.FlatAppearance.MouseDownBackColor = value.Selection;
            button.AccessibleDescription = status == selected ? ToolkitLanguage.T("Текущий фильтр") : null;
            button.Invalidate();
        }
    }

    public void RefreshLanguage()
    {
        AccessibleName = ToolkitLanguage.T("Состояние парка");
        // This re-sends the stored counts so the accessible names are rebuilt in the new language.
        SetData(counts[1], counts[2], counts[3], counts[4], totalHash, selected);
    }

    public void SetData(int running, int warning, int offline, int unknown, string totalHash, MonitorStatus? selectedStatus)
    {
        selected = selectedStatus;
        // The Unknown filter stays visible while it is the active filter, even with a zero count,
        // so the current selection is never hidden.
        showUnknown = unknown > 0 || selected == MonitorStatus.Unknown;
        // counts[0] is the sum of the four statuses, which keeps it in step with the null "all"
        // entry.
        counts = [running + warning + offline + unknown, running, warning, offline, unknown];
        this.totalHash = totalHash;
        for (var i = 0; i < filters.Length; i++)
        {
            filters[i].AccessibleName = $"{ToolkitLanguage.T(FilterLabels[i])}: {counts[i].ToString("N0", ToolkitLanguage.Culture)}";
        }
        filters[^1].Visible = showUnknown;
        total.AccessibleName = $"{ToolkitLanguage.T(HashrateTitle)}: {totalHash}";
        // Re-applying the palette moves the highlight, border and description to the new
        // selection.
        ApplyPalette(palette);
        PerformLayout();
    }

    private void PaintFilter(Button button, int index, Graphics graphics)
    {
        var status = FilterValues[index];
        var line = Math.Max(1, Px(1));
        if (status == selected)
        {
            using var brush = new SolidBrush(palette.Accent);
            graphics.FillRectangle(brush, line, button.Height - Px(3), Math.Max(0, button.Width - line * 2), Px(2));
        }
        // This uses the strip's Enabled state, not the button's.
        PaintCardText(graphics, button.ClientRectangle, button.Font, ToolkitLanguage.T(FilterLabels[index]), counts[index].ToString("N0", ToolkitLanguage.Culture), Enabled ? palette.Text : palette.Muted, status);
    }

    private void PaintTotal(Graphics graphics)
    {
        using var border = new Pen(palette.Border);
        if (total.Width > 0 && total.Height > 0) graphics.DrawRectangle(border, 0, 0, total.Width - 1, total.Height - 1);
        PaintCardText(graphics, total.ClientRectangle, total.Font, ToolkitLanguage.T(HashrateTitle), totalHash, palette.Accent);
    }

    private void PaintCardText(Graphics graphics, Rectangle card, Font font, string title, string value, Color valueColor, MonitorStatus? status = null)
    {
        var margin = Px(8);
        var markerIndent = Px(14);
        var markerSize = Px(7);
        var width = Math.Max(0, card.Width - margin * 2);
        var titleHeight = font.Height + Px(2);
        // Tall cards (at least 48 scaled px) get a value font 7 points larger, and short cards
        // only 1 point larger.
        using var largeFont = new Font(font.FontFamily, font.Size + (card.Height >= Px(48) ? 7 : 1), FontStyle.Bold);
        var valueHeight = largeFont.Height + Px(2);
        var y = Math.Max(0, (card.Height - titleHeight - valueHeight) / 2);
        var titleX = margin;
        var valueX = margin;
        if (status is { } markerStatus)
        {
            // The marker sits before the title when both fit on one line. Otherwise it moves in
            // front of the value.
            var sameLine = TextRenderer.MeasureText(graphics, title, font, Size.Empty, CardText).Width + markerIndent <= width;
            var markerY = sameLine ? y + (titleHeight - markerSize) / 2 : y + titleHeight + (valueHeight - markerSize) / 2;
            PaintStatusMarker(graphics, markerStatus, new Rectangle(margin, markerY, markerSize, markerSize), Math.Max(1, Px(1)));
            if (sameLine) titleX += markerIndent;
            else valueX += markerIndent;
        }
        TextRenderer.DrawText(graphics, title, font, new Rectangle(titleX, y, Math.Max(0, width + margin - titleX), titleHeight), palette.Muted, CardText | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(graphics, value, largeFont, new Rectangle(valueX, y + titleHeight, Math.Max(0, width + margin - valueX), valueHeight), valueColor, CardText | TextFormatFlags.EndEllipsis);
    }

    private void PaintStatusMarker(Graphics graphics, MonitorStatus status, Rectangle marker, int line)
    {
        var color = palette.StatusColor(status);
        using var fill = new SolidBrush(color);
        using var stroke = new Pen(color, line);
        switch (status)
        {
            case MonitorStatus.Running:
                graphics.FillEllipse(fill, marker);
                break;
            case MonitorStatus.Warning:
                graphics.FillPolygon(fill, [
                    new Point(marker.Left + marker.Width / 2, marker.Top),
                    new Point(marker.Right, marker.Bottom),
                    new Point(marker.Left, marker.Bottom)
                ]);
                break;
            case MonitorStatus.Offline:
                graphics.DrawLine(stroke, marker.Left, marker.Top, marker.Right, marker.Bottom);
                graphics.DrawLine(stroke, marker.Left, marker.Bottom, marker.Right, marker.Top);
                break;
            // Unknown, and any status not listed above, is drawn as a hollow circle.
            default:
                graphics.DrawEllipse(stroke, marker);
                break;
        }
    }

    private int Px(int value)
    {
        // This scales from 96 DPI, so at 144 DPI Px(8) is 12. Integer division can yield 0 below
        // 96 DPI, hence the Math.Max(1, …) guards.
        return value * DeviceDpi / 96;
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // OnLayout can run before the constructor assigns filters, because setting Size there
        // raises a layout, so a null array means there is nothing to place yet.
        if (filters is null) return;
        var visible = showUnknown ? filters.Length : filters.Length - 1;
        // The gap is capped at width/visible so that gaps alone never exceed the width. visible is
        // 4 or 5, never zero.
        var gap = Math.Min(Px(6), ClientSize.Width / visible);
        var content = ClientSize.Width - gap * visible;
        // At 96 DPI, width 800 and 4 visible filters: gap is 6, content is 776, and 776/5*5/4 =
        // 193. That is above the 158 minimum and below 776/3, so the total card is 193 px wide and
        // the filters share 583.
        var totalWidth = Math.Min(Math.Max(Px(158), content / (visible + 1) * 5 / 4), content / 3);
        var filtersWidth = content - totalWidth;
        var height = Math.Max(0, ClientSize.Height - Px(5));
        for (var i = 0; i < visible; i++)
        {
            // Deriving each button's edges from the running share spreads rounding so the widths
            // add up to filtersWidth exactly.
            var start = i * filtersWidth / visible;
            var end = (i + 1) * filtersWidth / visible;
            filters[i].SetBounds(start + i * gap, 0, end - start, height);
        }
        total.SetBounds(ClientSize.Width - totalWidth, 0, totalWidth, height);
    }
}
