using ALDENO.DataProviders.Models;

namespace ALDENO.RatingSystems;

/// <summary>
/// Confirms games and tournament matches and applies the rating changes that follow.
/// </summary>
public interface IRatingCalculator
{
    /// <summary>
    /// playerId is the player confirming the game.
    /// </summary>
    Task<GameModel> ConfirmGameAndUpdateRatingAsync(int gameId, int playerId);

    /// <summary>
    /// Recomputes the rating effect of a tournament game that has already been stored.
    /// </summary>
    Task<GameModel> RecoverTournamentGameRatingAsync(GameModel game);

    /// <summary>
    /// Confirms a game that came from a tournament and applies its rating change.
    /// </summary>
    Task<GameModel> ConfirmTournamentGameAndUpdateRatingAsync(GameModel game);

    /// <summary>
    /// Applies rating change for a confirmed tournament match using existing hand IDs.
    /// Must only be called for non-External tournaments (Internal handTypes only).
    /// Updates player hand ratings and ratingHistory, INCLUDING the first finished match of a
    /// brand-new ranked profile — that's what gives a fresh account its first ratingHistory row
    /// immediately after winning their first tournament into TT Arena. Bot (<c>UserId == 0</c>)
    /// matches are skipped entirely (no place, no ratingHistory, no PlayerTournamentsCount).
    /// The post-application delta is also stored on the match row itself (as a negative for
    /// the losing side) so a future re-confirmation can reverse it cleanly.
    /// </summary>
    Task<GameModel> ConfirmTournamentMatchAsync(TournamentMatchModel match, HandModel hand1, HandModel hand2, long? telegramChatId = null);
}
