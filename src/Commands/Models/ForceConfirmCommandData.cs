using ALDENO.Types;

namespace ALDENO.Commands.Models;

/// <summary>
/// A super admin's request to confirm every game of a message at once.
/// </summary>
public class ForceConfirmCommandData : AbstractCommandModel
{
    /// <summary>The text of the command.</summary>
    public string? Command { get; set; }
    /// <summary>The message the command was sent in.</summary>
    public int? DialogRespondId { get; set; }
    /// <summary>The Telegram user who asked.</summary>
    public long InitiatorId { get; set; }
    /// <summary>The message that shows the games.</summary>
    public TelegramIds OriginalIds { get; set; }

    /// <summary>
    /// The message with the games is known.
    /// </summary>
    public bool IsFull() => OriginalIds.MessageId != null;
}
