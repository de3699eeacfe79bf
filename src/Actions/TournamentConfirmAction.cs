using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using ALDENO.Actions.Abstractions;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Tournaments;
using ALDENO.Types;

namespace ALDENO.Actions;

/// <summary>
/// The button under a submitted tournament score: the opponent it names (or the organizer)
/// confirms the score, the match completes, and the message shows the confirmed score. The player
/// who submitted the score cannot confirm it, nor can a card whose score was submitted over since
/// be confirmed; a refusal is shown as an alert.
/// </summary>
public class TournamentConfirmAction : ActionsBase, ITournamentConfirmAction
{
    /// <summary>Callback data of the confirm button: "TournamentConfirm_{tournamentId}_{participantId}".</summary>
    public const string CONFIRM_SCORE = "TournamentConfirm";

    /// <summary>
    /// Seconds a score may be submitted after the card that shows it is dated: the card is sent
    /// right after the score, and its date is in whole seconds. A score submitted later than this
    /// replaced the one on the card.
    /// </summary>
    private const int StaleCardSeconds = 3;

    private readonly ILogger<TournamentConfirmAction> _logger;
    private readonly ITelegramBotClient _botClient;
    private readonly ITournamentService _tournamentService;
    private readonly ITournamentRepository _tournamentRepository;

    public TournamentConfirmAction(ILogger<TournamentConfirmAction> logger, IDbService database, BotSettings botSettings,
        ITelegramBotClient botClient, ITournamentService tournamentService, ITournamentRepository tournamentRepository)
        : base(logger, database, botSettings)
    {
        _logger = logger;
        _botClient = botClient;
        _tournamentService = tournamentService;
        _tournamentRepository = tournamentRepository;
    }

    public async Task HandleConfirmCallbackAsync(CallbackQuery callback, int tournamentId, int participantId, CancellationToken cancellationToken)
    {
        var translation = Translation();
        var player = await callback.From.GetOrCreatePlayerAsync(_database, callback.Message?.Chat.Id ?? callback.From.Id, cancellationToken);
        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: cancellationToken);
        var participant = await _tournamentRepository.GetParticipantByIdAsync(participantId, cancellationToken);

        TournamentMatchModel? match = null;
        TournamentServiceError? error = null;
        if (tournament == null || participant?.TournamentId != tournamentId)
        {
            error = TournamentServiceError.TournamentNotFound;
        }
        else
        {
            // The participant's score waiting for confirmation; only that participant, not the one
            // who submitted it, or the organizer may confirm it.
            var isOrganizer = tournament.OrganizerId == player.Id;
            match = (await _tournamentRepository.GetMatchesAsync(tournamentId, cancellationToken))
                .FirstOrDefault(m => m.Status == TournamentMatchStatus.InProgress && (m.Participant1Id == participantId || m.Participant2Id == participantId));
            if (!isOrganizer && (participant.PlayerId != player.Id || match?.SubmittedById == player.Id))
            {
                error = TournamentServiceError.Forbidden;
            }
            else if (match == null || IsStale(match, callback.Message))
            {
                error = TournamentServiceError.MatchNotWaitingConfirmation;
            }
            else
            {
                (match, error) = await _tournamentService.ConfirmScoreAsync(match.Id, tournamentId, player.Id, isOrganizer, cancellationToken);
            }
        }

        if (error is { } refusal)
        {
            _logger.LogInformation("Player {PlayerId} could not confirm for participant {ParticipantId} of tournament {TournamentId}: {Error}.",
                player.Id, participantId, tournamentId, refusal);
            await _botClient.SafeAnswerCallbackQuery(_logger, callback.Id, translation.TournamentError(refusal), true, nameof(TournamentConfirmAction), cancellationToken);
            return;
        }

        _logger.LogInformation("Match {MatchId} of tournament {TournamentId} confirmed by player {PlayerId}.", match!.Id, tournamentId, player.Id);
        AddDeferred(_botClient.SafeAnswerCallbackQuery(_logger, callback.Id, cancellationToken: cancellationToken));
        if (callback.Message is { } card)
        {
            await _botClient.SafeEditMessageText(_logger, card.Chat, card.Id,
                string.Format(translation.Tournament_Score_Confirmed, TournamentInfoAction.MatchLine(match)),
                ParseMode.Html, null, LinkPreviewOptions.Disabled, cancellationToken);
        }
    }

    /// <summary>
    /// The card was sent before the score now waiting: it shows a score submitted over since.
    /// </summary>
    private static bool IsStale(TournamentMatchModel match, Message? card) =>
        card != null && match.SubmitDate > card.Date.AddSeconds(StaleCardSeconds);
}
