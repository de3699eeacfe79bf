namespace ALDENO.DataProviders.Models;

/// <summary>
/// Membership of a player in a chat.
/// </summary>
public class PlayersChatsModel
{
    public int PlayersId { get; set; }
    public PlayerModel Player { get; set; } = null!;
    public int ChatsId { get; set; }
    public ChatModel Chat { get; set; } = null!;
    public DateTime? LastMessageDate { get; set; }
}
