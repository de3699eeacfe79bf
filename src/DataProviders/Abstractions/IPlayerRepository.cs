using ALDENO.API.Models;
using ALDENO.DataProviders.Models;
using ALDENO.PushNotifications;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.DataProviders.Abstractions;

/// <summary>
/// Player persistence. Lookups return null for a missing player instead of throwing.
/// </summary>
public interface IPlayerRepository {
    /// <summary>
    /// Links a one-time Telegram token to the player. GetPlayerByTelegramTokenAsync later resolves
    /// it back to the same player.
    /// </summary>
    Task AddTelegramTokenAsync(int playerId, Guid token);
    /// <summary>
    /// Child collections load only when their flag is set, so callers must request the hands, chats
    /// or images they intend to read.
    /// </summary>
    Task<PlayerModel?> GetPlayerAsync(int playerId,
                                      bool includeHands = false,
                                      bool includeChats = false,
                                      bool includeImages = false,
                                      CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns null when no player carries this token.
    /// </summary>
    Task<PlayerModel?> GetPlayerByTelegramTokenAsync(Guid token, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the push tokens registered for the player, across platforms.
    /// </summary>
    Task<List<FcmToken>> GetFcmTokensAsync(PlayerModel player, CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks a token inactive by its value alone, for example after FCM rejects it, so it drops out
    /// of later sends.
    /// </summary>
    Task SetInactiveFcmTokenAsync(string token, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores the avatar file name. The Telegram file id, when given, lets ShouldUpdateAvatarAsync
    /// skip downloads later.
    /// </summary>
    Task SetAvatarImageAsync(PlayerModel player, Guid imageName, string? telegramFileId = null, CancellationToken cancellationToken = default);
    Task SetAvatarImageAsync(int playerId, Guid imageName, string? telegramFileId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Cheap pre-download filter: is this Telegram avatar different enough from the stored one to be worth
    /// fetching again? Returns <c>true</c> when <c>AvatarTelegramFileId</c> differs from <paramref name="telegramFileId"/>
    /// (post-migration) or <c>LastAvatarUpdateCheck</c> is older than the configured grace window (pre-migration
    /// legacy rows). Returns <c>false</c> for players without a stored avatar or when the player doesn't exist —
    /// callers use this to skip the expensive synchronous download.
    /// </summary>
    Task<bool> ShouldUpdateAvatarAsync(int playerId, string? telegramFileId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Record a confirmed-equal avatar check so <see cref="ShouldUpdateAvatarAsync"/> can take the cheap grace-window path
    /// next time. Called on hit (stored == new) and miss (downloaded + set) — any /start is proof of freshness.
    /// </summary>
    Task UpdateLastAvatarCheckAsync(int playerId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves the player's geographic point, which distance-filtered tops and tournament searches
    /// rely on.
    /// </summary>
    Task<PlayerModel> UpdatePlayerLocationAsync(int playerId, NetTopologySuite.Geometries.Point location, CancellationToken cancellationToken = default);
    /// <summary>
    /// Full rating history for a single hand type.
    /// </summary>
    Task<IList<RatingPoint>> GetRatingHistoryAsync(int playerId, HandType handType, CancellationToken cancellationToken = default);
    /// <summary>
    /// Rating history shaped for the dashboard chart; it is kept separate from the full history.
    /// </summary>
    Task<IList<RatingPoint>> GetDashboardRatingHistoryAsync(int playerId, HandType handType, CancellationToken cancellationToken = default);
    /// <summary>
    /// The bool reports whether the token was added.
    /// </summary>
    Task<bool> AddFcmTokenAsync(int playerId, string token, FcmPlatform platform, CancellationToken cancellationToken);
    Task RemoveFcmTokenAsync(int playerId, string token, CancellationToken cancellationToken);
    /// <summary>
    /// Records the client version the player last connected with.
    /// </summary>
    Task<PlayerModel> UpdateVersionInformationAsync(int playerId, Version version, CancellationToken cancellationToken);
    /// <summary>
    /// Starts account removal by email and returns a status instead of throwing when the address is
    /// unknown.
    /// </summary>
    Task<AccountRemovalStatus> RequestRemoval(string email, string reason, CancellationToken cancellationToken);
    /// <summary>
    /// Saves the player's preferred language code.
    /// </summary>
    Task<PlayerModel> SetPreferredLanguageAsync(int playerId, string languageCode, CancellationToken cancellationToken);
}
