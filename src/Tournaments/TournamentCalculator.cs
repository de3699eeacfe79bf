using ALDENO.DataProviders.Models;
using ALDENO.Tournaments.Schedulers;
using ALDENO.Types;

namespace ALDENO.Tournaments;

// Tournament calculator: duration and table estimates over the visual schema.
public class TournamentCalculator : ITournamentCalculator
{
    public SchemaEstimate EstimateBySchema(
        int participantCount,
        int tablesCount,
        int targetDurationMinutes,
        TournamentSchema schema,
        DateTime? startTime = null)
    {
        // Counts below 2 are raised to 2 so the schema is validated and estimated for at least one
        // pairing.
        if (participantCount < 2)
        {
            participantCount = 2;
        }
        // Validation yields a valid schema (or sanitized); the estimate uses ONLY it.
        var validation = TournamentSchemaValidator.Validate(schema, participantCount, false, false);
        // Falls back to the caller's schema when validation returns none.
        var effective = validation.Schema ?? schema;
        return SchemaCalculator.Estimate(
            participantCount, tablesCount, targetDurationMinutes, effective, startTime);
    }

    // Default schema for the type and sets; the target duration is fixed at 180 minutes.
    public TournamentEstimate EstimateDuration(
        int participantCount,
        int tablesCount,
        int setsInMatch,
        TournamentType tournamentType)
    {
        var schema = SchemaCalculator.DefaultSchemaFor(tournamentType, setsInMatch);
        // No start time is passed to the estimate.
        var estimate = EstimateBySchema(participantCount, tablesCount, 180, schema);
        return new TournamentEstimate
        {
            MatchCount = estimate.MatchCount,
            TotalDurationMinutes = estimate.TotalDurationMinutes,
            AverageWaitMinutes = estimate.AverageWaitMinutes,
            RecommendedTablesCount = estimate.RecommendedTablesCount ?? 1
        };
    }

    public int RecommendTablesCount(
        int participantCount,
        int targetDurationMinutes,
        int setsInMatch,
        TournamentType tournamentType = TournamentType.RoundRobin)
    {
        if (participantCount < 2)
        {
            return 1;
        }
        var schema = SchemaCalculator.DefaultSchemaFor(tournamentType, setsInMatch);
        // Estimated with one table; the table count then comes from the estimate's own
        // recommendation against the target duration.
        var estimate = EstimateBySchema(participantCount, 1, targetDurationMinutes, schema);
        return estimate.RecommendedTablesCount ?? 1;
    }

    // Real-time parameters (tournament already running): completed matches give the
    // average duration with the CURRENT number of tables; the recommendation assumes
    // the match/table ratio stays the same.
    // Before the first completion we take 13 min/match.
    public TableRecommendation GetRealTimeRecommendation(
        int currentTablesCount,
        int remainingMatchCount,
        int elapsedMinutes,
        int scheduledDurationMinutes,
        int completedMatchCount = 0)
    {
        // Clamped to at least 1 so the divisions below never divide by zero.
        if (currentTablesCount < 1)
        {
            currentTablesCount = 1;
        }

        if (remainingMatchCount <= 0)
        {
            return new TableRecommendation
            {
                CurrentTablesCount = currentTablesCount,
                RecommendedTablesCount = currentTablesCount,
                EstimatedRemainingMinutes = 0
            };
        }

        // Real average duration per match on one table (wall-clock * tables / completed
        // matches) clamped to [3; 40] minutes. Default 13 min/match.
        var matchIntervalMinutes = 13;
        if (completedMatchCount > 0 && elapsedMinutes > 0)
        {
            // Wall-clock time times tables over completed matches; e.g. 60 min on 3 tables with 12
            // done gives 15 min per match.
            matchIntervalMinutes = (int)Math.Round(
                Math.Clamp((double)elapsedMinutes * currentTablesCount / completedMatchCount, 3.0, 40.0),
                MidpointRounding.AwayFromZero);
        }

        // Rounded up, e.g. 10 remaining at 15 min on 3 tables gives 50 min.
        var estimatedRemaining = (int)Math.Ceiling(
            (double)remainingMatchCount * matchIntervalMinutes / currentTablesCount);

        var timeLeft = scheduledDurationMinutes - elapsedMinutes;
        var recommended = currentTablesCount;
        // Past the scheduled end, one more table is recommended.
        if (timeLeft <= 0)
        {
            recommended = currentTablesCount + 1;
        }
        else if (estimatedRemaining > timeLeft)
        {
            // Tables needed to finish within the time left, e.g. 10 matches at 15 min with 40 min
            // left gives 4.
            recommended = (int)Math.Ceiling(
                (double)remainingMatchCount * matchIntervalMinutes / timeLeft);
        }
        else if (estimatedRemaining < timeLeft / 2)
        {
            recommended = Math.Max(1, currentTablesCount - 1);
        }

        // Never more tables than remaining matches, never fewer than 1.
        recommended = Math.Clamp(recommended, 1, Math.Max(1, remainingMatchCount));

        return new TableRecommendation
        {
            CurrentTablesCount = currentTablesCount,
            RecommendedTablesCount = recommended,
            EstimatedRemainingMinutes = estimatedRemaining
        };
    }
}
