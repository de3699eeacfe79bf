/*
 * Builds the /tournament reply as a list of HTML lines, joined with newlines and sent in reply to
 * the message. The lines are, in order: the header, the status, the optional type, start and
 * place, the confirmed participants, the matches capped at MaxListedMatches, the standings once a
 * match is completed, and the web page link. The Finish button's callback data carries FINISH and
 * the tournament id. HandleFinishCallbackAsync checks that the presser organizes the tournament
 * before asking the tournament service to finish it. MatchLine and PlayerName are internal static
 * helpers that the start, submit and confirm actions also call, so their format appears in those
 * messages too.
 */
using System.Globalization;
using System.Net;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Actions.Abstractions;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Tournaments;
using ALDENO.Types;

namespace ALDENO.Actions;

/// <summary>
/// /tournament: the tournament with its state, participants, matches and standings, in reply to
/// the message, with a Finish button for the organizer of a running tournament. Also writes the
/// match lines the other tournament actions post.
/// </summary>
public class TournamentInfoAction : ActionsBase, ITournamentInfoAction
{
    /// <summary>Callback data of the finish button: "TournamentFinish_{tournamentId}".</summary>
    public const string FINISH = "TournamentFinish";

    /// <summary>Most matches listed in one message; the rest is on the tournament page.</summary>
    internal const int MaxListedMatches = 60;

    private readonly ILogger<TournamentInfoAction> _logger;
    private readonly ITelegramBotClient _botClient;
    private readonly ITournamentRepository _tournamentRepository;
    private readonly ITournamentService _tournamentService;

    public TournamentInfoAction(ILogger<TournamentInfoAction> logger, IDbService database, BotSettings botSettings,
        ITelegramBotClient botClient, ITournamentRepository tournamentRepository, ITournamentService tournamentService)
        : base(logger, database, botSettings)
    {
        _logger = logger;
        _botClient = botClient;
        _tournamentRepository = tournamentRepository;
        _tournamentService = tournamentService;
    }

    public async Task ShowTournamentAsync(Message message, int tournamentId, CancellationToken cancellationToken)
    {
        var translation = Translation();
        // A non-positive id never reaches the repository and is answered as not found; the loaded
        // tournament's Participants and Matches are read below.
        var tournament = tournamentId > 0
            ? await _tournamentRepository.GetTournamentAsync(tournamentId, true, true, cancellationToken: cancellationToken)
            : null;
        if (tournament == null)
        {
            await _botClient.RespondInChat(message, translation.TournamentError(TournamentServiceError.TournamentNotFound), cancellationToken: cancellationToken);
            return;
        }

        // Each entry becomes one line of the reply, and empty strings make the blank lines between
        // sections; since the lines carry <b> tags, user-written text such as the name and place
        // goes through WebUtility.HtmlEncode so it is not read as markup.
        var lines = new List<string>
        {
            string.Format(translation.Tournament_Announcement_Header, WebUtility.HtmlEncode(tournament.Name)) + $" · #{tournament.Id}",
            string.Empty,
            $"<b>{translation.Tournament_Info_Status}:</b> {StatusName(tournament.Status, translation)}",
        };
        if (tournament.TournamentType is { } type)
            lines.Add($"<b>{translation.Tournament_Info_Type}:</b> {TournamentService.TournamentTypeName(type, translation)}");
        if (tournament.StartDate is not null)
            lines.Add($"<b>{translation.Tournament_Info_Start}:</b> {TournamentTimeFormatter.FormatStart(tournament)}");
        if (!string.IsNullOrWhiteSpace(tournament.Place))
            lines.Add($"<b>{translation.Tournament_Info_Place}:</b> {WebUtility.HtmlEncode(tournament.Place)}");

        // Only confirmed participants who were not removed are listed, in registration order with
        // the id breaking ties, so the numbering stays stable: rows registered at the same instant
        // are numbered by ascending id.
        var participants = tournament.Participants.Where(p => p.RemovedAt is null && p.Confirmed).OrderBy(p => p.RegisteredAt).ThenBy(p => p.Id).ToList();
        lines.Add(string.Empty);
        lines.Add(string.Format(translation.Tournament_Info_Participants_list, participants.Count));
        lines.AddRange(participants.Select((p, i) => $"{i + 1}. {PlayerName(p)}"));

        // A walkover is dropped only when one of its slots is empty, a bye with no opponent; a
        // walkover between two known players stays listed with its (w/o) mark.
        var matches = TournamentScheduleOrder.OrderForSchedule(tournament.Matches)
            .Where(m => m.Status != TournamentMatchStatus.Walkover || (m.Participant1Id != null && m.Participant2Id != null))
            .ToList();
        if (matches.Count > 0)
        {
            lines.Add(string.Empty);
            lines.Add(translation.Tournament_Info_Matches);
            // At most MaxListedMatches lines are written; with 75 matches, 60 are listed and a
            // single ellipsis line follows.
            lines.AddRange(matches.Take(MaxListedMatches).Select(m => MatchLine(m) + MatchState(m, translation)));
            if (matches.Count > MaxListedMatches)
                lines.Add("…");
        }

        // Standings are computed only for an active or finished tournament with at least one
        // completed match, which saves the repository call otherwise; only rows with no group
        // number are kept, ordered by place.
        if (tournament.Status is TournamentStatus.Active or TournamentStatus.Finished &&
            tournament.Matches.Any(m => m.Status is TournamentMatchStatus.Completed))
        {
            var standings = (await _tournamentRepository.CalculateStandingsAsync(tournament.Id, cancellationToken))
                .Where(s => s.GroupNumber is null).OrderBy(s => s.Place).ToList();
            if (standings.Count > 0)
            {
                lines.Add(string.Empty);
                lines.Add(translation.Tournament_Info_Standings);
                lines.AddRange(standings.Select(s => $"{s.Place}. {WebUtility.HtmlEncode(s.PlayerName)} ({s.Wins}-{s.Losses})"));
            }
        }

        lines.Add(string.Empty);
        // The configured base URL has trailing slashes trimmed, so a base ending in / and id 7
        // still give base/tournaments/7 with a single slash.
        lines.Add(string.Format(translation.Tournament_Announcement_Link,
            $"{_botSettings.Configuration.WebAppUrl.TrimEnd('/')}/tournaments/{tournament.Id}"));

        // Because && short-circuits, the sender's player row is fetched only for an active
        // tournament; the button's data is FINISH, an underscore and the id, e.g.
        // TournamentFinish_7.
        var finish = tournament.Status == TournamentStatus.Active
                     && IsOrganizer(tournament, await message.From!.GetOrCreatePlayerAsync(_database, message.Chat.Id, cancellationToken))
            ? new InlineKeyboardMarkup(InlineKeyboardButton.WithCallbackData(translation.Tournament_Button_Finish, $"{FINISH}_{tournament.Id}"))
            : null;
        await _botClient.RespondInChat(message, string.Join("\n", lines), finish, cancellationToken);
        _logger.LogInformation("Tournament {TournamentId} shown in chat {ChatId}.", tournament.Id, message.Chat.Id);
    }

