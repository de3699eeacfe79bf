namespace ALDENO.Services.Abstractions;

/// <summary>
/// Mail intents recognised by the rate-limit tracker. Each purpose carries its own cooldown — a registration retry mustn't be
/// blocked by a prior password-reset send to a shared mailbox, and vice versa.
/// </summary>
public enum EmailPurpose {
    /// <summary>
    /// Each purpose keeps its own cooldown, so adding a member adds an independent window.
    /// </summary>
    Registration,
    EmailChange,
    PasswordReset,
    AccountRemoval,
    /// <summary>
    /// Participant-side invitation email to a player who got attached to a public tournament via
    /// the TG moderator's find-by-email + "assign to tournament" flow. Carries a deep link back
    /// to TgWebApp's NewTournamentScreen for that tournament. Sent on top of the TG push (push is
    /// fire-and-forget and may not be delivered if the player hasn't opened the bot for a while).
    /// </summary>
    TournamentInvited,

    /// <summary>
    /// Confirmation email for "I'm registering on &lt;tournament&gt;" on an OnRegistration tournament. Carries
    /// the participant's email when the registration came in via TG (TG-initiated registrations sit at
    /// EmailConfirmed=false forever otherwise — they never enter the web auth flow, so the regular
    /// EmailConfirm* link path can never confirm them). The link routes to /confirm-new-account/{token}
    /// where the web client lets the player either set a password (for the legacy BCrypt path) or log in
    /// by magic-link / passkey without one.
    /// </summary>
    TournamentRegistered,
}
