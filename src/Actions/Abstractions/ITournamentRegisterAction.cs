/*
 * Handles a register button press for the tournament with the given id.
 */
using Telegram.Bot.Types;

namespace ALDENO.Actions.Abstractions;

public interface ITournamentRegisterAction : IAldenoAction
{
	Task HandleRegisterCallbackAsync(CallbackQuery callback, int tournamentId, CancellationToken cancellationToken);
}
