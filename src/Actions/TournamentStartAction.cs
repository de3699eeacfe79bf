/*
 * Starts a tournament from a group command. StartTournamentAsync works out which tournament is
 * meant and hands off to DialogAsync until the command is full; from then on it reads both
 * TournamentId and TablesCount. It then checks that the tournament belongs to this chat and that
 * the sender organizes it, asks the tournament service to start it, and posts the ordered
 * schedule. DialogAsync and StartTournamentAsync call each other: an answer that completes the
 * command closes the dialog and re-enters the start, while an incomplete command goes back to the
 * dialog. StartableAsync supplies the candidates both for the automatic pick and for the question
 * that lists them.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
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
/// /starttournament: the organizer starts a tournament of the group on the given tables, in the
/// named format (else the tournament's own, else round robin), and the schedule is posted. Without
/// a number the tournament is the one the sender organizes there; the dialog asks which one when
/// there are several, and for the tables when the command lacks them.
/// </summary>
public class TournamentStartAction : ActionsBase, ITournamentStartAction
{
    private readonly ILogger<TournamentStartAction> _logger;
    private readonly ITelegramBotClient _botClient;
    private readonly ITournamentService _tournamentService;
    private readonly ITournamentRepository _tournamentRepository;
    private readonly IChatService _chatService;
    private readonly IEphemeralMessenger _ephemeralMessenger;
    private readonly Dialog _dialog;

    public TournamentStartAction(ILogger<TournamentStartAction> logger, IDbService database, BotSettings botSettings,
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

    public async Task StartTournamentAsync(Message message, TournamentStartCommandData command, CancellationToken cancellationToken)
    {
        if (!await ValidateAllowedGroupAsync(_botClient, message, _chatService, _ephemeralMessenger,
            Translation().Tournament_Group_only, cancellationToken))
        {
            return;
        }

        var translation = Translation();

        var player = await message.From!.GetOrCreatePlayerAsync(_database, message.Chat.Id, cancellationToken);
        // Without a number, no startable tournament ends with not found, exactly one is picked
        // without asking, and two or more leave the id null so the dialog lists them.
        if (command.TournamentId == null)
        {
            var startable = await StartableAsync(message.Chat.Id, player, cancellationToken);
            if (startable.Count == 0)
            {
                await _botClient.RespondInChat(message, translation.TournamentError(TournamentServiceError.TournamentNotFound), cancellationToken: cancellationToken);
                return;
            }

            if (startable.Count == 1)
            {
                command.TournamentId = startable[0].Id;
            }
        }

        if (!command.IsFull())
        {
            await DialogAsync(message, command, cancellationToken);
            return;
        }

        // Only a tournament of this group, and only by its organizer: the service leaves the
        // requester to its callers.
        var tournament = await _tournamentRepository.GetTournamentAsync(command.TournamentId!.Value, cancellationToken: cancellationToken);
        // A missing tournament also fails the chat comparison, because the null-conditional chain
        // yields null, so a missing tournament and one of another chat both read as not found;
        // only a tournament of this chat can be refused as forbidden.
        var refusal = tournament?.Chat?.TelegramChatId != message.Chat.Id ? TournamentServiceError.TournamentNotFound
            : !IsOrganizer(tournament, player) ? TournamentServiceError.Forbidden
            : (TournamentServiceError?)null;
        // The format falls back in three steps: the one named in the command, then the
        // tournament's own, then round robin. A command with no format for a tournament with none
        // set therefore starts round robin.
        var type = command.TournamentType ?? tournament?.TournamentType ?? TournamentType.RoundRobin;
        // shortfall takes the participant count and minimum that the service returns, and is used
        // only to fill the two placeholders of the error text; both stay 0 when the refusal comes
        // from the checks above, and string.Format ignores them for texts without placeholders.
        var shortfall = (Count: 0, Minimum: 0);
        if (refusal == null)
        {
            (_, refusal, shortfall.Count, shortfall.Minimum) = await _tournamentService.StartTournamentAsync(
                tournament!.Id, player.Id, command.TablesCount!.Value, type, null, cancellationToken);
        }

        if (refusal is { } error)
        {
            _logger.LogInformation("Tournament {TournamentId} not started: {Error}.", command.TournamentId, error);
            await _botClient.RespondInChat(message, string.Format(translation.TournamentError(error), shortfall.Count, shortfall.Minimum),
                cancellationToken: cancellationToken);
            return;
        }

        // The schedule is read back from the repository after the start, in the same order as the
        // info view but with every walkover dropped, byes included; this count is what the message
        // reports as the number of matches.
        var matches = TournamentScheduleOrder.OrderForSchedule(await _tournamentRepository.GetMatchesAsync(tournament!.Id, cancellationToken))
            .Where(m => m.Status != TournamentMatchStatus.Walkover)
            .ToList();
        // Numbering follows position in the cut list, from 1 up to at most 60, and a single
        // ellipsis line stands for the rest.
        var schedule = matches.Take(TournamentInfoAction.MaxListedMatches).Select((m, i) => $"{i + 1}. {TournamentInfoAction.MatchLine(m)}").ToList();
        if (matches.Count > TournamentInfoAction.MaxListedMatches)
        {
            schedule.Add("…");
        }

        await _botClient.RespondInChat(message, string.Format(translation.Tournament_Started_Schedule,
            WebUtility.HtmlEncode(tournament.Name), matches.Count, command.TablesCount, string.Join("\n", schedule)), cancellationToken: cancellationToken);
        _logger.LogInformation("Tournament {TournamentId} started on {Tables} tables as {Type} with {Matches} matches.",
            tournament.Id, command.TablesCount, type, matches.Count);
    }

    /// <summary>
    /// An answer to the bot's question gives the tournament's number, or then the tables; once
    /// both are known the tournament starts, otherwise the bot asks for what is missing.
    /// </summary>
    public async Task DialogAsync(Message message, TournamentStartCommandData command, CancellationToken cancellationToken)
    {
        var translation = Translation();
        var player = await message.From!.GetOrCreatePlayerAsync(_database, message.Chat.Id, cancellationToken);
        var question = message.GetReplyToMessage();
        var answering = question?.From?.Id == _botClient.BotId;
        if (answering)
        {
            AddDeferred(_botClient.TryRemoveMessage(_logger, question!, cancellationToken));
            // The answer fills whichever part is being asked for: the id while it is missing,
            // otherwise the tables; a text that does not parse leaves the field empty, so the same
            // question is asked again.
            _ = command.TournamentId == null ? command.TrySetTournamentId(message.Text) : command.TrySetTablesCount(message.Text);
            if (command.IsFull())
            {
                // The dialog is closed before re-entering StartTournamentAsync, which checks the
                // chat, the organizer and the service result again with the now full command.
                await _dialog.CompleteAsync(question!.GetTelegramIds(), message.Id, command, player.Id);
                await StartTournamentAsync(message, command, cancellationToken);
                return;
            }
        }

        string text;
        // While the id is missing the question lists every startable tournament as "#id name";
        // otherwise it names the chosen tournament, falling back to "#id" when it cannot be
        // loaded.
        if (command.TournamentId == null)
        {
            var startable = await StartableAsync(message.Chat.Id, player, cancellationToken);
            text = string.Format(translation.Tournament_Start_Ask_tournament, player.ToUserLink(),
                string.Join("\n", startable.Select(t => $"#{t.Id} {WebUtility.HtmlEncode(t.Name)}")));
        }
        else
        {
            var tournament = await _tournamentRepository.GetTournamentAsync(command.TournamentId.Value, cancellationToken: cancellationToken);
            text = string.Format(translation.Tournament_Start_Ask_tables, player.ToUserLink(), WebUtility.HtmlEncode(tournament?.Name ?? $"#{command.TournamentId}"));
        }

        var prompt = await _botClient.RespondInChat(message.GetTelegramIds(), text + translation.Dialog_cancel_advice,
            command.TournamentId == null ? "12" : "2", cancellationToken);
        // The dialog entry is keyed by the question being answered when there is one, else by the
        // command message, and records the new prompt's id with the command.
        await _dialog.UpdateAsync(answering ? question!.GetTelegramIds() : message.GetTelegramIds(), prompt.Id, command, player.Id);
    }

    /// <summary>
    /// The group's tournaments not started yet that the player may start: those the player
    /// organizes, or all of them for the super admin.
    /// </summary>
    private async Task<List<TournamentModel>> StartableAsync(long telegramChatId, PlayerModel player, CancellationToken cancellationToken)
    {
        var chat = await _chatService.GetChatInfoAsync(telegramChatId);
        if (chat == null)
        {
            // A chat unknown to the chat service yields an empty list, which StartTournamentAsync
            // answers as not found.
            return [];
        }

        // The filter keeps only Draft and Registration tournaments of this chat; for a super admin
        // it drops the organizer condition, so every such tournament of the group is listed.
        var (tournaments, _) = await _tournamentRepository.GetTournamentsAsync(new TournamentFilter
        {
            ChatId = chat.Id,
            OrganizerId = IsSuperAdmin(player) ? null : player.Id,
            Statuses = [TournamentStatus.Draft, TournamentStatus.Registration],
        }, new PageInfo(), cancellationToken: cancellationToken);
        return tournaments;
    }
}
