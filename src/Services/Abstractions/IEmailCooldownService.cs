namespace ALDENO.Services.Abstractions;

/// <summary>
/// Tracks recent successful mail sends per (purpose, recipient) to absorb abusive resend spam. A send that would land inside the cooldown
/// window is silently suppressed — the caller still returns OK so the client can't tell the address has been rate-limited.
/// </summary>
public interface IEmailCooldownService {
    /// <summary>
    /// Attempts to reserve the slot for <paramref name="purpose"/> and <paramref name="recipient"/>. Returns <see langword="true"/>
    /// if the send should go out, <see langword="false"/> if the previous send is still inside the cooldown window.
    /// </summary>
    bool TryConsume(EmailPurpose purpose, string recipient);
}
