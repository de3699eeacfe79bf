namespace ALDENO.Exceptions;

/// <summary>
/// No game has the given id.
/// </summary>
public class GameNotFoundException(int gameId) : Exception($"Game {gameId} was not found.")
{
}
