/*
 * Contract for discarding proposed games through Telegram callbacks: discard all, select games,
 * ask before discarding a set, or discard the selection. Lower-level members take game ids or a
 * single GameModel plus the chat language.
 */
using Telegram.Bot.Types;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Actions.Abstractions;

public interface IDiscardAction : IAldenoAction
{
	Task DiscardAllAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken);

	Task SelectGameAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken);
	
	Task AskDiscardAsync(IEnumerable<GameModel> discardingGames, CallbackQuery callbackQuery, PlayerModel confirmer, string chatLanguage, CancellationToken cancellationToken);

	Task DiscardSelectedAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken);

	Task<List<GameModel>> DiscardGamesAsync(IEnumerable<int> selectedGames, PlayerModel player, 
		TelegramIds chatIds, string chatLanguage, CancellationToken cancellationToken);

	/// <summary>
	/// Only this member's cancellation token is optional, so callers may omit it.
	/// </summary>
	Task<GameModel> DiscardGameAsync(GameModel game, PlayerModel discarder, bool updateMessages, string chatLanguage, 
		CancellationToken cancellationToken = default);
}
