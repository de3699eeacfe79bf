namespace ALDENO.PushNotifications;

/// <summary>
/// Coarse taxonomy of tournament data mutations. The client uses this to decide WHICH screen to
/// refresh when it receives a silent data push: a <c>MatchCall</c> affects dashboard + tv but not
/// the participant registration list, so a player browsing their "My participations" tab never
/// triggers a needless refetch.
/// </summary>
public enum TournamentChange {
    /// <summary>Officiant called a match (Pending → Called transition). Affects every active screen for the tournament.</summary>
    MatchCall,

    /// <summary>Score row persisted on the match card (drives leaderboard refresh).</summary>
    Score,

    /// <summary>Stage transition into InProgress / match Called→InProgress.</summary>
    Started,

    /// <summary>Stage transition into Finished; per-participant TournamentPlace row inserted before the push.</summary>
    Finished,

    /// <summary>Stage Cancelled. Stale yellow banner / dashboard cards must vanish on receipt.</summary>
    Cancelled,

    /// <summary>Participant list changed (invite, decline, cancel, re-register).</summary>
    Participants,

    /// <summary>
    /// Tournament row edited via <c>PATCH /api/Tournaments/{id}</c> — switching Public ↔ OnRegistration,
    /// gating-field changes that cancel confirmations, venue/pricing/schedule. The body edit screen
    /// refetches on receipt so the open form reflects whatever the organizer just persisted.
    /// </summary>
    Settings,
}
