/*
 * Connects the monitoring window's device grid, filters, network map and issue list to handlers
 * that keep the table, the selection and the checked devices in step. Every filter input ends in
 * FiltersChanged, which makes ApplyFilters rebuild the grid rows from the fleet dictionary,
 * re-sort them and restore the scroll position and selection. The selected device is kept in a
 * field and matched back to grid rows by IP through FindRow. Checked devices live in checkedIps
 * and are mirrored into the first column. The changingGrid and changingView flags stop events from
 * re-entering while the code itself edits the grid or the filter controls.
 */
using System.ComponentModel;

namespace Toolkit720;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Each call subscribes a fresh set of lambdas, so calling it a second time would make every
    /// event run its handler twice.
    /// </summary>
    private void ConnectMonitoringEvents()
    {
        // KeyPreview lets the form see Ctrl+F before the focused child control does, so the
        // shortcut works from anywhere in the window.
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.F)
            {
                search.Focus();
                search.SelectAll();
                e.Handled = e.SuppressKeyPress = true;
            }
        };

        statusFilter.Items.AddRange(["Все статусы", "В работе", "Внимание", "Нет связи", "Нет данных", "Все проблемы"]);
        statusFilter.SelectedIndex = 0;
        statusFilter.SelectedIndexChanged += (_, _) => FiltersChanged();
        // Picking a status in the strip selects the matching filter. Picking the status that is
        // already active toggles back to index 0; for example, a value at index 2 while
        // SelectedIndex is 2 resets the filter to 0.
        statusStrip.StatusSelected += value =>
        {
            var index = Array.IndexOf(FilterStatuses, value);
            statusFilter.SelectedIndex = value is not null && index == statusFilter.SelectedIndex ? 0 : index;
        };
        search.TextChanged += (_, _) => FiltersChanged();
        resetFilters.Click += (_, _) => ResetViewFilters();
        networkMap.RangeSelected += value =>
        {
            // Clicking the range that is already selected clears it, so the map click works as a
            // toggle.
            selectedRange = selectedRange == value ? null : value;
            FiltersChanged();
        };
        networkMap.DeviceSelected += RevealDevice;
        exceptions.MouseClick += (_, e) =>
        {
            // IndexFromPoint returns a negative value for clicks below the last item, so those
            // clicks are ignored.
            var index = exceptions.IndexFromPoint(e.Location);
            if (index >= 0 && exceptions.Items[index] is Issue issue) RevealDevice(issue.Device.Ip);
        };
        exceptions.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && exceptions.SelectedItem is Issue issue) RevealDevice(issue.Device.Ip);
        };
        showIssues.Click += (_, _) => ResetViewFilters(5);
        theme.Click += (_, _) => SetTheme(!darkTheme);
        scope.Click += (_, _) => EditScope();
        details.Click += (_, _) => { if (selected is { } device) ShowDeviceDetails(device); };
        actions.Click += (_, _) => ShowActions();
        // Row index -1 is the header row. The header of column 0 checks or unchecks all visible
        // rows, and the other headers sort through SortGrid.
        devices.CellClick += (_, e) =>
        {
            if (e.RowIndex >= 0) HandleDeviceCellClick(e.RowIndex, e.ColumnIndex);
            else if (e.ColumnIndex == 0) CheckVisible();
            else if (e.ColumnIndex >= 0) SortGrid(devices.Columns[e.ColumnIndex]);
        };
        devices.CellDoubleClick += (_, e) =>
        {
            // A double click opens the dashboard except on the checkbox column and the Ip column,
            // where a single click already does the work.
            if (e.RowIndex >= 0 && e.ColumnIndex > 0 && devices.Columns[e.ColumnIndex].Name != "Ip") OpenDashboard(devices.Rows[e.RowIndex].Tag as FleetDevice);
        };
        devices.KeyDown += (_, e) =>
        {
            // Enter or Space on the checkbox column toggles the check, and Enter on the Ip column
            // opens the dashboard. Any other key leaves the event unhandled so the grid keeps its
            // default key behaviour.
            if (e.KeyCode is not (Keys.Enter or Keys.Space)
                || devices.CurrentRow?.Tag is not FleetDevice device) return;

            if (devices.CurrentCell.ColumnIndex == 0) ToggleCheck(device.Ip);
            else if (e.KeyCode == Keys.Enter && devices.CurrentCell.OwningColumn.Name == "Ip") OpenDashboard(device);
            else return;
            e.SuppressKeyPress = e.Handled = true;
        };
        // The changingGrid guard keeps the CurrentCell moves made by sorting and RestoreSelection
        // from calling SelectDevice again. The IP comparison skips reselecting the device that is
        // already selected.
        devices.CurrentCellChanged += (_, _) => { if (!changingGrid && devices.CurrentRow?.Tag is FleetDevice device && selected?.Ip != device.Ip) SelectDevice(device); };
        // The Ip column compares IpOrder values, doubles compare numerically, other non-null
        // values compare as case-insensitive strings, and a null value sorts after a non-null one.
        devices.SortCompare += (_, e) =>
        {
            int result;
            if (e.Column.Name == "Ip") result = IpOrder(e.CellValue1).CompareTo(IpOrder(e.CellValue2));
            else if (e.CellValue1 is double first && e.CellValue2 is double second) result = first.CompareTo(second);
            else if (e.CellValue1 is not null && e.CellValue2 is not null)
                result = StringComparer.CurrentCultureIgnoreCase.Compare(Convert.ToString(e.CellValue1), Convert.ToString(e.CellValue2));
            else result = e.CellValue1 is not null ? -1 : e.CellValue2 is not null ? 1 : 0;

            // Ties fall back to IP order, so equal values keep a stable order each time the rows
            // are rebuilt.
            if (result == 0) result = IpOrder(devices["Ip", e.RowIndex1].Value).CompareTo(IpOrder(devices["Ip", e.RowIndex2].Value));
            e.SortResult = result; e.Handled = true;
        };
        devices.CellPainting += PaintDeviceCheckbox;
        devices.CellFormatting += (_, e) =>
        {
            // Column 0 is drawn by PaintDeviceCheckbox, so it gets no formatting here.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.ColumnIndex == 0) return;
            if (devices.Columns[e.ColumnIndex].Name == "Status" && devices.Rows[e.RowIndex].Tag is FleetDevice device)
            {
                e.CellStyle.ForeColor = palette.StatusColor(device.Status);
                e.CellStyle.SelectionForeColor = e.CellStyle.ForeColor;
                // The Status cell shows a marker and the device's StateText, taken from the row's
                // device rather than the cell value.
                e.Value = StatusMarker(device.Status) + device.StateText;
                e.FormattingApplied = true;
            }
            else if (e.Value is double value)
            {
                e.Value = devices.Columns[e.ColumnIndex].Name switch
                {
                    "Uptime" => FormatUptime(value),
                    "Temperature" => value.ToString("N0"),
                    _ => value.ToString("N1")
                };
                // The check uses the raw value and not the rounded text. A reading of 79.6 is
                // shown as "80" by N0 but stays in the normal colour.
                if (devices.Columns[e.ColumnIndex].Name == "Temperature" && value >= 80)
                    e.CellStyle.ForeColor = e.CellStyle.SelectionForeColor = palette.Warning;
                e.FormattingApplied = true;
            }
            else if (e.Value is null or "") { e.Value = "—"; e.FormattingApplied = true; }
        };
    }


    /// <summary>
    /// Draws the checkbox column itself. In high-contrast mode it returns early, which leaves the
    /// grid's default rendering in place.
    /// </summary>
    private void PaintDeviceCheckbox(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex != 0 || SystemInformation.HighContrast
            || e.Graphics is not { } graphics) return;

        // Paints everything except the content foreground, so the background, borders and
        // selection stay standard and only the box is custom.
        e.Paint(e.ClipBounds, e.PaintParts & ~DataGridViewPaintParts.ContentForeground);
        // The box is 12 logical pixels, scaled for DPI and capped at the cell height minus 4. At
        // 150% that gives 18, and a 20-pixel row caps it at 16. Below 6 only the background is
        // drawn.
        var size = Math.Min(devices.LogicalToDeviceUnits(12), e.CellBounds.Height - 4);
        if (size < 6) { e.Handled = true; return; }
        var bounds = new Rectangle(e.CellBounds.X + (e.CellBounds.Width - size) / 2,
            e.CellBounds.Y + (e.CellBounds.Height - size) / 2, size, size);
        var value = e.Value is true;
        using var brush = new SolidBrush(value ? palette.Accent : palette.Surface);
        graphics.FillRectangle(brush, bounds);
        ControlPaint.DrawBorder(graphics, bounds, palette.ControlBorder, ButtonBorderStyle.Solid);
        if (value)
        {
            using var pen = new Pen(palette.PrimaryText, devices.LogicalToDeviceUnits(2));
            // The tick goes through three points scaled to the box. For size 15 they are (3,7),
            // (6,11) and (12,3) from the box's top-left corner.
            graphics.DrawLines(pen, new Point[] { new(bounds.Left + size / 5, bounds.Top + size / 2),
                new(bounds.Left + size * 2 / 5, bounds.Top + size * 3 / 4),
                new(bounds.Left + size * 4 / 5, bounds.Top + size / 4) });
        }
        e.Handled = true;
    }


    /// <summary>
    /// The device is selected first, which moves the current cell to the clicked column. The toggle
    /// or dashboard call then acts on that device.
    /// </summary>
    private void HandleDeviceCellClick(int row, int column)
    {
        if (row < 0 || devices.Rows[row].Tag is not FleetDevice device) return;
        SelectDevice(device, column);
        if (column == 0) ToggleCheck(device.Ip);
        else if (column >= 0 && devices.Columns[column].Name == "Ip") OpenDashboard(selected);
    }

    /// <summary>
    /// Clicking the column that is already sorted ascending flips it to descending, and any other
    /// case sorts ascending. ApplyFilters passes an explicit direction to reapply the existing
    /// sort.
    /// </summary>
    private void SortGrid(DataGridViewColumn column, ListSortDirection? explicitDirection = null)
    {
        var direction = explicitDirection ?? (ReferenceEquals(devices.SortedColumn, column)
            && devices.SortOrder == SortOrder.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending);
        // The previous flag value is restored, so a call nested inside ApplyFilters leaves
        // changingGrid set for its caller.
        var restoring = changingGrid;
        changingGrid = true;
        try
        {
            if (devices.SortedColumn is { } previous) previous.HeaderCell.SortGlyphDirection = SortOrder.None;
            devices.Sort(column, direction);
            column.HeaderCell.SortGlyphDirection = direction == ListSortDirection.Ascending ? SortOrder.Ascending : SortOrder.Descending;
            // Sorting reorders the rows, so the selected device's row and current cell are set
            // again afterwards.
            RestoreSelection();
        }
        finally { changingGrid = restoring; }
    }

    /// <summary>
    /// changingView silences the FiltersChanged calls raised by SelectedIndex and search.Clear, so
    /// the grid is rebuilt only once at the end. showIssues passes 5 to select the issue filter.
    /// </summary>
    private void ResetViewFilters(int status = 0)
    {
        changingView = true;
        selectedRange = null;
        statusFilter.SelectedIndex = status;
        search.Clear();
        changingView = false;
        FiltersChanged();
    }

    private void FiltersChanged()
    {
        if (changingView) return;
        ApplyFilters();
        RefreshMonitoringSummary();
    }

    /// <summary>
    /// With no range selected every IP passes. If a map range has the selected key, that range's
    /// Contains decides. Otherwise an IP passes when RangeFor gives the selected range and no map
    /// range claims the IP.
    /// </summary>
    private bool IsInRange(string ip) => selectedRange is null
        || (mapRanges.FirstOrDefault(item => item.Key == selectedRange)?.Contains(ip)
            ?? MonitorNetworkMap.RangeFor(ip) == selectedRange && !mapRanges.Any(item => item.Contains(ip)));

    private void ApplyFilters()
    {
        // A SelectedIndex of -1 means no filter item is chosen, and the grid is left as it is.
        if (statusFilter.SelectedIndex < 0) return;
        var needle = search.Text.Trim();
        var filter = FilterStatuses[statusFilter.SelectedIndex];
        // Index 5 must stay the last item added to statusFilter in ConnectMonitoringEvents, because
        // this check depends on its position.
        var issues = statusFilter.SelectedIndex == 5;
        // Before any sort has been applied, the rebuild defaults to Ip ascending.
        var sortColumn = devices.SortedColumn ?? devices.Columns["Ip"];
        var sortDirection = devices.SortOrder == SortOrder.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        // The top visible row is remembered by IP, not index, because row indexes change after
        // Rows.Clear and the re-sort; the end of the method scrolls back to the same device.
        var topIp = devices.FirstDisplayedScrollingRowIndex is >= 0 and var top ? (devices.Rows[top].Tag as FleetDevice)?.Ip : null;
        var horizontalOffset = devices.HorizontalScrollingOffset;
        // The search is a case-insensitive substring match on IP, name, model or firmware. Null
        // fields never match because of the == true comparison.
        var visible = fleet.Values.Where(item => IsInRange(item.Ip)
            && (issues ? IsIssue(item) : filter is null || filter == item.Status)
            && (needle.Length == 0 || new[] { item.Ip, item.Live.Name, item.Model, item.Firmware }
                .Any(value => value?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true))).ToArray();
        changingGrid = true;
        devices.SuspendLayout();
        try
        {
            // changingGrid is set while rows are cleared and added, so CurrentCellChanged does not
            // reselect devices in the middle of the rebuild.
            devices.Rows.Clear();
            foreach (var device in visible)
            {
                var live = device.Live;
                // The value order must match the grid's column order. The first value comes from
                // checkedIps, so checks survive each rebuild.
                var row = devices.Rows[devices.Rows.Add(checkedIps.Contains(device.Ip), device.Ip, live.Name, device.Model,
                    device.Firmware, device.StateText, live.PcbSummary, live.ChipSummary, live.CurrentThs,
                    live.AverageThs, live.TempMax, live.FanSummary, live.UptimeSeconds, live.PoolSummary, live.WorkerSummary)];
                row.Tag = device;
                row.Cells["Temperature"].ToolTipText = live.TemperatureSummary;
                if (live.Pools.Count > 0)
                    row.Cells["Pools"].ToolTipText = row.Cells["Workers"].ToolTipText = string.Join(Environment.NewLine,
                        live.Pools.Select(pool => $"{pool.Index}: {Display(pool.Url)} · {Display(pool.Worker)}"));
            }
            // If the selected device is filtered out, selected becomes null.
            if (selected is not null) selected = visible.FirstOrDefault(item => item.Ip == selected.Ip);
            // Rows are added in dictionary order, so the previous sort is reapplied. SortGrid also
            // restores the selection.
            SortGrid(sortColumn, sortDirection);
            devices.HorizontalScrollingOffset = horizontalOffset;
            if (topIp is not null && FindRow(topIp) is { Index: >= 0 } topRow && topRow.Index < devices.Rows.Count) devices.FirstDisplayedScrollingRowIndex = topRow.Index;
        }
        finally { changingGrid = false; devices.ResumeLayout(); }
    }

    /// <summary>
    /// A linear scan by IP; it returns null when the device is not currently shown.
    /// </summary>
    private DataGridViewRow? FindRow(string ip) => devices.Rows.Cast<DataGridViewRow>()
        .FirstOrDefault(row => (row.Tag as FleetDevice)?.Ip == ip);

    private void SelectDevice(FleetDevice target, int column = -1)
    {
        // The field is set first because RestoreSelection and UpdateNetworkMap both read selected.
        selected = target; RestoreSelection(column); UpdateNetworkMap();
    }

    private void RestoreSelection(int column = -1)
    {
        devices.ClearSelection();
        if (selected is not null && FindRow(selected.Ip) is { } row)
        {
            // The column comes from the explicit argument if given, otherwise from the current
            // cell, otherwise from the Ip column.
            var restoreColumn = column >= 0 ? column : devices.CurrentCell?.ColumnIndex ?? devices.Columns["Ip"].Index;
            // CurrentCell is moved only when the row or the requested column differs. The move
            // raises CurrentCellChanged, so the guard flag is set around it.
            if (!ReferenceEquals(devices.CurrentRow, row) || column >= 0 && devices.CurrentCell?.ColumnIndex != restoreColumn)
            {
                var suppressed = changingGrid; changingGrid = true;
                try { devices.CurrentCell = row.Cells[restoreColumn]; }
                finally { changingGrid = suppressed; }
            }
            // ClearSelection ran first, so this is the only selected row. If no row matches, the
            // grid stays unselected but UpdateControls still runs.
            row.Selected = true;
        }
        UpdateControls();
    }

    private void RevealDevice(string ip)
    {
        if (!fleet.TryGetValue(ip, out var device)) return;
        // A device hidden by the filters makes all filters reset, so its row can reappear before
        // it is selected.
        if (FindRow(ip) is null) ResetViewFilters();
        SelectDevice(device, devices.Columns["Ip"].Index);
        // The grid scrolls only when the row exists but is off screen.
        if (FindRow(ip) is { Displayed: false } row) devices.FirstDisplayedScrollingRowIndex = row.Index;
    }

    private void ClearDevices()
    {
        selected = null;
        fleet.Clear();
        checkedIps.Clear();
        lastScan = null;
        // Because the fleet is now empty, the rebuild inside ResetViewFilters leaves the grid with
        // no rows.
        ResetViewFilters();
        UpdateScope();
    }

    private void ToggleCheck(string ip)
    {
        // Add returns false when the IP is already checked, and the IP is then removed, which
        // makes this a toggle.
        if (!checkedIps.Add(ip)) checkedIps.Remove(ip);
        if (FindRow(ip) is { } row) row.Cells[0].Value = checkedIps.Contains(ip);
        UpdateControls();
    }

    private void CheckVisible()
    {
        // If any visible row is unchecked, every visible row is checked; otherwise every visible
        // row is unchecked. Checks on hidden devices are left alone.
        var value = VisibleDevices().Any(device => !checkedIps.Contains(device.Ip));
        foreach (DataGridViewRow row in devices.Rows)
        {
            var device = (FleetDevice)row.Tag!;
            if (value) checkedIps.Add(device.Ip); else checkedIps.Remove(device.Ip);
            row.Cells[0].Value = value;
        }
        UpdateControls();
    }

    private IEnumerable<FleetDevice> VisibleDevices() => devices.Rows.Cast<DataGridViewRow>()
        .Select(row => (FleetDevice)row.Tag!);

    /// <summary>
    /// Batch targets are checked devices that are also visible, so checked rows hidden by a filter
    /// are left out. A single target is the selected device, or none.
    /// </summary>
    private FleetDevice[] OperationTargets(bool batch) => batch
        ? VisibleDevices().Where(target => checkedIps.Contains(target.Ip)).ToArray()
        : selected is null ? [] : [selected];

    /// <summary>
    /// The menu is rebuilt on each open. Disposing the old items removes them from the menu, so the
    /// loop runs until it is empty.
    /// </summary>
    private void ShowActions()
    {
        void AddSection(string title, FleetDevice[] targets, bool batch)
        {
            if (actionMenu.Items.Count > 0) actionMenu.Items.Add(new ToolStripSeparator());
            actionMenu.Items.Add(new ToolStripMenuItem(title) { Enabled = false });
            Add("Перезагрузить…", DeviceAction.Reboot);
            Add("Остановить майнинг…", DeviceAction.StopMining);
            if (!batch)
            {
                // The factory-firmware item is enabled only when the remove button is.
                var removeItem = new ToolStripMenuItem("Вернуть заводскую прошивку…") { Enabled = remove.Enabled };
                removeItem.Click += async (_, _) => await AskForRemoveAsync();
                actionMenu.Items.Add(removeItem);
            }
            // A disabled hint line appears when any checked target fails CanExecute for Reboot.
            if (batch && targets.Any(target => !CanExecute(target, DeviceAction.Reboot)))
                actionMenu.Items.Add(new ToolStripMenuItem("Снимите отметки с недоступных или несовместимых ASIC") { Enabled = false });

            void Add(string text, DeviceAction action)
            {
                var item = new ToolStripMenuItem(text);
                item.Click += async (_, _) =>
                {
                    // A single target goes through AskForActionAsync. A batch asks for
                    // confirmation showing the target count and runs only when the array captured
                    // at menu build time is not empty.
                    if (!batch) await AskForActionAsync(action);
                    else if (targets.Length > 0 && await Confirm($"{action.Title} ({targets.Length})?",
                        $"Выполнить «{action.Title}» для {targets.Length} отмеченных устройств?"))
                        await RunOperationForAsync($"{action.Title} ×{targets.Length}", "Пакетная команда выполнена",
                            targets, target => api.ExecuteAsync(target.Ip, action));
                };
                actionMenu.Items.Add(item);
            }
        }

        while (actionMenu.Items.Count > 0) actionMenu.Items[0].Dispose();

        var selectedTargets = OperationTargets(false);
        AddSection("Выбранное устройство", selectedTargets, false);

        var checkedTargets = OperationTargets(true);
        // The checked section appears only when at least one visible row is checked.
        if (checkedTargets.Length > 0) AddSection($"Отмечено в таблице: {checkedTargets.Length}", checkedTargets, true);

        // The menu opens above and to the left of the actions button's top-right corner.
        actionMenu.Show(actions, new Point(actions.Width, 0), ToolStripDropDownDirection.AboveLeft);
    }
}
