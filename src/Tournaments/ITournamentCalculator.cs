using ALDENO.Types;

namespace ALDENO.Tournaments;

/// <summary>
/// Duration and table estimates for planning a tournament and for running one.
/// </summary>
public interface ITournamentCalculator
{
    /// <summary>
    /// Estimate of the schema, after the validator has corrected it for the participant count.
    /// </summary>
    SchemaEstimate EstimateBySchema(int participantCount, int tablesCount, int targetDurationMinutes,
        TournamentSchema schema, DateTime? startTime = null);

    /// <summary>
    /// Estimate of the type's default schema against a 180-minute target.
    /// </summary>
    TournamentEstimate EstimateDuration(int participantCount, int tablesCount, int setsInMatch,
        TournamentType tournamentType);

    /// <summary>
    /// Fewest tables that finish the type's default schema within the target.
    /// </summary>
    int RecommendTablesCount(int participantCount, int targetDurationMinutes, int setsInMatch,
        TournamentType tournamentType = TournamentType.RoundRobin);

    /// <summary>
    /// Advice for a running tournament from its elapsed time and completed matches.
    /// </summary>
    TableRecommendation GetRealTimeRecommendation(int currentTablesCount, int remainingMatchCount,
        int elapsedMinutes, int scheduledDurationMinutes, int completedMatchCount = 0);
}
