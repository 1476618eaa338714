using System.ComponentModel;
using System.Globalization;
using static Toolkit720.ToolkitLanguage;

namespace Toolkit720;

internal sealed partial class MainForm : Form
{
    private void DrawIssue(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || exceptions.Items[e.Index] is not Issue issue) return;
        FleetDevice device = issue.Device;
        // The row of the device selected in the grid is highlighted too, and other rows alternate
        // by even index.
        using var back = new SolidBrush(e.State.HasFlag(DrawItemState.Selected) ||
            device.Ip == selected?.Ip ? palette.Selection :
            e.Index % 2 == 0 ? palette.Surface : palette.Alternate);
        e.Graphics.FillRectangle(back, e.Bounds);
        // For a width of 200, the IP gets x+5 with width 94 and the status gets x+100 with width
        // 94.
        int split = e.Bounds.Width / 2;
        var left = new Rectangle(e.Bounds.X + 5, e.Bounds.Y, split - 6,
            e.Bounds.Height);
        var right = new Rectangle(e.Bounds.X + split, e.Bounds.Y,
            e.Bounds.Width - split - 6, e.Bounds.Height);
        TextRenderer.DrawText(e.Graphics, device.Ip, exceptions.Font, left,
            palette.Text, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis |
            TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(e.Graphics, StatusMarker(device.Status) + device.StateText,
            exceptions.Font, right, palette.StatusColor(device.Status),
            TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis |
            TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
        e.DrawFocusRectangle();
    }

    private static string StatusMarker(MonitorStatus status) => status switch
    {
        MonitorStatus.Running => "●  ",
        MonitorStatus.Warning => "▲  ",
        MonitorStatus.Offline => "×  ",
        _ => "○  "
    };

    private void ConfigureDeviceTable()
    {
        devices.AccessibleName = L("ASIC. Пробел в первом столбце изменяет отметку. Enter на IP открывает дашборд.");
        devices.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        devices.EditMode = DataGridViewEditMode.EditOnEnter;
        devices.ShowCellToolTips = true;
        devices.AllowUserToOrderColumns = true;
        devices.Font = new Font(Font.FontFamily, 9F);
        devices.ColumnHeadersHeight = 29;
        devices.RowTemplate.Height = 20;
        devices.Columns.Add(new DataGridViewCheckBoxColumn
        {
            Name = "Checked",
            HeaderText = "□",
            ToolTipText = L("Отметить или снять отметки у всех видимых ASIC"),
            Width = 35,
            Frozen = true,
            ReadOnly = true
        });
        // These names are used as keys in formatting, sorting and row building, and their order
        // sets the order of the Rows.Add values.
        var specs = new[]
        {
            (Name: "Ip", Title: L("IP-адрес"), Width: 112),
            (Name: "Status", Title: L("Статус"), Width: 92),
            (Name: "Model", Title: L("Модель"), Width: 90),
            (Name: "Pcb", Title: L("Контрольная плата"), Width: 138),
            (Name: "Chips", Title: L("Чипов на плате"), Width: 112),
            (Name: "Firmware", Title: L("Прошивка"), Width: 126),
            (Name: "Current", Title: L("Мгн. TH/s"), Width: 89),
            (Name: "Average", Title: L("Ср. TH/s"), Width: 87),
            (Name: "Uptime", Title: L("Время работы"), Width: 112),
            (Name: "Temperature", Title: L("Макс. °C"), Width: 91),
            (Name: "Fans", Title: L("Вентиляторы"), Width: 162),
            (Name: "Power", Title: L("Мощность, Вт"), Width: 106),
            (Name: "Efficiency", Title: L("Эффективность, Дж/TH"), Width: 155),
            (Name: "Pool1", Title: F("Пул {0}", 1), Width: 225),
            (Name: "Worker1", Title: F("Воркер {0}", 1), Width: 140),
            (Name: "Pool2", Title: F("Пул {0}", 2), Width: 225),
            (Name: "Worker2", Title: F("Воркер {0}", 2), Width: 140),
            (Name: "Pool3", Title: F("Пул {0}", 3), Width: 225),
            (Name: "Worker3", Title: F("Воркер {0}", 3), Width: 140)
        };
        foreach ((string name, string title, int width) in specs)
        {
            DataGridViewColumn column = name == "Ip"
                ? new DataGridViewLinkColumn
                {
                    Frozen = true
                }
                : new DataGridViewTextBoxColumn();
            column.Name = name;
            column.HeaderText = title;
            column.Width = width;
            column.ReadOnly = true;
            // Programmatic mode routes header clicks through SortGrid and the SortCompare handler.
            column.SortMode = DataGridViewColumnSortMode.Programmatic;
            devices.Columns.Add(column);
            // Mono's link column reaches for its grid when these are set, so they are set once added.
            if (column is DataGridViewLinkColumn link) (link.TrackVisitedState, link.LinkBehavior) = (false, LinkBehavior.HoverUnderline);
        }
        // Titles are repeated here so a language switch relabels existing columns, and they must
        // stay in step with the list above.
        languageBindings.Add(() =>
        {
            devices.AccessibleName = L("ASIC. Пробел в первом столбце изменяет отметку. Enter на IP открывает дашборд.");
            devices.Columns["Checked"]!.ToolTipText = L("Отметить или снять отметки у всех видимых ASIC");
            devices.Columns["Ip"]!.HeaderText = L("IP-адрес");
            devices.Columns["Status"]!.HeaderText = L("Статус");
            devices.Columns["Model"]!.HeaderText = L("Модель");
            devices.Columns["Pcb"]!.HeaderText = L("Контрольная плата");
            devices.Columns["Chips"]!.HeaderText = L("Чипов на плате");
            devices.Columns["Firmware"]!.HeaderText = L("Прошивка");
            devices.Columns["Current"]!.HeaderText = L("Мгн. TH/s");
            devices.Columns["Average"]!.HeaderText = L("Ср. TH/s");
            devices.Columns["Uptime"]!.HeaderText = L("Время работы");
            devices.Columns["Temperature"]!.HeaderText = L("Макс. °C");
            devices.Columns["Fans"]!.HeaderText = L("Вентиляторы");
            devices.Columns["Power"]!.HeaderText = L("Мощность, Вт");
            devices.Columns["Efficiency"]!.HeaderText = L("Эффективность, Дж/TH");
            for (int number = 1; number <= 3; number++)
            {
                devices.Columns[$"Pool{number}"]!.HeaderText = F("Пул {0}", number);
                devices.Columns[$"Worker{number}"]!.HeaderText = F("Воркер {0}", number);
            }
            ApplyColumnWidths(specs);
        });
        BindColumnWidths(specs);
        Shown += (_, _) => UpdateMonitoringTheme();
        DpiChanged += (_, _) => UpdateMonitoringTheme();
        foreach (string name in new[] {
                "Current", "Average", "Temperature", "Power", "Efficiency"
        })
        {
            devices.Columns[name]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        // With 9-point text, these heights grow so the row and header fit the font height.
        devices.ColumnHeadersHeight = Math.Max(devices.ColumnHeadersHeight, devices.Font.Height + 10);
        devices.RowTemplate.Height = Math.Max(devices.RowTemplate.Height, devices.Font.Height + 4);
    }

    private void ConnectMonitoringEvents()
    {
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (!e.Control || e.KeyCode != Keys.F) return;
            search.Focus();
            search.SelectAll();
            // Suppressing the key press stops the F from reaching the focused control.
            e.Handled = e.SuppressKeyPress = true;
        };
        statusFilter.SelectedIndexChanged += (_, _) => FiltersChanged();
        statusStrip.StatusSelected += status =>
        {
            int selectedIndex = Array.IndexOf(FilterStatuses, status);
            // Clicking the status that is already the filter resets it to index 0, and a second
            // click on the same strip entry turns the filter off.
            statusFilter.SelectedIndex = status.HasValue &&
                selectedIndex == statusFilter.SelectedIndex ? 0 : selectedIndex;
        };
        search.TextChanged += (_, _) => FiltersChanged();
        resetFilters.Click += (_, _) => ResetViewFilters();
        networkMap.RangeSelected += value =>
        {
            // Picking the range that is already selected clears the range filter.
            selectedRange = selectedRange == value ? null : value;
            FiltersChanged();
        };
        networkMap.DeviceSelected += RevealDevice;
        exceptions.MouseClick += (_, e) =>
        {
            int index = exceptions.IndexFromPoint(e.Location);
            if (index >= 0 && exceptions.Items[index] is Issue issue)
                RevealDevice(issue.Device.Ip);
        };
        exceptions.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter &&
                exceptions.SelectedItem is Issue issue)
            {
                RevealDevice(issue.Device.Ip);
            }
        };
        theme.Click += (_, _) => SetTheme(!darkTheme);
        language.DisplayMember = nameof(ToolkitLanguage.Language.NativeName);
        language.Items.AddRange(Languages.ToArray());
        // Single throws unless exactly one language has the current code.
        language.SelectedItem = Languages.Single(option => option.Code == CurrentCode);
        language.SelectedIndexChanged += (_, _) =>
        {
            if (language.SelectedItem is Language selectedLanguage)
                ChangeLanguage(selectedLanguage.Code);
        };
        scope.Click += (_, _) => EditScope();
        stockWebLogin.LinkClicked += (_, _) => EditStockWebLogin();
        reboot.Click += async (_, _) => await AskForCommandAsync(DeviceAction.Reboot);
        stopMining.Click += async (_, _) => await AskForCommandAsync(DeviceAction.StopMining);
        logs.Click += (_, _) => OpenLogFolder();
        devices.CellClick += (_, e) =>
        {
            // A row index of -1 is the header row; clicking the check header marks all visible
            // devices and other headers sort.
            if (e.RowIndex >= 0)
            {
                HandleDeviceCellClick(e.RowIndex, e.ColumnIndex);
                return;
            }
            if (e.ColumnIndex == SelectColumn)
            {
                CheckVisible();
                return;
            }
            if (e.ColumnIndex >= 0)
                SortGrid(devices.Columns[e.ColumnIndex]);
        };
        devices.CellDoubleClick += (_, e) =>
        {
            // The check column and IP are skipped because a single click there already toggles or
            // opens the dashboard.
            if (e.RowIndex >= 0 && e.ColumnIndex > SelectColumn &&
                devices.Columns[e.ColumnIndex].Name != "Ip")
            {
                OpenDashboard(devices.Rows[e.RowIndex].Tag as FleetDevice);
            }
        };
        devices.KeyDown += (_, e) =>
        {
            // && binds tighter than ||, so this returns for any key other than Enter or Space, and
            // for a row with no device.
            if (e.KeyCode != Keys.Enter && e.KeyCode != Keys.Space ||
                devices.CurrentRow?.Tag is not FleetDevice device)
            {
                return;
            }
            if (devices.CurrentCell.ColumnIndex == SelectColumn) ToggleCheck(device.Ip);
            else if (e.KeyCode == Keys.Enter &&
                devices.CurrentCell.OwningColumn.Name == "Ip")
            {
                OpenDashboard(device);
            }
            else return;
            e.SuppressKeyPress = e.Handled = true;
        };
        devices.CurrentCellChanged += (_, _) =>
        {
            if (!changingGrid && devices.CurrentRow?.Tag is FleetDevice device &&
                selected?.Ip != device.Ip)
            {
                SelectDevice(device);
            }
        };
        devices.SortCompare += (_, e) =>
        {
            int result;
            if (e.Column.Name == "Ip") result = IpOrder(e.CellValue1).CompareTo(IpOrder(e.CellValue2));
            else if (e.CellValue1 is double left && e.CellValue2 is double right)
                result = left.CompareTo(right);
            else if (e.CellValue1 is null) result = e.CellValue2 is null ? 0 : 1;
            else if (e.CellValue2 is null) result = -1;
            else result = Culture.CompareInfo.Compare(Convert.ToString(e.CellValue1),
                Convert.ToString(e.CellValue2), CompareOptions.IgnoreCase);
            // Equal keys fall back to IP order, so ties keep a repeatable order across refreshes.
            if (result == 0)
            {
                result = IpOrder(devices["Ip", e.RowIndex1].Value)
                    .CompareTo(IpOrder(devices["Ip", e.RowIndex2].Value));
            }
            e.SortResult = result;
            e.Handled = true;
        };
        devices.CellPainting += PaintDeviceCheckbox;
        devices.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.ColumnIndex == SelectColumn) return;
            if (devices.Columns[e.ColumnIndex].Name == "Status" &&
                devices.Rows[e.RowIndex].Tag is FleetDevice device)
            {
                e.CellStyle!.ForeColor = palette.StatusColor(device.Status);
                // Matching the selection colour keeps the status colour visible on the selected
                // row.
                e.CellStyle.SelectionForeColor = e.CellStyle.ForeColor;
                e.Value = StatusMarker(device.Status) + device.StateText;
                e.FormattingApplied = true;
                return;
            }
            if (e.Value is double number)
            {
                e.Value = devices.Columns[e.ColumnIndex].Name switch
                {
                    "Uptime" => FormatUptime(number),
                    "Temperature" or "Power" => number.ToString("N0", Culture),
                    _ => number.ToString("N1", Culture)
                };
                // Maximum temperatures of 80 or above are shown in the warning colour.
                if (devices.Columns[e.ColumnIndex].Name == "Temperature" && number >= 80)
                    e.CellStyle!.ForeColor = e.CellStyle.SelectionForeColor = palette.Warning;
                e.FormattingApplied = true;
            }
            else if (e.Value is null or "")
            {
                // Missing values are shown as a dash, not as a blank cell.
                e.Value = "—";
                e.FormattingApplied = true;
            }
        };
    }

    private void PaintDeviceCheckbox(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        // In high-contrast mode and for header cells, the stock checkbox is drawn.
        if (e.RowIndex < 0 || e.ColumnIndex != SelectColumn ||
            SystemInformation.HighContrast || e.Graphics is not { } graphics)
        {
            return;
        }
        // Everything is painted except the default checkbox glyph, which is drawn by hand below.
        e.Paint(e.ClipBounds, e.PaintParts & ~DataGridViewPaintParts.ContentForeground);
        // At 150% scaling, 12 becomes 18 device pixels, and a 20-pixel row caps it at min(18, 16)
        // = 16.
        int diameter = Math.Min(LogicalToDeviceUnits(12), e.CellBounds.Height - 4);
        // A box under 6 pixels is skipped, leaving just the background.
        if (diameter < 6)
        {
            e.Handled = true;
            return;
        }
        var box = new Rectangle(
            e.CellBounds.X + (e.CellBounds.Width - diameter) / 2,
            e.CellBounds.Y + (e.CellBounds.Height - diameter) / 2, diameter, diameter);
        bool value = e.Value is bool and true;
        using var fill = new SolidBrush(value ? palette.Accent : palette.Surface);
        graphics.FillRectangle(fill, box);
        ControlPaint.DrawBorder(graphics, box, palette.ControlBorder,
            ButtonBorderStyle.Solid);
        if (value)
        {
            using var pen = new Pen(palette.PrimaryText,
                LogicalToDeviceUnits(2));
            // For diameter 10 the tick runs through offsets (2,5), (4,7) and (8,2).
            graphics.DrawLines(pen,
            [
                new Point(box.Left + diameter / 5, box.Top + diameter / 2),
                new Point(box.Left + diameter * 2 / 5, box.Top + diameter * 3 / 4),
                new Point(box.Left + diameter * 4 / 5, box.Top + diameter / 4)
            ]);
        }
        e.Handled = true;
    }

    private void HandleDeviceCellClick(int row, int column)
    {
        if (row < 0 || devices.Rows[row].Tag is not FleetDevice device) return;
        SelectDevice(device, column);
        // The device is selected first so OpenDashboard receives the updated selected.
        if (column == SelectColumn) ToggleCheck(device.Ip);
        else if (column >= 0 && devices.Columns[column].Name == "Ip")
            OpenDashboard(selected);
    }

    private void SortGrid(DataGridViewColumn column, ListSortDirection? explicitDirection = null)
    {
        ListSortDirection direction = explicitDirection ??
            (devices.SortedColumn == column && devices.SortOrder == SortOrder.Ascending
                ? ListSortDirection.Descending : ListSortDirection.Ascending);
        // The old flag is restored rather than cleared because ApplyFilters calls this with
        // changingGrid already raised and must keep it raised.
        bool old = changingGrid;
        changingGrid = true;
        try
        {
            if (devices.SortedColumn is { } oldColumn)
                oldColumn.HeaderCell.SortGlyphDirection = SortOrder.None;
            devices.Sort(column, direction);
            column.HeaderCell.SortGlyphDirection = direction == ListSortDirection.Ascending ? SortOrder.Ascending : SortOrder.Descending;
            // Row positions change after sorting, so the current cell and selection are put back
            // on the selected device.
            RestoreSelection();
        }
        finally
        {
            changingGrid = old;
        }
    }

    private void ResetViewFilters()
    {
        // changingView stops the filter and search change events from each refiltering, so the
        // grid is rebuilt once at the end.
        changingView = true;
        selectedRange = null;
        statusFilter.SelectedIndex = 0;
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
    /// A map range that contains the IP takes precedence over the range RangeFor computes from the
    /// address.
    /// </summary>
    private bool IsInRange(string ip) => selectedRange is null ||
        (mapRanges.FirstOrDefault(item => item.Contains(ip))?.Key ??
            MonitorNetworkMap.RangeFor(ip)) == selectedRange;

    private void ApplyFilters()
    {
        if (statusFilter.SelectedIndex < 0) return;
        string needle = search.Text.Trim();
        MonitorStatus? filter = FilterStatuses[statusFilter.SelectedIndex];
        // Index 5 switches to issue mode, where IsIssue replaces the status comparison.
        bool issues = statusFilter.SelectedIndex == 5;
        DataGridViewColumn sortColumn = devices.SortedColumn ?? devices.Columns["Ip"]!;
        ListSortDirection direction = devices.SortOrder == SortOrder.Descending
            ? ListSortDirection.Descending : ListSortDirection.Ascending;
        // The first visible row is remembered by IP, not by index, because clearing, refiltering
        // and resorting all change indices.
        // Mono can report a first displayed row that the grid no longer has.
        string? anchor = devices.FirstDisplayedScrollingRowIndex >= 0 && devices.FirstDisplayedScrollingRowIndex < devices.Rows.Count
            ? (devices.Rows[devices.FirstDisplayedScrollingRowIndex].Tag as FleetDevice)?.Ip
            : null;
        int horizontalScroll = devices.HorizontalScrollingOffset;
        FleetDevice[] visibleDevices = fleet.Values.Where(item => IsInRange(item.Ip) &&
            (!issues ? !filter.HasValue || filter.Value == item.Status :
                IsIssue(item)) && (needle.Length == 0 ||
            new[] { item.Ip, item.Live.Name, item.Model, FleetTelemetry.ShortModel(item.Model), item.Firmware }
                .Any(value => value?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true))).ToArray();
        // Raising changingGrid while rows are cleared and re-added keeps the CurrentCellChanged
        // handler from calling SelectDevice on rows that are only passing through.
        changingGrid = true;
        devices.SuspendLayout();
        try
        {
            devices.Rows.Clear();
            foreach (FleetDevice device in visibleDevices)
            {
                FleetTelemetry telemetry = device.Live;
                FleetPool? first = telemetry.PoolAt(1), second = telemetry.PoolAt(2);
                FleetPool? third = telemetry.PoolAt(3);
                // The value order must match the column order built in ConfigureDeviceTable, with
                // the check state first.
                DataGridViewRow row = devices.Rows[devices.Rows.Add(checkedIps.Contains(device.Ip),
                    device.Ip, device.StateText, FleetTelemetry.ShortModel(device.Model),
                    telemetry.ControlBoard, telemetry.ChipsPerBoard, device.Firmware,
                    telemetry.CurrentThs, telemetry.AverageThs, telemetry.UptimeSeconds,
                    telemetry.TempMax, telemetry.FanSummary, telemetry.PowerWatts,
                    telemetry.EfficiencyJoulesPerTh, first?.Url, first?.Worker,
                    second?.Url, second?.Worker, third?.Url, third?.Worker)];
                row.Tag = device;
                row.Cells["Temperature"].ToolTipText = telemetry.TemperatureSummary;
                for (int number = 1; number <= 3; number++)
                {
                    FleetPool? pool = telemetry.PoolAt(number);
                    if (pool is not null) row.Cells[$"Pool{number}"].ToolTipText =
                        row.Cells[$"Worker{number}"].ToolTipText =
                        Display(pool.Url) + " · " + Display(pool.Worker);
                }
            }
            // If the selected device is filtered out, the selection becomes null, so the controls
            // no longer act on a row the user cannot see.
            if (selected is not null) selected = visibleDevices.FirstOrDefault(item =>
                item.Ip == selected.Ip);
            // The previous column and direction are passed explicitly so SortGrid reapplies the
            // old order instead of toggling it.
            SortGrid(sortColumn, direction);
            // The horizontal offset is reapplied because rebuilding the rows resets it.
            devices.HorizontalScrollingOffset = horizontalScroll;
            if (anchor is not null && FindRow(anchor) is { } anchorRow &&
                anchorRow.Index >= 0 && anchorRow.Index < devices.Rows.Count)
            {
                devices.FirstDisplayedScrollingRowIndex = anchorRow.Index;
            }
        }
        finally
        {
            changingGrid = false;
            devices.ResumeLayout();
        }
    }

    private DataGridViewRow? FindRow(string ip) => devices.Rows.Cast<DataGridViewRow>()
        .FirstOrDefault(row => (row.Tag as FleetDevice)?.Ip == ip);

    private void SelectDevice(FleetDevice target, int column = -1)
    {
        selected = target;
        RestoreSelection(column);
        UpdateNetworkMap();
    }

    private void RestoreSelection(int column = -1)
    {
        devices.ClearSelection();
        if (selected is not null && FindRow(selected.Ip) is { } row)
        {
            int cellColumn = column >= 0 ? column :
                (devices.CurrentCell?.ColumnIndex ?? devices.Columns["Ip"]!.Index);
            // The current cell moves only when needed, with changingGrid raised so
            // CurrentCellChanged does not call SelectDevice again.
            if (devices.CurrentRow != row ||
                column >= 0 && devices.CurrentCell?.ColumnIndex != cellColumn)
            {
                bool old = changingGrid;
                changingGrid = true;
                try { devices.CurrentCell = row.Cells[cellColumn]; }
                finally { changingGrid = old; }
            }
            row.Selected = true;
        }
        UpdateControls();
    }

    private void RevealDevice(string ip)
    {
        if (!fleet.TryGetValue(ip, out FleetDevice? target)) return;
        // A hidden row has no visible grid destination for the click.
        if (FindRow(ip) is null) ResetViewFilters();
        SelectDevice(target, devices.Columns["Ip"]!.Index);
        // The grid scrolls only when the row is off screen, so the visible position is kept
        // otherwise.
        if (FindRow(ip) is { } row && !row.Displayed)
            devices.FirstDisplayedScrollingRowIndex = row.Index;
    }

    private void ClearDevices()
    {
        selected = null;
        fleet.Clear();
        checkedIps.Clear();
        lastScan = null;
        SetRefreshStatus(inDemo ? "" : L("Автообновление каждые 15 с"));
        ResetViewFilters();
        UpdateScope();
    }

    private void ToggleCheck(string ip)
    {
        // A failed Add means the IP was already marked, so it is removed instead.
        if (!checkedIps.Add(ip)) checkedIps.Remove(ip);
        // A filtered-out device has no row, but its mark in checkedIps still changes.
        if (FindRow(ip) is { } row) row.Cells[SelectColumn].Value = checkedIps.Contains(ip);
        UpdateControls();
    }
}
