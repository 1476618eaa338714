// Stand-in for net48's DataGridView.Sort(column, direction), which orders the rows of an unbound
// grid by its SortCompare event wherever a handler sets Handled. Mono's Sort compares the cell
// values itself (and fails on formatted numbers) and never raises SortCompare; this grid orders the
// rows by SortCompare, lets Mono's Sort record the column, order and glyph on the emptied grid,
// and puts the rows back in that order. Mono's header cells also take no font from the grid when
// their style names none, and then fail to paint; they are given the grid's font, and so is the
// default cell style, whose font Mono's mouse click measures a cell's text with. Mono draws a text
// cell's line only when it fits whole, and measures CJK text by its taller fallback font, so that in
// Chinese a row of the font's height showed blank Status and Uptime cells; such a line is drawn here.
using System.ComponentModel;

namespace Toolkit720;

internal sealed class SortCompareDataGridView : DataGridView
{
    protected override void OnCellPainting(DataGridViewCellPaintingEventArgs e)
    {
        e.CellStyle.Font ??= Font;
        base.OnCellPainting(e);
        if (e.Handled || e.RowIndex < 0 || e.FormattedValue is not string text || this[e.ColumnIndex, e.RowIndex] is not DataGridViewTextBoxCell
            || TextRenderer.MeasureText(text, e.CellStyle.Font).Height <= e.CellBounds.Height - e.CellStyle.Padding.Vertical - 4)
            return;
        e.Paint(e.ClipBounds, e.PaintParts & ~DataGridViewPaintParts.ContentForeground);
        DataGridViewContentAlignment alignment = e.CellStyle.Alignment;
        var flags = TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
            | ((alignment & (DataGridViewContentAlignment.TopRight | DataGridViewContentAlignment.MiddleRight | DataGridViewContentAlignment.BottomRight)) != 0 ? TextFormatFlags.Right
            : (alignment & (DataGridViewContentAlignment.TopCenter | DataGridViewContentAlignment.MiddleCenter | DataGridViewContentAlignment.BottomCenter)) != 0 ? TextFormatFlags.HorizontalCenter : 0);
        var bounds = new Rectangle(e.CellBounds.X + e.CellStyle.Padding.Left, e.CellBounds.Y, e.CellBounds.Width - e.CellStyle.Padding.Horizontal - 2, e.CellBounds.Height - 1);
        bool selected = (e.State & DataGridViewElementStates.Selected) != 0;
        TextRenderer.DrawText(e.Graphics, text, e.CellStyle.Font, bounds, selected ? e.CellStyle.SelectionForeColor : e.CellStyle.ForeColor, flags);
        e.Handled = true;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        DefaultCellStyle.Font ??= Font;
        base.OnMouseClick(e);
    }

    public override void Sort(DataGridViewColumn dataGridViewColumn, ListSortDirection direction)
    {
        DataGridViewRow[] rows = [.. Rows.Cast<DataGridViewRow>()];
        int sign = direction == ListSortDirection.Ascending ? 1 : -1;
        int Compare(DataGridViewRow first, DataGridViewRow second)
        {
            if (first == second) return 0;
            var args = new DataGridViewSortCompareEventArgs(dataGridViewColumn,
                first.Cells[dataGridViewColumn.Index].Value, second.Cells[dataGridViewColumn.Index].Value, first.Index, second.Index);
            OnSortCompare(args);
            return args.Handled ? sign * args.SortResult : 0;
        }
        // A stable sort keeps rows that compare equal in their present order.
        DataGridViewRow[] ordered = [.. rows.OrderBy(row => row, Comparer<DataGridViewRow>.Create(Compare))];
        Rows.Clear();
        base.Sort(dataGridViewColumn, direction);
        Rows.AddRange(ordered);
    }
}
