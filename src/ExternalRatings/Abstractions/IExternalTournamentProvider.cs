using ALDENO.ExternalRatings.Models;

namespace ALDENO.ExternalRatings.Abstractions;

/// <summary>
/// Provides access to rankings sites to load tournament protocol by URL
/// </summary>
public interface IExternalTournamentProvider {
    /// <summary>
    /// Loads the data of a tournament from an external site
    /// </summary>
    /// <param name="uri">Uri to a tournament page</param>
    /// <param name="cancellationToken">Token indicating to cancel the process</param>
    /// <returns>External tournament</returns>
    Task<ExternalTournament> LoadAsync(Uri uri, CancellationToken cancellationToken);

    /// <summary>
    /// Reduces equivalent tournament URIs to a single form, so that two links to the same protocol
    /// compare equal before loading or deduplication.
    /// </summary>
    Uri GetNormalizedUri(Uri uri);
}
