// Stand-in for net48's DataGridView.Sort(column, direction), which orders the rows of an unbound
// grid by its SortCompare event wherever a handler sets Handled. Mono's Sort compares the cell
// values itself (and fails on formatted numbers) and never raises SortCompare; this grid orders the
// rows by SortCompare, lets Mono's Sort record the column, order and glyph on the emptied grid,
// and puts the rows back in that order. Mono's header cells also take no font from the grid when
// their style names none, and then fail to paint; they are given the grid's font, and so is the
// default cell style, whose font Mono's mouse click measures a cell's text with.
using System.ComponentModel;

namespace Toolkit720;

internal sealed class SortCompareDataGridView : DataGridView
{
    protected override void OnCellPainting(DataGridViewCellPaintingEventArgs e)
    {
        e.CellStyle.Font ??= Font;
        base.OnCellPainting(e);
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
