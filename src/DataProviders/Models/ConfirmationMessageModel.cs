namespace ALDENO.DataProviders.Models;

/// <summary>
/// A private message that lists games for a player to confirm.
/// </summary>
public class ConfirmationMessageModel
{
    public int Id { get; set; }
    public int PlayerId { get; set; }
    public long TelegramChatId { get; set; }
    public int MessageId { get; set; }
    public int? TopicId { get; set; }
    public DateTime CreatedAt { get; set; }
    public List<ConfirmationMessageGameModel> Games { get; set; } = [];
}
