using ALDENO.DataProviders.Models;

namespace ALDENO.Types;

/// <summary>
/// Identifies a Telegram message: the chat, the message and the forum topic; for a message sent
/// privately in place of a chat message, also the receiver and that private message.
/// </summary>
public struct TelegramIds
{
    public TelegramIds(long chatId, int? messageId)
        : this(chatId, messageId, null)
    {
    }

    public TelegramIds(long chatId, int? messageId, int? topicId)
    {
        ChatId = chatId;
        MessageId = messageId;
        TopicId = topicId;
    }

    /// <summary>
    /// The ids of the chat message that carries the game.
    /// </summary>
    public TelegramIds(GameModel game)
        : this(game.Chat?.TelegramChatId ?? 0, game.TelegramMessageId, game.TelegramTopicId)
    {
    }

    public long ChatId { get; set; }
    public int? MessageId { get; set; }
    public int? TopicId { get; set; }
    /// <summary>
    /// The user who got the message privately instead of in the chat.
    /// </summary>
    public long? ReceiverUserId { get; set; }
    /// <summary>
    /// The private message sent to <see cref="ReceiverUserId"/>.
    /// </summary>
    public int? EphemeralMessageId { get; set; }

    /// <summary>
    /// A t.me link to the message.
    /// </summary>
    public readonly string ToPostLink()
    {
        var chat = ChatId.ToString();
        chat = chat.StartsWith("-100") ? chat[4..] : chat.TrimStart('-');
        return TopicId is { } topic
            ? $"https://t.me/c/{chat}/{topic}/{MessageId}"
            : $"https://t.me/c/{chat}/{MessageId}";
    }

    public override readonly string ToString() => $"{ChatId}/{TopicId}/{MessageId}";
}
