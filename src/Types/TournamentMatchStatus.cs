namespace ALDENO.Types;

/// <summary>
/// State of a tournament match. The schedulers create matches as Scheduled (or Walkover for a
/// bye); calling a match puts it on a table (Called); a score submitted by a player waits for
/// confirmation (InProgress); a confirmed score ends it (Completed).
/// </summary>
public enum TournamentMatchStatus
{
    /// <summary>Waiting in a queue without a table.</summary>
    Pending,
    /// <summary>Created, not yet on a table.</summary>
    Scheduled,
    /// <summary>Called to a table.</summary>
    Called,
    Assigned,
    /// <summary>Being played on its table.</summary>
    Active,
    /// <summary>Score submitted, waiting for confirmation.</summary>
    InProgress,
    AwaitingResult,
    /// <summary>Score confirmed.</summary>
    Completed,
    /// <summary>Decided without play: a bye or a no-show.</summary>
    Walkover,
    Cancelled
}
