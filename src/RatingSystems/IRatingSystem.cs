/*
 * Contract for computing both players' new ratings from one result.
 */
using ALDENO.DataProviders.Models;

namespace ALDENO.RatingSystems;

public interface IRatingSystem
{
    /// <summary>
    /// Both ratings are returned through out parameters; isQualified defaults to false and
    /// canIncreaseRating400 to true.
    /// </summary>
    void CalculateNewRating(HandModel player1, HandModel player2, decimal score1,
        decimal score2, out int newRating1, out int newRating2, bool isQualified = false, bool canIncreaseRating400 = true);
}
