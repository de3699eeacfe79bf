namespace ALDENO.Types;

/// <summary>
/// Outcome of registering a game: registered, or why not.
/// </summary>
public enum GameRegistrationStatus
{
    Registered,
    /// <summary>Both sides are the same player.</summary>
    SamePlayer,
    /// <summary>A score is missing, negative, a tie of zeros or above the allowed maximum.</summary>
    InvalidScore,
    /// <summary>A player has played more than the daily score limit allows.</summary>
    DailyLimitExceeded,
}
