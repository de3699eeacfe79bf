using NetTopologySuite.Geometries;

namespace ALDENO.DataProviders.Models;

/// <summary>
/// A person known to the bot: a Telegram user, or a player imported from an external rating.
/// </summary>
public class PlayerModel
{
    public int Id { get; set; }
    public long? TelegramUserId { get; set; }
    public string? TelegramUsername { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>Name chosen by the player; shown instead of Name when set.</summary>
    public string? CustomName { get; set; }
    public string? TelegramLanguageCode { get; set; }
    /// <summary>Preferred language chosen in the profile settings.</summary>
    public string? LanguageCode { get; set; }
    /// <summary>Whether the bot may write to the player in private.</summary>
    public bool IsPMAllowed { get; set; }
    /// <summary>A player created from an external rating, with no Telegram account.</summary>
    public bool IsExternal { get; set; }
    public int? RttfUserId { get; set; }
    public string? RttfUsername { get; set; }
    public bool IsRttfProfileConfirmed { get; set; }
    public bool UseRttfName { get; set; }
    public Point? LastGameLocation { get; set; }
    public Point? Location { get; set; }
    public Guid? AvatarImage { get; set; }
    public string? AvatarTelegramFileId { get; set; }
    public DateTime? LastAvatarUpdateCheck { get; set; }
    public string? Email { get; set; }
    public string? ClientVersion { get; set; }
    public DateTime CreatedAt { get; set; }
    public List<HandModel> Hands { get; set; } = [];
    public List<ImageModel> Images { get; set; } = [];
    public List<PlayersChatsModel> PlayersChats { get; set; } = [];
    public List<ChatModel> AdminChats { get; set; } = [];
}
