using Telegram.Bot.Types;

namespace ALDENO.Services.Abstractions;

/// <summary>
/// What an ephemeral send produced: the message sent (null when dropped) and, when it went to a
/// private chat, its receiver and the private message id.
/// </summary>
public record EphemeralResult(Message? Message, long? ReceiverUserId = null, int? EphemeralMessageId = null)
{
    /// <summary>
    /// Nothing was sent.
    /// </summary>
    public static EphemeralResult Dropped { get; } = new((Message?)null);
}
