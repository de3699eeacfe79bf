namespace ALDENO.ExternalRatings;

/// <summary>
/// The "Rttf" section of the settings: where the rating site's pages are fetched from, and the
/// public address whose links identify its tournaments and players.
/// </summary>
public class RttfSettings
{
    /// <summary>
    /// The address the pages are fetched from; the tournament page is {BaseUrl}/tournaments/{id} and
    /// the player page {BaseUrl}/players/{id}.
    /// </summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// The public address of the site. Links on it (and on <see cref="BaseUrl"/>) are accepted, and
    /// the canonical link of a tournament or a player is built on it. Empty: <see cref="BaseUrl"/>.
    /// </summary>
    public string? SiteUrl { get; set; }

    /// <summary>
    /// How long one page request may take.
    /// </summary>
    public int RequestTimeoutSeconds { get; set; } = 30;
}
