namespace ALDENO.Tournaments;

/// <summary>
/// Estimate of a tournament played by its type's default schema.
/// </summary>
public sealed record TournamentEstimate
{
    public int MatchCount { get; init; }
    public int TotalDurationMinutes { get; init; }
    public int AverageWaitMinutes { get; init; }
    public int RecommendedTablesCount { get; init; }
}
