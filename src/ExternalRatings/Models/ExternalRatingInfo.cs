namespace ALDENO.ExternalRatings.Models;

/// <summary>
/// A player's rating for one hand type on an external rating site.
/// </summary>
/// <param name="Rating">The rating on the site.</param>
/// <param name="Tournaments">How many rated tournaments the player has played there.</param>
public record ExternalRatingInfo(int Rating, int Tournaments);
