namespace ALDENO.Types;

/// <summary>
/// State of a tournament match.
/// </summary>
public enum TournamentMatchStatus
{
    Pending,
    Scheduled,
    Ready,
    Called,
    Assigned,
    Active,
    InProgress,
    Playing,
    Live,
    AwaitingResult,
    Played,
    Completed,
    Walkover,
    Cancelled
}
