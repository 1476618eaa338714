using System.Collections.Concurrent;
using System.Text.Json;

namespace Toolkit720;

internal sealed partial class MainForm : Form
{
    private readonly TextBox search = new();
    private readonly Label inventory = Caption("Все устройства (0)");
    private readonly Label scanTime = Caption("Последний поиск: не выполнялся");
    private readonly Label scopeText = Caption("");
    private readonly Label targetLabel = new();
    private readonly Label deviceModel = Caption("Выберите устройство");
    private readonly Label deviceState = Caption("");
    private readonly Label deviceRate = new();
    private readonly Label deviceTemp = new();
    private readonly Label deviceMeta = Caption("Допустимые TH/s, температура, прошивка, PCB, чипы, вентиляторы, аптайм, пулы и воркеры");
    private readonly Label exceptionHeading = Caption("Все TH/s и температура в норме");
    private readonly Label demoNotice = new();
    private readonly Label selectionCount = Caption("Выбрано: 0");
    private readonly Label result = new();
    private readonly ListBox exceptions = new();
    private readonly ContextMenuStrip actionMenu = new();
    private readonly List<Control> metricSurfaces = [];
    private readonly List<Control> surfaces = [], headerControls = [];
    private readonly Dictionary<string, FleetDevice> fleet = [];
    private readonly HashSet<string> checkedIps = [];
    private readonly MonitorStatusStrip statusStrip = new();
    private readonly MonitorNetworkMap networkMap = new();
    private MonitorPalette palette = MonitorPalette.Get(false);
    private List<MonitorRange> mapRanges = [];
    private string selectedRange = "Все устройства";
    private DateTime? lastScan;
    private bool darkTheme;
    private bool changingView;
    private bool changingGrid;
    private bool smokeMiss;

    /// <summary>
    /// The checkbox column is always added first, so the column indexes used elsewhere count from
    /// this value.
    /// </summary>
    private const int SelectColumn = 0;
    private readonly ComboBox groupPicker = new(), statusFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly DataGridView ranges = new(), devices = new();
    private readonly Button scope = Flat("Все"), theme = Flat("Тема: светлая"), resetFilters = Flat("↺  Сбросить"), details = Flat("Подробности"), createGroup = Flat("Новая группа"), renameGroup = Flat("Переименовать"), deleteGroup = Flat("Удалить группу"), addRange = Flat("Добавить диапазон"), deleteRange = Flat("Удалить выбранный"), scan = Accent("Найти ASIC"), cancelScan = Flat("Отмена"), demo = Flat("Демо: выкл"), install = Accent("Обновить прошивку"), remove = Flat("Удалить"), dashboard = Flat("Дашборд ASIC"), showIssues = Flat("Проблемы");
    private readonly Button actions = Flat("Действия");
    private readonly ProgressBar firmwareProgress = new();
    private readonly ToolTip hints = new();
    private readonly List<FleetGroup> groups;
    private readonly DeviceControl control;
    private readonly FleetTelemetryReader telemetryReader;
    private readonly Func<string, CancellationToken, Task<FleetDevice>> discover;
    private readonly ConcurrentQueue<string> smokeProbes = [];
    private readonly Action<string> openBrowser;
    private readonly bool persist, demoOnly;
    private Action<Form> inspectSmokeDialog;
    private int activeGroup;
    private bool loadingGroups, settingsDirty, inDemo, runningAction, closeAfterScan;
    private FleetDevice? selected;
    private CancellationTokenSource? scanCancellation;
    private void BuildLayout()
    {
        TableLayoutPanel shell = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = Padding.Empty };
        shell.RowStyles.Add(new(SizeType.AutoSize));
        shell.RowStyles.Add(new(SizeType.AutoSize));
        shell.RowStyles.Add(new(SizeType.Percent, 100));
        shell.RowStyles.Add(new(SizeType.Absolute, 31));

        TableLayoutPanel top = new()
        {
            Dock = DockStyle.Fill, ColumnCount = 5, AutoSize = true, MinimumSize = new(0, 48),
            Padding = new(15, 3, 10, 3), Margin = Padding.Empty
        };
        top.ColumnStyles.Add(new(SizeType.AutoSize));
        top.ColumnStyles.Add(new(SizeType.Percent, 100));
        top.ColumnStyles.Add(new(SizeType.AutoSize));
        top.ColumnStyles.Add(new(SizeType.AutoSize));
        top.ColumnStyles.Add(new(SizeType.AutoSize));

