/*
 * Submits a tournament score from a parsed command message; DialogAsync accepts the same message
 * and command types.
 */
using Telegram.Bot.Types;
using ALDENO.Commands.Models;

namespace ALDENO.Actions.Abstractions;

public interface ITournamentSubmitAction : IAldenoAction
{
	Task SubmitScoreAsync(Message message, TournamentSubmitCommandData command, CancellationToken cancellationToken);

	Task DialogAsync(Message message, TournamentSubmitCommandData command, CancellationToken cancellationToken);
}
