using ALDENO.DataProviders.Models;

namespace ALDENO.Types;

/// <summary>
/// A player and the hand type as read from a message; PlayerId is 0 or less for a player not
/// stored yet.
/// </summary>
public class PlayerHand
{
    public int PlayerId { get; set; }
    public long? TelegramUserId { get; set; }
    public string? TelegramUsername { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? LanguageCode { get; set; }
    public HandType HandType { get; set; }

    /// <summary>
    /// A hand model carrying this card's player, not attached to the database.
    /// </summary>
    public HandModel ToHandModel() => new()
    {
        PlayerId = PlayerId,
        HandType = HandType,
        Player = new PlayerModel
        {
            Id = PlayerId,
            TelegramUserId = TelegramUserId,
            TelegramUsername = TelegramUsername,
            Name = Name,
            TelegramLanguageCode = LanguageCode,
        },
    };
}
