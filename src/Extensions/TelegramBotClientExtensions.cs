using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Types;

namespace ALDENO.Extensions;

/// <summary>
/// Replies, edits and removals through the bot; the Safe* and Try* calls log a Bot API error
/// instead of throwing it.
/// </summary>
public static class TelegramBotClientExtensions
{
    /// <summary>
    /// An HTML message to the chat and topic.
    /// </summary>
    public static Task<Message> RespondInChat(this ITelegramBotClient botClient, long chatId, int? topicId, string text,
        ReplyMarkup? replyMarkup = null, CancellationToken cancellationToken = default) =>
        botClient.SendMessage(chatId, text, ParseMode.Html, messageThreadId: topicId, replyMarkup: replyMarkup,
            linkPreviewOptions: LinkPreviewOptions.Disabled, cancellationToken: cancellationToken);

    /// <summary>
    /// An HTML message to the chat and topic of the ids, as a reply to their message when they
    /// have one.
    /// </summary>
    public static Task<Message> RespondInChat(this ITelegramBotClient botClient, TelegramIds ids, string text,
        ReplyMarkup? replyMarkup = null, CancellationToken cancellationToken = default) =>
        botClient.SendMessage(ids.ChatId, text, ParseMode.Html,
            replyParameters: ids.MessageId is { } messageId ? new ReplyParameters { MessageId = messageId, AllowSendingWithoutReply = true } : null,
            replyMarkup: replyMarkup, messageThreadId: ids.TopicId,
            linkPreviewOptions: LinkPreviewOptions.Disabled, cancellationToken: cancellationToken);

    /// <summary>
    /// A reply that asks the user to answer it, showing the placeholder in the input field.
    /// </summary>
    public static Task<Message> RespondInChat(this ITelegramBotClient botClient, TelegramIds ids, string text,
        string inputFieldPlaceholder, CancellationToken cancellationToken) =>
        botClient.RespondInChat(ids, text, new ForceReplyMarkup { Selective = true, InputFieldPlaceholder = inputFieldPlaceholder }, cancellationToken);

    /// <summary>
    /// A reply to the message.
    /// </summary>
    public static Task<Message> RespondInChat(this ITelegramBotClient botClient, Message message, string text,
        ReplyMarkup? replyMarkup = null, CancellationToken cancellationToken = default) =>
        botClient.RespondInChat(message.GetTelegramIds(), text, replyMarkup, cancellationToken);

    /// <summary>
    /// A reply to the message; null when the Bot API refuses it. A chat that is gone is marked
    /// inaccessible.
    /// </summary>
    public static async Task<Message?> SafeRespondInChat(this ITelegramBotClient botClient, ILogger logger, Message message, string text,
        ReplyMarkup? replyMarkup = null, IChatService? chatService = null, string? sourceTag = null, CancellationToken cancellationToken = default)
    {
        try
        {
            return await botClient.RespondInChat(message, text, replyMarkup, cancellationToken);
        }
        catch (ApiRequestException ex)
        {
            logger.LogWarning(ex, "{Source}: unable to respond in chat {ChatId}.", sourceTag, message.Chat.Id);
            if (chatService != null && (ex.IsChatNotFound() || ex.ErrorCode == 403) && message.Chat.Id < 0)
            {
                await chatService.SetChatInaccessibleAsync(message.Chat.Id, true);
            }

            return null;
        }
    }

    public static async Task SafeAnswerCallbackQuery(this ITelegramBotClient botClient, ILogger logger, string callbackQueryId,
        string? text = null, bool showAlert = false, string? sourceTag = null, CancellationToken cancellationToken = default)
    {
        try
        {
            await botClient.AnswerCallbackQuery(callbackQueryId, text, showAlert, cancellationToken: cancellationToken);
        }
        catch (ApiRequestException ex)
        {
            logger.LogWarning(ex, "{Source}: unable to answer callback query {CallbackQueryId}.", sourceTag, callbackQueryId);
        }
    }

