namespace Toolkit720;

internal sealed partial class MainForm : Form
{
  void CheckVisible()
  {
    // Toggles only the rows the filters leave visible. If any visible row is unchecked, all
    // visible rows are checked; otherwise all are unchecked. Checks on hidden rows stay as they
    // were.
    bool check = VisibleDevices().Any(device => !checkedIps.Contains(device.Ip));
    foreach (DataGridViewRow row in devices.Rows)
    {
      FleetDevice device = (FleetDevice)row.Tag!;
      if (check) checkedIps.Add(device.Ip); else checkedIps.Remove(device.Ip);
      row.Cells[SelectColumn].Value = check;
    }
    UpdateControls();
  }
  IEnumerable<FleetDevice> VisibleDevices() => devices.Rows.Cast<DataGridViewRow>().Select(row => (FleetDevice)row.Tag!);
  FleetDevice[] CommandTargets()
  {
    // Checked IPs take priority over the single selection. Checked devices hidden by filters are
    // left out, so commands never reach a row the user cannot see.
    if (checkedIps.Count > 0)
      return VisibleDevices().Where(target => checkedIps.Contains(target.Ip)).ToArray();
    return selected is { } target ? [target] : [];
  }
  void UpdateCommandControls(bool available)
  {
    FleetDevice[] targets = CommandTargets();
    bool explicitSelection = checkedIps.Count > 0;
    int visibleSelected = explicitSelection ? targets.Length : 0;
    // Counts checks that the filters hide. For example, 5 checked with 3 visible gives "скрыто:
    // 2".
    int hidden = checkedIps.Count - visibleSelected;
    selectionCount.Text = hidden == 0 ? F("Отмечено: {0}", visibleSelected) : F("Отмечено: {0} · скрыто: {1}", visibleSelected, hidden);
    // The header glyph shows none, all or some of the visible rows checked.
    devices.Columns[SelectColumn].HeaderText = visibleSelected == 0 ? "□" : visibleSelected == devices.Rows.Count ? "☑" : "◩";
    // A command is enabled only if every target supports it. One incompatible or unreachable
    // device disables it for the whole set.
    bool rebootAvailable = targets.Length > 0 && targets.All(target => CanExecute(target, DeviceAction.Reboot));
    bool stopAvailable = targets.Length > 0 && targets.All(target => CanExecute(target, DeviceAction.StopMining));
    reboot.Enabled = available && rebootAvailable;
    stopMining.Enabled = available && stopAvailable;
    bool partial = visibleSelected > 0 && (!rebootAvailable || !stopAvailable);
    // With no targets but some checks, every checked device is filtered out, so the user is asked
    // to reset the filters.
    commandTarget.Text = targets.Length == 0 ? explicitSelection ? L("Сбросьте фильтры: отметки скрыты") : "" :
                           partial ? F("Отмечено: {0} · не все доступны", visibleSelected) :
                           targets.Length == 1 ? F("Команды для: {0}", targets[0].Ip) : F("Команды для отмеченных: {0}", visibleSelected);
    string accessible = partial ? L("Снимите отметки с недоступных или несовместимых ASIC") : visibleSelected > 0 ? L("Только отмеченные ASIC, видимые в таблице.") : "";
    commandTarget.Visible = commandTarget.Text.Length > 0;
    commandTarget.AccessibleDescription = accessible;
    reboot.AccessibleDescription = stopMining.AccessibleDescription = commandTarget.Text;
    hints.SetToolTip(commandTarget, accessible);
  }
  void UpdateControls()
  {
    // A scan is running exactly while scanCancellation is non-null. The dereference in
    // cancelScan.Enabled relies on this.
    bool busy = scanCancellation is not null;
    bool enabled = !busy && !runningAction;
    language.Enabled = enabled;
    groupPicker.Enabled = !inDemo && enabled;
    renameGroup.Enabled = scope.Enabled = ranges.Enabled = !inDemo && enabled;
    // The device grid, issue list and map stay usable during a scan and lock only while a device
    // action runs.
    devices.Enabled = !runningAction;
    exceptions.Enabled = networkMap.Enabled = !runningAction;
    // Caps the number of groups at 64 and the number of ranges at 128.
    createGroup.Enabled = enabled && groups.Count < FleetPreferences.MaxGroups;
    addRange.Enabled = enabled && ranges.Rows.Count < FleetPreferences.MaxRangesPerGroup;
    deleteRange.Enabled = enabled && ranges.CurrentCell is not null;
    // At least one group always remains, because the dialogs index groups[activeGroup].
    deleteGroup.Enabled = enabled && groups.Count > 1;
    scan.Enabled = enabled && !inDemo && discover is not null;
    cancelScan.Visible = busy;
    cancelScan.Enabled = busy && !scanCancellation!.IsCancellationRequested;
    demoNotice.Visible = inDemo;
    inventory.Text = devices.Rows.Count == fleet.Count ? F("Устройства  {0:N0}", fleet.Count) : F("Устройства  {0:N0} / {1:N0}", devices.Rows.Count, fleet.Count);
    inventory.AccessibleDescription = inventory.Text;
    UpdateCommandControls(enabled);
    stockWebLogin.Visible = persist && selected is not null && CanSetStockWebLogin(selected);
    stockWebLogin.Enabled = enabled;
    string boardReadStatus = selected?.BoardRead switch
    {
      StockControllerReadStatus.Rejected => L("ASIC отклонил данные входа. Проверьте логин и пароль."),
      StockControllerReadStatus.NotReported => L("ASIC не сообщил тип контрольной платы."),
      StockControllerReadStatus.Conflicting => L("ASIC сообщил противоречивые данные о плате."),
      StockControllerReadStatus.Unavailable => L("Не удалось прочитать плату через веб-интерфейс ASIC."),
      _ => L("Данные веб-интерфейса этого ASIC для чтения платы")
    };
    stockWebLogin.AccessibleDescription = boardReadStatus;
    hints.SetToolTip(stockWebLogin, boardReadStatus);
    bool installAvailable = selected is not null && CanExecute(selected, DeviceAction.InstallFirmware);
    bool restoreAvailable = selected is not null && CanExecute(selected, DeviceAction.RestoreStock);
    install.Text = L("Установить прошивку");
    install.Visible = installAvailable;
    install.Enabled = enabled && installAvailable;
    // Restore takes the button slot whenever install is unavailable. Whether it is enabled depends
    // separately on RestoreStock being allowed.
    remove.Visible = !installAvailable;
    remove.Enabled = enabled && restoreAvailable;
    logs.Enabled = enabled;
    targetLabel.Text = selected?.Ip ?? L("Не выбрано");
    deviceModel.Text = selected is null ? L("Выберите строку или IP на карте.") : FleetTelemetry.ShortModel(selected.Model);
    deviceState.Text = selected is null ? "" : StatusMarker(selected.Status) + selected.StateText;
    deviceState.ForeColor = selected is null ? palette.Text : palette.StatusColor(selected.Status);
    deviceRate.Text = FormatRate(selected?.Live.CurrentThs);
    deviceTemp.Text = FormatTemperature(selected?.Live.TempMax);
    // The temperature turns to the warning colour at 80 °C or more. A null reading never matches
    // the pattern.
    deviceTemp.ForeColor = selected?.Live.TempMax is >= 80 ? palette.Warning : palette.Text;
    deviceMeta.Text = selected is null ? "—" : Display(selected.Firmware) + "  ·  " + RangeCaption(selected.Ip) + "\r\n" + F("Ответ: {0:HH:mm:ss}", selected.LastResponse);
    exceptions.Invalidate();
    hints.SetToolTip(deviceModel, selected is null ? "" : Display(selected.Live.Name));
    hints.SetToolTip(deviceRate, F("Средний хешрейт: {0}", FormatRate(selected?.Live.AverageThs)));
    hints.SetToolTip(install, L("Первая установка на совместимую заводскую прошивку."));
  }
  static bool IsIssue(FleetDevice target) => target.Status is MonitorStatus.Warning or MonitorStatus.Offline;
  void RefreshMonitoringSummary()
  {
    int running = fleet.Values.Count(target => target.Status == MonitorStatus.Running);
    int warning = fleet.Values.Count(target => target.Status == MonitorStatus.Warning);
    int offline = fleet.Values.Count(target => target.Status == MonitorStatus.Offline);
    // Offline devices and devices without a current rate are excluded from the fleet total. Totals
    // of 1000 TH/s or more are shown in PH/s, so 1500 becomes "1.5 PH/s". With no rates at all it
    // shows "—".
    double[] rates = fleet.Values.Where(target => !target.Offline)
      .Select(target => target.Live.CurrentThs).OfType<double>().ToArray();
    double total = rates.Sum();
    string aggregateRate = rates.Length == 0 ? "—" :
      total >= 1000 ? F("{0:N1} PH/s", total / 1000) : FormatRate(total);
    MonitorStatus? selectedStatus = statusFilter.SelectedIndex >= 0 ? FilterStatuses[statusFilter.SelectedIndex] : null;
    // Devices in any other status are counted as the remainder of the fleet.
    statusStrip.SetData(running, warning, offline, fleet.Count - running - warning - offline, aggregateRate, selectedStatus);
    UpdateExceptionHeading(warning, offline);
    // Offline devices come first, because false sorts before true. Then the hottest come first,
    // with no reading last, and then devices are ordered by IP.
    object[] issues = fleet.Values.Where(IsIssue)
      .OrderBy(target => target.Status != MonitorStatus.Offline)
      .ThenByDescending(target => target.Live.TempMax)
      .ThenBy(target => IpOrder(target.Ip))
      .Select(target => new Issue(target)).ToArray();
    // Batches the refill into a single repaint.
    exceptions.BeginUpdate();
    exceptions.Items.Clear();
    exceptions.Items.AddRange(issues);
    exceptions.EndUpdate();
    scanTime.Text = lastScan is { } moment ? F("Обход: {0:HH:mm:ss}", moment) : L("Обход: —");
    UpdateNetworkMap();
  }
  void UpdateExceptionHeading(int warning, int offline) =>
    exceptionHeading.Text = darkTheme ?
      F("Проблемы: {0:N0}\r\nНет связи: {1:N0}  ·  Внимание: {2:N0}", warning + offline, offline, warning) :
      F("Проблемы в парке    {0:N0}", warning + offline);
  void UpdateNetworkMap() =>
    networkMap.SetData(fleet.Values.Select(target => new MonitorDevice(target.Ip, target.Status)).ToArray(), selectedRange, selected?.Ip, mapRanges);
  void UpdateScope()
  {
    // In demo mode the existing mapRanges are kept as they are.
    if (inDemo) return;
    mapRanges = [];
    foreach (DataGridViewRow row in ranges.Rows)
    {
      // Only ranges with the enabled box checked and non-blank text are used. Text that Expand
      // rejects with ArgumentException is skipped.
      if (!Equals(row.Cells[0].Value, true) || row.Cells[1].Value is not string text || string.IsNullOrWhiteSpace(text)) continue;
      try { var expanded = Validation.Expand(text); AddMapRange(expanded[0], expanded[^1]); }
      catch (ArgumentException) { }
    }
    // The selected range is dropped only when no defined range and no known device matches it.
    if (selectedRange is not null && !mapRanges.Any(range => range.Key == selectedRange) &&
        !fleet.Values.Any(target => IsInRange(target.Ip))) selectedRange = null;
    UpdateScopeText();
  }
  void AddMapRange(string first, string last)
  {
    // The key is the single IP or "first-last". A duplicate key is not added a second time.
    string identity = first == last ? first : first + "-" + last;
    if (!mapRanges.Any(range => range.Key == identity)) mapRanges.Add(new MonitorRange(identity, FormatRange(first, last), IpOrder(first), IpOrder(last)));
  }
  void UpdateScopeText()
  {
    // Shows at most two captions plus "+N" for the rest. The tooltip lists them all.
    scopeText.Text = mapRanges.Count == 0 ? L("Нет включённых диапазонов") :
      string.Join("     ", mapRanges.Take(2).Select(range => range.Caption)) + (mapRanges.Count > 2 ? $"     +{mapRanges.Count - 2}" : "");
    hints.SetToolTip(scopeText, string.Join(Environment.NewLine, mapRanges.Select(range => range.Caption)));
    UpdateNetworkMap();
  }
  static string FormatRange(string first, string last)
  {
    if (first == last) return first;
    string left = first[..first.LastIndexOf('.')], right = last[..last.LastIndexOf('.')];
    return left == right ? left + "–" + last[(last.LastIndexOf('.') + 1)..] : first + " – " + last;
  }
  string RangeCaption(string ip)
  {
    // Falls back to the map's own range lookup, then to "—".
    return mapRanges.FirstOrDefault(range => range.Contains(ip))?.Caption ?? MonitorNetworkMap.RangeFor(ip) ?? "—";
  }
  void EditScope()
  {
    using Form editor = CreateMonitorDialog("rangesDialog", F("drasato — диапазоны · {0}", groups[activeGroup].Name));
    editor.AutoSize = false;
    editor.ClientSize = new Size(560, 360);
    TableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(12) };
    layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    Button done = MakeButton(L("Готово"), true);
    done.DialogResult = DialogResult.OK;
    // Esc also triggers done, so closing the dialog always saves.
    editor.CancelButton = done;
    // These buttons and the ranges grid belong to the main form. The finally block takes them out
    // again before the using disposes the dialog and its child controls.
    FlowLayoutPanel groupBar = Bar(createGroup, renameGroup, deleteGroup);
    FlowLayoutPanel rangeBar = Bar(addRange, deleteRange, done);
    Label caption = Caption(F("IP или диапазон IP-IP · для группы «{0}»", groups[activeGroup].Name));
    caption.AutoSize = true;
    caption.ForeColor = palette.Text;
    layout.Controls.Add(groupBar, 0, 0);
    layout.Controls.Add(caption, 0, 1);
    layout.Controls.Add(ranges, 0, 2);
    layout.Controls.Add(rangeBar, 0, 3);
    editor.Controls.Add(layout);
    StyleButton(done, true);
    // Keeps the caption in step with the group. The handler is removed in finally so the disposed
    // label is never touched.
    EventHandler onSelection = (_, _) => caption.Text = F("IP или диапазон IP-IP · для группы «{0}»", groups[activeGroup].Name);
    groupPicker.SelectedIndexChanged += onSelection;
    try { ShowMonitorDialog(editor); }
    finally
    {
      groupPicker.SelectedIndexChanged -= onSelection;
      // Commits a cell still being edited so that SaveGroupRanges sees it.
      ranges.EndEdit();
      SaveGroupRanges();
      layout.Controls.Remove(ranges);
      foreach (Button button in new[] { createGroup, renameGroup, deleteGroup }) groupBar.Controls.Remove(button);
      foreach (Button button in new[] { addRange, deleteRange }) rangeBar.Controls.Remove(button);
      UpdateScope();
      ApplyFilters();
    }
  }
  void SetTheme(bool dark)
  {
    darkTheme = dark;
    palette = dark ? MonitorPalette.Dark : MonitorPalette.Light;
    theme.Text = L(dark ? "Тема: тёмная" : "Тема: светлая");
    BackColor = palette.Background;
    ForeColor = palette.Text;
    foreach (Control surface in surfaces)
    {
      surface.BackColor = palette.Surface;
      surface.ForeColor = palette.Text;
    }
    foreach (Control header in headerControls)
    {
      header.BackColor = palette.Header;
      header.ForeColor = palette.HeaderText;
    }
    foreach (Control metricSurface in metricSurfaces)
    {
      metricSurface.BackColor = metricSurface is Label ? palette.Primary : palette.AccentSurface;
      metricSurface.ForeColor = metricSurface is Label ? palette.PrimaryText : palette.Text;
    }
    foreach (Label label in new[] { scopeText, targetLabel, deviceModel, deviceMeta, inventory, commandTarget, exceptionHeading })
      label.ForeColor = palette.Text;
    foreach (Control control in new Control[] { groupPicker, search, statusFilter, exceptions })
    {
      control.BackColor = palette.Surface;
      control.ForeColor = palette.Text;
    }
    foreach (Button button in new[] { createGroup, renameGroup, deleteGroup, addRange, deleteRange, scan, cancelScan,
      scope, resetFilters, theme, install, remove, reboot, stopMining, logs })
      StyleButton(button, button == scan);
    language.BackColor = palette.Surface;
    language.ForeColor = palette.Text;
    stockWebLogin.ActiveLinkColor = stockWebLogin.VisitedLinkColor = stockWebLogin.LinkColor = palette.Accent;
    foreach (DataGridView grid in new[] { devices, ranges })
    {
      grid.BackgroundColor = palette.Surface;
      grid.GridColor = palette.Border;
      // Each style is copied from the existing one so that properties not set here are kept.
      grid.DefaultCellStyle = new DataGridViewCellStyle(grid.DefaultCellStyle) { BackColor = palette.Surface, ForeColor = palette.Text, SelectionBackColor = palette.Selection, SelectionForeColor = palette.Text };
      grid.RowsDefaultCellStyle = new DataGridViewCellStyle(grid.RowsDefaultCellStyle) { BackColor = palette.Surface, ForeColor = palette.Text, SelectionBackColor = palette.Selection, SelectionForeColor = palette.Text };
      grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle(grid.AlternatingRowsDefaultCellStyle) { BackColor = palette.Alternate, ForeColor = palette.Text, SelectionBackColor = palette.Selection, SelectionForeColor = palette.Text };
      grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle(grid.ColumnHeadersDefaultCellStyle) { BackColor = palette.Alternate, ForeColor = palette.Text, SelectionBackColor = palette.Selection, SelectionForeColor = palette.Text };
      grid.Invalidate();
    }
    devices.BorderStyle = BorderStyle.None;
    devices.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
    if (devices.Columns["Ip"] is DataGridViewLinkColumn link)
      link.ActiveLinkColor = link.LinkColor = palette.Accent;
    networkMap.ApplyPalette(palette);
    statusStrip.ApplyPalette(palette);
    deviceState.ForeColor = selected is null ? palette.Text : palette.StatusColor(selected.Status);
    deviceTemp.ForeColor = selected?.Live.TempMax is >= 80 ? palette.Warning : palette.Text;
    deviceRate.ForeColor = palette.Text;
    exceptions.Invalidate();
    // The list holds only warning and offline devices, so every entry that is not offline counts
    // as a warning.
    int offline = exceptions.Items.OfType<Issue>().Count(issue => issue.Device.Offline);
    UpdateExceptionHeading(exceptions.Items.Count - offline, offline);
  }
  void StyleButton(Button button, bool primary = false)
  {
    // Only MonitorButton instances are restyled. Other buttons keep their colours.
    if (button is MonitorButton monitorButton)
      monitorButton.ApplyPalette(palette, primary);
  }
  /// <summary>
  /// Null and empty values both show as "—".
  /// </summary>
  static string Display(object? value) => Convert.ToString(value) is { Length: > 0 } text ? text : "—";
  static string FormatRate(double? value) => value is null ? "—" : F("{0:N1} TH/s", value);
  static string FormatTemperature(double? value) => value is null ? "—" : F("{0:N0} °C", value);
  /// <summary>
  /// The value is in seconds: 90061 gives "1д 01:01".
  /// </summary>
  static string FormatUptime(double value) =>
    F("{0:0}д {1:00}:{2:00}", Math.Floor(value / 86400), Math.Floor(value / 3600) % 24, Math.Floor(value / 60) % 60);
}
