using ALDENO.Types;

namespace ALDENO.Tournaments;

/// <summary>
/// One player's line in the standings. A win gives 2 ranking points, a draw 1 and a walkover win 2.
/// </summary>
public sealed record TournamentStandingEntry
{
    /// <summary>1-based; players can share a place.</summary>
    public int Place { get; init; }
    public int PlayerId { get; init; }
    public string PlayerName { get; init; } = string.Empty;
    public string? AvatarPath { get; init; }
    public int Wins { get; init; }
    public int Losses { get; init; }
    public int SetsWon { get; init; }
    public int SetsLost { get; init; }
    public decimal PointsWon { get; init; }
    public decimal PointsLost { get; init; }
    public int WalkoverWins { get; init; }
    public int RankingPoints { get; init; }
    /// <summary>The stage the standings rank.</summary>
    public TournamentStage Stage { get; init; }
    /// <summary>Set only in per-group standings.</summary>
    public int? GroupNumber { get; init; }
}
