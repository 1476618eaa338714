namespace Toolkit720;

using System.Text.RegularExpressions;

public sealed record FleetTelemetry
{
    public string? Name { get; init; }
    public string? ControlBoard { get; init; }
    internal bool ConflictingControlBoard { get; init; }
    public double? CurrentThs { get; init; }
    public double? AverageThs { get; init; }
    public double? UptimeSeconds { get; init; }
    public int? BoardCount { get; init; }
    public int? TotalChips { get; init; }
    internal int? NominalChipsPerBoard { get; init; }
    public double? TempMax { get; init; }
    public double? PcbTempMax { get; init; }
    public double? ChipTempMax { get; init; }
    public double? PowerWatts { get; init; }
    internal double? ReportedEfficiencyJoulesPerTh { get; init; }
    public IReadOnlyList<FleetBoard> Boards { get; init; } = Array.Empty<FleetBoard>();
    public IReadOnlyList<FleetFan> Fans { get; init; } = Array.Empty<FleetFan>();
    public IReadOnlyList<FleetPool> Pools { get; init; } = Array.Empty<FleetPool>();
    /// <summary>
    /// A reported efficiency always wins. Otherwise it is derived only when power and hash rate are
    /// both positive and the ratio is finite, e.g. 3250 W / 100 TH/s = 32.5 J/TH.
    /// </summary>
    public double? EfficiencyJoulesPerTh => ReportedEfficiencyJoulesPerTh is { } reported
        ? reported
        : PowerWatts is > 0 and var power && CurrentThs is > 0 and var ths && double.IsFinite(power / ths)
            ? power / ths
            : null;

    public static FleetTelemetry Empty { get; } = new();

