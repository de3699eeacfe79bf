/*
 * Schedules a league as a single round robin, passing participants to a RoundRobinScheduler and
 * returning its matches unchanged.
 */
using ALDENO.DataProviders.Models;
namespace ALDENO.Tournaments.Schedulers
{
    public class LeagueScheduler : ITournamentScheduler
    {
        private readonly RoundRobinScheduler _roundRobin = new();

        public List<TournamentMatchModel> GenerateMatches(List<TournamentParticipantModel> participants)
        {
            return _roundRobin.GenerateMatches(participants);
        }
    }
}
