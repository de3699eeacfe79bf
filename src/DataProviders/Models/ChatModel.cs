/*
 * Holds one Telegram group's data: its rating display settings, its location, who last wrote and
 * when, and links to its admins, memberships and games. It has no behavior of its own.
 */
using NetTopologySuite.Geometries;
using ALDENO.Types;

namespace ALDENO.DataProviders.Models;

/// <summary>
/// A Telegram group where the bot keeps ratings.
/// </summary>
public class ChatModel
{
    public int Id { get; set; }
    /// <summary>
    /// Id is the database key, while this field holds the chat id used by Telegram.
    /// </summary>
    public long TelegramChatId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Link { get; set; }
    public string? Type { get; set; }
    public string? LanguageCode { get; set; }
    public bool RemoveJoinMessages { get; set; }
    public TopInterval? TopInterval { get; set; }
    public int? TopLimit { get; set; }
    public Point? Location { get; set; }
    public int? DefaultTopicId { get; set; }
    public bool IsInaccessible { get; set; }
    public DateTime? LastMessageDate { get; set; }
    /// <summary>
    /// This is the foreign key behind LastMessagePlayer, so the player can be set through either
    /// one.
    /// </summary>
    public int? LastMessagePlayerId { get; set; }
    public PlayerModel? LastMessagePlayer { get; set; }
    public int? LastMessageTopicId { get; set; }
    public DateTime UpdateDate { get; set; }
    /// <summary>
    /// Collections start empty, so a new chat never holds null lists.
    /// </summary>
    public List<PlayerModel> Admins { get; set; } = [];
    public List<PlayersChatsModel> PlayersChats { get; set; } = [];
    public List<GameModel> Games { get; set; } = [];
}
