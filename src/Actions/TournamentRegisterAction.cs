using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using ALDENO.Actions.Abstractions;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Extensions;
using ALDENO.Tournaments;

namespace ALDENO.Actions;

/// <summary>
/// The register button of a tournament announcement: registers the player who pressed it, with
/// the default rating type, and answers the press; a refusal is shown as an alert. The tournament
/// service updates the count on the announcement.
/// </summary>
public class TournamentRegisterAction : ActionsBase, ITournamentRegisterAction
{
    /// <summary>Callback data of the register button: "TournamentRegister_{tournamentId}".</summary>
    public const string REGISTER = "TournamentRegister";

    private readonly ILogger<TournamentRegisterAction> _logger;
    private readonly ITelegramBotClient _botClient;
    private readonly ITournamentService _tournamentService;

    public TournamentRegisterAction(ILogger<TournamentRegisterAction> logger, IDbService database, BotSettings botSettings,
        ITelegramBotClient botClient, ITournamentService tournamentService)
        : base(logger, database, botSettings)
    {
        _logger = logger;
        _botClient = botClient;
        _tournamentService = tournamentService;
    }

    public async Task HandleRegisterCallbackAsync(CallbackQuery callback, int tournamentId, CancellationToken cancellationToken)
    {
        var translation = Translation();
        var player = await callback.From.GetOrCreatePlayerAsync(_database, callback.Message?.Chat.Id ?? callback.From.Id, cancellationToken);
        var (_, tournament, error) = await _tournamentService.RegisterAsync(tournamentId, player.Id,
            _botSettings.Configuration.DefaultRatingType, cancellationToken);
        if (error is { } refusal)
        {
            _logger.LogInformation("Player {PlayerId} not registered for tournament {TournamentId}: {Error}.", player.Id, tournamentId, refusal);
            await _botClient.SafeAnswerCallbackQuery(_logger, callback.Id, translation.TournamentError(refusal), true, nameof(TournamentRegisterAction), cancellationToken);
            return;
        }

        _logger.LogInformation("Player {PlayerId} registered for tournament {TournamentId}.", player.Id, tournamentId);
        await _botClient.SafeAnswerCallbackQuery(_logger, callback.Id, string.Format(translation.Tournament_Registered, tournament!.Name),
            false, nameof(TournamentRegisterAction), cancellationToken);
    }
}
