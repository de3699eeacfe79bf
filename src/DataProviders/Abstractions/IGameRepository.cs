using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Types;

namespace ALDENO.DataProviders.Abstractions;

/// <summary>
/// Storage of games, their confirmations, and the rating values recorded with them.
/// </summary>
public interface IGameRepository
{
    /// <summary>
    /// Register new game between the players.
    /// The game is not confirmed yet
    /// </summary>
    Task<GameModel> RegisterNewUnconfirmedGameAsync(PlayerHand player1, PlayerHand player2, decimal score1, decimal score2, 
        bool isConfirmed1, bool isConfirmed2, TelegramIds? confirmationIds, int? player1MessageId = null, int? player2MessageId = null);

    /// <summary>
    /// Game linked to an imported external tournament.
    /// </summary>
    Task<GameModel> RegisterExternalTournamentGameAsync(HandModel hand1, HandModel hand2, decimal score1, decimal score2,
        TelegramIds confirmationIds, int externalTournamentId);

    /// <summary>
    /// Game linked to a tournament run by the bot.
    /// </summary>
    Task<GameModel> RegisterTournamentGameAsync(HandModel hand1, HandModel hand2, decimal score1, decimal score2,
        TelegramIds confirmationIds, int tournamentId);

    /// <summary>
    /// Same as the PlayerHand overload but with hands already resolved.
    /// </summary>
    Task<GameModel> RegisterNewUnconfirmedGameAsync(HandModel hand1, HandModel hand2, decimal score1, decimal score2,
        bool isConfirmed1, bool isConfirmed2, TelegramIds? confirmationIds = null, int? player1MessageId = null, int? player2MessageId = null);

    /// <summary>
    /// Confirms the proposed game by participant
    /// </summary>
    /// <param name="gameId">Id of the proposed game</param>
    /// <param name="playerId">Id of another participant of the game</param>
    Task<GameModel> ConfirmGameAsync(int gameId, int playerId);

    /// <summary>
    /// Discards the proposed game by participant 
    /// </summary>
    /// <param name="gameId">Id of the proposed game</param>
    /// <param name="playerId">Id of another participant of the game</param>
    Task<GameModel> DiscardGameAsync(int gameId, int playerId);

    /// <summary>
    /// Cancel the game and restore to previous point
    /// </summary>
    /// <param name="confirmationIds">TelegramIds of the chat, topic and message where confirmation should appear</param>
    /// <param name="playerId">Id of the person who wants to cancel</param>
    Task<List<GameModel>> RevertGamesAsync(TelegramIds confirmationIds, int playerId);

    /// <summary>
    /// Cancel the game and restore to previous point
    /// </summary>
    /// <param name="gameId">Id of the game to revert</param>
    /// <param name="playerId">Id of the person who wants to cancel</param>
    Task<GameModel> RevertGameAsync(int gameId, int playerId);

    /// <summary>
    /// Finds the game linked to the confirmation message at the given chat, topic and message.
    /// </summary>
    Task<GameModel> GetGameAsync(TelegramIds confirmationIds);

    Task<GameModel> GetGameAsync(int gameId);

