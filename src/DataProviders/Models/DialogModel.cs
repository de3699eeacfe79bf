namespace ALDENO.DataProviders.Models;

/// <summary>
/// A pending conversation with a player about one message.
/// </summary>
public class DialogModel
{
    public int Id { get; set; }
    public long TelegramChatId { get; set; }
    public int TelegramMessageId { get; set; }
    public int? TelegramTopicId { get; set; }
    public int PlayerId { get; set; }
    public long? ReceiverUserId { get; set; }
    public int? EphemeralMessageId { get; set; }
    public string CommandType { get; set; } = string.Empty;
    public string CommandObject { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>When an unanswered dialog is closed and its message removed.</summary>
    public DateTime Expires { get; set; }
    public bool IsCompleted { get; set; }
}
