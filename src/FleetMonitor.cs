namespace Toolkit720;

/// <summary>Normalized board counterparts for one host.</summary>
public sealed record FleetBoard(int Index, string? Model, int? DetectedChips, int? ExpectedChips, IReadOnlyList<double> PcbTemperatures, IReadOnlyList<double> ChipTemperatures, string Status);

/// <summary>Raw fan counterpart for one host.</summary>
public sealed record FleetFan(int Index, double? Rpm, string? Status = null);

/// <summary>Normalized pool counterpart.</summary>
public sealed record FleetPool(int? Index, string? Url, string? Worker, string? Status, bool? Active)
{
    /// <summary>False for the firmware's own pools, which must not take an operator's numbered slot.</summary>
    public bool IsUserPool { get; init; } = true;
}
