namespace ALDENO.DataProviders.Models;

/// <summary>
/// A private message between players.
/// </summary>
public class PrivateMessagesModel
{
    public int Id { get; set; }
    public int SenderId { get; set; }
    public int RecipientId { get; set; }
    public string Text { get; set; } = string.Empty;
    public DateTime SentAt { get; set; }
    public bool IsRead { get; set; }
}
