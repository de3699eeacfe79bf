using System.ComponentModel.DataAnnotations.Schema;
using ALDENO.Types;

namespace ALDENO.DataProviders.Models;

/// <summary>
/// A tournament imported from an external rating site.
/// </summary>
public class ExternalTournamentModel
{
    public int Id { get; set; }
    public string Link { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public DateTime OriginalDate { get; set; }
    public DateTime ImportDate { get; set; }
    public int ImportedById { get; set; }
    public PlayerModel? ImportedBy { get; set; }
    public bool IsFinished { get; set; }
    public int? ChatId { get; set; }
    public ChatModel? Chat { get; set; }
    public int? TelegramMessageId { get; set; }
    public int? TelegramTopicId { get; set; }
    public int? RevertedById { get; set; }
    /// <summary>The ids of the chat message that announced the import; null when the row has no chat message.</summary>
    [NotMapped]
    public TelegramIds? TelegramIds => Chat == null || TelegramMessageId == null ? null : new(Chat.TelegramChatId, TelegramMessageId, TelegramTopicId);
    /// <summary>A link to the announcing message; empty when there is none.</summary>
    [NotMapped]
    public string TelegramPostLink => TelegramIds?.ToPostLink() ?? string.Empty;
}
