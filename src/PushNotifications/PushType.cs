using System.Text.Json.Serialization;

namespace ALDENO.PushNotifications;

/// <summary>
/// Serialised by name, so renaming a member breaks clients that match on the string, even when its
/// number stays the same.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PushType {
    /// <summary>
    /// Values 0 to 9 are implicit, so inserting a member here shifts every later legacy value.
    /// </summary>
    Unknown,
    Information,
    NewGame,
    GameConfirmed,
    GameDiscarded,
    GameReverted,
    QualificationPassed,
    ConfirmReminder,
    Inactive,
    NewMessage,

    // ---------- Tournament-domain data pushes ----------
    // Everything the tournament screens react to lives under this block. Kept far from legacy IDs
    // (up to 9) so new cases are easy to append — adding to the enum is safe, renumbering is not.

    /// <summary>
    /// Officiant has called a specific match. Populated on the dashboard "Now playing" card and
    /// field map. TG announcement is edited in place via the save webhook (no separate push).
    /// </summary>
    TournamentMatchCall = 20,

    /// <summary>Match transitioned Called → InProgress (players at the table).</summary>
    TournamentMatchStarted,

    /// <summary>Match transitioned to Completed; result already persisted. Participant toast.</summary>
    TournamentMatchCompleted,

    /// <summary>Organizer-only: someone confirmed attendance but never moved to a table within the grace window.</summary>
    TournamentNoShow,

    /// <summary>Target player has just received a TournamentPlace row (tournament Finished).</summary>
    TournamentFinished,

    /// <summary>Participant's confirmation was reset and must be given again.</summary>
    TournamentParticipationReset,

    /// <summary>Organizer cancelled the tournament — any open screens should leave and show a banner.</summary>
    TournamentCancelled,

    /// <summary>Player was invited into a tournament.</summary>
    TournamentInvited,

    /// <summary>A player registered for a tournament.</summary>
    TournamentRegistered,

    /// <summary>Organizer-only: a table became free.</summary>
    TournamentTableFree,

    /// <summary>Silent data-only push: tournament data changed, open screens refresh.</summary>
    TournamentDataChanged
}
