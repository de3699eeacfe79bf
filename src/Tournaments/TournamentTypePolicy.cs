using ALDENO.Types;

namespace ALDENO.Tournaments;

/// <summary>
/// Per-tournament-type rules for how match scores are entered.
///
/// Cups and friendly tournaments determine the winner via the bracket,
/// so the winner chooses the score on the wallchart and losers can't edit
/// it. Leagues are different — there's no defined "winner" path through
/// the table, so anyone on the pair can record the score directly.
///
/// This file is the single place to consult when adding a view or an
/// action that depends on this distinction.
/// </summary>
public static class TournamentTypePolicy
{
    /// <summary>
    /// Whether non-winner participants are allowed to set match scores
    /// directly on the wallchart (instead of going through bracket
    /// progression).
    /// </summary>
    public static bool AllowsSelfScheduledScores(this TournamentType type)
        => type is TournamentType.League;
}
