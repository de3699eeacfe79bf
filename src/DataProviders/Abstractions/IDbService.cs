using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Types;

namespace ALDENO.DataProviders.Abstractions;

/// <summary>
/// Interface for the ALDENO entity framework provider service
/// </summary>
public interface IDbService
{
    /// <summary>
    /// Stores how many reminders were sent for the unconfirmed game, which limits further
    /// reminders.
    /// </summary>
    Task UpdateReminderAttemptsAsync(int gameId, short reminderAttempts);

    /// <summary>
    /// Overwrites the hand rating and game count with imported values, keeping the external rating
    /// and profile link as the source.
    /// </summary>
    Task<bool> ImportRatingAsync(int handId, int newRating, int newGames, string ratingSystem, int externalRating,
        string profileLink, PlayerModel? updatedBy = null);
    
    Task UpdateRatingCommentAsync(int handId, string comment);

    /// <summary>
    /// Links a Telegram username to a user id and updates the stored name and language.
    /// </summary>
    Task<PlayerModel> UpdateTelegramUserIdAsync(string telegramUsername, long? telegramUserId, string name, string languageCode);
    
    /// <summary>
    /// Records whether the bot may send private messages to the user.
    /// </summary>
    Task UpdatePMAllowedStatusAsync(long telegramUserId, bool isPMAllowed);

    /// <summary>
    /// Retrieves a hand by its unique identifier with an option to include associated hands.
    /// </summary>
    /// <param name="handId">The unique identifier of the hand to retrieve.</param>
    /// <param name="includeHands">A boolean indicating whether to include associated hand details in the result.</param>
    /// <returns>The hand matching the specified identifier, or a default value if no match is found.</returns>
    Task<HandModel> GetHandAsync(int handId, bool includeHands = false);
    
    /// <summary>
    /// Creates a player when the username is unknown, so it never returns a missing player for a
    /// new name.
    /// </summary>
    Task<PlayerModel> GetOrCreateUserByTelegramUsernameAsync(string telegramUsername);

    /// <summary>
    /// Creates the player on first contact; telegramChatId is the chat where the player was seen.
    /// </summary>
    Task<PlayerModel> GetOrCreateUserByTelegramIdAsync(long telegramId, string telegramUsername, string name,
        long? telegramChatId, string languageCode, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// A player has one hand per hand type; this creates it when missing.
    /// </summary>
    Task<HandModel> GetOrCreatePlayerHandAsync(int playerId, HandType handType, CancellationToken cancellationToken = default);
    
    Task<HandModel> GetOrCreatePlayerHandAsync(string telegramUsername, HandType handType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates both the player and the hand when needed in one call.
    /// </summary>
    Task<HandModel> GetOrCreatePlayerHandAsync(long telegramId, string? telegramUsername, string name, long telegramChatId, 
        string? languageCode, HandType handType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads hands that have partial or complete match by name
    /// </summary>
    /// <param name="pattern">Name of the entity to search for</param>
    /// <param name="pageInfo">Page information</param>
    /// <param name="includeChats">Include telegram chats in the search</param>
    /// <param name="includeImages">Include avatars in the search</param>
    /// <param name="includeEmptyPlayers">Include empty players in the search</param>
    /// <param name="searchFrom">Search players relative to the given location</param>
    /// <param name="excludedPlayerIds">Players to exclude from the search</param>
    /// <param name="cancellationToken">CancellationToken</param>
    /// <returns>List of the hands and updated page info</returns>
    Task<(List<SearchPlayerResults> results, PageInfo pageInfo)> SearchByName(string pattern, PageInfo pageInfo,
        bool includeChats = false, bool includeImages = false, bool includeEmptyPlayers = false,
        Point? searchFrom = null, IEnumerable<int>? excludedPlayerIds = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets hands of players who haven't played within the specified number of days
    /// </summary>
    /// <param name="inactiveDays">Number of days considered inactive</param>
    /// <param name="cancellationToken">CancellationToken</param>
    /// <returns>List of inactive hands</returns>
    Task<List<HandModel>> GetInactivePlayersAsync(int inactiveDays, CancellationToken cancellationToken = default);

    /// <summary>
    /// Inactive hands that have not yet received an inactivity notification; used with
    /// SetInactiveNotification to send each notice once.
    /// </summary>
    Task<List<HandModel>> GetInactivePlayersWithoutNotificationsAsync(int inactiveNotificationsDays,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates qualification points for a hand type
    /// </summary>
    /// <param name="handId">Hand identifier</param>
    /// <param name="qualificationPoints">New qualification points value</param>
    Task UpdateQualificationPointsAsync(int handId, int qualificationPoints);

    /// <summary>
    /// Marks the hand as notified so it is not reported again.
    /// </summary>
    Task SetInactiveNotification(int handId);

    /// <summary>
    /// Moves the source player's data to the destination; fieldOverrides choose per field which
    /// side wins when mergeFields is set.
    /// </summary>
    Task MergePlayersAsync(int sourcePlayerId, int destinationPlayerId, bool mergeFields = false,
        IReadOnlyDictionary<string, bool>? fieldOverrides = null,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Stores an exception record for later diagnosis.
    /// </summary>
    Task SaveExceptionLogAsync(ExceptionLogModel log, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Persists a security audit record for a player.
    /// </summary>
    /// <param name="playerId">The ID of the player whose profile changed</param>
    /// <param name="auditEvent">The type of audit event</param>
    /// <param name="oldValue">The previous value (nullable for creation events)</param>
    /// <param name="newValue">The updated value</param>
    /// <param name="ipAddress">The IP address of the client who initiated the change (optional)</param>
    /// <param name="userAgent">The user agent / device fingerprint of the client (optional)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task WriteSecurityAuditAsync(int playerId, SecurityAuditEvent auditEvent, 
        string oldValue, string newValue,
        string ipAddress, string userAgent, CancellationToken cancellationToken = default);
}
