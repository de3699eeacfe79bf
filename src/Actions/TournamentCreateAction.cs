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
using ALDENO.Services.Abstractions;
using ALDENO.Tournaments;
using ALDENO.Types;

namespace ALDENO.Actions;

/// <summary>
/// /createtournament: a tournament of the group, organized by the sender, open for registration
/// at once; the tournament service announces it with the register button. A one-day tournament
/// whose matches the match timer calls to free tables. The dialog asks for the name and the
/// start when the command lacks them.
/// </summary>
public class TournamentCreateAction : ActionsBase, ITournamentCreateAction
{
    /// <summary>Minutes a called match may wait for its players before the organizer is alerted.</summary>
    public const int NoShowTimeoutMinutes = 10;

    private readonly ILogger<TournamentCreateAction> _logger;
    private readonly ITelegramBotClient _botClient;
    private readonly ITournamentService _tournamentService;
    private readonly IChatService _chatService;
    private readonly IEphemeralMessenger _ephemeralMessenger;
    private readonly Dialog _dialog;
    private readonly TimeProvider _timeProvider;

    public TournamentCreateAction(ILogger<TournamentCreateAction> logger, IDbService database, BotSettings botSettings,
        ITelegramBotClient botClient, ITournamentService tournamentService, IChatService chatService,
        IEphemeralMessenger ephemeralMessenger, Dialog dialog, TimeProvider timeProvider)
        : base(logger, database, botSettings)
    {
        _logger = logger;
        _botClient = botClient;
        _tournamentService = tournamentService;
        _chatService = chatService;
        _ephemeralMessenger = ephemeralMessenger;
        _dialog = dialog;
        _timeProvider = timeProvider;
    }

    public async Task CreateTournamentAsync(Message message, TournamentCreateCommandData command, CancellationToken cancellationToken)
    {
        if (!await ValidateAllowedGroupAsync(_botClient, message, _chatService, _ephemeralMessenger,
            Translation().Tournament_Group_only, cancellationToken))
        {
            return;
        }

        if (!command.IsFull())
        {
            await DialogAsync(message, command, cancellationToken);
            return;
        }

        if (command.StartDate < _timeProvider.GetUtcNow().UtcDateTime)
        {
            await _botClient.RespondInChat(message, Translation().TournamentError(TournamentServiceError.StartDateInPast), cancellationToken: cancellationToken);
            return;
        }

        var player = await message.From!.GetOrCreatePlayerAsync(_database, message.Chat.Id, cancellationToken);
        var chat = await _chatService.GetChatInfoAsync(message.Chat.Id);
        var tournament = await _tournamentService.CreateTournamentAsync(new TournamentModel
        {
            Name = command.Name!,
            OrganizerId = player.Id,
            ChatId = chat.Id,
            Status = TournamentStatus.Registration,
            StartDate = command.StartDate,
            RegistrationDeadline = command.StartDate,
            MinParticipants = 2,
            IsOneDayFormat = true,
            AutoCallEnabled = true,
            NoShowTimeoutMinutes = NoShowTimeoutMinutes,
        }, cancellationToken);
        _logger.LogInformation("Tournament {TournamentId} created in chat {ChatId} by player {PlayerId}.", tournament.Id, message.Chat.Id, player.Id);
    }

    /// <summary>
    /// An answer to the bot's question gives the name, or then the start; once both are known the
    /// tournament is created, otherwise the bot asks for what is missing in reply to the message.
    /// </summary>
    public async Task DialogAsync(Message message, TournamentCreateCommandData command, CancellationToken cancellationToken)
    {
        var translation = Translation();
        var player = await message.From!.GetOrCreatePlayerAsync(_database, message.Chat.Id, cancellationToken);
        var question = message.GetReplyToMessage();
        var answering = question?.From?.Id == _botClient.BotId;
        var refusal = string.Empty;
        if (answering)
        {
            AddDeferred(_botClient.TryRemoveMessage(_logger, question!, cancellationToken));
            if (command.Name == null)
            {
                command.TrySetName(message.Text);
            }
            else if (command.TrySetStart(message.Text) && command.StartDate < _timeProvider.GetUtcNow().UtcDateTime)
            {
                // A start in the past is asked for again rather than refused at the creation.
                command.StartDate = null;
                refusal = translation.TournamentError(TournamentServiceError.StartDateInPast) + "\n";
            }

            if (command.IsFull())
            {
                await _dialog.CompleteAsync(question!.GetTelegramIds(), message.Id, command, player.Id);
                await CreateTournamentAsync(message, command, cancellationToken);
                return;
            }
        }

        var text = refusal + (command.Name == null
                ? string.Format(translation.Tournament_Create_Ask_name, player.ToUserLink())
                : string.Format(translation.Tournament_Create_Ask_start, player.ToUserLink(), WebUtility.HtmlEncode(command.Name)))
            + translation.Dialog_cancel_advice;
        var prompt = await _botClient.RespondInChat(message.GetTelegramIds(), text, command.Name == null ? "Spring Cup" : "01.06.2026 18:00", cancellationToken);
        await _dialog.UpdateAsync(answering ? question!.GetTelegramIds() : message.GetTelegramIds(), prompt.Id, command, player.Id);
    }
}
