using Telegram.Bot.Types;
using ALDENO.DataProviders.Models;

namespace ALDENO.Actions.Abstractions;

/// <summary>
/// Reverting of already counted games, restoring ratings to their state before the game.
/// </summary>
public interface IRevertAction : IAldenoAction
{
	/// <summary>
	/// Starts the revert flow by offering the player's games to revert in reply to the message.
	/// </summary>
	Task AskRevertAsync(Message message, PlayerModel player, CancellationToken cancellationToken);

	Task RevertAllAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken);

	Task SelectGameAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken);

	Task RevertSelectedAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken);
	
	/// <summary>
	/// Cancel the game with the given id, and restore to previous point
	/// </summary>
	/// <param name="gameId">Id of the game to cancel</param>
	/// <param name="cancellationToken">CancellationToken</param>
	Task<GameModel> RevertGameAsync(int gameId, int playerId, CancellationToken cancellationToken);
	
	/// <summary>
	/// Reverts all games imported from one external tournament together.
	/// </summary>
	Task RevertExternalTournamentAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken);
}
