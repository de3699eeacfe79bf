/*
 * Creates tournaments from a parsed command message; DialogAsync accepts the same message and
 * command types.
 */
using Telegram.Bot.Types;
using ALDENO.Commands.Models;

namespace ALDENO.Actions.Abstractions;

public interface ITournamentCreateAction : IAldenoAction
{
	Task CreateTournamentAsync(Message message, TournamentCreateCommandData command, CancellationToken cancellationToken);

	Task DialogAsync(Message message, TournamentCreateCommandData command, CancellationToken cancellationToken);
}