    /// <summary>
    /// The organizer's press finishes the tournament: the service rates its games and posts the
    /// report. Anyone else's press, or one while matches are open, is refused with an alert.
    /// </summary>
    public async Task HandleFinishCallbackAsync(CallbackQuery callback, int tournamentId, CancellationToken cancellationToken)
    {
        var translation = Translation();
        var player = await callback.From.GetOrCreatePlayerAsync(_database, callback.Message?.Chat.Id ?? callback.From.Id, cancellationToken);
        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: cancellationToken);
        // The checks run in order and the first failure wins: a missing tournament, then a presser
        // who is not the organizer, and only then the service call, whose Error is null on
        // success.
        var error = tournament == null ? TournamentServiceError.TournamentNotFound
            : !IsOrganizer(tournament, player) ? TournamentServiceError.Forbidden
            : (await _tournamentService.FinishTournamentAsync(tournamentId, player.Id, cancellationToken)).Error;
        if (error is { } refusal)
        {
            _logger.LogInformation("Player {PlayerId} could not finish tournament {TournamentId}: {Error}.", player.Id, tournamentId, refusal);
            await _botClient.SafeAnswerCallbackQuery(_logger, callback.Id, translation.TournamentError(refusal), true, nameof(TournamentInfoAction), cancellationToken);
            return;
        }

        _logger.LogInformation("Tournament {TournamentId} finished by player {PlayerId}.", tournamentId, player.Id);
        // On success the press is answered with no text, which only ends the button's pending
        // state.
        await _botClient.SafeAnswerCallbackQuery(_logger, callback.Id, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// "Ann – Bob 3:1": the players, the first one's games first, and the score once there is one;
    /// a player not known yet is "?".
    /// </summary>
    internal static string MatchLine(TournamentMatchModel match)
    {
        // Each score is formatted with "0.##" in the invariant culture: 3 prints as 3, 2.5 as 2.5
        // and 1.333 as 1.33, always with a dot whatever the host culture; the score is appended
        // only when both sides have one.
        var line = $"{PlayerName(match.Participant1)} – {PlayerName(match.Participant2)}";
        return match.Score1 is { } score1 && match.Score2 is { } score2
            ? $"{line} {score1.ToString("0.##", CultureInfo.InvariantCulture)}:{score2.ToString("0.##", CultureInfo.InvariantCulture)}"
            : line;
    }

    /// <summary>
    /// The participant's name, HTML-encoded; "?" when the slot is still empty.
    /// </summary>
    internal static string PlayerName(TournamentParticipantModel? participant) =>
        participant?.Player is { } player ? WebUtility.HtmlEncode(player.GetDisplayName()) : "?";

    /// <summary>
    /// What is going on with the match: on a table, waiting for a confirmation, over.
    /// </summary>
    private static string MatchState(TournamentMatchModel match, TranslationBase translation) => match.Status switch
    {
        TournamentMatchStatus.Completed => " ✅",
        TournamentMatchStatus.Walkover => " (w/o)",
        TournamentMatchStatus.InProgress => " · " + translation.Tournament_Match_Awaiting_confirmation,
        TournamentMatchStatus.Called or TournamentMatchStatus.Active when match.TableNumber is { } table =>
            " · " + string.Format(translation.Tournament_Match_Table, table),
        _ => string.Empty,
    };

    /// <summary>
    /// Any status other than the four listed falls back to the cancelled text.
    /// </summary>
    private static string StatusName(TournamentStatus status, TranslationBase translation) => status switch
    {
        TournamentStatus.Draft => translation.Tournament_Status_Draft,
        TournamentStatus.Registration => translation.Tournament_Status_Registration,
        TournamentStatus.Active => translation.Tournament_Status_Active,
        TournamentStatus.Finished => translation.Tournament_Status_Finished,
        _ => translation.Tournament_Status_Cancelled,
    };
}
