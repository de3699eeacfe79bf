/*
 * Clears expired dialogs on each timer run. It loads them from the dialog repository, deletes each
 * one's ephemeral message through the messenger, logs the removal and then marks the dialog
 * completed. All services come from the provider handed to the invocation, and dialogs are handled
 * one at a time in the order the repository returns them.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Services.Abstractions;
using ALDENO.Timers.Core;
using ALDENO.Types;

namespace ALDENO.Timers;

public sealed class DialogsTimer(IServiceScopeFactory serviceScopeFactory, ILogger<DialogsTimer> logger) : TimersBase(serviceScopeFactory, logger)
{
    internal override async Task InvokeInternalAsync(IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        var logger = serviceProvider.GetRequiredService<ILogger<DialogsTimer>>();
        var dialogRepository = serviceProvider.GetRequiredService<IDialogRepository>();
        var ephemeralMessenger = serviceProvider.GetRequiredService<IEphemeralMessenger>();
        var dialogs = await dialogRepository.GetExpiredDialogsAsync();
        foreach (var dialog in dialogs) {
            // The topic id is kept in this identifier, which is used for logging and completion,
            // although the delete call below gets only chat, message and receiver ids.
            var telegramIds = new TelegramIds(dialog.TelegramChatId, dialog.TelegramMessageId, dialog.TelegramTopicId) {
                ReceiverUserId = dialog.ReceiverUserId,
                EphemeralMessageId = dialog.EphemeralMessageId,
            };
            // User dialogs live in DM (ReceiverUserId set) where the topic doesn't apply.
            await ephemeralMessenger.DeleteAsync(
                telegramIds.ChatId, dialog.TelegramMessageId,
                dialog.ReceiverUserId ?? 0, dialog.EphemeralMessageId,
                cancellationToken);
            logger.LogInformation("Removing old dialog {TelegramIds} for player id {PlayerId}.", telegramIds, dialog.PlayerId);
            // Completion runs only after the delete call returns. An exception from DeleteAsync
            // therefore leaves this dialog uncompleted and ends the loop for the dialogs still
            // left.
            await dialogRepository.CompleteDialogAsync(telegramIds, null);
        }
    }
}
