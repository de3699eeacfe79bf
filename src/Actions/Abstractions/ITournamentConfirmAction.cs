/*
 * Handles a participant's confirm button press for a tournament, identified by ids.
 */
using Telegram.Bot.Types;

namespace ALDENO.Actions.Abstractions;

public interface ITournamentConfirmAction : IAldenoAction
{
	Task HandleConfirmCallbackAsync(CallbackQuery callback, int tournamentId, int participantId, CancellationToken cancellationToken);
}
