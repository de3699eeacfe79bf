namespace ALDENO.Tournaments;

/// <summary>
/// Estimate of a tournament played by a schema: match count, duration, waits, the table count to
/// finish within the target, the stages and the warnings.
/// </summary>
public sealed record SchemaEstimate
{
    public int MatchCount { get; init; }
    public int TotalDurationMinutes { get; init; }
    /// <summary>Typical wait of a player between two matches.</summary>
    public int AverageWaitMinutes { get; init; }
    /// <summary>Fewest tables that meet the target; null for a format played without tables.</summary>
    public int? RecommendedTablesCount { get; init; }
    /// <summary>Fewest and most matches one player plays.</summary>
    public int PerPlayerMin { get; init; }
    public int PerPlayerMax { get; init; }
    /// <summary>Start time plus the duration, when a start time was given.</summary>
    public DateTime? FinishTime { get; init; }
    /// <summary>Most tables the schema can keep busy at once.</summary>
    public int CapMaxTables { get; init; }
    public IReadOnlyList<StageEstimate> Stages { get; init; } = [];
    public IReadOnlyList<CalcWarning> Warnings { get; init; } = [];
    /// <summary>One line describing the schema, e.g. "3 групп по 4 · выходят по 2 · сеты 3/3".</summary>
    public string SchemaSummary { get; init; } = "";
}
