/*
 * A WinForms strip shows one owner-drawn card button per status filter, plus a hashrate card on
 * the right. Clicking a card raises StatusSelected with that card's status. SetData stores the
 * counts, the selected status and the hashrate text, shows or hides the last card, restyles
 * through ApplyPalette and forces a layout. Both kinds of card paint through PaintCardText, which
 * draws a title above a larger value and, for filters, a status marker. OnLayout divides the width
 * between the visible filter cards and the hashrate card.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Toolkit720;

internal sealed class MonitorStatusStrip : Control
{
    private const string HashrateTitle = "Суммарный хешрейт";
    private const TextFormatFlags CardText = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
    /// <summary>
    /// FilterValues, FilterLabels, filters and counts are parallel by index. The null entry is the
    /// all-devices filter, and Unknown must stay last because SetData and OnLayout treat the last
    /// card as the optional one.
    /// </summary>
    private static readonly MonitorStatus?[] FilterValues = [null, MonitorStatus.Running, MonitorStatus.Warning, MonitorStatus.Offline, MonitorStatus.Unknown];
    private static readonly string[] FilterLabels = ["Все ASIC", "В работе", "Внимание", "Нет связи", "Нет данных"];
    private readonly Button[] filters;
    private readonly Label total = new() { AccessibleRole = AccessibleRole.StaticText };
    private MonitorPalette palette = MonitorPalette.Light;
    private MonitorStatus? selected;
    /// <summary>
    /// SetData replaces this with the overall total at index 0, followed by the per-status counts
    /// in FilterValues order.
    /// </summary>
    private int[] counts = new int[FilterValues.Length];
    private string totalHash = "—";
    private bool showUnknown;

    public event Action<MonitorStatus?>? StatusSelected;

    public MonitorStatusStrip()
    {
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(800, 58);
        Margin = Padding.Empty;
        TabStop = false;
        AccessibleName = "Состояние парка";

        filters = FilterValues.Select((status, index) =>
        {
            var button = new Button { AccessibleName = FilterLabels[index], FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, UseVisualStyleBackColor = false, Margin = Padding.Empty, TabIndex = index };
            // Each lambda captures its own status and index, so a click reports that card's status
            // (null for all) without touching selected. The highlight only moves when SetData is
            // called with a new selection.
            button.Click += (_, _) => StatusSelected?.Invoke(status);
            button.Paint += (_, e) => PaintFilter(button, index, e.Graphics);
            return button;
        }).ToArray();
        total.Paint += (_, e) => PaintTotal(e.Graphics);
        Controls.AddRange(filters);
        Controls.Add(total);
        // With zero unknown devices and no selection, the Unknown card starts hidden and every
        // card gets an accessible name and the default palette.
        SetData(0, 0, 0, 0, "—", null);
    }

    public void ApplyPalette(MonitorPalette value)
    {
        palette = value;
        BackColor = value.Background;
        total.BackColor = value.AccentSurface;
        total.ForeColor = ForeColor = value.Text;
        total.Invalidate();

        for (var index = 0; index < filters.Length; index++)
        {
            var button = filters[index];
            var status = FilterValues[index];
            // Lifted nullable equality makes null == null true, so the all-devices card is
            // highlighted when no filter is chosen.
            button.BackColor = status == selected ? value.Selection : value.Surface;
            button.ForeColor = value.Text;
            button.FlatAppearance.BorderColor = status == selected ? value.Accent : value.Border;
            button.FlatAppearance.MouseOverBackColor = value.AccentSurface;
            button.FlatAppearance.MouseDownBackColor = value.Selection;
            button.AccessibleDescription = status == selected ? "Текущий фильтр" : null;
            button.Invalidate();
        }
    }

    public void SetData(int running, int warning, int offline, int unknown, string totalHash, MonitorStatus? selectedStatus)
    {
        selected = selectedStatus;
        // The Unknown card stays visible while it is the current filter, even if its count drops
        // to zero, so the active selection never vanishes.
        showUnknown = unknown > 0 || selected == MonitorStatus.Unknown;
        counts = [running + warning + offline + unknown, running, warning, offline, unknown];
        this.totalHash = totalHash;
        for (var index = 0; index < filters.Length; index++)
            filters[index].AccessibleName = $"{FilterLabels[index]}: {counts[index]:N0}";
        filters[^1].Visible = showUnknown;
        total.AccessibleName = $"{HashrateTitle}: {totalHash}";
        // Reapplying the current palette moves the highlight colours to the new selection and
        // invalidates every card.
        ApplyPalette(palette);
        PerformLayout();
    }

    private void PaintFilter(Button button, int index, Graphics graphics)
    {
        var status = FilterValues[index];
        // The underline is inset by at least one pixel on each side, sits three scaled pixels
        // above the bottom and is two scaled pixels tall.
        var selectionLine = Math.Max(1, Px(1));
        if (status == selected)
            using (var selection = new SolidBrush(palette.Accent))
                graphics.FillRectangle(selection, selectionLine, button.Height - Px(3), Math.Max(0, button.Width - selectionLine * 2), Px(2));
        // The colour follows the strip's Enabled state, not the button's own.
        PaintCardText(graphics, button.ClientRectangle, button.Font, FilterLabels[index], counts[index].ToString("N0"), Enabled ? palette.Text : palette.Muted, status);
    }

    private void PaintTotal(Graphics graphics)
    {
        using var border = new Pen(palette.Border);
        if (total.Width > 0 && total.Height > 0)
            graphics.DrawRectangle(border, 0, 0, total.Width - 1, total.Height - 1);
        PaintCardText(graphics, total.ClientRectangle, total.Font, HashrateTitle, totalHash, palette.Accent);
    }

    private void PaintCardText(Graphics graphics, Rectangle card, Font font, string title, string value, Color valueColor, MonitorStatus? status = null)
    {
        var horizontal = Px(8);
        var gap = Px(14);
        var marker = Px(7);
        var width = Math.Max(0, card.Width - horizontal * 2);
        var titleHeight = font.Height + Px(2);
        // The value font is 7 points larger on cards at least Px(48) tall and 1 point larger
        // otherwise. It is disposed after each paint.
        using var valueFont = new Font(font.FontFamily, font.Size + (card.Height >= Px(48) ? 7 : 1), FontStyle.Bold);
        var valueHeight = valueFont.Height + Px(2);
        // This centres the title-plus-value block vertically, clamped to the top when the card is
        // too short.
        var y = Math.Max(0, (card.Height - titleHeight - valueHeight) / 2);
        var textX = horizontal;
        var valueX = horizontal;
        if (status is { } markerStatus)
        {
            var titleWidth = TextRenderer.MeasureText(graphics, title, font, Size.Empty, CardText).Width;
            // If the title plus the marker gap fits, the marker sits beside the title; otherwise
            // it sits beside the value. For example, a 150 px card at 96 DPI has width 134, so a
            // 100 px title fits (100 + 14 <= 134).
            var markerY = titleWidth + gap <= width ? y + (titleHeight - marker) / 2 : y + titleHeight + (valueHeight - marker) / 2;
            PaintStatusMarker(graphics, markerStatus, new Rectangle(horizontal, markerY, marker, marker), Math.Max(1, Px(1)));
            if (titleWidth + gap <= width)
                textX += gap;
            else
                valueX += gap;
        }
        // The width runs from the text start to the right inset, so a shifted line loses exactly
        // the gap and is ellipsized.
        TextRenderer.DrawText(graphics, title, font, new Rectangle(textX, y, Math.Max(0, width + horizontal - textX), titleHeight), palette.Muted, CardText | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(graphics, value, valueFont, new Rectangle(valueX, y + titleHeight, Math.Max(0, width + horizontal - valueX), valueHeight), valueColor, CardText | TextFormatFlags.EndEllipsis);
    }

    private void PaintStatusMarker(Graphics graphics, MonitorStatus status, Rectangle marker, int line)
    {
        var color = palette.StatusColor(status);
        using var brush = new SolidBrush(color);
        using var pen = new Pen(color, line);
        // Running is a filled circle, Warning a filled upward triangle and Offline a cross; any
        // other status, including Unknown, gets an outlined circle.
        switch (status)
        {
            case MonitorStatus.Running:
                graphics.FillEllipse(brush, marker);
                break;
            case MonitorStatus.Warning:
                graphics.FillPolygon(brush, [new Point(marker.X + marker.Width / 2, marker.Top), new Point(marker.Right, marker.Bottom), new Point(marker.Left, marker.Bottom)]);
                break;
            case MonitorStatus.Offline:
                graphics.DrawLine(pen, marker.Left, marker.Top, marker.Right, marker.Bottom);
                graphics.DrawLine(pen, marker.Left, marker.Bottom, marker.Right, marker.Top);
                break;
            default:
                graphics.DrawEllipse(pen, marker);
                break;
        }
    }

    /// <summary>
    /// This scales a 96-DPI pixel value to the control's DPI with integer division; for example, 7
    /// at 144 DPI gives 10.
    /// </summary>
    private int Px(int value) => value * DeviceDpi / 96;

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Setting Size in the constructor can lay out the control before filters is assigned.
        if (filters is null) return;
        var visible = showUnknown ? filters.Length : filters.Length - 1;
        // Capping the gap at an equal share of the width keeps content from going negative on a
        // very narrow strip.
        var gap = Math.Min(Px(6), ClientSize.Width / visible);
        var content = ClientSize.Width - gap * visible;
        // The hashrate card is at least Px(158) and about 5/4 of an equal share, but never more
        // than a third of the space. For example, at 800 px, 96 DPI and 4 visible filters: gap 6,
        // content 776, share 155*5/4 = 193, cap 258, so the card is 193 and the filters get
        // 583.
        var totalWidth = Math.Min(Math.Max(Px(158), content / (visible + 1) * 5 / 4), content / 3);
        var statusesWidth = content - totalWidth;
        var height = Math.Max(0, ClientSize.Height - Px(5));
        for (var index = 0; index < visible; index++)
        {
            // Cumulative integer bounds spread the rounding remainder, so the cards exactly fill
            // statusesWidth. Each card is then shifted right by one gap per preceding card.
            var start = index * statusesWidth / visible;
            var end = (index + 1) * statusesWidth / visible;
            filters[index].SetBounds(start + index * gap, 0, end - start, height);
        }
        // The hashrate card is anchored to the right edge. In the 800 px example, the filters end
        // at 583 + 4*6 = 607, and 607 + 193 = 800.
        total.SetBounds(ClientSize.Width - totalWidth, 0, totalWidth, height);
    }
}
