/*
 * Handles /score for a tournament match. SubmitScoreAsync finds the sender's current match through
 * FindMatchAsync and falls back to DialogAsync until a score is known. It rejects ties and
 * over-limit scores, then reorders the sender-first score into participant order for the
 * tournament service. If the service leaves the match InProgress, the reply carries a confirm
 * button whose callback data names the opponent's participant row, which TournamentConfirmAction
 * reads; any other status is reported as recorded. DialogAsync and SubmitScoreAsync re-enter each
 * other when an answer completes the score.
 */
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Models;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Dialogs;
using ALDENO.Extensions;
using ALDENO.Pagination;
using ALDENO.Services.Abstractions;
using ALDENO.Tournaments;
using ALDENO.Types;

namespace ALDENO.Actions;

/// <summary>
/// /score: a player submits the score of their current match in a running tournament of the
/// group, their own games first. The organizer's score is final at once; a player's waits for the
/// opponent, who confirms it with the button under the reply. The dialog asks for the score when
/// the command lacks it.
/// </summary>
public class TournamentSubmitAction : ActionsBase, ITournamentSubmitAction
{
    private readonly ILogger<TournamentSubmitAction> _logger;
    private readonly ITelegramBotClient _botClient;
    private readonly ITournamentService _tournamentService;
    private readonly ITournamentRepository _tournamentRepository;
    private readonly IChatService _chatService;
    private readonly IEphemeralMessenger _ephemeralMessenger;
    private readonly Dialog _dialog;

    public TournamentSubmitAction(ILogger<TournamentSubmitAction> logger, IDbService database, BotSettings botSettings,
        ITelegramBotClient botClient, ITournamentService tournamentService, ITournamentRepository tournamentRepository,
        IChatService chatService, IEphemeralMessenger ephemeralMessenger, Dialog dialog)
        : base(logger, database, botSettings)
    {
        _logger = logger;
        _botClient = botClient;
        _tournamentService = tournamentService;
        _tournamentRepository = tournamentRepository;
        _chatService = chatService;
        _ephemeralMessenger = ephemeralMessenger;
        _dialog = dialog;
    }

    public async Task SubmitScoreAsync(Message message, TournamentSubmitCommandData command, CancellationToken cancellationToken)
    {
        if (!await ValidateAllowedGroupAsync(_botClient, message, _chatService, _ephemeralMessenger,
            Translation().Tournament_Group_only, cancellationToken))
        {
            return;
        }

        var translation = Translation();

        var player = await message.From!.GetOrCreatePlayerAsync(_database, message.Chat.Id, cancellationToken);
        // The is not var pattern both tests the nullable tuple for null and deconstructs it; with
        // no current match the sender is told so before any score is looked at.
        if (await FindMatchAsync(message.Chat.Id, player, command.TournamentId, cancellationToken) is not var (tournament, match))
        {
            await _botClient.RespondInChat(message, string.Format(translation.Tournament_Score_No_match, player.ToUserLink()), cancellationToken: cancellationToken);
            return;
        }

        // The found tournament's id is stored on the command, so a dialog started next, and the
        // re-entry after its answer, search that same tournament.
        command.TournamentId = tournament.Id;
        if (!command.IsFull())
        {
            await DialogAsync(message, command, cancellationToken);
            return;
        }

        // The service takes any score; a draw or a score past the limit is refused here.
        var (mine, theirs) = (command.Score1!.Value, command.Score2!.Value);
        var maxScore = _botSettings.Configuration.MaxAllowedScore;
        // With a limit of 21, 3:3 is refused as a tie, 25:3 gets the score-limit message with both
        // numbers and the limit, and 3:1 passes on to the service.
        if (mine == theirs || mine > maxScore || theirs > maxScore)
        {
            await _botClient.RespondInChat(message, mine == theirs
                ? translation.TournamentError(TournamentServiceError.MatchScoreTieNotAllowed)
                : string.Format(translation.New_game_error_score, mine, theirs, maxScore), cancellationToken: cancellationToken);
            return;
        }

        // The command gives the sender's games first while the match stores Participant1's first,
        // so the two are swapped when the sender holds the second slot: that player sending 3:1
        // stores Score1 1 and Score2 3.
        var isFirst = match.Participant1?.PlayerId == player.Id;
        var (submitted, error) = await _tournamentService.SubmitScoreAsync(match.Id, tournament.Id, player.Id,
            isFirst ? mine : theirs, isFirst ? theirs : mine, tournament.OrganizerId == player.Id, cancellationToken);
        if (error is { } refusal)
        {
            _logger.LogInformation("Score of match {MatchId} refused: {Error}.", match.Id, refusal);
            await _botClient.RespondInChat(message, translation.TournamentError(refusal), cancellationToken: cancellationToken);
            return;
        }

        var line = TournamentInfoAction.MatchLine(submitted!);
        // Any status other than InProgress means the score needs no confirmation, so a plain
        // recorded message is sent with no button.
        if (submitted!.Status != TournamentMatchStatus.InProgress)
        {
            await _botClient.RespondInChat(message, string.Format(translation.Tournament_Score_Recorded, line), cancellationToken: cancellationToken);
            return;
        }

        // The opponent confirms: the button names the tournament and the opponent's participant row.
        var opponent = isFirst ? match.Participant2! : match.Participant1!;
        // The callback data joins CONFIRM_SCORE, the tournament id and the opponent's participant
        // id (not player id) with underscores, e.g. TournamentConfirm_7_42; the confirm action
        // then checks that the presser owns that participant row.
        var keyboard = new InlineKeyboardMarkup(new InlineKeyboardButton(translation.Tournament_Button_Confirm_score)
        {
            CallbackData = $"{TournamentConfirmAction.CONFIRM_SCORE}_{tournament.Id}_{opponent.Id}",
        });
        await _botClient.RespondInChat(message, string.Format(translation.Tournament_Score_Submitted, line, opponent.Player!.ToUserLink()),
            keyboard, cancellationToken);
        _logger.LogInformation("Score of match {MatchId} submitted by player {PlayerId}, awaiting participant {ParticipantId}.",
            match.Id, player.Id, opponent.Id);
    }

