/*
 * Caches chat data over IMemoryCache so the providers behind it run only on a miss. Each key is
 * built from the kind of data, the bot type and the chat id, plus the user for titles and the
 * coordinates and language for addresses. Entries are set with a one-hour lifetime that reading
 * doesn't extend. The reset methods remove entries so the next read calls the provider again.
 */
using Microsoft.Extensions.Caching.Memory;
using Telegram.Bot.Types;
using ALDENO.Types;

namespace ALDENO.Cache;

/// <summary>
/// In-memory cache of chat permissions, admins, member tags and addresses; entries expire after
/// a while, so changes made outside the bot are seen again.
/// </summary>
public class CacheProvider(IMemoryCache cache) : ICacheProvider
{
    /// <summary>
    /// Passed to Set as a span, so an entry expires one hour after it was stored, however often it
    /// is read.
    /// </summary>
    private static readonly TimeSpan Expiration = TimeSpan.FromHours(1);

    private static string PermissionsKey(BotType botType, long chatId) => $"permissions:{botType}:{chatId}";
    private static string AdminsKey(BotType botType, long chatId) => $"admins:{botType}:{chatId}";
    private static string ReadOnlyAdminsKey(BotType botType, long chatId) => $"readonly:{botType}:{chatId}";
    private static string TitleKey(BotType botType, long chatId, long userId) => $"title:{botType}:{chatId}:{userId}";

    /// <summary>
    /// Not locked: two misses for the same key at once both call the provider, and the later Set
    /// wins.
    /// </summary>
    private async Task<T> GetOrCreateAsync<T>(string key, Func<Task<T>> provider)
    {
        if (cache.TryGetValue(key, out T? value))
        {
            return value!;
        }

        value = await provider();
        cache.Set(key, value, Expiration);
        return value;
    }

    public Task<bool> GetCustomTitlePermissionsAsync(BotType botType, long chatId, Func<Task<bool>> provider) =>
        GetOrCreateAsync(PermissionsKey(botType, chatId), provider);

    public Task<ChatMember[]> GetChatAdminsAsync(BotType botType, long chatId, Func<Task<ChatMember[]>> provider) =>
        GetOrCreateAsync(AdminsKey(botType, chatId), provider);

    /// <summary>
    /// The whole list of read-only admins is cached per chat and bot type, and each call only tests
    /// membership.
    /// </summary>
    public async Task<bool> IsReadOnlyAdminAsync(BotType botType, long chatId, long userId, Func<Task<List<long>>> provider) =>
        (await GetOrCreateAsync(ReadOnlyAdminsKey(botType, chatId), provider)).Contains(userId);

    /// <summary>
    /// Remembers the title as the user's current one and tells whether it was so already.
    /// </summary>
    public bool IsSameTitle(BotType botType, long chatId, long userId, string title)
    {
        // Also records the title on a mismatch: "Pro" first gives false and stores it, "Pro" again
        // gives true, and "Master" then gives false and replaces it.
        var key = TitleKey(botType, chatId, userId);
        if (cache.TryGetValue(key, out string? current) && current == title)
        {
            return true;
        }

        cache.Set(key, title, Expiration);
        return false;
    }

    /// <summary>
    /// Removes the chat's permissions, admins and read-only admins together; users' cached titles
    /// stay.
    /// </summary>
    public Task ResetPermissionsCacheAsync(BotType botType, long chatId)
    {
        cache.Remove(PermissionsKey(botType, chatId));
        cache.Remove(AdminsKey(botType, chatId));
        cache.Remove(ReadOnlyAdminsKey(botType, chatId));
        return Task.CompletedTask;
    }

    public Task ResetUserTitleAsync(BotType botType, long chatId, long userId)
    {
        cache.Remove(TitleKey(botType, chatId, userId));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The coordinates go into the key in the current culture's number format, so only the exact
    /// same point and language hit the cache.
    /// </summary>
    public Task<string> GetShortAddressAsync(double latitude, double longitude, string language, Func<Task<string>> provider) =>
        GetOrCreateAsync($"address:{latitude}:{longitude}:{language}", provider);
}
