using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using Telegram.Bot;
using ALDENO.Cache;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.DataProviders;

/// <summary>
/// Chats, their admins, settings and location in the rating database.
/// </summary>
internal class ChatService(ILoggerFactory loggerFactory, string connectionString, TimeProvider timeProvider,
    ITelegramBotClient botClient, ICacheProvider cache, BotSettings botSettings) :
    SqlServicesBase(loggerFactory, connectionString, timeProvider),
    IChatService
{
    private readonly ILogger<ChatService> _logger = loggerFactory.CreateLogger<ChatService>();

    public async Task<ChatModel> GetChatInfoAsync(long? telegramChatId, int? chatId = null)
    {
        await using var context = GetContext();
        return (await context.Chats.AsNoTracking().Include(c => c.Admins)
            .FirstOrDefaultAsync(c => c.TelegramChatId == telegramChatId || c.Id == chatId))!;
    }

    public async Task<List<ChatModel>> GetAllowedChatsAsync(bool useCache = false, int? adminId = null)
    {
        await using var context = GetContext();
        return await context.Chats.AsNoTracking()
            .Where(c => !c.IsInaccessible)
            .Where(c => adminId == null || c.Admins.Any(a => a.Id == adminId))
            .OrderBy(c => c.Name)
            .ToListAsync();
    }

    public async Task UpdateChatLastMessageAsync(TelegramIds confirmationIds, int playerId)
    {
        await using var context = GetContext();
        var chat = await context.Chats.FirstOrDefaultAsync(c => c.TelegramChatId == confirmationIds.ChatId);
        if (chat == null)
        {
            return;
        }

        chat.LastMessageDate = _now();
        chat.LastMessagePlayerId = playerId;
        chat.LastMessageTopicId = confirmationIds.TopicId;
        var membership = await context.Set<PlayersChatsModel>().IgnoreAutoIncludes()
            .FirstOrDefaultAsync(pc => pc.ChatsId == chat.Id && pc.PlayersId == playerId);
        if (membership == null)
        {
            context.Add(new PlayersChatsModel { ChatsId = chat.Id, PlayersId = playerId, LastMessageDate = _now() });
        }
        else
        {
            membership.LastMessageDate = _now();
        }

        await context.SaveChangesAsync();
    }

    public async Task<bool> AddChatAsync(long telegramChatId, string name, string chatLink)
    {
        await using var context = GetContext();
        if (await context.Chats.AnyAsync(c => c.TelegramChatId == telegramChatId))
        {
            return false;
        }

        context.Chats.Add(new ChatModel { TelegramChatId = telegramChatId, Name = name, Link = chatLink, UpdateDate = _now() });
        await context.SaveChangesAsync();
        _logger.LogInformation("Chat {ChatId} {Name} added.", telegramChatId, name);
        return true;
    }

    public async Task<ChatModel> UpdateChatAsync(int chatId, string name, string chatLink)
    {
        await using var context = GetContext();
        var chat = await context.Chats.FirstAsync(c => c.Id == chatId);
        chat.Name = name;
        chat.Link = chatLink;
        chat.UpdateDate = _now();
        await context.SaveChangesAsync();
        return chat;
    }

    public async Task<bool> AddChatAdministratorAsync(long telegramChatId, int playerId)
    {
        await using var context = GetContext();
        var chat = await context.Chats.Include(c => c.Admins).FirstOrDefaultAsync(c => c.TelegramChatId == telegramChatId);
        var player = await context.Players.FindAsync(playerId);
        if (chat == null || player == null || chat.Admins.Any(a => a.Id == playerId))
        {
            return false;
        }

        chat.Admins.Add(player);
        await context.SaveChangesAsync();
        return true;
    }

    public async Task<bool> RemoveChatAdministratorAsync(long telegramChatId, int playerId)
    {
        await using var context = GetContext();
        var chat = await context.Chats.Include(c => c.Admins).FirstOrDefaultAsync(c => c.TelegramChatId == telegramChatId);
        var admin = chat?.Admins.FirstOrDefault(a => a.Id == playerId);
        if (admin == null)
        {
            return false;
        }

        chat!.Admins.Remove(admin);
        await context.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// A stored admin of the chat, or an administrator of the Telegram chat, who is then stored.
    /// </summary>
    public async Task<bool> IsChatAdminAsync(int playerId, long telegramChatId)
    {
        await using var context = GetContext();
        if (await context.Chats.AnyAsync(c => c.TelegramChatId == telegramChatId && c.Admins.Any(a => a.Id == playerId)))
        {
            return true;
        }

        var userId = await context.Players.Where(p => p.Id == playerId).Select(p => p.TelegramUserId).FirstOrDefaultAsync();
        var admins = await cache.GetChatAdminsAsync(botSettings.Type, telegramChatId, () => botClient.GetChatAdministrators(telegramChatId));
        if (userId == null || admins.All(a => a.User.Id != userId))
        {
            return false;
        }

        await AddChatAdministratorAsync(telegramChatId, playerId);
        return true;
    }

    public async Task<ChatModel> UpdateChatSettingsAsync(long telegramChatId, bool? removeJoinMessages = null, string? languageCode = null,
        TopInterval? topInterval = null, int? topLimit = null)
    {
        await using var context = GetContext();
        var chat = await context.Chats.FirstAsync(c => c.TelegramChatId == telegramChatId);
        chat.RemoveJoinMessages = removeJoinMessages ?? chat.RemoveJoinMessages;
        chat.LanguageCode = languageCode ?? chat.LanguageCode;
        chat.TopInterval = topInterval ?? chat.TopInterval;
        chat.TopLimit = topLimit ?? chat.TopLimit;
        await context.SaveChangesAsync();
        return chat;
    }

    public async Task<ChatModel> UpdateChatLocationAsync(int chatId, Point location, CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();
        var chat = await context.Chats.FirstAsync(c => c.Id == chatId, cancellationToken);
        chat.Location = location;
        await context.SaveChangesAsync(cancellationToken);
        return chat;
    }

    public async Task MigrateChatAsync(long fromTelegramChatId, long toTelegramChatId, CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();
        await context.Chats.Where(c => c.TelegramChatId == fromTelegramChatId)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.TelegramChatId, toTelegramChatId), cancellationToken);
    }

    public async Task<string> GetChatLanguage(long telegramChatId)
    {
        await using var context = GetContext();
        return (await context.Chats.Where(c => c.TelegramChatId == telegramChatId).Select(c => c.LanguageCode).FirstOrDefaultAsync())!;
    }

    public async Task SetChatInaccessibleAsync(long telegramChatId, bool isInaccessible)
    {
        await using var context = GetContext();
        await context.Chats.Where(c => c.TelegramChatId == telegramChatId)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.IsInaccessible, isInaccessible));
    }

    public Task ReactivateChatAsync(long telegramChatId) => SetChatInaccessibleAsync(telegramChatId, false);

    public async Task RecalculateChatDefaultTopicsAsync(CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();
        // The topic with the most games becomes the chat's default; a chat without games in
        // topics has none.
        var topics = await context.Games.IgnoreAutoIncludes()
            .Where(g => g.ChatId != null && g.TelegramTopicId != null)
            .GroupBy(g => new { g.ChatId, g.TelegramTopicId })
            .Select(t => new { t.Key.ChatId, t.Key.TelegramTopicId, Count = t.Count() })
            .ToListAsync(cancellationToken);
        foreach (var chat in await context.Chats.ToListAsync(cancellationToken))
        {
            chat.DefaultTopicId = topics.Where(t => t.ChatId == chat.Id)
                .OrderByDescending(t => t.Count).ThenBy(t => t.TelegramTopicId)
                .Select(t => t.TelegramTopicId).FirstOrDefault();
        }

        await context.SaveChangesAsync(cancellationToken);
    }
}
