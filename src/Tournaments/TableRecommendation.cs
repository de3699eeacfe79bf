namespace ALDENO.Tournaments;

/// <summary>
/// Table count advice for a running tournament, from the pace of its completed matches.
/// </summary>
public sealed record TableRecommendation
{
    public int CurrentTablesCount { get; init; }
    public int RecommendedTablesCount { get; init; }
    /// <summary>Time the remaining matches take on the current tables.</summary>
    public int EstimatedRemainingMinutes { get; init; }
}
