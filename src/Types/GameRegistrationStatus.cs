namespace ALDENO.Types;

/// <summary>
/// Outcome of registering a game.
/// </summary>
public enum GameRegistrationStatus
{
}
