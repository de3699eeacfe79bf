using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.DataProviders.Abstractions;

/// <summary>
/// Access to chat records, their admins, settings and location.
/// </summary>
public interface IChatService
{
    /// <summary>
    /// Looks a chat up either by Telegram id or by the internal chat id; one of the two is
    /// expected.
    /// </summary>
    Task<ChatModel> GetChatInfoAsync(long? telegramChatId, int? chatId = null);

    /// <summary>
    /// useCache allows a cached list; adminId limits the result to chats the player administers.
    /// </summary>
    Task<List<ChatModel>> GetAllowedChatsAsync(bool useCache = false, int? adminId = null);

    /// <summary>
    /// Records the last message of the player in the chat and topic given by the ids.
    /// </summary>
    Task UpdateChatLastMessageAsync(TelegramIds confirmationIds, int playerId);

    /// <summary>
    /// Returns false when the chat could not be added.
    /// </summary>
    Task<bool> AddChatAsync(long telegramChatId, string name, string chatLink);

    Task<ChatModel> UpdateChatAsync(int chatId, string name, string chatLink);
    /// <summary>
    /// Admin changes return false when the change did not apply.
    /// </summary>
    Task<bool> AddChatAdministratorAsync(long telegramChatId, int playerId);

    Task<bool> RemoveChatAdministratorAsync(long telegramChatId, int playerId);

    /// <summary>
    /// playerId is the internal id, while the chat is addressed by Telegram id.
    /// </summary>
    Task<bool> IsChatAdminAsync(int playerId, long telegramChatId);

    /// <summary>
    /// Update chat settings
    /// </summary>
    /// <param name="telegramChatId">Chat identity value</param>
    /// <param name="removeJoinMessages">Auto removal of the join-system-messages from the chat</param>
    /// <param name="languageCode">CultureInfo code, language code. 3 letters</param>
    /// <param name="topInterval">Interval for top snapshots</param>
    /// <param name="topLimit">Count of rows to be shown in top</param>
    /// <returns>Chat model with updated fields</returns>
    Task<ChatModel> UpdateChatSettingsAsync(long telegramChatId, bool? removeJoinMessages = null, string? languageCode = null,
        TopInterval? topInterval = null, int? topLimit = null);

    /// <summary>
    /// Stores the chat location used for location-based features such as player search.
    /// </summary>
    Task<ChatModel> UpdateChatLocationAsync(int chatId, NetTopologySuite.Geometries.Point location,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Migrates chat data from one Telegram chat ID to another 
    /// (used when a regular group chat is converted into a supergroup chat — 
    /// typically because someone has been promoted to admin or etc.)
    /// </summary>
    /// <param name="fromTelegramChatId">Source group chat ID</param>
    /// <param name="toTelegramChatId">Target supergroup chat ID</param>
    Task MigrateChatAsync(long fromTelegramChatId, long toTelegramChatId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the preferred language for a Telegram chat
    /// </summary>
    /// <param name="telegramChatId">Telegram chat ID</param>
    /// <returns>CultureInfo code, language code. 3 letters </returns>
    Task<string> GetChatLanguage(long telegramChatId);

    /// <summary>
    /// Sets chat as unavailable, when bot kicked off the chat
    /// </summary>
    /// <param name="telegramChatId">Chat id</param>
    /// <param name="isInaccessible">Is bot removed</param>
    Task SetChatInaccessibleAsync(long telegramChatId, bool isInaccessible);

    /// <summary>
    /// Reactivates a previously soft-deleted chat.
    /// </summary>
    /// <param name="telegramChatId">Telegram chat ID</param>
    Task ReactivateChatAsync(long telegramChatId);

    /// <summary>
    /// Recalculates chat default topics based on game statistics
    /// </summary>
    Task RecalculateChatDefaultTopicsAsync(CancellationToken cancellationToken = default);
}
