using Microsoft.Extensions.Logging;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Extensions;
using ALDENO.Types;

namespace ALDENO.RatingSystems;

/// <summary>
/// Confirms games through the repository; the confirmation that completes a game computes the new
/// ratings with the rating system and stores them with it.
/// </summary>
public class RatingCalculator(IGameRepository gameRepository, IRatingSystem ratingSystem, ILogger<RatingCalculator> logger) : IRatingCalculator
{
    public async Task<GameModel> ConfirmGameAndUpdateRatingAsync(int gameId, int playerId)
    {
        var game = await gameRepository.GetGameAsync(gameId) ?? throw new GameNotFoundException(gameId);
        var completes = game.PlayerHand1.PlayerId == game.PlayerHand2.PlayerId
            || (game.PlayerHand2.PlayerId == playerId ? game.IsConfirmed1 : game.IsConfirmed2);
        if (!completes)
        {
            return await gameRepository.ConfirmGameAsync(gameId, playerId);
        }

        var (delta1, delta2, multiplierApplied) = await CalculateAsync(game);
        return await gameRepository.ConfirmAndUpdateRatingAsync(gameId, playerId, game.PlayerHand1.Rating, game.PlayerHand2.Rating,
            delta1, delta2, multiplierApplied);
    }

    /// <summary>
    /// A tournament game is stored confirmed by its first side; the second side's confirmation
    /// rates it, from the ratings its hands carry.
    /// </summary>
    public async Task<GameModel> ConfirmTournamentGameAndUpdateRatingAsync(GameModel game)
    {
        var (delta1, delta2, multiplierApplied) = await CalculateAsync(game);
        return await gameRepository.ConfirmTournamentGameAndUpdateRatingAsync(game.Id, game.PlayerHand2.PlayerId,
            game.PlayerHand1.Rating, game.PlayerHand2.Rating, delta1, delta2, multiplierApplied);
    }

    public Task<GameModel> RecoverTournamentGameRatingAsync(GameModel game)
    {
        logger.LogInformation("Rating tournament game {GameId} that was stored without its rating.", game.Id);
        return ConfirmTournamentGameAndUpdateRatingAsync(game);
    }

    /// <summary>
    /// Stores the match as a tournament game between the hands and rates it.
    /// </summary>
    public async Task<GameModel> ConfirmTournamentMatchAsync(TournamentMatchModel match, HandModel hand1, HandModel hand2, long? telegramChatId = null)
    {
        var game = await gameRepository.RegisterTournamentGameAsync(hand1, hand2, match.Score1 ?? 0, match.Score2 ?? 0,
            new TelegramIds(telegramChatId ?? 0, null), match.TournamentId);
        return await ConfirmTournamentGameAndUpdateRatingAsync(game);
    }

    /// <summary>
    /// The rating changes of the game. Players still in qualification get the qualification
    /// multiplier once per pair within the qualification window; a player 400 or more above the
    /// other gains again only after the last such game lowered the rating.
    /// </summary>
    private async Task<(int delta1, int delta2, bool multiplierApplied)> CalculateAsync(GameModel game)
    {
        var hand1 = game.PlayerHand1;
        var hand2 = game.PlayerHand2;
        var multiplierApplied = (hand1.IsNotQualified() || hand2.IsNotQualified())
                         && !await gameRepository.IsQualifyingMultiplierAppliedAsync(hand1.Id, hand2.Id);
        var canIncrease400 = Math.Abs(hand1.Rating - hand2.Rating) < 400
                             || await gameRepository.CanIncreaseRating400Async(
                                 hand1.Rating > hand2.Rating ? hand1.Id : hand2.Id,
                                 hand1.Rating > hand2.Rating ? hand2.Id : hand1.Id,
                                 game.Id);
        ratingSystem.CalculateNewRating(hand1, hand2, game.Score1, game.Score2, out var rating1, out var rating2, !multiplierApplied, canIncrease400);
        return (rating1 - hand1.Rating, rating2 - hand2.Rating, multiplierApplied);
    }
}
