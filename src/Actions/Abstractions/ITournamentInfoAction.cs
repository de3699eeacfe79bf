using Telegram.Bot.Types;

namespace ALDENO.Actions.Abstractions;

/// <summary>
/// Shows the tournament with the given id in reply to the message.
/// </summary>
public interface ITournamentInfoAction : IAldenoAction
{
	Task ShowTournamentAsync(Message message, int tournamentId, CancellationToken cancellationToken);
}
