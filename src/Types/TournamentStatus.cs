namespace ALDENO.Types;

/// <summary>
/// Life cycle of a tournament.
/// </summary>
public enum TournamentStatus
{
    Draft,
    Registration,
    Active,
    Finished,
    Cancelled
}
