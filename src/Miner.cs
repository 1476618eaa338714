namespace Toolkit720;

/// <summary>
/// One device as read over its TCP 4028 API and, where it has one, its HTTP API: the text columns,
/// the parsed telemetry and the raw sections that the grid and the details show.
/// </summary>
public sealed record Miner(string Ip, string Model, string Firmware, string Hashrate, string Temp, string Status, string Raw)
{
    public FleetTelemetry Live { get; init; } = FleetTelemetry.Empty;
    public Dictionary<string, object?> Metrics { get; init; } = [];
    public IReadOnlyDictionary<string, string> Fields { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<IReadOnlyDictionary<string, string>> Pools { get; init; } = [];
    public IReadOnlyList<IReadOnlyDictionary<string, string>> Devices { get; init; } = [];
}

/// <summary>The state that a row, a map point and the status strip show for one device.</summary>
public enum MonitorStatus
{
    Running,
    Warning,
    Offline,
    Unknown
}

/// <summary>What reading the control board through a stock web login gave.</summary>
public enum StockControllerReadStatus
{
    Unavailable,
    Available,
    Read,
    Rejected,
    Conflicting,
    NotReported
}
