using Microsoft.Extensions.Logging;
using Telegram.Bot.Types;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;

namespace ALDENO.Actions;

/// <summary>
/// Settings and registration of the group chats the bot is in.
/// </summary>
public class ChatSettingsAction(ILogger<ChatSettingsAction> logger, IDbService database, BotSettings botSettings, IChatService chatService)
    : ActionsBase(logger, database, botSettings)
{
    /// <summary>
    /// The bot was added to a chat: the chat is registered, or made active again when known.
    /// </summary>
    public async Task OnBotAddedViaMyChatMemberAsync(ChatMemberUpdated update, CancellationToken cancellationToken)
    {
        var chat = update.Chat;
        var link = chat.Username != null ? $"https://t.me/{chat.Username}" : string.Empty;
        if (!await chatService.AddChatAsync(chat.Id, chat.Title ?? string.Empty, link))
        {
            await chatService.ReactivateChatAsync(chat.Id);
        }

        logger.LogInformation("The bot has been added to chat {ChatId} {Title} by {From}", chat.Id, chat.Title, update.From);
    }
}
