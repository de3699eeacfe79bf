/*
 * Stores chat dialogs and changes them, opening a new context from GetContext for each call. An
 * open dialog is one that is not completed and sits at a given chat id and message id.
 * UpdateDialogAsync creates a dialog or moves it to a new message and pushes its expiry
 * DialogTimeout minutes ahead. CompleteDialogAsync closes matching rows in a single statement, and
 * LoadDialogAsync reads the newest match. GetExpiredDialogsAsync and FindLatestActiveDialogAsync
 * split open dialogs by their expiry time. After a dialog moves to a new message, later lookups
 * must pass ids that carry that new message id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ALDENO.Configuration;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.DataProviders;

/// <summary>
/// Dialogs in the rating database. A dialog belongs to a player and is found by the chat, topic
/// and message the bot asked its question in.
/// </summary>
internal class DialogRepository(ILoggerFactory loggerFactory, string connectionString, AldenoConfiguration aldenoConfiguration, TimeProvider timeProvider) :
    SqlServicesBase(loggerFactory, connectionString, timeProvider),
    IDialogRepository
{
    /// <summary>
    /// The topic is not part of the match. Every caller below narrows by player, except
    /// CompleteDialogAsync when its player is null.
    /// </summary>
    private static IQueryable<DialogModel> Active(TTRatingDB context, TelegramIds ids) =>
        context.Dialogs.Where(d => !d.IsCompleted && d.TelegramChatId == ids.ChatId && d.TelegramMessageId == ids.MessageId);

    /// <summary>
    /// Moves the player's open dialog at the ids to the new message, or opens one there.
    /// </summary>
    public async Task UpdateDialogAsync(TelegramIds confirmationIds, int? newMessageId, string commandType, string commandObject, int playerId,
        bool completeDialog = false)
    {
        await using var context = GetContext();
        // This query tracks the entity, so the assignments below are written by SaveChangesAsync.
        var dialog = await Active(context, confirmationIds).FirstOrDefaultAsync(d => d.PlayerId == playerId);
        if (dialog == null)
        {
            dialog = new DialogModel
            {
                TelegramChatId = confirmationIds.ChatId,
                TelegramTopicId = confirmationIds.TopicId,
                PlayerId = playerId,
                CreatedAt = _now(),
            };
            context.Dialogs.Add(dialog);
        }

        // The new message id wins, then the id from confirmationIds, else 0. For example, ids with
        // message 15 and newMessageId 22 move the dialog to 22, so later lookups must use 22.
        dialog.TelegramMessageId = newMessageId ?? confirmationIds.MessageId ?? 0;
        // A null in confirmationIds keeps the stored value instead of clearing it.
        dialog.ReceiverUserId = confirmationIds.ReceiverUserId ?? dialog.ReceiverUserId;
        dialog.EphemeralMessageId = confirmationIds.EphemeralMessageId ?? dialog.EphemeralMessageId;
        dialog.CommandType = commandType;
        dialog.CommandObject = commandObject;
        dialog.UpdatedAt = _now();
        // Each update pushes the expiry forward. For example, DialogTimeout 5 at 12:00 gives
        // 12:05.
        dialog.Expires = _now().AddMinutes(aldenoConfiguration.DialogTimeout);
        dialog.IsCompleted = completeDialog;
        await context.SaveChangesAsync();
    }

    public async Task CompleteDialogAsync(TelegramIds confirmationIds, int? playerId)
    {
        await using var context = GetContext();
        // A null playerId closes every open dialog at these ids, whoever owns it. The change runs
        // as one UPDATE statement without loading any rows.
        await Active(context, confirmationIds).Where(d => playerId == null || d.PlayerId == playerId)
            .ExecuteUpdateAsync(s => s.SetProperty(d => d.IsCompleted, true));
    }

    public async Task<LoadDialogData> LoadDialogAsync(TelegramIds confirmationIds, int playerId)
    {
        await using var context = GetContext();
        // When several rows match, the highest Id wins.
        var dialog = await Active(context, confirmationIds).AsNoTracking()
            .Where(d => d.PlayerId == playerId)
            .OrderByDescending(d => d.Id)
            .FirstOrDefaultAsync();
        return (dialog == null ? null : new LoadDialogData(dialog.CommandType, dialog.CommandObject, dialog))!;
    }

    public async Task<List<DialogModel>> GetExpiredDialogsAsync()
    {
        await using var context = GetContext();
        var now = _now();
        // The strict less-than here, against the greater-or-equal in FindLatestActiveDialogAsync,
        // puts each open dialog in exactly one of the two sets.
        return await context.Dialogs.AsNoTracking().Where(d => !d.IsCompleted && d.Expires < now).ToListAsync();
    }

    public async Task<DialogModel?> FindLatestActiveDialogAsync(long telegramChatId, int? topicId, int playerId)
    {
        await using var context = GetContext();
        var now = _now();
        // Matches on chat, topic and player rather than message id. A null topicId matches dialogs
        // that have no topic.
        return await context.Dialogs.AsNoTracking()
            .Where(d => !d.IsCompleted && d.Expires >= now && d.TelegramChatId == telegramChatId && d.TelegramTopicId == topicId && d.PlayerId == playerId)
            .OrderByDescending(d => d.UpdatedAt)
            .FirstOrDefaultAsync();
    }
}
