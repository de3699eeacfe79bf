namespace ALDENO.PushNotifications;

/// <summary>
/// Coalesces high-volume tournament data changes → fires at most one FCM push batch per
/// <c>Tournaments:LiveBroadcastDebounceMs</c> window per tournament (leading + trailing edge).
/// Each fired batch carries the tournament's current version and goes to the signalled recipients, so a burst
/// of N submits within the window still produces exactly one push with the final version — the
/// recipient refetches once.
///
/// Why debounce instead of one push per write: score-entry clicks during an active round produce
/// ~3 pushes per match × N matches in a few seconds. FCM Web gets rate-limited and, on repeated 429
/// responses, Chrome can flip the site's notification permission to blocked. Coalescing to ≤1 push/sec
/// by default keeps pushes well under FCM's per-token rate limit.
/// </summary>
public interface ITournamentRefreshDebouncer {
    /// <summary>
    /// Returns at once without sending. Calls within the window are merged, and the batch goes out
    /// with the version current at fire time.
    /// </summary>
    void Signal(int tournamentId, IReadOnlyCollection<int> recipients, TournamentChange change);
}
