namespace ALDENO.Exceptions;

/// <summary>
/// Storing a confirmation failed after the game was validated.
/// </summary>
public class GameConfirmationException(string message, Exception innerException) : Exception(message, innerException)
{
}