        Label logo = new()
        {
            Text = "drasato", AutoSize = true, Anchor = AnchorStyles.Left,
            Margin = new(0, 0, 13, 0), Padding = new(6, 2, 6, 2),
            Font = new(Font.FontFamily, 13F, FontStyle.Bold), AccessibleName = "drasato"
        };
        metricSurfaces.Add(logo);
        Label navigation = Caption("Toolkits   /   Мониторинг");
        navigation.Font = new(Font.FontFamily, 11F, FontStyle.Bold);
        demoNotice.AutoSize = true;
        top.Controls.Add(logo, 0, 0); top.Controls.Add(navigation, 1, 0);
        top.Controls.Add(demoNotice, 2, 0);
        top.Controls.Add(demo, 3, 0); top.Controls.Add(theme, 4, 0);
        // Controls in headerControls and surfaces are collected here so that a theme change can
        // recolour them as a group. Each new panel has to be added to one of these lists to be
        // themed.
        headerControls.AddRange([top, navigation, demoNotice]);

        TableLayoutPanel filterBar = new()
        {
            Dock = DockStyle.Fill, ColumnCount = 5, AutoSize = true,
            Padding = new(10, 1, 7, 1), Margin = new(13, 7, 13, 0)
        };
        filterBar.ColumnStyles.Add(new(SizeType.Absolute, 165));
        filterBar.ColumnStyles.Add(new(SizeType.AutoSize));
        filterBar.ColumnStyles.Add(new(SizeType.Percent, 100));
        filterBar.ColumnStyles.Add(new(SizeType.AutoSize));
        filterBar.ColumnStyles.Add(new(SizeType.AutoSize));
        groupPicker.AccessibleName = "Группа поиска ASIC";
        scopeText.AutoEllipsis = true;
        filterBar.Controls.Add(groupPicker, 0, 0); filterBar.Controls.Add(scope, 1, 0);
        filterBar.Controls.Add(scopeText, 2, 0);
        filterBar.Controls.Add(cancelScan, 3, 0); filterBar.Controls.Add(scan, 4, 0);
        surfaces.Add(filterBar);

        TableLayoutPanel content = new()
        {
            Dock = DockStyle.Fill, ColumnCount = 2,
            Padding = new(13, 7, 13, 5), Margin = Padding.Empty
        };
        content.ColumnStyles.Add(new(SizeType.Percent, 100));
        content.ColumnStyles.Add(new(SizeType.Absolute, 334));
        content.Controls.Add(BuildInventory(), 0, 0);
        content.Controls.Add(BuildDevicePanel(), 1, 0);

        TableLayoutPanel footer = new()
        {
            Dock = DockStyle.Fill, ColumnCount = 4, Margin = Padding.Empty, Padding = new(13, 0, 10, 0)
        };
        // Kept in a local variable so that the same ColumnStyle instance can be passed to
        // UpdateFirmwareLayout and adjusted later.
        ColumnStyle scanTimeWidth = new(SizeType.Absolute, 147);
        footer.ColumnStyles.Add(scanTimeWidth);
        footer.ColumnStyles.Add(new(SizeType.Percent, 100));
        // This column starts at zero width for the firmware progress bar. UpdateFirmwareLayout
        // resizes it together with the scan-time column when the progress bar's visibility
        // changes, on Shown and on DPI change.
        footer.ColumnStyles.Add(new(SizeType.Absolute, 0));
        footer.ColumnStyles.Add(new(SizeType.Absolute, 215));
        footer.Controls.Add(scanTime, 0, 0);
        Shown += delegate { UpdateFirmwareLayout(footer, scanTimeWidth); };
        DpiChanged += delegate { UpdateFirmwareLayout(footer, scanTimeWidth); };
        footer.Controls.Add(result, 1, 0);
        firmwareProgress.Margin = new(0, 9, 10, 9);
        footer.Controls.Add(firmwareProgress, 2, 0);
        footer.Controls.Add(selectionCount, 3, 0);
        firmwareProgress.VisibleChanged += delegate { UpdateFirmwareLayout(footer, scanTimeWidth); };
        headerControls.AddRange([footer, scanTime, result, selectionCount]);

