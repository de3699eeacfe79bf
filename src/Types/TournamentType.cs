namespace ALDENO.Types;

/// <summary>
/// Format of a tournament.
/// </summary>
public enum TournamentType
{
    RoundRobin,
    DoubleRoundRobin,
    SingleElimination,
    DoubleElimination,
    CadetDoubleElim,
    ConsolationShort,
    ConsolationLong,
    ConsolationMixed,
    Swiss,
    League,
    Mixed
}