    public static async Task SafeEditMessageText(this ITelegramBotClient botClient, ILogger logger, long chatId, int messageId, string text,
        ParseMode parseMode = ParseMode.Html, InlineKeyboardMarkup? replyMarkup = null, LinkPreviewOptions? linkPreviewOptions = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await botClient.EditMessageText(chatId, messageId, text, parseMode, replyMarkup: replyMarkup,
                linkPreviewOptions: linkPreviewOptions, cancellationToken: cancellationToken);
        }
        catch (ApiRequestException ex) when (ex.Message.Contains("message is not modified"))
        {
        }
        catch (ApiRequestException ex)
        {
            logger.LogWarning(ex, "Unable to edit message {MessageId} in chat {ChatId}.", messageId, chatId);
        }
    }

    /// <summary>
    /// Edits the message in the chat, as above.
    /// </summary>
    public static Task SafeEditMessageText(this ITelegramBotClient botClient, ILogger logger, Chat chat, int messageId, string text,
        ParseMode parseMode = ParseMode.Html, InlineKeyboardMarkup? replyMarkup = null, LinkPreviewOptions? linkPreviewOptions = null,
        CancellationToken cancellationToken = default) =>
        botClient.SafeEditMessageText(logger, chat.Id, messageId, text, parseMode, replyMarkup, linkPreviewOptions, cancellationToken);

    /// <summary>
    /// Edits the message in the chat, as above; without a chat id nothing is edited.
    /// </summary>
    public static Task SafeEditMessageText(this ITelegramBotClient botClient, ILogger logger, long? chatId, int messageId, string text,
        ParseMode parseMode = ParseMode.Html, InlineKeyboardMarkup? replyMarkup = null, LinkPreviewOptions? linkPreviewOptions = null,
        CancellationToken cancellationToken = default)
    {
        if (chatId is not { } id)
        {
            logger.LogWarning("Unable to edit message {MessageId}: no chat id.", messageId);
            return Task.CompletedTask;
        }

        return botClient.SafeEditMessageText(logger, id, messageId, text, parseMode, replyMarkup, linkPreviewOptions, cancellationToken);
    }

    public static Task<bool> TryRemoveMessage(this ITelegramBotClient botClient, ILogger logger, Message message, CancellationToken cancellationToken) =>
        botClient.TryRemoveMessage(logger, message.Chat.Id, message.Id, cancellationToken);

    /// <summary>
    /// Deletes the message of the ids; false when there is none or it could not be deleted.
    /// </summary>
    public static async Task<bool> TryRemoveMessage(this ITelegramBotClient botClient, ILogger logger, TelegramIds ids, CancellationToken cancellationToken) =>
        ids.MessageId is { } messageId && await botClient.TryRemoveMessage(logger, ids.ChatId, messageId, cancellationToken);

    /// <summary>
    /// Deletes the message; false when it could not be deleted.
    /// </summary>
    public static async Task<bool> TryRemoveMessage(this ITelegramBotClient botClient, ILogger logger, long chatId, int messageId, CancellationToken cancellationToken)
    {
        try
        {
            await botClient.DeleteMessage(chatId, messageId, cancellationToken);
            return true;
        }
        catch (ApiRequestException ex)
        {
            logger.LogWarning(ex, "Unable to remove message {MessageId} in chat {ChatId}.", messageId, chatId);
            return false;
        }
    }

    /// <summary>
    /// A private HTML message; when the user does not accept private messages this is recorded
    /// and nothing is thrown.
    /// </summary>
    public static Task<Message?> SafeRespondPersonalMessage(this ITelegramBotClient botClient, ILogger logger, IDbService database,
        long telegramUserId, string text, CancellationToken cancellationToken) =>
        botClient.SafeRespondPersonalMessage(logger, database, telegramUserId, text, cancellationToken, null);

    /// <summary>
    /// A private HTML message with the markup (buttons, or a request to reply); as above when the
    /// user does not accept private messages.
    /// </summary>
    public static async Task<Message?> SafeRespondPersonalMessage(this ITelegramBotClient botClient, ILogger logger, IDbService database,
        long telegramUserId, string text, CancellationToken cancellationToken, ReplyMarkup? replyMarkup)
    {
        try
        {
            return await botClient.RespondInChat(telegramUserId, null, text, replyMarkup, cancellationToken);
        }
        catch (ApiRequestException ex)
        {
            logger.LogInformation("Unable to write to user {UserId} in private: {Error}", telegramUserId, ex.Message);
            if (ex.ErrorCode == 403)
            {
                await database.UpdatePMAllowedStatusAsync(telegramUserId, false);
            }

            return null;
        }
    }

    /// <summary>
    /// The Bot API does not know the chat.
    /// </summary>
    public static bool IsChatNotFound(this ApiRequestException exception) =>
        exception.ErrorCode == 400 && exception.Message.Contains("chat not found", StringComparison.OrdinalIgnoreCase);
}
