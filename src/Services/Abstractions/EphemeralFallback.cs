namespace ALDENO.Services.Abstractions;

/// <summary>
/// Behaviour of <see cref="IEphemeralMessenger"/> when the recipient can't be reached in a private chat.
/// </summary>
public enum EphemeralFallback {
    /// <summary>
    /// Logs the failure and returns Dropped. Nothing reaches the group chat.
    /// </summary>
    SilentDrop,
    /// <summary>
    /// Posts in the originating chat and leaves the message in place, with no auto-delete.
    /// </summary>
    VisibleWithNotice,
}
