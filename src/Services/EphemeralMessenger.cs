/*
 * Delivers bot replies to a user in private rather than in the group. SendAsync and SendPhotoAsync
 * each hand DeliverAsync two delegates: one sends in private, the other sends in the chat.
 * DeliverAsync answers any callback query first and tries the private send. If that fails or there
 * is no receiver, it sends in the chat unless the fallback is SilentDrop or the source chat is
 * private. EditAsync and DeleteAsync take the receiver and private message id from the returned
 * EphemeralResult, so they target the private copy instead of the chat message.
 */
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Extensions;
using ALDENO.Services.Abstractions;

namespace ALDENO.Services;

/// <summary>
/// Sends a message to the user in private instead of the group chat; when the user can't be
/// reached in private, the fallback decides whether it goes to the group.
/// </summary>
public class EphemeralMessenger(ITelegramBotClient botClient, ILogger<EphemeralMessenger> logger) : IEphemeralMessenger
{
    /// <summary>
    /// Both paths send the same text and markup; only the private path sets HTML parsing and
    /// disables link previews here.
    /// </summary>
    public Task<EphemeralResult> SendAsync(Message sourceMessage, string text, EphemeralFallback fallback, CancellationToken cancellationToken,
        long? receiverUserId = null, ReplyMarkup? replyMarkup = null, string? callbackQueryId = null) =>
        DeliverAsync(sourceMessage, fallback, receiverUserId, callbackQueryId, cancellationToken,
            chatId => botClient.SendMessage(chatId, text, ParseMode.Html, replyMarkup: replyMarkup,
                linkPreviewOptions: LinkPreviewOptions.Disabled, cancellationToken: cancellationToken),
            () => botClient.RespondInChat(sourceMessage, text, replyMarkup, cancellationToken));

    public Task<EphemeralResult> SendPhotoAsync(Message sourceMessage, InputFile photo, string? caption, EphemeralFallback fallback,
        CancellationToken cancellationToken, long? receiverUserId = null)
    {
        // A sent upload closes its stream, so each attempt sends its own copy of the bytes.
        InputFile Copy() => photo is InputFileStream { Content: MemoryStream memory } upload
            ? InputFile.FromStream(new MemoryStream(memory.ToArray()), upload.FileName)
            : photo;
        // The chat path replies to the source message in its topic, and AllowSendingWithoutReply
        // lets the photo go out even if the source message no longer exists.
        return DeliverAsync(sourceMessage, fallback, receiverUserId, null, cancellationToken,
            chatId => botClient.SendPhoto(chatId, Copy(), caption, ParseMode.Html, cancellationToken: cancellationToken),
            () => botClient.SendPhoto(sourceMessage.Chat.Id, Copy(), caption, ParseMode.Html, messageThreadId: sourceMessage.GetTopicId(),
                replyParameters: new ReplyParameters { MessageId = sourceMessage.Id, AllowSendingWithoutReply = true },
                cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Sends in private to the receiver (the sender of the source message by default); a source
    /// message in a private chat is answered there.
    /// </summary>
    private async Task<EphemeralResult> DeliverAsync(Message sourceMessage, EphemeralFallback fallback, long? receiverUserId,
        string? callbackQueryId, CancellationToken cancellationToken, Func<long, Task<Message>> sendPrivately, Func<Task<Message>> sendInChat)
    {
        // An explicit receiver wins over the sender; a source message without From and no explicit
        // receiver skips the private attempt entirely.
        var receiver = receiverUserId ?? sourceMessage.From?.Id;
        if (callbackQueryId != null)
        {
            // The callback is answered before any send, so the button is acknowledged whichever
            // path delivers the message.
            await botClient.SafeAnswerCallbackQuery(logger, callbackQueryId, cancellationToken: cancellationToken);
        }

        if (receiver is { } userId)
        {
            try
            {
                var sent = await sendPrivately(userId);
                return new EphemeralResult(sent, userId, sent.Id);
            }
            catch (ApiRequestException ex)
            {
                // Only Telegram API errors are caught and logged; any other exception reaches the
                // caller.
                logger.LogInformation("Unable to write to user {UserId} in private: {Error}", userId, ex.Message);
            }
        }

        // In a private source chat, the private attempt already targeted that chat, so the message
        // is dropped rather than resent.
        if (fallback == EphemeralFallback.SilentDrop || sourceMessage.Chat.Type == ChatType.Private)
        {
            return EphemeralResult.Dropped;
        }

        return new EphemeralResult(await sendInChat());
    }

    public async Task EditAsync(long chatId, int? messageId, long receiverUserId, int? ephemeralMessageId, string text,
        CancellationToken cancellationToken, InlineKeyboardMarkup? replyMarkup = null, int? topicId = null)
    {
        // For example, ephemeralMessageId 55 edits message 55 in the receiver's private chat;
        // without it, messageId in chatId is edited, and with neither id nothing happens.
        var (targetChat, targetMessage) = ephemeralMessageId is { } ephemeral ? (receiverUserId, ephemeral) : (chatId, messageId);
        if (targetMessage is { } id)
        {
            await botClient.SafeEditMessageText(logger, targetChat, id, text, replyMarkup: replyMarkup,
                linkPreviewOptions: LinkPreviewOptions.Disabled, cancellationToken: cancellationToken);
        }
    }

    public async Task DeleteAsync(long chatId, int? messageId, long receiverUserId, int? ephemeralMessageId, CancellationToken cancellationToken)
    {
        // Chooses its target the same way as EditAsync, so a private copy is deleted instead of
        // the group message.
        var (targetChat, targetMessage) = ephemeralMessageId is { } ephemeral ? (receiverUserId, ephemeral) : (chatId, messageId);
        if (targetMessage is { } id)
        {
            await botClient.TryRemoveMessage(logger, targetChat, id, cancellationToken);
        }
    }
}
