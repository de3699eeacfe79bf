using ALDENO.Types;

namespace ALDENO.ExternalRatings.Models;

/// <summary>
/// A player profile read from an external rating site.
/// </summary>
public record ExternalProfile
{
    /// <summary>
    /// The player's id on the site.
    /// </summary>
    public int Id { get; init; }

    /// <summary>
    /// The player's name on the site.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// The free text the player wrote on the profile; the Telegram id that confirms the profile is
    /// looked for here.
    /// </summary>
    public string About { get; init; } = string.Empty;

    /// <summary>
    /// The player's rating on the site for each hand type the profile shows.
    /// </summary>
    public IReadOnlyDictionary<HandType, ExternalRatingInfo> RatingInfo { get; init; } = new Dictionary<HandType, ExternalRatingInfo>();
}