    public static string ShortModel(string? model)
    {
        var trimmed = model?.Trim() ?? "";
        // Strips any run of leading "bitmain"/"antminer" prefixes that are followed by a separator
        // or directly by a model code, e.g. "Bitmain Antminer S21" or "AntminerS19" become "S21"
        // or "S19".
        var shortened = Regex.Replace(
            trimmed,
            @"^(?:(?:bitmain|antminer?)(?:[\s_-]+|(?=[a-z]{1,2}\d)))+", "",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Accept vendor separators (space / hyphen / underscore)
        // between the parts of the S19k Pro name.
        if (Regex.IsMatch(shortened, @"^s19[\s_-]*k[\s_-]*pro$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            return "S19k Pro";

        // If stripping leaves nothing, the trimmed input is kept.
        return shortened.Length > 0 ? shortened : trimmed;
    }

    public bool HasStoppedFan(string? model)
    {
        // Only a fan reporting exactly 0 rpm counts; a null rpm does not. Hydro models are
        // excluded, whether "hyd"/"hydro" stands alone or follows a model code, as in "S21hyd".
        return Fans.Any(fan => fan.Rpm == 0)
            && !Regex.IsMatch(
                ShortModel(model),
                @"(?<![a-z0-9])hyd(?:ro)?(?![a-z0-9])|^[a-z]{1,2}\d[a-z0-9 _+.-]*hyd(?:ro)?(?![a-z0-9])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Names the control-board family a reported platform string
    /// names, or null when it names no known board.
    /// </summary>
    public static string? ControlBoardName(string? platform)
    {
        if (string.IsNullOrWhiteSpace(platform)) return null;

        // Separators and case are dropped before matching.
        string key = Regex.Replace(platform.ToLowerInvariant(), @"[^a-z0-9]", "");

        // Prefix checks run before the exact-token switch, so "Amlogic A113D" (key "amlogica113d")
        // resolves here.
        if (key.StartsWith("amlogic", StringComparison.Ordinal)
            || key.StartsWith("axgs400", StringComparison.Ordinal)
            || Regex.IsMatch(key, @"^am\d+aml$"))
            return "AML";
        if (key.StartsWith("xc7z", StringComparison.Ordinal)
            || key.Contains("zynq", StringComparison.Ordinal))
            return "Zynq";

        return key switch
        {
            "aml" => "AML",
            "xil" or "xilinx" => "Zynq",

            // A bare board token.
            "bbb" or "bb" or "beaglebone" or "beagleboneblack"
            or "tiam335xbeagleboneblack" => "BeagleBone",
            "cvi" or "cvitek" or "cv" => "CVITEK",
            "stm" or "stmicroelectronics" => "STM",

            _ when key.StartsWith("cvitek", StringComparison.Ordinal)
                || Regex.IsMatch(key, @"^cv18\d\d[a-z]*$") => "CVITEK",
            _ when key.StartsWith("stm32", StringComparison.Ordinal) => "STM",
            _ => null,
        };
    }

    public string? PcbSummary
    {
        get
        {
            var models = Boards.Select(b => b.Model).OfType<string>().Distinct().ToArray();
            return models.Length > 0
                ? string.Join(" · ", models)
                : BoardCount is { } boards ? ToolkitLanguage.F("{0} шт.", boards) : null;
        }
    }

    public string? ChipSummary
    {
        get
        {
            // Each board shows "detected/expected", e.g. "76/76 · —/76". Boards with neither count
            // are left out, and the total is used when none remain.
            var summary = string.Join(" · ", Boards
                .Where(b => b.DetectedChips is not null || b.ExpectedChips is not null)
                .Select(b => b.ExpectedChips is not null
                    ? $"{b.DetectedChips?.ToString() ?? "—"}/{b.ExpectedChips}"
                    : b.DetectedChips!.Value.ToString()));
            return summary.Length > 0 ? summary : TotalChips?.ToString();
        }
    }

    /// <summary>
    /// Detected counts are preferred, then expected counts, then the nominal per-board figure.
    /// </summary>
    public string? ChipsPerBoard =>
        BoardChipCounts(Boards.Select(b => b.DetectedChips)) ??
        BoardChipCounts(Boards.Select(b => b.ExpectedChips)) ??
        NominalChipsPerBoard?.ToString(System.Globalization.CultureInfo.CurrentCulture);

    private static string? BoardChipCounts(IEnumerable<int?> counts)
    {
        var values = counts.ToArray();
        if (!values.Any(n => n is not null)) return null;
        // One value when every board agrees, e.g. 76,76,76 gives "76". Any difference, including a
        // missing count, lists every board, e.g. "76 · — · 76".
        return values.Distinct().Count() == 1
            ? values[0]?.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "—"
            : string.Join(" · ", values.Select(n => n?.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "—"));
    }

    public string? TemperatureSummary
    {
        get
        {
            var parts = new List<string>(2);
            if (PcbTempMax is { } pcb)
                parts.Add(ToolkitLanguage.F("PCB {0:0.#}°", pcb));
            if (ChipTempMax is { } chip)
                parts.Add(ToolkitLanguage.F("чипы {0:0.#}°", chip));
            // The overall maximum is shown only when neither PCB nor chip maximum is known.
            return parts.Count > 0
                ? string.Join(" · ", parts)
                : TempMax is { } value
                    ? ToolkitLanguage.F("{0:0.#}°", value)
                    : null;
        }
    }

    public string? FanSummary => Join(Fans.Select(f => f.Rpm?.ToString("0", System.Globalization.CultureInfo.CurrentCulture) ?? "—"), " / ");

    public string? PoolSummary => PoolColumn(Pools.Select(p => p.Url));
    public string? WorkerSummary => PoolColumn(Pools.Select(p => p.Worker));
    // Pools that are not user pools must not shift the operator's numbered slots.
    public FleetPool? PoolAt(int slot)
    {
        if (slot < 1) return null;
        var userPools = Pools.Where(p => p.IsUserPool);
        var zeroBased = slot - 1;
        // Once any user pool carries an index, slots match by index; otherwise they match by
        // position.
        return userPools.Any(p => p.Index is not null)
            ? userPools.FirstOrDefault(p => p.Index == zeroBased)
            : userPools.ElementAtOrDefault(zeroBased);
    }

    private static string? PoolColumn(IEnumerable<string?> values)
    {
        var list = values.ToArray();
        // Missing values show as "—" so entries stay aligned with pool order; the result is null
        // only when every value is missing.
        if (!list.Any(value => value is not null)) return null;
        return Join(list.Select(value => value ?? "—"), " · ");
    }

    private static string? Join(IEnumerable<string> values, string separator)
    {
        var text = string.Join(separator, values.OfType<string>());
        return text.Length > 0 ? text : null;
    }

}

public readonly record struct StockControllerRead(
    StockControllerReadStatus Status,
    string? ControlBoard = null);