    /// <summary>
    /// Retrieves the most recent games for the specified player, optionally with player images.
    /// </summary>
    /// <param name="handId">Identifier of the player whose games are being queried</param>
    /// <param name="pageInfo">Page information</param>
    /// <param name="includeImages">Indicates whether to include the opposing player's avatar image. Defaults to true</param>
    /// <param name="cancellationToken">CancellationToken</param>
    /// <returns>
    /// List of the games and the import within the page's dates
    /// </returns>
    Task<(List<GameModel> games, ImportModel import)> GetLatestGamesAsync(int handId, PageInfo pageInfo,
        bool includeImages = true, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves all games linked to the given confirmation message.
    /// </summary>
    /// <param name="confirmationIds">TelegramIds of the chat, topic and message of the confirmation</param>
    /// <returns>Asynchronous operation that returns a list of games</returns>
    Task<List<GameModel>> GetAllGamesAsync(TelegramIds confirmationIds);

    /// <summary>
    /// Retrieves the list of games available for both players identified by their hand identifiers.
    /// </summary>
    /// <param name="hand1Id">The unique identifier for the first player's hand.</param>
    /// <param name="hand2Id">The unique identifier for the second player's hand.</param>
    /// <param name="untilDate">The date until which the games should be considered for retrieval.</param>
    /// <param name="limit">The maximum number of games to return.</param>
    /// <returns>A task containing a list of game models available for both players.</returns>
    Task<List<GameModel>> GetGamesForBothAsync(int hand1Id, int hand2Id, DateTime untilDate, int limit = 100);

    /// <summary>
    /// Retrieves games available for both sides.
    /// </summary>
    /// <param name="handId">Id of the hand identifier for the first rating</param>
    /// <param name="player2">Player we looking for mutual games</param>
    /// <param name="pageInfo">Page information</param>
    /// <param name="cancellationToken">CancellationToken</param>
    /// <returns>List of the games</returns>
    Task<List<GameModel>> GetGamesForBothAsync(int handId, PlayerModel player2, 
        PageInfo pageInfo, CancellationToken cancellationToken = default);

    /// <summary>
    /// All confirmed games, used when ratings are recalculated across the database.
    /// </summary>
    Task<List<GameModel>> GetAllConfirmedGamesAsync();

    /// <summary>
    /// Gets all unconfirmed games
    /// </summary>
    /// <param name="reminderAttempts">Maximum reminder attempts</param>
    /// <returns>List of unconfirmed games</returns>
    Task<List<GameModel>> GetAllUnconfirmedGamesAsync(TimeSpan acceptableTimeSpan = new TimeSpan(), short reminderAttempts = Int16.MaxValue); 

    /// <summary>
    /// Gets the unconfirmed games of a player
    /// </summary>
    /// <param name="playerId">Player id who played the games</param>
    /// <param name="noOlderThan">Game no older than this timespan</param>
    /// <param name="cancellationToken">CancellationToken</param>
    Task<List<GameModel>> GetUnconfirmedGamesAsync(int playerId, TimeSpan noOlderThan = new TimeSpan(), CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores ratings after the game and the change for each player.
    /// </summary>
    Task<GameModel> UpdateGameRatingAsync(TelegramIds confirmationIds, int rating1, int rating2,
        int ratingDelta1, int ratingDelta2);

    Task<GameModel> UpdateGameRatingAsync(int gameId, int rating1, int rating2, int ratingDelta1, int ratingDelta2);

    /// <summary>
    /// Count of mutual games between the hand and any hand of the second player.
    /// </summary>
    Task<int> GetGamesCountForBothAsync(int handId, PlayerModel player2);

    /// <summary>
    /// Returns count of common games between player1 and player2 by handType
    /// </summary>
    /// <param name="player1">First player</param>
    /// <param name="player2">Second player</param>
    /// <param name="cancellationToken">CancellationToken</param>
    Task<Dictionary<int, int>> GetGamesCountForBothByHandAsync(PlayerModel player1, PlayerModel player2, CancellationToken cancellationToken = default);

    /// <summary>
    /// Links the game to the message that shows it.
    /// </summary>
    Task UpdateGameMessageIdAsync(int gameId, int messageId);

    /// <summary>
    /// Saves the confirmation message and links it with its corresponding games
    /// </summary>
    /// <param name="playerId">Recipient identification value</param>
    /// <param name="telegramChatId">The chat update occured</param>
    /// <param name="messageId">Telegram message id</param>
    /// <param name="topicId">Message thread id or null</param>
    /// <param name="gameIds">List of games to confirm or revert</param>
    Task CreateConfirmationMessageAsync(int playerId, long telegramChatId, int messageId, int? topicId, IEnumerable<int> gameIds);

    /// <summary>
    /// Updates the Telegram message ID for a confirmation message row
    /// </summary>
    /// <param name="id">ConfirmationMessage row id</param>
    /// <param name="messageId">New Telegram message ID</param>
    Task UpdateConfirmationMessageIdAsync(int id, int messageId);

    /// <summary>
    /// Games linked to the confirmation message at the given chat, topic and message.
    /// </summary>
    Task<List<GameModel>> GetGamesByConfirmationMessageAsync(TelegramIds confirmationIds);

    /// <summary>
    /// Gets all confirmation message records linked to the given game IDs in a single query.
    /// </summary>
    /// <param name="gameIds">Game IDs to look up</param>
    /// <returns>All confirmation message records for the given games</returns>
    Task<List<ConfirmationMessageModel>> GetConfirmationMessagesForGamesAsync(IEnumerable<int> gameIds);

    /// <summary>
    /// Checks if the last games between the two players had qualifying multiplier applied.
    /// </summary>
    /// <param name="hand1Id">Identifier for the first hand</param>
    /// <param name="hand2Id">Identifier for the second hand</param>
    /// <returns>boolean is Qualifying Multiplier already applied</returns>
    Task<bool> IsQualifyingMultiplierAppliedAsync(int hand1Id, int hand2Id);

    /// <summary>
    /// Checks if a player can be elevated to the next rating tier based on recent game results
    /// </summary>
    Task<bool> CanIncreaseRating400Async(int high400id, int low400id, int currentGameId);

    /// <summary>
    /// Marks the multiplier as used so IsQualifyingMultiplierAppliedAsync reports it for the next
    /// game.
    /// </summary>
    Task SetQualifyingMultiplierAppliedAsync(int gameId);

    /// <summary>
    /// Confirms the game and stores its rating result in one call so the two cannot drift apart.
    /// </summary>
    Task<GameModel> ConfirmAndUpdateRatingAsync(int gameId, int playerId, int rating1, int rating2,
        int ratingDelta1, int ratingDelta2, bool isQualifyingMultiplierApplied);

    Task<GameModel> ConfirmTournamentGameAndUpdateRatingAsync(int gameId, int playerId, int rating1, int rating2,
        int ratingDelta1, int ratingDelta2, bool isQualifyingMultiplierApplied);

    /// <summary>
    /// Tournament games whose rating has not been calculated yet.
    /// </summary>
    Task<List<GameModel>> GetTournamentGamesWithoutRatingAsync();

    Task<List<GameModel>> GetTournamentGamesAsync(int tournamentId);

    /// <summary>
    /// Sum of scores of the hand since the date; decimal because a draw scores a fraction.
    /// </summary>
    Task<decimal> GetScoreCountAsync(int handId, DateTime fromDate);

    /// <summary>
    /// Validate that the maximum allowed games count for one player per day is not exceeded.
    /// </summary>
    /// <param name="handId1">HandId of the first game participant</param>
    /// <param name="handId2">HandId of the second game participant</param>
    /// <param name="score1">Game score of the first player</param>
    /// <param name="score2">Game score of the second player</param>
    /// <param name="days">Stop list by days</param>
    /// <returns>Ids of the players exceeding the limit</returns>
    Task<List<int>> ValidateGamesLimitAsync(int handId1, int handId2, decimal score1, decimal score2, int days = 1);

    /// <summary>
    /// Gets the valuable games of the hand since the given date
    /// </summary>
    /// <param name="handId">Hand identifier</param>
    /// <param name="fromDate">Retrieve games since that data only</param>
    /// <param name="cancellationToken">CancellationToken</param>
    /// <returns>List of the games</returns>
    Task<List<GameModel>> GetValuableGamesForHandAsync(int handId, DateTime fromDate, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get count of games, won, lost and drawn for a hand calculated from all games in the database.
    /// </summary>
    /// <param name="handId">Hand id</param>
    /// <param name="cancellationToken">CancellationToken</param>
    /// <returns>WDL Counts of the hand</returns>
    Task<(int wins, int losses, int draws)> GetWinLossDrawForHandAsync(int handId,
        CancellationToken cancellationToken = default);
}
