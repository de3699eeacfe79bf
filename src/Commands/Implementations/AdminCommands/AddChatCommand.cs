/*
 * For the super admin, connects the group the command is sent in, reactivating it when adding it
 * fails. It then sends the sender a private list of every allowed chat. Senders other than the
 * super admin get only the not-allowed reply.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using ALDENO.Commands.Abstractions;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Extensions;

namespace ALDENO.Commands.Implementations.AdminCommands;

/// <summary>
/// /addchat: connects the group it is sent in and shows the sender the connected chats in
/// private; nothing is written in the group. For the super admin only.
/// </summary>
public class AddChatCommand(Message message, IChatService chatService, IDbService database, ITelegramBotClient botClient, ILogger logger,
    BotSettings botSettings, TranslationBase translation) : AbstractCommand
{
    public override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        if (message.From?.Id != botSettings.Configuration.SuperAdmin)
        {
            await botClient.RespondInChat(message, translation.Not_allowed_user, cancellationToken: cancellationToken);
            return;
        }

        if (message.Chat.Type is ChatType.Group or ChatType.Supergroup)
        {
            // The link stays empty when the chat has no public username, and the list then shows
            // its name without a link.
            var link = message.Chat.Username != null ? $"https://t.me/{message.Chat.Username}" : string.Empty;
            // When adding returns false, the chat is reactivated instead.
            if (!await chatService.AddChatAsync(message.Chat.Id, message.Chat.Title ?? string.Empty, link))
            {
                await chatService.ReactivateChatAsync(message.Chat.Id);
            }
        }

        var chats = await chatService.GetAllowedChatsAsync();
        // Names are HTML-encoded so that a name such as "A<B" cannot break the anchor markup built
        // around it.
        var list = string.Join("\n", chats.Select(c => string.IsNullOrEmpty(c.Link)
            ? WebUtility.HtmlEncode(c.Name)
            : $"<a href=\"{c.Link}\">{WebUtility.HtmlEncode(c.Name)}</a>"));
        await botClient.SafeRespondPersonalMessage(logger, database, message.From!.Id, list, cancellationToken);
    }
}
