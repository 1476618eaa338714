using System.Globalization;

namespace Toolkit720;

/// <summary>
/// The fleet by address: a tile per range, the enabled ranges first and then a /24 for each device
/// outside them, with a point per device coloured by its status. A click on a point selects the
/// device, a click elsewhere on a tile selects or clears the range.
/// </summary>
internal sealed partial class MonitorNetworkMap : Control
{
    private sealed record Tile(string Key, string Caption, Rectangle Bounds, MonitorDevice[] Devices, List<(Rectangle Bounds, MonitorDevice Device)> Points);

    private readonly ToolTip hint = new();
    private MonitorPalette palette = MonitorPalette.Light;
    private MonitorDevice[] devices = [];
    private List<MonitorRange> ranges = [];
    private string? selectedRange, selectedIp, hinted;
    private List<Tile> tiles = [];
    private int hiddenTiles, focusedTile;

    public MonitorNetworkMap()
    {
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
        Size = new Size(800, 82);
        Margin = Padding.Empty;
        TabStop = true;
        AccessibleRole = AccessibleRole.Grouping;
    }

    public event Action<string?>? RangeSelected;
    public event Action<string>? DeviceSelected;

    /// <summary>Devices that stand in a tile.</summary>
    public int MappedDevices => tiles.Sum(tile => tile.Devices.Length);

    /// <summary>Points drawn; a tile too small for its devices draws the first ones by address.</summary>
    public int VisiblePoints => tiles.Sum(tile => tile.Points.Count);

    public void SetData(MonitorDevice[] devices, string? selectedRange, string? selectedIp, List<MonitorRange> ranges)
    {
        this.devices = devices;
        this.selectedRange = selectedRange;
        this.selectedIp = selectedIp;
        this.ranges = [.. ranges];
        AccessibleName = ToolkitLanguage.T("Карта сети");
        AccessibleDescription = ToolkitLanguage.T("Выбор диапазона: клавиши со стрелками и Enter. Все диапазоны: клавиша меню.");
        Arrange();
        Invalidate();
    }

    public void ApplyPalette(MonitorPalette value)
    {
        palette = value;
        BackColor = value.Background;
        Invalidate();
    }

    /// <summary>The /24 that holds the address, or null for text that is no IPv4 address.</summary>
    public static string? RangeFor(string ip) =>
        TryAddress(ip, out uint address) ? $"{address >> 24}.{(address >> 16) & 255}.{(address >> 8) & 255}.0/24" : null;

    /// <summary>Reads a dotted quad of decimal numbers 0–255, with no leading zeros or spaces.</summary>
    public static bool TryAddress(string text, out uint address)
    {
        address = 0;
        string[] parts = text.Split('.');
        if (parts.Length != 4) return false;
        foreach (string part in parts)
        {
            if (part.Length is 0 or > 3 || part.Length > 1 && part[0] == '0' || part.Any(c => c is < '0' or > '9')) return false;
            int value = int.Parse(part, CultureInfo.InvariantCulture);
            if (value > 255) return false;
            address = address << 8 | (uint)value;
        }
        return true;
    }

