using ALDENO.Configuration;
using ALDENO.DataProviders.Models;

namespace ALDENO.RatingSystems;

/// <summary>
/// Elo over the games of a match: each player's share of the games won is compared with the
/// share the rating difference expects, so a narrow win over a much weaker player can cost
/// rating, and a result that meets the expectation exactly changes nothing.
/// </summary>
public class EloRatingSystem(AldenoConfiguration configuration) : IRatingSystem
{
    /// <summary>
    /// Rating points a single game of the match can move before <see cref="AldenoConfiguration.WinsDivider"/>.
    /// </summary>
    private const double GamePoints = 32;

    /// <summary>
    /// Without <paramref name="isQualified"/> the change is multiplied by
    /// EloQualificationCoefficient percent, so players still in qualification find their level
    /// sooner. Without <paramref name="canIncreaseRating400"/> the higher rated of two players
    /// 400 or more apart gains nothing, and the other loses nothing.
    /// </summary>
    public void CalculateNewRating(HandModel player1, HandModel player2, decimal score1, decimal score2,
        out int newRating1, out int newRating2, bool isQualified = false, bool canIncreaseRating400 = true)
    {
        var games = (double)(score1 + score2);
        var expected1 = 1 / (1 + Math.Pow(10, (player2.Rating - player1.Rating) / 400.0));
        var actual1 = games == 0 ? 0.5 : (double)score1 / games;
        var k = GamePoints / configuration.WinsDivider * Math.Max(games, 1);
        if (!isQualified)
        {
            k = k * AldenoConfiguration.EloQualificationCoefficient / 100;
        }

        var delta1 = (int)Math.Round(k * (actual1 - expected1), MidpointRounding.AwayFromZero);
        var higherGains = player1.Rating >= player2.Rating ? delta1 > 0 : delta1 < 0;
        if (!canIncreaseRating400 && Math.Abs(player1.Rating - player2.Rating) >= 400 && higherGains)
        {
            delta1 = 0;
        }

        newRating1 = player1.Rating + delta1;
        newRating2 = player2.Rating - delta1;
    }
}
