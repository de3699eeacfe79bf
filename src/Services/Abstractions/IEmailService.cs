namespace ALDENO.Services.Abstractions;

/// <summary>
/// Composes localised mails. A null languageCode means a default language is used.
/// </summary>
public interface IEmailService {
    /// <summary>
    /// Informs about a removal request. It takes no language code and no cancellation token.
    /// </summary>
    Task InformAccountRemovalRequestAsync(string email, string reason);
    Task SendPasswordResetAsync(string email, string resetLink, string? languageCode, CancellationToken cancellationToken = default);
    Task SendEmailConfirmationAsync(string email, string confirmLink, string? languageCode, CancellationToken cancellationToken = default);
    Task SendEmailChangeConfirmationAsync(string newEmail, string confirmLink, string? languageCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends the participant-invite email after a public-tournament TG invite flow attaches an
    /// existing player to a tournament. Includes a deep link that opens the registration screen
    /// in the web TG mini app and a fallback plain-site link.
    /// </summary>
    Task SendTournamentInvitedAsync(string email, string confirmLink, string tournamentName, string? languageCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Registration confirmation email for OnRegistration tournaments. Sent on first portal apply AND on TG
    /// /register (TG-initiated participants need it because they bypass the regular register/confirm flow
    /// and would otherwise sit at EmailConfirmed=false indefinitely). Carries the participant's pre-existing
    /// tournament page deep link.
    /// </summary>
    Task SendTournamentRegisteredAsync(string email, string tournamentPageUrl, string tournamentName, string? languageCode, CancellationToken cancellationToken = default);
}