    private int Px(int value) => value * DeviceDpi / 96;

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Arrange();
    }

    /// <summary>Places the tiles side by side, each at least 150 px wide, and the points in rows inside them.</summary>
    private void Arrange()
    {
        var members = new Dictionary<string, List<MonitorDevice>>();
        var entries = ranges.Select(range => (range.Key, range.Caption, range.Start)).ToList();
        foreach (MonitorDevice device in devices.Where(device => TryAddress(device.Ip, out _)).OrderBy(device => { TryAddress(device.Ip, out uint value); return value; }))
        {
            string key = ranges.FirstOrDefault(range => range.Contains(device.Ip))?.Key ?? RangeFor(device.Ip)!;
            if (!members.TryGetValue(key, out var list))
            {
                members[key] = list = [];
                if (!ranges.Any(range => range.Key == key)) { TryAddress(device.Ip, out uint start); entries.Add((key, key, start & 0xffffff00)); }
            }
            list.Add(device);
        }
        var ordered = entries.OrderBy(item => ranges.Any(range => range.Key == item.Key) ? 0 : 1).ThenBy(item => item.Start).ToList();
        int gap = Px(6), width = ClientSize.Width, fit = Math.Max(1, (width + gap) / (Px(150) + gap));
        hiddenTiles = ordered.Count > fit ? ordered.Count - (fit - 1) : 0;
        var shown = hiddenTiles > 0 ? ordered.Take(fit - 1).ToList() : ordered;
        int slots = shown.Count + (hiddenTiles > 0 ? 1 : 0);
        tiles = [];
        for (int index = 0; index < shown.Count; index++)
        {
            var bounds = new Rectangle(index * width / Math.Max(1, slots), 0, width / Math.Max(1, slots) - gap, ClientSize.Height - Px(5));
            MonitorDevice[] inside = members.TryGetValue(shown[index].Key, out var list) ? [.. list] : [];
            int pitch = Px(7), top = bounds.Top + Font.Height + Px(6), columns = Math.Max(0, (bounds.Width - Px(12)) / pitch);
            int capacity = columns * Math.Max(0, (bounds.Bottom - Px(4) - top) / pitch);
            var points = inside.Take(capacity).Select((device, slot) => (new Rectangle(bounds.Left + Px(6) + slot % columns * pitch,
                top + slot / columns * pitch, Px(5), Px(5)), device)).ToList();
            tiles.Add(new Tile(shown[index].Key, shown[index].Caption, bounds, inside, points));
        }
        focusedTile = Math.Min(focusedTile, Math.Max(0, tiles.Count - 1));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics graphics = e.Graphics;
        const TextFormatFlags line = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
        if (tiles.Count == 0)
        {
            TextRenderer.DrawText(graphics, ToolkitLanguage.T(ranges.Count == 0 && devices.Length == 0 ? "Нет включённых диапазонов" : "ASIC ещё не найдены"),
                Font, ClientRectangle, palette.Muted, line | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }
        for (int index = 0; index < tiles.Count; index++)
        {
            Tile tile = tiles[index];
            bool chosen = tile.Key == selectedRange;
            using (var fill = new SolidBrush(chosen ? palette.Selection : palette.Surface)) graphics.FillRectangle(fill, tile.Bounds);
            using (var border = new Pen(chosen ? palette.Accent : palette.Border, chosen ? Px(2) : 1))
                graphics.DrawRectangle(border, tile.Bounds.X, tile.Bounds.Y, tile.Bounds.Width - 1, tile.Bounds.Height - 1);
            if (Focused && index == focusedTile) ControlPaint.DrawFocusRectangle(graphics, Rectangle.Inflate(tile.Bounds, -Px(2), -Px(2)));
            int issues = tile.Devices.Count(device => device.Status is MonitorStatus.Warning or MonitorStatus.Offline);
            var header = new Rectangle(tile.Bounds.Left + Px(6), tile.Bounds.Top + Px(3), tile.Bounds.Width - Px(12), Font.Height);
            string count = issues > 0 ? ToolkitLanguage.F("{0} пробл.", issues) : tile.Devices.Length.ToString("N0", ToolkitLanguage.Culture);
            int countWidth = TextRenderer.MeasureText(graphics, count, Font, Size.Empty, line).Width;
            TextRenderer.DrawText(graphics, tile.Caption, Font, header with { Width = Math.Max(0, header.Width - countWidth - Px(4)) }, palette.Text, line);
            TextRenderer.DrawText(graphics, count, Font, header, issues > 0 ? palette.Warning : palette.Muted, line | TextFormatFlags.Right);
            foreach (var (bounds, device) in tile.Points)
            {
                using var brush = new SolidBrush(palette.StatusColor(device.Status));
                graphics.FillRectangle(brush, bounds);
                if (device.Ip == selectedIp)
                    using (var ring = new Pen(palette.Text, Math.Max(1, Px(1))))
                        graphics.DrawRectangle(ring, Rectangle.Inflate(bounds, Px(1), Px(1)));
            }
        }
        if (hiddenTiles > 0)
        {
            int left = tiles[^1].Bounds.Right + Px(6);
            TextRenderer.DrawText(graphics, ToolkitLanguage.F("+{0} диапаз.", hiddenTiles), Font,
                new Rectangle(left, 0, ClientSize.Width - left, ClientSize.Height), palette.Accent, line | TextFormatFlags.VerticalCenter);
        }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        Focus();
        if (e.Button == MouseButtons.Right) { RangeSelected?.Invoke(null); return; }
        if (tiles.FirstOrDefault(tile => tile.Bounds.Contains(e.Location)) is not { } tile)
        {
            // The "+N" area and the gaps show every range again.
            if (hiddenTiles > 0 || selectedRange is not null) RangeSelected?.Invoke(null);
            return;
        }
        focusedTile = tiles.IndexOf(tile);
        var point = tile.Points.FirstOrDefault(item => Rectangle.Inflate(item.Bounds, Px(1), Px(1)).Contains(e.Location));
        if (point.Device is { } device) DeviceSelected?.Invoke(device.Ip);
        else RangeSelected?.Invoke(tile.Key);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        string? text = null;
        if (tiles.FirstOrDefault(tile => tile.Bounds.Contains(e.Location)) is { } tile)
        {
            var point = tile.Points.FirstOrDefault(item => Rectangle.Inflate(item.Bounds, Px(1), Px(1)).Contains(e.Location));
            text = point.Device is { } device
                ? $"{device.Ip} · {ToolkitLanguage.T(MonitorPalette.StatusText(device.Status))}"
                : ToolkitLanguage.F("{0} — {1:N0} ASIC, {2:N0} пробл.\nНажмите для фильтрации", tile.Caption, tile.Devices.Length,
                    tile.Devices.Count(item => item.Status is MonitorStatus.Warning or MonitorStatus.Offline))
                  + (tile.Points.Count < tile.Devices.Length ? "\n" + ToolkitLanguage.F("Ещё точки: {0} / {1}", tile.Devices.Length - tile.Points.Count, tile.Devices.Length) : "");
        }
        else if (hiddenTiles > 0) text = ToolkitLanguage.T("Открыть все диапазоны");
        if (text == hinted) return;
        hinted = text;
        hint.SetToolTip(this, text);
    }

    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Apps) RangeSelected?.Invoke(null);
        else if (tiles.Count == 0) return;
        else if (e.KeyCode is Keys.Left or Keys.Up) focusedTile = Math.Max(0, focusedTile - 1);
        else if (e.KeyCode is Keys.Right or Keys.Down) focusedTile = Math.Min(tiles.Count - 1, focusedTile + 1);
        else if (e.KeyCode == Keys.Enter) RangeSelected?.Invoke(tiles[focusedTile].Key);
        else return;
        e.Handled = true;
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }

    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    protected override void Dispose(bool disposing)
    {
        if (disposing) hint.Dispose();
        base.Dispose(disposing);
    }
}
