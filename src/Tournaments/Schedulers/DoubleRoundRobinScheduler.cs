/*
 * Builds a home-and-away round robin: the single round robin is the first leg, and a copy with the
 * two participants swapped follows as the second leg. Second-leg rounds are shifted by the first
 * leg's highest round, so 4 players playing rounds 1-3 continue in rounds 4-6.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Tournaments.Schedulers
{
    public class DoubleRoundRobinScheduler : ITournamentScheduler
    {
        private readonly RoundRobinScheduler _roundRobin = new();

        public List<TournamentMatchModel> GenerateMatches(List<TournamentParticipantModel> participants)
        {
            var first = _roundRobin.GenerateMatches(participants);
            // An empty first leg, as with fewer than two players, is returned as is.
            if (first.Count == 0)
                return first;

            var firstLegRounds = first.Max(m => m.Round ?? 0);

            var all = new List<TournamentMatchModel>(first.Count * 2);
            all.AddRange(first);

            foreach (var m in first)
            {
                all.Add(new TournamentMatchModel
                {
                    TournamentId = m.TournamentId,
                    Participant1Id = m.Participant2Id,
                    Participant1 = m.Participant2,
                    Participant2Id = m.Participant1Id,
                    Participant2 = m.Participant1,
                    Round = (m.Round ?? 0) + firstLegRounds,
                    Status = TournamentMatchStatus.Scheduled
                });
            }

            return all;
        }
    }
}
