using ALDENO.DataProviders.Models;

namespace ALDENO.Exceptions;

/// <summary>
/// The game was discarded.
/// </summary>
public class GameDiscardedException(GameModel game) : Exception($"Game {game} was discarded.")
{
    public GameModel Game { get; } = game;
}
