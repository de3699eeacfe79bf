using ALDENO.DataProviders.Models;

namespace ALDENO.Exceptions;

/// <summary>
/// Both sides have already confirmed the game.
/// </summary>
public class GameAlreadyConfirmedException(GameModel game) : Exception($"Game {game} is already confirmed.")
{
    public GameModel Game { get; } = game;
}
