using System.ComponentModel.DataAnnotations.Schema;
using ALDENO.Types;

namespace ALDENO.DataProviders.Models;

/// <summary>
/// A rating of one player for one hand type.
/// </summary>
public class HandModel
{
    public int Id { get; set; }
    public int PlayerId { get; set; }
    public PlayerModel Player { get; set; } = null!;
    public HandType HandType { get; set; }
    public int Rating { get; set; }
    public int Games { get; set; }
    public int QualificationPoints { get; set; }
    public bool IsRated { get; set; }
    public bool IsInactiveNotificationSent { get; set; }
    public int ExternalTournamentsCount { get; set; }
    public string? RatingComment { get; set; }
    public string? RatingSystem { get; set; }
    public int? ExternalRating { get; set; }
    public string? ProfileLink { get; set; }
    /// <summary>When the hand first reached the 400 rating.</summary>
    public DateTime? Rating400Date { get; set; }

    /// <summary>The player's Telegram user id.</summary>
    [NotMapped]
    public long? TelegramUserId => Player?.TelegramUserId;
    /// <summary>The player's Telegram username.</summary>
    [NotMapped]
    public string? TelegramUsername => Player?.TelegramUsername;
    /// <summary>The player's name.</summary>
    [NotMapped]
    public string Name => Player?.Name ?? string.Empty;
    /// <summary>The player's language.</summary>
    [NotMapped]
    public string? LanguageCode => Player?.LanguageCode ?? Player?.TelegramLanguageCode;
    /// <summary>Whether the bot may write to the player in private.</summary>
    [NotMapped]
    public bool IsPMAllowed => Player?.IsPMAllowed ?? false;
    /// <summary>Whether the player comes from an external rating.</summary>
    [NotMapped]
    public bool IsExternal => Player?.IsExternal ?? false;
}
