using Telegram.Bot.Types;

namespace ALDENO.Actions.Abstractions;

/// <summary>
/// Shows the tournament with the given id in reply to the message; its organizer finishes it with
/// the button under it.
/// </summary>
public interface ITournamentInfoAction : IAldenoAction
{
	Task ShowTournamentAsync(Message message, int tournamentId, CancellationToken cancellationToken);

	Task HandleFinishCallbackAsync(CallbackQuery callback, int tournamentId, CancellationToken cancellationToken);
}