    /// <summary>
    /// An answer to the bot's question gives the score, the sender's games first, and submits it;
    /// otherwise the bot asks for the score of the sender's current match.
    /// </summary>
    public async Task DialogAsync(Message message, TournamentSubmitCommandData command, CancellationToken cancellationToken)
    {
        var translation = Translation();
        var player = await message.From!.GetOrCreatePlayerAsync(_database, message.Chat.Id, cancellationToken);
        var question = message.GetReplyToMessage();
        var answering = question?.From?.Id == _botClient.BotId;
        // Only a reply to the bot whose text parses as a score completes the dialog; any other
        // message, or an answer that does not parse, falls through and the question is asked
        // again. Unlike the create and start dialogs, the question is removed only on success.
        if (answering && NewGameAction.TryParseScore(message.Text, out var score1, out var score2))
        {
            command.Score1 = score1;
            command.Score2 = score2;
            // The dialog is closed before SubmitScoreAsync runs, which finds the match again and
            // validates the score itself.
            await _dialog.CompleteAsync(question!.GetTelegramIds(), message.Id, command, player.Id);
            AddDeferred(_botClient.TryRemoveMessage(_logger, question!, cancellationToken));
            await SubmitScoreAsync(message, command, cancellationToken);
            return;
        }

        // Here the current match is looked up only to name the opponent in the question; the
        // tournament part is discarded.
        if (await FindMatchAsync(message.Chat.Id, player, command.TournamentId, cancellationToken) is not var (_, match))
        {
            await _botClient.RespondInChat(message, string.Format(translation.Tournament_Score_No_match, player.ToUserLink()), cancellationToken: cancellationToken);
            return;
        }

        // Whichever slot is not the sender's counts as the opponent; PlayerName shows "?" when
        // that slot has no player loaded.
        var opponent = match.Participant1?.PlayerId == player.Id ? match.Participant2 : match.Participant1;
        var text = string.Format(translation.Tournament_Score_Ask, player.ToUserLink(), TournamentInfoAction.PlayerName(opponent)) + translation.Dialog_cancel_advice;
        var prompt = await _botClient.RespondInChat(message.GetTelegramIds(), text, "3:1", cancellationToken);
        // The dialog entry is keyed by the answered question when there is one, else by the
        // command message.
        await _dialog.UpdateAsync(answering ? question!.GetTelegramIds() : message.GetTelegramIds(), prompt.Id, command, player.Id);
    }

    /// <summary>
    /// The player's current match in a running tournament of the group (the given one, if any): a
    /// match on a table or waiting for its confirmation, else, where players record their own
    /// scores, a scheduled one; null when there is none.
    /// </summary>
    private async Task<(TournamentModel Tournament, TournamentMatchModel Match)?> FindMatchAsync(long telegramChatId, PlayerModel player,
        int? tournamentId, CancellationToken cancellationToken)
    {
        var chat = await _chatService.GetChatInfoAsync(telegramChatId);
        if (chat == null)
        {
            // An unknown chat gives null, which both callers report as no current match.
            return null;
        }

        // The filter loads the active tournaments of this chat in which the player takes part or
        // is organizer, with their matches included.
        var (tournaments, _) = await _tournamentRepository.GetTournamentsAsync(new TournamentFilter
        {
            ChatId = chat.Id,
            Status = TournamentStatus.Active,
            ParticipantOrOrganizerId = player.Id,
            IncludeMatchesForActive = true,
        }, new PageInfo(), cancellationToken: cancellationToken);

        // With no tournament id, every found tournament is tried in the order returned and the
        // first with a current match wins; a given id narrows the search to that one tournament.
        foreach (var tournament in tournaments.Where(t => tournamentId == null || t.Id == tournamentId))
        {
            // Matches are kept in schedule order, and only those with the player in one slot and
            // both slots filled.
            var mine = TournamentScheduleOrder.OrderForSchedule(tournament.Matches)
                .Where(m => m.Participant1?.PlayerId == player.Id || m.Participant2?.PlayerId == player.Id)
                .Where(m => m.Participant1 != null && m.Participant2 != null)
                .ToList();
            // A match on a table or awaiting confirmation wins over a merely scheduled one, which
            // is taken only when the tournament allows self-scheduled scores; a player with a
            // called match and a later scheduled one therefore gets the called match.
            var match = mine.FirstOrDefault(m => m.Status is TournamentMatchStatus.Called or TournamentMatchStatus.Active or TournamentMatchStatus.InProgress)
                ?? (tournament.AllowSelfScheduledScores ? mine.FirstOrDefault(m => m.Status == TournamentMatchStatus.Scheduled) : null);
            if (match != null)
            {
                return (tournament, match);
            }
        }

        return null;
    }
}
