using Telegram.Bot.Types;
using ALDENO.Types;

namespace ALDENO.Extensions;

/// <summary>
/// Ids, topic and reply of a Telegram message.
/// </summary>
public static class MessageExtensions
{
    /// <summary>
    /// The chat, the message and, with <paramref name="withTopic"/>, the forum topic of the message.
    /// </summary>
    public static TelegramIds GetTelegramIds(this Message message, bool withTopic = true) =>
        new(message.Chat.Id, message.Id, withTopic ? message.GetTopicId() : null);

    /// <summary>
    /// The forum topic of the message; null outside forum topics.
    /// </summary>
    public static int? GetTopicId(this Message message) =>
        message.IsTopicMessage ? message.MessageThreadId : null;

    /// <summary>
    /// The message this one replies to; the service message that opened a forum topic does not
    /// count as a reply.
    /// </summary>
    public static Message? GetReplyToMessage(this Message message) =>
        message.ReplyToMessage is { ForumTopicCreated: null } reply ? reply : null;
}
