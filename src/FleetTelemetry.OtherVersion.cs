/*
 * An immutable snapshot of one machine's hashrate, uptime, board, fan, temperature and pool
 * readings, with every field optional. Its computed properties turn the readings into short
 * display strings, preferring per-board or per-sensor detail, falling back to an aggregate value,
 * and returning null when nothing is known.
 */
using System.Globalization;

namespace Toolkit720;

public sealed record FleetTelemetry
{
    /// <summary>
    /// All readings are null and the lists are empty, so every summary returns null.
    /// </summary>
    public static FleetTelemetry Empty { get; } = new();

    public string? Name { get; init; }
    public double? CurrentThs { get; init; }
    public double? AverageThs { get; init; }
    public double? UptimeSeconds { get; init; }
    public int? BoardCount { get; init; }
    public int? TotalChips { get; init; }
    public double? TempMax { get; init; }
    public double? PcbTempMax { get; init; }
    public double? ChipTempMax { get; init; }
    public IReadOnlyList<FleetBoard> Boards { get; init; } = Array.Empty<FleetBoard>();
    public IReadOnlyList<FleetFan> Fans { get; init; } = Array.Empty<FleetFan>();
    public IReadOnlyList<FleetPool> Pools { get; init; } = Array.Empty<FleetPool>();

    public string? PcbSummary
    {
        get
        {
            // Boards with no model are skipped, and a repeated model appears once.
            var models = Boards.Select(b => b.Model).OfType<string>().Distinct().ToArray();
            if (models.Length > 0)
            {
                return string.Join(" · ", models);
            }
            return BoardCount is { } count ? $"{count} шт." : null;
        }
    }

    public string? ChipSummary
    {
        get
        {
            // A board with an expected count shows "detected/expected", so a missing detected
            // count with 63 expected gives "—/63". A board with only a detected count shows that
            // number alone.
            var chips = Boards
                .Where(b => b.DetectedChips is not null || b.ExpectedChips is not null)
                .Select(b => b.ExpectedChips is null
                    ? $"{b.DetectedChips}"
                    : $"{b.DetectedChips?.ToString() ?? "—"}/{b.ExpectedChips}")
                .ToArray();
            if (chips.Length > 0)
            {
                return string.Join(" · ", chips);
            }
            return TotalChips?.ToString();
        }
    }

    public string? TemperatureSummary
    {
        get
        {
            var parts = new List<string>(2);
            if (PcbTempMax is { } pcb)
            {
                parts.Add($"PCB {pcb:0.#}°");
            }
            if (ChipTempMax is { } chip)
            {
                parts.Add($"чипы {chip:0.#}°");
            }
            if (parts.Count > 0)
            {
                return string.Join(" · ", parts);
            }
            // TempMax is used only when neither the PCB nor the chip maximum is set.
            return TempMax is { } max ? $"{max:0.#}°" : null;
        }
    }

    /// <summary>
    /// A fan with no reading shows as a dash, so each fan keeps its position in the list.
    /// </summary>
    public string? FanSummary => Join(Fans.Select(f => f.Rpm?.ToString("0", CultureInfo.CurrentCulture) ?? "—"), " / ");

    public string? PoolSummary => PoolColumn(Pools.Select(p => p.Url));

    public string? WorkerSummary => PoolColumn(Pools.Select(p => p.Worker));

    static string? PoolColumn(IEnumerable<string?> values)
    {
        var parts = values.ToArray();
        // Returns null only when every pool lacks the value. Otherwise, missing entries become
        // dashes so the items stay in pool order.
        return parts.Any(value => value is not null)
            ? Join(parts.Select(value => value ?? "—"), " · ")
            : null;
    }

    static string? Join(IEnumerable<string?> values, string separator)
    {
        // Null items are dropped, and an empty result, including one from no items, becomes null.
        var joined = string.Join(separator, values.OfType<string>());
        return joined.Length == 0 ? null : joined;
    }
}
