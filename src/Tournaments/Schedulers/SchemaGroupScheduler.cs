/*
 * Splits seeded participants into groups sized by SchemaGeometry, plays a separate round robin in
 * each, and re-codes every match's round with GroupRoundCoding so all groups share one round
 * field. Group numbers are 1-based, so group 1, round 2 is stored as -98.
 */
using ALDENO.DataProviders.Models;
namespace ALDENO.Tournaments.Schedulers
{
    public class SchemaGroupScheduler : ITournamentScheduler
    {
        private readonly TournamentSchema _schema;
        private readonly RoundRobinScheduler _roundRobin;

        public SchemaGroupScheduler(TournamentSchema schema)
        {
            _schema = schema;
            _roundRobin = new();
        }

        public List<TournamentMatchModel> GenerateMatches(List<TournamentParticipantModel> participants)
        {
            if (participants.Count < 2)
                return new();

            var ordered = SchemaSeeder.Seed(participants, _schema.Seeding);

            var groupSizes = SchemaGeometry.GroupSplit(ordered.Count, _schema.GroupBy, _schema.GroupCount, _schema.GroupSize);
            var groups = SchemaSeeder.DistributeIntoGroups(ordered, groupSizes, _schema.Seeding);

            var sink = new List<TournamentMatchModel>();

            for (int i = 0; i < groups.Count; i++)
            {
                var groupMatches = _roundRobin.GenerateMatches(groups[i]);

                foreach (var m in groupMatches)
                    m.Round = GroupRoundCoding.Encode(i + 1, m.Round ?? 0);

                sink.AddRange(groupMatches);
            }

            return sink;
        }
    }
}
