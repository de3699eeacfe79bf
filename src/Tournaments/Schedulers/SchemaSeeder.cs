/*
 * Orders participants by rating through BracketBuilder, then deals the ordered list into groups
 * whose sizes the caller supplies.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Types;
namespace ALDENO.Tournaments.Schedulers
{
    internal static class SchemaSeeder
    {
        public static List<TournamentParticipantModel> Seed(
            IEnumerable<TournamentParticipantModel> participants,
            SeedingMode? mode)
        {
            return BracketBuilder.SeedByRating(participants);
        }

        /// <summary>
        /// Creates one list per size and fills the lists according to the mode; in every mode,
        /// players beyond the summed sizes are left unassigned.
        /// </summary>
        public static List<List<TournamentParticipantModel>> DistributeIntoGroups(
            List<TournamentParticipantModel> seeded, int[] groupSizes, SeedingMode? mode)
        {
            int n = groupSizes.Length;
            var groups = new List<List<TournamentParticipantModel>>(n);
            for (int i = 0; i < n; i++)
                groups.Add(new List<TournamentParticipantModel>(groupSizes[i]));

            switch (mode)
            {
                // Rating mode fills groups in seed order, so with sizes [3, 2] the top three seeds
                // form group 1.
                case SeedingMode.Rating:
                    {
                        int p = 0;
                        for (int g = 0; g < n; g++)
                            for (int k = 0; k < groupSizes[g] && p < seeded.Count; k++)
                                groups[g].Add(seeded[p++]);
                        break;
                    }
                // Even mode deals players one per group, always starting again from group 1. Any
                // other mode, null included, deals snake-style, reversing direction each pass.
                case SeedingMode.Even:
                    AssignRoundRobin(seeded, groups, groupSizes, snake: false);
                    break;
                default:
                    AssignRoundRobin(seeded, groups, groupSizes, snake: true);
                    break;
            }
            return groups;
        }

        /// <summary>
        /// Deals one player to each open group per pass, skipping full groups and stopping once a
        /// pass places nobody. Snake example with sizes [3, 2, 2] and seeds 0-6: seeds 0, 1 and 2
        /// go forward; going back, 3 goes to group 3, 4 to group 2 and 5 to group 1; going forward
        /// again, only group 1 has room and takes 6.
        /// </summary>
        private static void AssignRoundRobin(
            List<TournamentParticipantModel> seeded,
            List<List<TournamentParticipantModel>> groups,
            int[] groupSizes, bool snake)
        {
            int n = groups.Count;
            int p = 0;
            bool forward = true;

            while (p < seeded.Count)
            {
                bool placedThisPass = false;
                for (int i = 0; i < n; i++)
                {
                    int g = forward ? i : (n - 1 - i);
                    if (groups[g].Count >= groupSizes[g]) continue;
                    if (p >= seeded.Count) break;
                    groups[g].Add(seeded[p++]);
                    placedThisPass = true;
                }
                if (snake) forward = !forward;
                if (!placedThisPass) break;
            }
        }
    }
}
