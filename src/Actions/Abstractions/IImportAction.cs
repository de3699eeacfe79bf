/*
 * Imports external tournaments from Telegram messages: members check the link, import for the
 * owning player, and register the tournament's games under chat ids that carry no message id.
 */
using Telegram.Bot.Types;
using ALDENO.Commands.Models;
using ALDENO.DataProviders.Models;
using ALDENO.ExternalRatings.Models;
using ALDENO.Types;

namespace ALDENO.Actions.Abstractions;

public interface IImportAction : IAldenoAction
{
    Task CheckTournamentLinkAsync(Message message, PlayerModel owner, ImportCommandData model, CancellationToken cancellationToken);
    
    Task ImportTournamentAsync(Message message, PlayerModel owner, ImportCommandData model, CancellationToken cancellationToken);

    Task RegisterTournamentGamesAsync(ExternalTournament tournament, 
	    TelegramIds idsWithoutMessageId, PlayerModel owner, CancellationToken cancellationToken);
}
