/*
 * Builds the control tree of the monitoring window: a four-row shell holding a header bar, a scan
 * filter bar, a content area and a status footer. The content area puts the device inventory next
 * to a fixed-width device pane. The fields hold these controls and the scan, refresh, selection
 * and theme state that the other members of the class share. BuildLayout makes the containers and
 * calls BuildInventory and BuildDevicePanel, then passes the live column and row styles to
 * BindFooterLayout and BindFilterLayout so they can be resized later. Each piece of translatable
 * text also adds a closure to languageBindings. ApplyLanguage replays those closures after
 * ChangeLanguage switches the language, then restyles and refreshes the view.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace Toolkit720;

internal sealed partial class MainForm : Form
{
    private readonly TextBox search = new();
    private readonly Label inventory = Caption("Все устройства (0)");
    private readonly Label scanTime = Caption("Последний поиск: не выполнялся");
    private readonly Label scopeText = Caption("");
    private readonly Label targetLabel = new() { AutoEllipsis = true };
    private readonly Label deviceModel = Caption("Выберите устройство");
    private readonly Label deviceState = Caption("");
    private readonly Label deviceRate = new();
    private readonly Label deviceTemp = new();
    private readonly Label deviceMeta = Caption("Допустимые TH/s, температура, прошивка, PCB, чипы, вентиляторы, аптайм, пулы и воркеры");
    private readonly Label exceptionHeading = Caption("Все TH/s и температура в норме");
    private readonly Label demoNotice = new();
    private readonly Label selectionCount = Caption("Выбрано: 0");
    private readonly Label result = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    private readonly ListBox exceptions = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, DrawMode = DrawMode.OwnerDrawFixed, IntegralHeight = false };
    private readonly ContextMenuStrip actionMenu = new();
    /// <summary>
    /// Holds the logo label and each metric tile that Metric builds.
    /// </summary>
    private readonly List<Control> metricSurfaces = [];
    /// <summary>
    /// surfaces collects the filter bar, the inventory tools panel and the device pane;
    /// headerControls collects the header and footer panels and their labels.
    /// </summary>
    private readonly List<Control> surfaces = [], headerControls = [];
    private readonly Dictionary<string, FleetDevice> fleet = [];
    private readonly HashSet<string> checkedIps = [];
    private readonly MonitorStatusStrip statusStrip = new() { Dock = DockStyle.Fill };
    private readonly MonitorNetworkMap networkMap = new() { Dock = DockStyle.Fill };
    private MonitorPalette palette = MonitorPalette.Get(false);
    private List<MonitorRange> mapRanges = [];
    private string? selectedRange;
    private DateTime? lastScan;
    private bool darkTheme;
    /// <summary>
    /// True only while the language binding rebuilds the status filter items, so that code changing
    /// the view can tell a relabel apart from a user's choice.
    /// </summary>
    private bool changingView;
    private bool changingGrid;
    private bool smokeMiss;

    private const int SelectColumn = 0;
    private readonly ComboBox groupPicker = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill }, statusFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly DataGridView ranges = Table(false), devices = Table(false);
    /// <summary>
    /// Several of these starting labels, such as those of scope, scan and remove, differ from the
    /// text the language binding gives them, and every ApplyLanguage run replaces them.
    /// </summary>
    private readonly Button scope = MakeButton("Все"), theme = MakeButton("Тема: светлая"), resetFilters = MakeButton("↺  Сбросить"), details = MakeButton("Подробности"), createGroup = MakeButton("Новая группа"), renameGroup = MakeButton("Переименовать"), deleteGroup = MakeButton("Удалить группу"), addRange = MakeButton("Добавить диапазон"), deleteRange = MakeButton("Удалить выбранный"), scan = MakeButton("Найти ASIC", true), cancelScan = MakeButton("Отмена"), demo = MakeButton("Демо: выкл"), install = MakeButton("Обновить прошивку", true), remove = MakeButton("Удалить"), dashboard = MakeButton("Дашборд ASIC"), showIssues = MakeButton("Проблемы");
    private readonly Button actions = MakeButton("Действия"), reboot = MakeButton("Перезагрузить"), stopMining = MakeButton("Остановить майнинг"), logs = MakeButton("Журналы");
    private readonly ComboBox language = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly LinkLabel stockWebLogin = new() { AutoSize = true, Margin = new(3, 3, 3, 6) };
    private readonly Label commandTarget = Caption(""), refreshStatus = Caption("");
    private readonly ProgressBar monitorProgress = new() { Visible = false, Margin = new(0, 9, 10, 9) };
    /// <summary>
    /// 15000 ms is 15 seconds, the period that ApplyLanguage reports in the auto-refresh status
    /// text.
    /// </summary>
    private readonly System.Windows.Forms.Timer refreshTimer = new() { Interval = 15000 };
    private readonly List<Action> languageBindings = [];
    private readonly ToolkitLog? log;
    private readonly string? logError;
    /// <summary>
    /// Starts as an already completed task, so awaiting it before any refresh has run returns at
    /// once.
    /// </summary>
    private Task refreshWork = Task.CompletedTask;
    private CancellationTokenSource? refreshCancellation;
    private TaskCompletionSource<bool>? smokeHold;
    private bool pairingDashboard;
    /// <summary>The device pane never gets narrower than its width before the reboot and stop pair.</summary>
    private const int MinimumActionPaneWidth = 334;
    private readonly ProgressBar firmwareProgress = new() { Dock = DockStyle.Fill };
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
        // Rows from top to bottom: header and filter bar size to their content, the content area
        // takes all the remaining height, and the footer is fixed at 31 pixels.
        TableLayoutPanel shell = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = Padding.Empty };
        shell.RowStyles.Add(new(SizeType.AutoSize));
        shell.RowStyles.Add(new(SizeType.AutoSize));
        shell.RowStyles.Add(new(SizeType.Percent, 100));
        shell.RowStyles.Add(new(SizeType.Absolute, 31));

        // Only column 1, which holds the navigation caption, is a percent column, so it takes the
        // spare width and pushes the demo notice, language picker, logs button and theme button to
        // the right edge.
        TableLayoutPanel top = new()
        {
            Dock = DockStyle.Fill, ColumnCount = 6, AutoSize = true, MinimumSize = new(0, 48),
            Padding = new(15, 3, 10, 3), Margin = Padding.Empty
        };
        top.ColumnStyles.Add(new(SizeType.AutoSize));
        top.ColumnStyles.Add(new(SizeType.Percent, 100));
        top.ColumnStyles.Add(new(SizeType.AutoSize));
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
        language.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        language.Width = 130;
        // The logs button shows when either a log or a log error was supplied, so a failure to
        // open the log can still be reached.
        logs.Visible = log is not null || logError is not null;
        top.Controls.Add(language, 3, 0); top.Controls.Add(logs, 4, 0); top.Controls.Add(theme, 5, 0);
        headerControls.AddRange([top, navigation, demoNotice]);
        // The closure captures navigation, a local, so it can be relabeled later without a field;
        // it runs again on every ApplyLanguage.
        languageBindings.Add(() =>
        {
            Text = L("drasato — управление ASIC");
            navigation.Text = L("Toolkits   /   Мониторинг");
            demoNotice.Text = L("Демонстрационные данные");
            language.AccessibleName = L("Язык");
            logs.Text = L("Журналы");
            groupPicker.AccessibleName = L("Группа поиска ASIC");
            scope.Text = L("Диапазоны");
            scan.Text = L("Сканирование диапазонов");
            cancelScan.Text = L("Отмена");
            createGroup.Text = L("Новая");
            renameGroup.Text = L("Переименовать");
            deleteGroup.Text = L("Удалить");
            addRange.Text = L("Добавить диапазон");
            deleteRange.Text = L("Убрать");
            ranges.AccessibleName = L("Диапазоны выбранной группы");
            ranges.Columns["Active"]!.HeaderText = L("Вкл.");
            search.AccessibleName = L("Поиск в таблице");
            search.AccessibleDescription = L("IP, имя, модель или прошивка");
            hints.SetToolTip(search, search.AccessibleDescription);
            statusFilter.AccessibleName = L("Фильтр статуса");
            // SelectedIndex is -1 when nothing is chosen yet, for example on the first run when
            // the list is empty; the clamp turns that into 0, the first entry.
            int filter = Math.Max(0, statusFilter.SelectedIndex);
            // The items are replaced without filtering the grid; ApplyLanguage refreshes the view.
            changingView = true;
            statusFilter.Items.Clear();
            // The six entries keep the same order in every language, so the index saved above
            // still selects the same filter after relabeling.
            statusFilter.Items.AddRange(new[] { "Все статусы", "В работе", "Внимание", "Нет связи", "Нет данных", "Все проблемы" }.Select(L).ToArray());
            statusFilter.SelectedIndex = filter;
            changingView = false;
            resetFilters.Text = L("Сбросить");
            exceptions.AccessibleName = L("Проблемные ASIC");
            reboot.Text = L("Перезагрузить");
            stopMining.Text = L("Остановить майнинг");
            remove.Text = L("Вернуть заводскую прошивку");
            stockWebLogin.Text = L("Веб-доступ");
            firmwareProgress.AccessibleName = L("Прогресс операции прошивки");
            monitorProgress.AccessibleName = L("Сканирование / автообновление");
        });

        // Columns: group picker fixed at 165 pixels, scope button sized to its text, scope text
        // taking the spare width, then cancel and scan at the right.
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
        // This is only the starting name; the language binding sets the translated one.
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
        // The pane column starts at the minimum pane width and is kept as a local so
        // BindFooterLayout can widen it later.
        ColumnStyle paneWidth = new(SizeType.Absolute, MinimumActionPaneWidth);
        content.ColumnStyles.Add(paneWidth);
        content.Controls.Add(BuildInventory(), 0, 0);
        Control devicePane = BuildDevicePanel();
        content.Controls.Add(devicePane, 1, 0);

        TableLayoutPanel footer = new()
        {
            Dock = DockStyle.Fill, ColumnCount = 6, Margin = Padding.Empty, Padding = new(13, 0, 10, 0)
        };
        // Kept in a local variable so that the same ColumnStyle instance can be passed to
        // BindFooterLayout and adjusted later.
        ColumnStyle scanTimeWidth = new(SizeType.Absolute, 147);
        footer.ColumnStyles.Add(scanTimeWidth);
        footer.ColumnStyles.Add(new(SizeType.Percent, 100));
        // This column starts at zero width for the firmware progress bar. BindFooterLayout
        // resizes it when the progress bar's visibility changes, and the scan-time column with
        // the clock text and on DPI change.
        footer.ColumnStyles.Add(new(SizeType.Absolute, 0));
        footer.ColumnStyles.Add(new(SizeType.AutoSize));
        footer.ColumnStyles.Add(new(SizeType.AutoSize));
        // The selection count cell at the far right is fixed at 215 pixels.
        footer.ColumnStyles.Add(new(SizeType.Absolute, 215));
        footer.Controls.Add(scanTime, 0, 0);
        footer.Controls.Add(result, 1, 0);
        firmwareProgress.Margin = new(0, 9, 10, 9);
        firmwareProgress.Visible = false;
        footer.Controls.Add(firmwareProgress, 2, 0);
        refreshStatus.AutoSize = true;
        footer.Controls.Add(refreshStatus, 3, 0);
        monitorProgress.Width = 120;
        footer.Controls.Add(monitorProgress, 4, 0);
        footer.Controls.Add(selectionCount, 5, 0);
        // Called after every footer cell is added, so the binding sees the complete footer and the
        // device pane it sizes against.
        BindFooterLayout(paneWidth, devicePane, scanTimeWidth, footer);
        headerControls.AddRange([footer, scanTime, result, selectionCount, refreshStatus]);

        // The order of these calls matches the row styles above: header, filter bar, content,
        // footer.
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
        // Both heights go through LogicalToDeviceUnits, so they grow with DPI; at 150% the 58 and
        // 82 logical pixels become 87 and 123 device pixels.
        panel.RowStyles.Add(new(SizeType.Absolute, statusStrip.LogicalToDeviceUnits(58)));
        panel.RowStyles.Add(new(SizeType.Absolute, networkMap.LogicalToDeviceUnits(82)));
        // The filter row height is left unset at this point. BindFilterLayout sets it from the
        // reset button and places the filters again on resize and on DPI change.
        RowStyle filterRow = new(SizeType.Absolute);
        panel.RowStyles.Add(filterRow);
        panel.RowStyles.Add(new(SizeType.Percent, 100));
        // The name lets the panel be found by lookup; its four children are placed by
        // BindFilterLayout and not by docking.
        Panel tools = new() { Name = "tableFilters", Dock = DockStyle.Fill, Margin = new(0, 5, 0, 0) };

        inventory.Font = new(Font.FontFamily, 10F, FontStyle.Bold);
        inventory.AutoEllipsis = true;

        foreach (Control control in new Control[] { inventory, search, statusFilter,resetFilters })
        {
            // Docking is turned off so that BindFilterLayout can position these controls
            // itself. With Dock still set, the panel would override the positions it computes.
            control.Dock = DockStyle.None;
        }
        // The children are added only after their docking is cleared, so the panel never docks
        // them.
        tools.Controls.AddRange([inventory, search, statusFilter, resetFilters]);
        surfaces.Add(tools);
        BindFilterLayout(tools, filterRow);
        panel.Controls.Add(statusStrip, 0, 0);
        panel.Controls.Add(networkMap, 0, 1);
        panel.Controls.Add(tools, 0, 2);
        // The device grid sits in the percent row and gets the height the other three rows leave.
        panel.Controls.Add(devices, 0, 3);
        return panel;
    }

    private Control BuildDevicePanel()
    {
        // Eight rows, top to bottom: identity block, web login link, issue heading, issue list,
        // command target, reboot and stop pair, install, remove.
        TableLayoutPanel panel = new()
        {
            Name = "devicePane", Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8,
            Margin = Padding.Empty, Padding = new(10, 6, 10, 5)
        };
        panel.ColumnStyles.Add(new(SizeType.Percent, 100));
        // Rows 0 to 2 size to their content: identity, web login link and issue heading.
        for (int row = 0; row < 3; row++) panel.RowStyles.Add(new(SizeType.AutoSize));
        panel.RowStyles.Add(new(SizeType.Percent, 100));
        // Rows 4 to 7 hold the command target and the action buttons and size to their content.
        // Row 3, the issue list, takes all the remaining height.
        for (int row = 0; row < 4; row++) panel.RowStyles.Add(new(SizeType.AutoSize));
        surfaces.Add(panel);

        Label section = Caption("Устройство");
        // Setting ForeColor to Color.Empty drops any colour Caption gave the label, so it takes
        // its parent's colour; the bold font is made from the form's own font.
        section.Font = new(Font, FontStyle.Bold); section.ForeColor = Color.Empty;
        languageBindings.Add(() => section.Text = L("Устройство"));
        targetLabel.Font = new(Font.FontFamily, 15F, FontStyle.Bold);
        deviceState.Font = new(Font.FontFamily, 9F, FontStyle.Bold);
        // The two labels share one font object.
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
        // Two equal 50% columns give the hashrate and temperature tiles the same width.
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
        // Rows are at least 20 pixels high, or the font height plus 5 when larger: a 15-pixel font
        // gives 20, a 17-pixel font gives 22.
        exceptions.ItemHeight = Math.Max(20, exceptions.Font.Height + 5);
        // With OwnerDrawFixed set, the list box draws no items itself, so without this handler the
        // issue list would stay blank.
        exceptions.DrawItem += DrawIssue;
        // The four command buttons fill their cells, so the pair and the two single buttons line
        // up across the pane width.
        reboot.Dock = stopMining.Dock = install.Dock = remove.Dock = DockStyle.Fill;
        commandTarget.AutoSize = true;
        panel.Controls.Add(identity, 0, 0); panel.Controls.Add(stockWebLogin, 0, 1);
        panel.Controls.Add(exceptionHeading, 0, 2); panel.Controls.Add(exceptions, 0, 3);
        panel.Controls.Add(commandTarget, 0, 4);
        panel.Controls.Add(ButtonPair(reboot, stopMining), 0, 5);
        panel.Controls.Add(install, 0, 6); panel.Controls.Add(remove, 0, 7);
        return panel;
    }

    /// <summary>
    /// Builds a tile with a small caption over a bold 12-point value label; the value label is a
    /// form field, so callers keep updating it after the tile is built.
    /// </summary>
    private Control Metric(string title, Label value)
    {
        TableLayoutPanel metric = new()
        {
            AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 1,
            Margin = new(2), Padding = new(5, 1, 4, 1)
        };
        metric.ColumnStyles.Add(new(SizeType.Percent, 100));
        Label caption = Caption(title);
        // The closure captures the original title, so each relabel translates from the source text
        // and not from the text shown at that moment.
        languageBindings.Add(() => caption.Text = L(title));
        caption.AutoSize = true; caption.Font = new(Font.FontFamily, 9F);
        caption.ForeColor = Color.Empty;
        value.AutoSize = true; value.Font = new(Font.FontFamily, 12F, FontStyle.Bold);
        metric.Controls.Add(caption, 0, 0); metric.Controls.Add(value, 0, 1);
        // Each tile is recorded here as it is built; the logo is the only other entry.
        metricSurfaces.Add(metric);
        return metric;
    }

    /// <summary>
    /// Puts two buttons side by side in one auto-sized row; it touches no form state, which is why
    /// it can be static.
    /// </summary>
    private static Control ButtonPair(Button first, Button second)
    {
        TableLayoutPanel panel = new()
        {
            AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty
        };
        // The first button gets 45% and the second 55%, the shares BindFooterLayout sizes the pane by.
        panel.ColumnStyles.Add(new(SizeType.Percent, 45));
        panel.ColumnStyles.Add(new(SizeType.Percent, 55));
        panel.Controls.Add(first, 0, 0); panel.Controls.Add(second, 1, 0);
        return panel;
    }

    private void ChangeLanguage(string code)
    {
        // Choosing the current language again does nothing: no relabel, no message and no save.
        if (code == ToolkitLanguage.CurrentCode) return;
        ToolkitLanguage.Set(code);
        ApplyLanguage();
        SetResult(L("Язык изменён."));
        // Smoke and demo-only runs keep the saved choice as it is, like the groups.
        if (!persist) return;
        // Only IO and access errors from saving are caught and shown in the footer; the language
        // stays switched either way, and any other exception propagates.
        try { FleetPreferences.SaveLanguage(ToolkitLanguage.CurrentCode); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { SetResult(F("Не удалось сохранить язык: {0}", exception.Message)); }
    }

    /// <summary>Relabels every control in the current language and keeps the selected device.</summary>
    private void ApplyLanguage()
    {
        // The bindings run first, so the steps after them already work with the new labels and the
        // rebuilt status filter items.
        foreach (Action bind in languageBindings) bind();
        // Single throws unless exactly one listed language has the current code.
        language.SelectedItem = ToolkitLanguage.Languages.Single(option => option.Code == ToolkitLanguage.CurrentCode);
        statusStrip.RefreshLanguage();
        // While the progress bar is visible the scan or refresh counts stay in place; otherwise
        // the status is cleared in demo mode or shows the auto-refresh period.
        if (!monitorProgress.Visible) SetRefreshStatus(inDemo ? "" : L("Автообновление каждые 15 с"));
        // The theme is applied again after the relabel, with the dark or light choice left
        // unchanged.
        SetTheme(darkTheme);
        UpdateScopeText();
        RefreshMonitoringSummary();
        UpdateControls();
        devices.Invalidate();
    }

    private void SetRefreshStatus(string text)
    {
        refreshStatus.Text = text;
        // The accessible description mirrors the visible text, so screen readers announce the same
        // status.
        refreshStatus.AccessibleDescription = text;
    }

    /// <summary>Restyles the window once its controls exist, and again when the DPI changes.</summary>
    private void UpdateMonitoringTheme() => SetTheme(darkTheme);

    private void ShowMonitorProgress(string format, int done, int total, int found)
    {
        // Value is reset before Maximum changes because WinForms throws when Value falls outside
        // Minimum to Maximum; lowering Maximum under an old, larger Value would otherwise risk
        // that.
        monitorProgress.Value = 0;
        // Maximum is at least 1, so a total of 0 still gives a valid bar: with total 0 and done 0,
        // Value ends at 0 of 1.
        monitorProgress.Maximum = Math.Max(1, total);
        // done is capped at the maximum: done 5 with total 3 shows a full bar of 3, while the
        // status text still receives the raw 5, 3 and found counts.
        monitorProgress.Value = Math.Min(done, monitorProgress.Maximum);
        monitorProgress.Visible = true;
        SetRefreshStatus(F(format, done, total, found));
    }

    /// <summary>
    /// The smoke fixture reads no control board through a stock web login, so a probe that found
    /// a device has nothing more to wait for.
    /// </summary>
    private static class StockControllerReadSmokeFixture
    {
        /// <summary>
        /// Returns a completed task at once and ignores both arguments, so a caller that awaits it
        /// continues without delay.
        /// </summary>
        public static Task CompletedAsync(string ip, FleetDevice device) => Task.CompletedTask;
    }
}
