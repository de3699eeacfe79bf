using Telegram.Bot.Types;
using ALDENO.Commands.Models;
using ALDENO.DataProviders.Models;

namespace ALDENO.Actions.Abstractions;

/// <summary>
/// Service actions that fit no other group: chat housekeeping, administration commands and data
/// maintenance.
/// </summary>
public interface IUnclassifiedAction : IAldenoAction
{
	/// <summary>
	/// Remove service message about the bot was joined the chat
	/// </summary>
	/// <param name="message">Message</param>
	/// <param name="cancellationToken">CancellationToken</param>
	Task RemoveJoinMessageAsync(Message message, CancellationToken cancellationToken);
	
	/// <summary>
	/// Remove inline keyboard of a message
	/// </summary>
	/// <param name="message">Message</param>
	/// <param name="cancellationToken">CancellationToken</param>
	void RemoveKeyboard(Message message, CancellationToken cancellationToken);
	
	/// <summary>
	/// Refresh dynamic list of bot commands according to the user Admin status in the chat
	/// </summary>
	/// <param name="message">Message</param>
	/// <param name="cancellationToken">CancellationToken</param>
	Task RefreshCommandsAsync(Message message, CancellationToken cancellationToken);
	
	/// <summary>
	/// Cancel the current dialog of the player
	/// </summary>
	/// <param name="message">Message</param>
	/// <param name="player">Chat member</param>
	/// <param name="cancellationToken">CancellationToken</param>
	Task CancelCurrentDialogAsync(Message message, PlayerModel player, CancellationToken cancellationToken);
	
	/// <summary>
	/// Recalculate rating on the entire database. Used when a new rating system has applied as default.
	/// </summary>
	/// <param name="message">Message</param>
	/// <param name="cancellationToken">CancellationToken</param>
	Task RecalculateRatingAsync(Message message, CancellationToken cancellationToken);
	
	/// <summary>
	/// Perform system integrity test
	/// </summary>
	/// <param name="message">Message that has trigger the test command</param>
	/// <param name="cancellationToken">CancellationToken</param>
	Task TestAsync(Message message, CancellationToken cancellationToken);
	
	/// <summary>
	/// Migrate tags
	/// </summary>
	/// <param name="message">Message</param>
	/// <param name="cancellationToken">CancellationToken</param>
	Task MigrateTagsAsync(Message message, CancellationToken cancellationToken);

	/// <summary>
	/// Displays the entire system usage statistics
	/// </summary>
	/// <param name="message">Message</param>
	/// <param name="cancellationToken">CancellationToken</param>
	Task SystemStatusAsync(Message message, CancellationToken cancellationToken);

	/// <summary>
	/// Import rating of a player
	/// </summary>
	/// <param name="message">Message to be processed</param>
	/// <param name="command">Rating import command data</param>
	/// <param name="cancellationToken">CancellationToken</param>
	Task ImportRatingAsync(Message message, RatingImportCommandData command, CancellationToken cancellationToken);

	/// <summary>
	/// Update the avatar image of the player
	/// </summary>
	/// <param name="player">Player whose avatar need to be updated</param>
	/// <param name="cancellationToken">CancellationToken</param>
	Task UpdateAvatarImageAsync(PlayerModel player, CancellationToken cancellationToken);
}
