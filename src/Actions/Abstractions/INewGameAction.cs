using Telegram.Bot.Types;
using ALDENO.Commands.Models;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Actions.Abstractions;

/// <summary>
/// Registration of new games from chat messages, single or in batches, with an optional
/// step-by-step dialog.
/// </summary>
public interface INewGameAction : IAldenoAction
{
	/// <summary>
	/// Words in a message that switch the rating type of a hand; passed to
	/// IPlayerEntityParser.TrySwitchRatingType.
	/// </summary>
	List<string> HandTypeSwitches { get; }

	/// <summary>
	/// Зарегистрировать новую игру в ответ на поступивший результат.
	/// </summary>
	/// <param name="message">Сообщение, которое будет обработано</param>
	/// <param name="command">Распознанное из сообщения событие регистрации игры</param>
	/// <param name="cancellationToken">CancellationToken</param>
	Task RegisterNewGameAsync(Message message, NewCommandData command, CancellationToken cancellationToken);

	/// <summary>
	/// Builds the help text telling users how to switch the rating type.
	/// </summary>
	string GenerateChangeRatingTypeInstruction();

	/// <summary>
	/// Registers new game between the players from the command data.
	/// </summary>
	/// <param name="command">Command data to proceed the Start game registration command</param>
	/// <param name="cancellationToken">CancellationToken</param>
	Task<GameModel> RegisterNewGameAsync(NewCommandData command, CancellationToken cancellationToken);

	/// <summary>
	/// Same as RegisterNewGameAsync but also returns the registration status, so callers can tell
	/// why no game was registered.
	/// </summary>
	Task<(GameModel game, GameRegistrationStatus status)> RegisterNewGameWithStatusAsync(NewCommandData command, CancellationToken cancellationToken);

	/// <summary>
	/// failedCommands holds the message lines that could not be parsed, so they can be reported
	/// together with the registered games.
	/// </summary>
	Task RegisterNewGamesAsync(Message message, List<NewCommandData> commands, List<string> failedCommands, CancellationToken cancellationToken);
	
	/// <summary>
	/// Batch game registration in the exact TargetChatIDs
	/// </summary>
	/// <param name="targetChatIds">Ids of the Chat, Topic and message to reply in case of error</param>
	/// <param name="commands">Commands list</param>
	/// <param name="cancellationToken">CancellationToken</param>
	Task<List<GameBatchEntity>> RegisterNewGamesAsync(TelegramIds targetChatIds, List<NewCommandData> commands, CancellationToken cancellationToken);

	/// <summary>
	/// Continues the multi-step registration dialog with the data collected so far.
	/// </summary>
	Task DialogAsync(Message message, NewCommandData command, CancellationToken cancellationToken);
}
