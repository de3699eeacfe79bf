using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.DataProviders.Abstractions;

/// <summary>
/// Persistence for RTTF-linked profiles and the hands they feed.
/// </summary>
public interface IRttfRepository {
    /// <summary>
    /// Update the RTTF information with the specified values. Only those values that are not <see langword="null"/>
    /// will be updated.
    /// </summary>
    Task<PlayerModel> UpdateRttfProfileAsync(int playerId,
                                             int? rttfUserId = null,
                                             string? rttfUserName = null,
                                             bool? useRttfName = null);

    /// <summary>
    /// Updates specified hand information
    /// </summary>
    Task<HandModel> UpdateHandAsync(HandModel hand, int? externalTournamentsCount = null);

    /// <summary>
    /// Confirm RTTF profile for a player, resetting the previous one in case of match
    /// </summary>
    /// <param name="rttfUserId">RTTF user id to confirm</param>
    /// <param name="confirmation">Confirmation value</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Player profile with confirmed RTTF profile loaded</returns>
    Task<PlayerModel> ConfirmRttfProfileAsync(int rttfUserId, string confirmation, CancellationToken cancellationToken = default);

    /// <summary>
    /// Finds the hand tied to this RTTF user and hand type, creating it with the given name if none
    /// exists. The return type allows null.
    /// </summary>
    Task<HandModel?> GetOrCreateRttfPlayerHandAsync(int rttfUserId,
                                                    HandType handType,
                                                    string name,
                                                    CancellationToken cancellationToken = default);
}
