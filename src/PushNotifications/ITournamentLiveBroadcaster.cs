namespace ALDENO.PushNotifications;

/// <summary>
/// Fires a silent FCM data push carrying the tournament's monotonic version to every active
/// participant plus every active organizer. The contract: bump-before-push, recipient inclusion,
/// debouncing.
/// </summary>
public interface ITournamentLiveBroadcaster {
    /// <summary>
    /// version should come from BumpVersionAsync before the push, so clients can drop pushes older
    /// than the data they already hold.
    /// </summary>
    Task BroadcastAsync(
        int tournamentId,
        TournamentChange change,
        long version,
        CancellationToken cancellationToken = default);
}
