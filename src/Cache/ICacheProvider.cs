using Telegram.Bot.Types;
using ALDENO.Types;

namespace ALDENO.Cache;

/// <summary>
/// The interface cache of various ALDENO providers resources
/// </summary>
public interface ICacheProvider
{
    /// <summary>
    /// Get bot admin list of rights from the cache or using provider and save it in the cache
    /// </summary>
    /// <param name="botType">Bot type</param>
    /// <param name="chatId">Chat Id</param>
    /// <param name="provider">Data provider</param>
    /// <returns>Item from cache if key exists, or provided item</returns>
    Task<bool> GetCustomTitlePermissionsAsync(BotType botType, long chatId, Func<Task<bool>> provider);
    
    /// <summary>
    /// Get chat admin list from the cache or using provider and save it in the cache
    /// </summary>
    /// <param name="botType">Bot type</param>
    /// <param name="chatId">Chat Id</param>
    /// <param name="provider">Data provider</param>
    /// <returns>Item from cache if key exists, or provided item</returns>
    Task<ChatMember[]> GetChatAdminsAsync(BotType botType, long chatId, Func<Task<ChatMember[]>> provider);

    /// <summary>
    /// Check whether the user is a read-only administrator of the chat, using the cache or the provider
    /// </summary>
    /// <param name="botType">Bot type</param>
    /// <param name="chatId">Chat Id</param>
    /// <param name="userId">User Id</param>
    /// <param name="provider">ReadOnly Administrator list provider</param>
    /// <returns>Returns true if the user is a read-only administrator</returns>
    Task<bool> IsReadOnlyAdminAsync(BotType botType, long chatId, long userId, Func<Task<List<long>>> provider);

    /// <summary>
    /// Check the user title cache if the user has title in cache
    /// </summary>
    /// <param name="botType">Bot type</param>
    /// <param name="chatId">Chat Id</param>
    /// <param name="userId">User Id</param>
    /// <param name="title">Title of the user</param>
    /// <returns>Returns true the user member has the same title in cache</returns>
    bool IsSameTitle(BotType botType, long chatId, long userId, string title);
    
    /// <summary>
    /// Remove cache of permissions of the chat administrators
    /// </summary>
    /// <param name="botType">Bot type</param>
    /// <param name="chatId">Chat Id</param>
    Task ResetPermissionsCacheAsync(BotType botType, long chatId);
    
    /// <summary>
    /// Remove cache of special status for the user 
    /// </summary>
    /// <param name="botType">Bot type</param>
    /// <param name="chatId">Chat Id</param>
    /// <param name="userId">User Id</param>
    Task ResetUserTitleAsync(BotType botType, long chatId, long userId);

    /// <summary>
    /// Get short address from cache or provider and save it in cache
    /// </summary>
    /// <param name="latitude">Latitude</param>
    /// <param name="longitude">Longitude</param>
    /// <param name="language">Language</param>
    /// <param name="provider">Provider</param>
    /// <returns>Short address</returns>
    Task<string> GetShortAddressAsync(double latitude, double longitude, string language, Func<Task<string>> provider);
}
