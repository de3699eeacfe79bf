namespace ALDENO.DataProviders.Models;

/// <summary>
/// Values stored in SecurityAuditLogModel.Event column. Keep numbering stable —
/// the DB column holds raw ints and historical rows must keep parsing after new events land.
/// </summary>
public enum SecurityAuditEvent {
    /// <summary>
    /// Explicit values are persisted. Append new events with new numbers and never reuse or
    /// renumber existing ones.
    /// </summary>
    PasswordChanged    = 1,
    PasswordReset      = 2,
    EmailChanged       = 3,
    TelegramLinked     = 4,
    EmailChangeCancelled = 5, // owner undone a pending change from the dashboard → RestoreEmailChangeAsync
    /// <summary>
    /// Logged when two player records are combined.
    /// </summary>
    PlayersMerged      = 6,
}
