/*
 * Schedules every pair once using the circle method: index 0 stays fixed while the rest rotate one
 * step each round, and position i meets position n - 1 - i.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Types;
namespace ALDENO.Tournaments.Schedulers
{
    public class RoundRobinScheduler : ITournamentScheduler
    {
        public List<TournamentMatchModel> GenerateMatches(List<TournamentParticipantModel> participants)
        {
            var list = participants.ToList();
            // An odd count gets a null placeholder, and whoever faces it sits out that round, so 3
            // players give 3 rounds of one match each.
            if (list.Count % 2 != 0)
                list.Add(null!);

            int n = list.Count;
            int rounds = n - 1;
            var matches = new List<TournamentMatchModel>();
            var rotatingList = list.ToList();
            for (int round = 0; round < rounds; round++)
            {
                for (int i = 0; i < n / 2; i++)
                {
                    var p1 = rotatingList[i];
                    var p2 = rotatingList[n - 1 - i];
                    if (p1 != null && p2 != null)
                    {
                        matches.Add(new TournamentMatchModel
                        {
                            TournamentId = p1.TournamentId,
                            Participant1Id = p1.Id,
                            Participant1 = p1,
                            Participant2Id = p2.Id,
                            Participant2 = p2,
                            Round = round + 1,
                            Status = TournamentMatchStatus.Scheduled
                        });
                    }
                }
                // Moves the last entry to index 1 and shifts the others right, leaving index 0 in
                // place.
                var last = rotatingList[n - 1];
                for (int i = n - 1; i > 1; i--)
                    rotatingList[i] = rotatingList[i - 1];
                rotatingList[1] = last;
            }
            return matches;
        }
    }
}
