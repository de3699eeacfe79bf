using ALDENO.Types;

namespace ALDENO.Commands.Models;

/// <summary>
/// A rating to import for a player's hand: the new rating and games, and the external rating it
/// comes from.
/// </summary>
public class RatingImportCommandData
{
    /// <summary>The player, by Telegram username.</summary>
    public string TelegramUsername { get; set; } = string.Empty;
    public HandType HandType { get; set; }
    public int Rating { get; set; }
    public int Games { get; set; }
    public string RatingSystem { get; set; } = string.Empty;
    public int ExternalRating { get; set; }
    public string ProfileLink { get; set; } = string.Empty;
}
