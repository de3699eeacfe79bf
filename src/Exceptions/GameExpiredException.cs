using ALDENO.DataProviders.Models;

namespace ALDENO.Exceptions;

/// <summary>
/// The time to confirm the game is over.
/// </summary>
public class GameExpiredException(GameModel game) : Exception($"Game {game} has expired.")
{
    public GameModel Game { get; } = game;
}
