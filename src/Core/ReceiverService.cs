using Telegram.Bot;
using Telegram.Bot.Polling;
using Telegram.Bot.Types.Enums;

namespace ALDENO.Core;

/// <summary>
/// Polls the Bot API for updates and hands them to the update handler until cancelled.
/// </summary>
public class ReceiverService(ITelegramBotClient botClient, UpdateHandler updateHandler, ILogger<ReceiverService> logger) : IReceiverService
{
    public async Task ReceiveAsync(CancellationToken cancellationToken)
    {
        var options = new ReceiverOptions
        {
            AllowedUpdates =
            [
                UpdateType.Message, UpdateType.CallbackQuery, UpdateType.InlineQuery, UpdateType.ChosenInlineResult,
                UpdateType.MyChatMember, UpdateType.ChatMember,
            ],
        };
        var me = await botClient.GetMe(cancellationToken);
        logger.LogInformation("Receiving updates for {BotName}.", me.Username);
        await botClient.ReceiveAsync(updateHandler, options, cancellationToken);
    }
}
