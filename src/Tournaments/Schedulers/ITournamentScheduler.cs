using ALDENO.DataProviders.Models;

namespace ALDENO.Tournaments.Schedulers;

/// <summary>
/// Builds the matches of a tournament format for a list of participants. Pure: the caller stores
/// the matches.
/// </summary>
public interface ITournamentScheduler
{
    /// <summary>
    /// Matches with their participants, rounds and bracket links set; an empty list when the
    /// participants cannot form the format.
    /// </summary>
    List<TournamentMatchModel> GenerateMatches(List<TournamentParticipantModel> participants);
}
