using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Toolkit720;

internal sealed partial class MainForm
{
    private void BindFilterLayout(Panel tools, RowStyle filterRow)
    {
        // Layout runs right to left: reset sits 3 px from the edge, the status filter is left of
        // it, search fills the gap, inventory stays left.
        void SizeFilterControls()
        {
            var resetSize = resetFilters.GetPreferredSize(Size.Empty);
            const int inventoryLeft = 7, gap = 6, inventoryMinimum = 130;
            // Sized for a three-digit device count.
            var inventoryWidth = Math.Max(inventoryMinimum, TextRenderer.MeasureText(F("Устройства  {0:N0}", 999), inventory.Font).Width + 8);
            // The extra 29 px leaves room for the drop-down arrow. An empty list falls back to
            // 120.
            var statusWidth = Math.Max(120, statusFilter.Items.Cast<string>().Select(item => TextRenderer.MeasureText(item, statusFilter.Font).Width).DefaultIfEmpty(0).Max() + 29);
            var resetLeft = tools.ClientSize.Width - resetSize.Width - 3;
            var filtersLeft = resetLeft - gap - statusWidth;
            // Inventory shrinks to leave search at least 80 px. With filtersLeft 400 the cap is
            // 400-7-12-80 = 301.
            inventoryWidth = Math.Min(inventoryWidth, Math.Max(0, filtersLeft - inventoryLeft - gap * 2 - 80));
            var filtersStart = inventoryLeft + inventoryWidth + gap;
            inventory.SetBounds(inventoryLeft, 0, inventoryWidth, tools.Height);
            // Math.Max(1, …) keeps the search width positive when the panel is very narrow.
            search.SetBounds(filtersStart, Math.Max(0, (tools.Height - search.PreferredHeight) / 2), Math.Max(1, filtersLeft - gap - filtersStart), search.PreferredHeight);
            statusFilter.SetBounds(filtersLeft, Math.Max(0, (tools.Height - statusFilter.PreferredHeight) / 2), statusWidth, statusFilter.PreferredHeight);
            resetFilters.SetBounds(resetLeft, Math.Max(0, (tools.Height - resetSize.Height) / 2), resetSize.Width, resetSize.Height);
        }
        void SizeFilterRow()
        {
            // Row height follows the reset button plus 4 px and the panel margins.
            filterRow.Height = resetFilters.GetPreferredSize(Size.Empty).Height + 4 + tools.Margin.Vertical;
        }
        SizeFilterRow();
        SizeFilterControls();
        tools.ClientSizeChanged += (_, _) => SizeFilterControls();
        // The row is resized first because control bounds use tools.Height.
        resetFilters.TextChanged += (_, _) => { SizeFilterRow(); SizeFilterControls(); };
        DpiChanged += (_, _) => BeginInvoke(() => { SizeFilterRow(); SizeFilterControls(); });
    }
}
