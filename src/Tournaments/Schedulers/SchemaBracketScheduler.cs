/*
 * Builds a knockout bracket from seeded participants, with placement set by the schema. All hands
 * the seeded list to a ConsolationScheduler with no connected rounds, so each round before the
 * final gets a placement band. Otherwise it builds a plain bracket with the final marked for first
 * place, plus a third-place match when Placement is Third and BracketBuilder returns one.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Types;
namespace ALDENO.Tournaments.Schedulers
{
    public class SchemaBracketScheduler : ITournamentScheduler
    {
        private readonly TournamentSchema _schema;

        public SchemaBracketScheduler(TournamentSchema schema)
        {
            _schema = schema;
        }

        public List<TournamentMatchModel> GenerateMatches(List<TournamentParticipantModel> participants)
        {
            if (participants.Count < 2)
                return new();

            var tournamentId = participants[0].TournamentId;
            var ordered = SchemaSeeder.Seed(participants, _schema.Seeding);

            if (_schema.Placement == PlacementMode.All)
                return new ConsolationScheduler(0).GenerateMatches(ordered);

            var byRound = BracketBuilder.BuildSeeded(ordered, tournamentId);

            var final = byRound[^1][0];
            final.Bracket = BracketKind.Final;
            final.PlaceAwarded = 1;

            var sink = BracketBuilder.Flatten(byRound);

            if (_schema.Placement == PlacementMode.Third)
            {
                var third = BracketBuilder.BuildThirdPlace(byRound, tournamentId);
                if (third != null)
                    sink.Add(third);
            }

            return sink;
        }
    }
}
