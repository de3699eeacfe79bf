/*
 * Starts a tournament from a parsed command message; DialogAsync accepts the same message and
 * command types.
 */
using Telegram.Bot.Types;
using ALDENO.Commands.Models;

namespace ALDENO.Actions.Abstractions;

public interface ITournamentStartAction : IAldenoAction
{
	Task StartTournamentAsync(Message message, TournamentStartCommandData command, CancellationToken cancellationToken);

	Task DialogAsync(Message message, TournamentStartCommandData command, CancellationToken cancellationToken);
}
