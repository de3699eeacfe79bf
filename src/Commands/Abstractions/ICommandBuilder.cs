using Telegram.Bot.Types;
using ALDENO.Core;
using ALDENO.DataProviders.Models;

namespace ALDENO.Commands.Abstractions;

/// <summary>
/// Turns incoming updates into command objects that the update pipeline dispatches on.
/// </summary>
public interface ICommandBuilder
{
    /// <summary>
    /// Resolves command type of the message and deserialize JSON values to target model
    /// </summary>
    /// <param name="message">The message</param>
    /// <param name="player">Player, who has sent the message</param>
    /// <param name="botSettings">Receiver bot settings</param>
    /// <returns>Command value used in a switch statement on top level of the update pipeline</returns>
    Task<AbstractCommand> CreateCommandAsync(Message message, PlayerModel player, BotSettings botSettings);
    /// <summary>
    /// Player may be null here, since a callback can come from a user who is not yet known.
    /// </summary>
    AbstractCommand CreateCommand(CallbackQuery callbackQuery, PlayerModel? player, BotSettings botSettings);
    /// <summary>
    /// Inline queries carry no player argument; the command is built from the query and bot
    /// settings alone.
    /// </summary>
    AbstractCommand CreateCommand(InlineQuery inlineQuery, BotSettings botSettings);
}
