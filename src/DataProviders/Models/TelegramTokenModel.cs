namespace ALDENO.DataProviders.Models;

/// <summary>
/// A one-time token that links a Telegram account to a player.
/// </summary>
public class TelegramTokenModel
{
    public int Id { get; set; }
    public int PlayerId { get; set; }
    public PlayerModel? Player { get; set; }
    public Guid Token { get; set; }
    public DateTime CreatedAt { get; set; }
}
