using ALDENO.DataProviders.Models;
using ALDENO.ExternalRatings.Models;

namespace ALDENO.ExternalRatings.Abstractions;

/// <summary>
/// Provides methods for loading player profiles from a specific rankings provider
/// </summary>
public interface IExternalProfileProvider {
    /// <summary>
    /// Name of the rating system this provider works with (like RTTF, VTTL)
    /// </summary>
    string RatingSystemName { get; }

    /// <summary>
    /// Create a link for a profile from the specified rating system
    /// </summary>
    /// <param name="profileId">The number contained in URI to the specified profile</param>
    /// <param name="name">Name of the profile</param>
    /// <returns>Link to a profile</returns>
    string CreateProfileLink(int profileId, string name);

    /// <summary>
    /// Try to load a profile from an external rankings provider by its ID 
    /// </summary>
    /// <param name="profileId">The number contained in URL to the user profile on the external rankings site</param>
    /// <param name="cancellationToken">Token indicating</param>
    /// <returns><see cref="ExternalProfile"/> instance or <see langword="null"/> if the profile is not found</returns>
    Task<(ExternalProfile externalProfile, LoadProfileError loadError)> TryLoadProfileAsync(int profileId,
                                                                                            CancellationToken cancellationToken);

    /// <summary>
    /// Try to load a profile from an external rankings provider by its URI-based unique ID 
    /// </summary>
    /// <param name="linkId">The unique user identification on the target rankings site. Usually located at the end of the URL</param>
    /// <param name="cancellationToken">Token indicating</param>
    /// <returns><see cref="ExternalProfile"/> instance or <see langword="null"/> if the profile is not found</returns>
    Task<(ExternalProfile externalProfile, LoadProfileError loadError)> TryLoadProfileAsync(string linkId,
                                                                                            CancellationToken cancellationToken);

    /// <summary>
    /// Returns the player after checking the confirmation stored for this rating system; callers
    /// should use the returned instance rather than the one they passed in.
    /// </summary>
    Task<PlayerModel> CheckConfirmationAsync(PlayerModel player, CancellationToken cancellationToken);
}