        shell.Controls.Add(top, 0, 0); shell.Controls.Add(filterBar, 0, 1);
        shell.Controls.Add(content, 0, 2); shell.Controls.Add(footer, 0, 3);
        Controls.Add(shell);
    }
    private Control BuildInventory()
    {
        TableLayoutPanel panel = new()
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4,
            Margin = new(0, 0, 10, 0)
        };
        panel.ColumnStyles.Add(new(SizeType.Percent, 100));
        // The first two row heights are converted from logical units with each control's own DPI
        // scale. They are fixed when the layout is built, so a later DPI change does not resize
        // them here.
        panel.RowStyles.Add(new(SizeType.Absolute, statusStrip.LogicalToDeviceUnits(58)));
        panel.RowStyles.Add(new(SizeType.Absolute, networkMap.LogicalToDeviceUnits(82)));
        // The filter row height is left unset at this point. ApplyResponsiveTools sets it from the
        // width of the tools panel, so it has to run again on resize, on Shown and on DPI change.
        RowStyle filterRow = new(SizeType.Absolute);
        panel.RowStyles.Add(filterRow);
        panel.RowStyles.Add(new(SizeType.Percent, 100));
        Panel tools = new() { Name = "tableFilters", Dock = DockStyle.Fill, Margin = new(0, 5, 0, 0) };

        inventory.Font = new(Font.FontFamily, 10F, FontStyle.Bold);
        inventory.AutoEllipsis = true;

        foreach (Control control in new Control[] { inventory, search, statusFilter,resetFilters })
        {
            // Docking is turned off so that ApplyResponsiveTools can position these controls
            // itself. With Dock still set, the panel would override the positions it computes.
            control.Dock = DockStyle.None;
        }
        tools.Controls.AddRange([inventory, search, statusFilter, resetFilters]);
        surfaces.Add(tools);
        ApplyResponsiveTools(tools, filterRow);
        tools.SizeChanged += delegate { ApplyResponsiveTools(tools, filterRow); };
        Shown += delegate { ApplyResponsiveTools(tools, filterRow); };
        DpiChanged += delegate { ApplyResponsiveTools(tools, filterRow); };
        panel.Controls.Add(statusStrip, 0, 0);
        panel.Controls.Add(networkMap, 0, 1);
        panel.Controls.Add(tools, 0, 2);
        panel.Controls.Add(devices, 0, 3);
        return panel;
    }

    private Control BuildDevicePanel()
    {
        TableLayoutPanel panel = new()
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7,
            Margin = Padding.Empty, Padding = new(10, 6, 10, 5)
        };
        panel.ColumnStyles.Add(new(SizeType.Percent, 100));
        panel.RowStyles.Add(new(SizeType.AutoSize)); panel.RowStyles.Add(new(SizeType.AutoSize));
        panel.RowStyles.Add(new(SizeType.Percent, 100));
        // Rows 3 to 6 hold the action buttons and size to their content. Row 2, the issue list,
        // takes all the remaining height.
        for (int row = 0; row < 4; row++) panel.RowStyles.Add(new(SizeType.AutoSize));
        surfaces.Add(panel);

        Label section = Caption("Устройство");
        // An empty ForeColor means the label inherits its colour from the parent, so the theme can
        // recolour it through the container.
        section.Font = new(Font, FontStyle.Bold); section.ForeColor = Color.Empty;
        targetLabel.Font = new(Font.FontFamily, 15F, FontStyle.Bold);
        deviceState.Font = new(Font.FontFamily, 9F, FontStyle.Bold);
        deviceModel.Font = deviceMeta.Font = new(Font.FontFamily, 9F);
        deviceMeta.AutoEllipsis = true;
        TableLayoutPanel identity = new()
        { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 2, Margin = Padding.Empty };
        identity.ColumnStyles.Add(new(SizeType.Percent, 100));
        identity.ColumnStyles.Add(new(SizeType.AutoSize));
        identity.Controls.Add(section, 0, 0);
        identity.SetColumnSpan(section, 2);
        identity.Controls.Add(targetLabel, 0, 1);
        identity.SetColumnSpan(targetLabel, 2);
        identity.Controls.Add(deviceModel, 0, 2);
        identity.Controls.Add(deviceState, 1, 2);
        TableLayoutPanel metrics = new()
        { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 2, Margin = new(0, 3, 0, 3) };
        for (int column = 0; column < 2; column++)
            metrics.ColumnStyles.Add(new(SizeType.Percent, 50));
        metrics.Controls.Add(Metric("Хешрейт", deviceRate), 0, 0);
        metrics.Controls.Add(Metric("Температура", deviceTemp), 1, 0);
        identity.Controls.Add(metrics, 0, 3);
        identity.SetColumnSpan(metrics, 2);
        identity.Controls.Add(deviceMeta, 0, 4);
        identity.SetColumnSpan(deviceMeta, 2);
        foreach (Label label in new[] { section, targetLabel, deviceModel, deviceState, deviceMeta })
            label.AutoSize = true;
        exceptionHeading.Font = section.Font;
        exceptionHeading.AutoSize = true;
        exceptionHeading.Margin = new(3, 9, 3, 5);
        exceptions.Font = new(Font.FontFamily, 9F);
        // Items are owner-drawn, so the height has to fit the font. For example, a 15 px font
        // gives max(20, 20) = 20, and an 18 px font gives 23.
        exceptions.ItemHeight = Math.Max(20, exceptions.Font.Height + 5);
        exceptions.DrawItem += DrawIssue;
        showIssues.Dock = dashboard.Dock = details.Dock = actions.Dock = install.Dock = DockStyle.Fill;
        panel.Controls.Add(identity, 0, 0);
        panel.Controls.Add(exceptionHeading, 0, 1); panel.Controls.Add(exceptions, 0, 2);
        panel.Controls.Add(showIssues, 0, 3);
        panel.Controls.Add(dashboard, 0, 4); panel.Controls.Add(ButtonPair(details, actions), 0, 5);
        panel.Controls.Add(install, 0, 6);
        return panel;
    }

    private Control Metric(string title, Label value)
    {
        TableLayoutPanel metric = new()
        {
            AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 1,
            Margin = new(2), Padding = new(5, 1, 4, 1)
        };
        metric.ColumnStyles.Add(new(SizeType.Percent, 100));
        Label caption = Caption(title);
        caption.AutoSize = true; caption.Font = new(Font.FontFamily, 9F);
        // Cleared so that the caption inherits its colour from the metric panel, which is
        // registered in metricSurfaces for theming.
        caption.ForeColor = Color.Empty;
        value.AutoSize = true; value.Font = new(Font.FontFamily, 12F, FontStyle.Bold);
        metric.Controls.Add(caption, 0, 0); metric.Controls.Add(value, 0, 1);
        metricSurfaces.Add(metric);
        return metric;
    }

    private static Control ButtonPair(Button first, Button second)
    {
        TableLayoutPanel panel = new()
        {
            AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty
        };
        panel.ColumnStyles.Add(new(SizeType.Percent, 50));
        panel.ColumnStyles.Add(new(SizeType.Percent, 50));
        panel.Controls.Add(first, 0, 0); panel.Controls.Add(second, 1, 0);
        return panel;
    }

    private void DrawIssue(object? sender, DrawItemEventArgs e)
    {
        // A negative index is raised when the list is empty, and anything other than an Issue is
        // skipped. Either way nothing is painted, and no focus rectangle is drawn.
        if (e.Index < 0 || exceptions.Items[e.Index] is not Issue issue) return;
        FleetDevice device = issue.Device;
        // The row for the device that is selected elsewhere in the form stays highlighted even
        // when the list itself has no selection. Other rows alternate between two background
        // shades by even and odd index.
        Color background = e.State.HasFlag(DrawItemState.Selected) ||
            device.Ip == selected?.Ip ? palette.Selection :
            e.Index % 2 == 0 ? palette.Surface : palette.Alternate;
        using SolidBrush brush = new(background);
        e.Graphics.FillRectangle(brush, e.Bounds);
        // The row is split in half. The left half holds the IP, with a 5 px indent and a 6 px gap
        // before the middle. The right half holds the status text, right-aligned with a 6 px inset
        // from the right edge.
        int left = e.Bounds.Width / 2;
        Rectangle ipBounds = new(e.Bounds.X + 5, e.Bounds.Y, left - 6, e.Bounds.Height);
        Rectangle statusBounds = new(e.Bounds.X + left, e.Bounds.Y,
            e.Bounds.Width - left - 6, e.Bounds.Height);
        TextRenderer.DrawText(e.Graphics, device.Ip, exceptions.Font, ipBounds, palette.Text,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        // The marker is put in front of the state text so that status can be read without relying
        // on colour alone. Any status not named in StatusMarker gets the hollow circle.
        TextRenderer.DrawText(e.Graphics, StatusMarker(device.Status) + device.StateText,
            exceptions.Font, statusBounds, palette.StatusColor(device.Status),
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
        e.DrawFocusRectangle();
    }

    private static string StatusMarker(MonitorStatus status)
    {
        return status switch
        { MonitorStatus.Running => "●  ", MonitorStatus.Warning => "▲  ",
            MonitorStatus.Offline => "×  ", _ => "○  " };
    }
    private void ConfigureDeviceTable()
    {
        devices.AccessibleName = "ASIC. Пробел в первом столбце изменяет отметку. Enter на IP открывает дашборд.";
        devices.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Cells never enter edit mode from user input, so the checkbox column cannot be toggled by
        // a click on its own. Checking and unchecking has to go through code, as the accessible
        // name's Space hint describes.
        devices.EditMode = DataGridViewEditMode.EditProgrammatically;
        devices.ShowCellToolTips = true; devices.AllowUserToOrderColumns = true;
        devices.Font = new(Font.FontFamily, 9F);
        devices.ColumnHeadersHeight = 29; devices.RowTemplate.Height = 20;
        devices.Columns.Add(new DataGridViewCheckBoxColumn
        {
            Name = "Checked", HeaderText = "□", ToolTipText = "Отметить или снять отметки у всех видимых ASIC",
            Width = 35, Frozen = true, ReadOnly = true
        });
        foreach ((string name, string header, int width) in new[]
        {
            ("Ip", "IP-адрес", 112), ("Name", "Имя ASIC", 110),
            ("Model", "Модель", 140), ("Firmware", "Прошивка", 112),
            ("Status", "Статус", 94), ("Pcb", "PCB", 104),
            ("Chips", "Чипы", 98), ("Current", "Мгн. TH/s", 89),
            ("Average", "Ср. TH/s", 87), ("Temperature", "Макс. °C", 104),
            ("Fans", "Вент. RPM", 123), ("Uptime", "Время работы", 112),
            ("Pools", "Пулы", 235), ("Workers", "Воркеры", 185)
        })
        {
            // Only the IP column is a link column, so the IP cell can be clicked like a link. It
            // is frozen together with the checkbox column, so both stay in view while the wide
            // pool and worker columns scroll horizontally.
            DataGridViewColumn column = name == "Ip" ? new DataGridViewLinkColumn
            { TrackVisitedState = false, LinkBehavior = LinkBehavior.NeverUnderline, Frozen = true }
            : new DataGridViewTextBoxColumn();
            column.Name = name; column.HeaderText = header; column.Width = width;
            // Programmatic sort mode means clicking a header never reorders rows by itself; any
            // sorting has to be done by the form's own code.
            column.ReadOnly = true; column.SortMode = DataGridViewColumnSortMode.Programmatic;
            devices.Columns.Add(column);
        }
        string[] states = ["Status", "Current", "Temperature"];
        for (int index = 0; index < states.Length; index++)
        {
            // Moves Status, Current and Temperature into display slots 2, 3 and 4, just after the
            // checkbox (slot 0) and IP (slot 1). With SelectColumn = 0 that gives index + 2, so
            // 0→2, 1→3, 2→4. This changes only the on-screen order; lookups by name or index still
            // see the declaration order.
            devices.Columns[states[index]].DisplayIndex = index + SelectColumn + 2;
        }

        Shown += (_, _) => FitDeviceTableToDpi();
        // Deferred with BeginInvoke so that it runs after the DPI change has been applied to the
        // controls, and the sizes it reads are already scaled.
        DpiChanged += (_, _) => BeginInvoke(new Action(FitDeviceTableToDpi));
        foreach (string name in new[] { "Current", "Average", "Temperature" })
        {
            devices.Columns[name].DefaultCellStyle.Alignment =
                DataGridViewContentAlignment.MiddleRight;
        }
        // Raises the fixed header height and row height when the grid font is taller than they
        // allow, so text is not clipped at large fonts or high DPI. The heights can only grow,
        // never drop below the values set earlier.
        devices.ColumnHeadersHeight = Math.Max(devices.ColumnHeadersHeight,
            devices.Font.Height + 10);
        devices.RowTemplate.Height = Math.Max(devices.RowTemplate.Height,
            devices.Font.Height + 4);
    }
}
