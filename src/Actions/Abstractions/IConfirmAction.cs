/*
 * Confirms proposed games from Telegram callbacks, either in bulk or for one player; the GameModel
 * overload takes the chat language and returns the resulting game.
 */
using Telegram.Bot.Types;
using ALDENO.DataProviders.Models;

namespace ALDENO.Actions.Abstractions;

public interface IConfirmAction : IAldenoAction
{
    Task ConfirmGamesAsync(CallbackQuery callbackQuery, CancellationToken cancellationToken);
    
    Task ConfirmGameAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken);

    Task<GameModel> ConfirmGameAsync(GameModel game, PlayerModel confirmer, string chatLanguage, CancellationToken cancellationToken);
}
