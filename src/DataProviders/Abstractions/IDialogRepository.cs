using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.DataProviders.Abstractions;

/// <summary>
/// Repository for managing stateful dialog conversations with players
/// </summary>
public interface IDialogRepository
{
    /// <summary>
    /// Saves the dialog step and its serialized command; completeDialog closes it in the same call.
    /// </summary>
    Task UpdateDialogAsync(TelegramIds confirmationIds, int? newMessageId, string commandType, string commandObject, int playerId,
        bool completeDialog = false);

    /// <summary>
    /// A null playerId closes the dialog at those ids whoever owns it.
    /// </summary>
    Task CompleteDialogAsync(TelegramIds confirmationIds, int? playerId);
    
    /// <summary>
    /// Loads the dialog state for the player at the given chat, topic and message.
    /// </summary>
    Task<LoadDialogData> LoadDialogAsync(TelegramIds confirmationIds, int playerId);
    
    /// <summary>
    /// Retrieves all dialogs that have expired based on their Expires timestamp
    /// </summary>
    /// <returns>List of dialogs that are past their expiration date</returns>
    Task<List<DialogModel>> GetExpiredDialogsAsync();
    
    /// <summary>
    /// Finds the most recent active dialog for a player in the specified chat and topic context.
    /// Used by notification reply buttons to route to the existing dialog instead of creating a new one.
    /// </summary>
    /// <param name="telegramChatId">The Telegram chat id</param>
    /// <param name="topicId">The topic ID, or null for ChatType.Private/ChatType.Standard chats / for chat - less messages</param>
    /// <param name="playerId">The player who must own the dialog</param>
    /// <returns>The matching dialog, or null if none found</returns>
    Task<DialogModel?> FindLatestActiveDialogAsync(long telegramChatId, int? topicId, int playerId);
}
