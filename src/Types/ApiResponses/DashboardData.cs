using ALDENO.DataProviders.Models;
using ALDENO.Services;

namespace ALDENO.Types.ApiResponses;

/// <summary>
/// Aggregated payload for the dashboard landing page.
/// </summary>
public class DashboardData
{
    /// <summary>The player's own hand.</summary>
    public required HandModel Hand { get; init; }

    /// <summary>Current rank, or null when the player has never reached a rank.</summary>
    public required DashboardRank? CurrentRank { get; init; }

    /// <summary>Next rank up, or null when the player is already at the top.</summary>
    public DashboardRank? NextRank { get; init; }

    /// <summary>The rating and its lifetime record.</summary>
    public required DashboardStats Stats { get; init; }

    /// <summary>All-time peak rating.</summary>
    public int Record { get; init; }

    /// <summary>When the peak was reached; null when unknown.</summary>
    public DateTime? RecordDate { get; init; }

    /// <summary>Rating change + game count per timeframe.</summary>
    public required IReadOnlyDictionary<DashboardPeriodKind, DashboardPeriod> Periods { get; init; }

    /// <summary>The most-played opponent, or null when the player has no games.</summary>
    public DashboardHeadToHead? Favorite { get; init; }

    /// <summary>The opponent the player struggles most against, or null when there is no nemesis.</summary>
    public DashboardHeadToHead? Nemesis { get; init; }

    /// <summary>Most recent games.</summary>
    public required IReadOnlyList<DashboardRecentGame> Recent { get; init; }

    /// <summary>Daily activity bars.</summary>
    public required DashboardActivity Activity { get; init; }

    /// <summary>Nearest tournament, or null when none is upcoming.</summary>
    public TournamentModel? NearestTournament { get; init; }

    /// <summary>Derived fun facts.</summary>
    public required DashboardQuips Quips { get; init; }
}

/// <summary>
/// Each quip is nullable so it can be left out when it cannot be derived.
/// </summary>
public class DashboardQuips
{
    public DayOfWeek? MostActiveWeekday { get; init; }
}

/// <summary>
/// Shared shape for both the current and the next rank.
/// </summary>
public class DashboardRank
{
    public Rank Rank { get; init; }
    public int Rating { get; init; }
}

public class DashboardStats
{
    public int Games { get; init; }
    public int Wins { get; init; }
    public int Losses { get; init; }
    public int Draws { get; init; }
    /// <summary>
    /// Held as an int, so any fractional part is gone before it reaches the client.
    /// </summary>
    public int Winrate { get; init; }

    /// <summary>Current streak.</summary>
    public int Streak { get; init; }

    public int BestStreak { get; init; }
}

public class DashboardPeriod
{
    public int Delta { get; init; }
    public int Games { get; init; }

    /// <summary>Rating history points for the sparkline.</summary>
    public required IReadOnlyList<double> Series { get; init; }
}

/// <summary>
/// Only wins and losses are kept here; unlike DashboardStats there is no draw count.
/// </summary>
public class DashboardHeadToHead
{
    public required HandModel Opponent { get; init; }
    public int Wins { get; init; }
    public int Losses { get; init; }
}

public class DashboardRecentGame
{
    public required HandModel Opponent { get; init; }
    /// <summary>
    /// Scores are decimal, so they need not be whole numbers.
    /// </summary>
    public decimal MyScore { get; init; }
    public decimal OpponentScore { get; init; }
    public DashboardResult Result { get; init; }
    public int MyDelta { get; init; }
    public DateTime Date { get; init; }
}

/// <summary>
/// Days and DayGames must have equal length: DayGames[i] is the game count for Days[i].
/// </summary>
public class DashboardActivity
{
    /// <summary>The days of the activity window.</summary>
    public required IReadOnlyList<int> Days { get; init; }

    /// <summary>Games per day, parallel to <see cref="Days"/>.</summary>
    public required IReadOnlyList<int> DayGames { get; init; }

    public int Total { get; init; }
    public int ActiveWeeks { get; init; }
}
