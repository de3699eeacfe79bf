using Newtonsoft.Json;
using ALDENO.Commands.Models;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Types;

namespace ALDENO.Dialogs;

/// <summary>
/// A conversation with a player over several messages: the command data collected so far is
/// stored with the message the bot asked in, and loaded back when the player answers it.
/// </summary>
public class Dialog(IDialogRepository dialogRepository)
{
    private static readonly JsonSerializerSettings Settings = new() { TypeNameHandling = TypeNameHandling.None };

    /// <summary>
    /// Stores the command at the message the bot asked in, moving the dialog at the ids there.
    /// </summary>
    public Task UpdateAsync(TelegramIds ids, int? newMessageId, AbstractCommandModel command, int playerId) =>
        dialogRepository.UpdateDialogAsync(ids, newMessageId, command.GetType().FullName!, JsonConvert.SerializeObject(command, Settings), playerId);

    /// <summary>
    /// Stores the final command and closes the dialog.
    /// </summary>
    public Task CompleteAsync(TelegramIds ids, int? messageId, AbstractCommandModel command, int playerId) =>
        dialogRepository.UpdateDialogAsync(ids, messageId, command.GetType().FullName!, JsonConvert.SerializeObject(command, Settings), playerId, true);

    /// <summary>
    /// The command of the player's open dialog at the ids; null when there is none.
    /// </summary>
    public async Task<AbstractCommandModel?> LoadCommandAsync(TelegramIds ids, int playerId)
    {
        var data = await dialogRepository.LoadDialogAsync(ids, playerId);
        if (data == null || typeof(AbstractCommandModel).Assembly.GetType(data.CommandType) is not { } type)
        {
            return null;
        }

        return (AbstractCommandModel?)JsonConvert.DeserializeObject(data.CommandObject, type, Settings);
    }
}
