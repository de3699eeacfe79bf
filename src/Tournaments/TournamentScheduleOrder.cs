using ALDENO.DataProviders.Models;
using ALDENO.Tournaments.Schedulers;
using ALDENO.Types;

namespace ALDENO.Tournaments;

/// <summary>
/// The order in which a tournament's matches are shown and played.
/// </summary>
public static class TournamentScheduleOrder
{
    /// <summary>
    /// Group matches first, round by round with the groups interleaved inside each round; then the
    /// other matches by round (matches without a round last), the upper bracket before the lower
    /// one, the third-place match before the final; the id settles the rest.
    /// </summary>
    public static IEnumerable<TournamentMatchModel> OrderForSchedule(IEnumerable<TournamentMatchModel> matches) =>
        matches
            .OrderBy(m => GroupRoundCoding.IsGroupRound(m.Round) ? 0 : 1)
            .ThenBy(m => GroupRoundCoding.IsGroupRound(m.Round)
                ? GroupRoundCoding.RoundWithinGroupOf(m.Round!.Value)
                : m.Round ?? int.MaxValue)
            .ThenBy(m => GroupRoundCoding.IsGroupRound(m.Round) ? GroupRoundCoding.GroupOf(m.Round!.Value) : 0)
            .ThenBy(m => BracketRank(m.Bracket))
            .ThenBy(m => m.Id);

    private static int BracketRank(BracketKind bracket) => bracket switch
    {
        BracketKind.None => 0,
        BracketKind.Lower => 1,
        BracketKind.ThirdPlace => 2,
        _ => 3,
    };
}
