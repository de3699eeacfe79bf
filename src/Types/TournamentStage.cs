namespace ALDENO.Types;

/// <summary>
/// Stage of a multi-stage tournament.
/// </summary>
public enum TournamentStage
{
    Single,
    Groups,
    Bracket
}
