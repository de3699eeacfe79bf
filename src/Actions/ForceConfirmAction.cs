/*
 * Lets a super admin force-confirm the pending games listed in a bot message, through a Yes/No
 * dialog. AskForceConfirmAsync checks the command, posts an inline keyboard under the replied-to
 * bot message and saves a ForceConfirmCommandData through Dialog. ForceConfirmAsync and
 * DiscardConfirmationAsync handle the two button callbacks: each loads that data, ignores anyone
 * but the initiator and completes the dialog. The confirm path then confirms each pending game,
 * recalculates ratings, notifies players, congratulates newly qualified players, refreshes custom
 * titles and rewrites the original batch message. Most messaging side effects are queued with
 * AddDeferred instead of being awaited inline.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Linq;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Commands.Models;
using ALDENO.Configuration;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.DataProviders.Models.Comparers;
using ALDENO.Dialogs;
using ALDENO.Exceptions;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.RatingSystems;
using ALDENO.Services;
using ALDENO.Translations;
using ALDENO.Types;

namespace ALDENO.Actions;

public class ForceConfirmAction : ActionsBase
{
    private ILogger<ForceConfirmAction> _logger;
    private ITelegramBotClient _botClient;
    private IGameRepository _gameRepository;
    private IChatService _chatService;
    private CustomTitle _customTitle;
    private GameMessageGenerator _gameMessageGenerator;
    /// <summary>
    /// Keeps the command data between the ask step and the button callback, which arrive as
    /// separate updates.
    /// </summary>
    private Dialog _dialog;
    private IRatingCalculator _ratingCalculator;

    /// <summary>
    /// Callback data values for the Yes and No buttons; the callback handlers are chosen by
    /// matching these strings.
    /// </summary>
    public const string FORCE_CONFIRMED = "ForceConfirmed";
    public const string FORCE_DISCARDED = "ForceDiscarded";

    public ForceConfirmAction(ILogger<ForceConfirmAction> logger, IDbService database, BotSettings botSettings, ITelegramBotClient botClient,
        IGameRepository gameRepository, IChatService chatService, CustomTitle customTitle, GameMessageGenerator gameMessageGenerator,
        Dialog dialog, IRatingCalculator ratingCalculator) : base(logger, database, botSettings)
    {
        _logger = logger;
        _botClient = botClient;
        _gameRepository = gameRepository;
        _chatService = chatService;
        _customTitle = customTitle;
        _gameMessageGenerator = gameMessageGenerator;
        _dialog = dialog;
        _ratingCalculator = ratingCalculator;
    }

    /// <summary>
    /// The command message is queued for removal before validation, so it is removed even when the
    /// request is rejected.
    /// </summary>
    public async Task AskForceConfirmAsync(Message message, PlayerModel player, CancellationToken cancellationToken)
    {
        var chatLanguage = await _chatService.GetChatLanguage(message.Chat.Id);

        if (IsRemoveCommandAllowed())
            AddDeferred(_botClient.TryRemoveMessage(_logger, message, cancellationToken));

        var translation = Translation(player.GetCultureInfo(chatLanguage));

        // Rejects callers who are not super admins and commands that do not reply to a message
        // sent by this bot; the error text goes back to the chat.
        if (ParamValidationFailed(player, message, _botClient.BotId, translation, out var errorText))
        {
            await _botClient.RespondInChat(message, errorText, cancellationToken: cancellationToken);
            return;
        }

        // Ids of the replied-to bot message identify the game batch; kept as OriginalIds so the
        // confirm step can reload those games and edit that message.
        var ids = message.GetReplyToMessage().GetTelegramIds();
        var requestSender = message.From;

        var data = new ForceConfirmCommandData
        {
            Command = message.Text,
            DialogRespondId = message.Id,
            InitiatorId = requestSender!.Id,
            OriginalIds = ids
        };

        var keyboard = new InlineKeyboardMarkup(new InlineKeyboardButton[]
        {
            new InlineKeyboardButton(translation.ButtonYes) { CallbackData = FORCE_CONFIRMED },
            new InlineKeyboardButton(translation.ButtonNo) { CallbackData = FORCE_DISCARDED }
        });

        // The confirmation is posted as a reply to the batch message, not to the command, so the
        // keyboard sits under the games it affects.
        var confirmationMessage = await _botClient.RespondInChat(
            message.GetReplyToMessage(), translation.ForceConfirm_ask_confirmation, keyboard, cancellationToken);
        await _dialog.UpdateAsync(ids, confirmationMessage.Id, data, player.Id);
    }

    public async Task ForceConfirmAsync(CallbackQuery callbackQuery, PlayerModel admin, CancellationToken cancellationToken)
    {
        var fromId = callbackQuery.From.Id;
        var message = callbackQuery.Message;
        var ids = message.GetTelegramIds();
        var chatLanguage = await _chatService.GetChatLanguage(ids.ChatId);
        var translation = Translation(admin.GetCultureInfo(chatLanguage));

        // A missing dialog is only logged; the callback query is left unanswered.
        var command = (ForceConfirmCommandData)await _dialog.LoadCommandAsync(ids, admin.Id);
        if (command == null)
        {
            _logger.LogWarning("Unable to locate force confirm dialog: {ids}", ids);
            return;
        }

        // Presses from anyone but the initiator are logged and ignored, again without answering
        // the callback.
        if (fromId != command.InitiatorId)
        {
            _logger.LogWarning("Unexpected confirming person: {fromId}.", fromId);
            return;
        }

        AddDeferred(_botClient.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, translation.Confirmation_accepted,
            cancellationToken: cancellationToken));

        // Incomplete stored data stops here after the callback is answered but before the dialog
        // is completed.
        if (!command.IsFull())
        {
            _logger.LogWarning("Unexpected broadcasting end.");
            return;
        }

        await _dialog.CompleteAsync(ids, message.Id, command, admin.Id);

        AddDeferred(_botClient.TryRemoveMessage(_logger, message, cancellationToken));

        // Only games that are neither confirmed nor discarded are processed; the Where runs again
        // on each enumeration below.
        var games = (await _gameRepository.GetAllGamesAsync(command.OriginalIds))
            .Where(g => !g.IsConfirmed() && !g.IsDiscarded());

        // Both hands of every pending game, reduced to one entry per hand by HandModelIdComparer,
        // so a player in several games gets one title update and at most one congratulation.
        var players = games.Select(g => g.PlayerHand1)
            .Union(games.Select(g => g.PlayerHand2))
            .Distinct(new HandModelIdComparer());

        // Evaluated lazily over the hands loaded before confirmation, so it selects players who
        // were unrated and below the qualification threshold at that point.
        var unqualified = players
            .Where(p => !p.IsRated && p.QualificationPoints < AldenoConfiguration.EloQualificationPoints);

        foreach (var game in games)
        {
            // A game with any hand lacking a Telegram id is skipped here and reported in its chat
            // instead of being confirmed.
            if (!DetectAndProcessNoTelegramIdUsers(game, translation, cancellationToken))
            {
                SendForceConfirmPmNotification(game, admin, translation, cancellationToken);

                var newGame = await ConfirmAndRecalculateRatingAsync(game, ids);
                var confirmedMessage = _gameMessageGenerator.NewConfirmedGame(
                    newGame, newGame.GetCultureInfo(chatLanguage));
                // Both players receive the same confirmed-game text, built with the culture of the
                // returned game.
                AddDeferred(SafeRespondPersonalMessage(_botClient, newGame.PlayerHand1, confirmedMessage, cancellationToken));
                AddDeferred(SafeRespondPersonalMessage(_botClient, newGame.PlayerHand2, confirmedMessage, cancellationToken));
            }
        }

        foreach (var player in unqualified)
        {
            // The hand is reloaded so the threshold check sees points after this batch; a
            // congratulation goes only to players who were below it before and are at or above it
            // now.
            var hand = await _database.GetHandAsync(player.Id);
            if (hand.QualificationPoints >= AldenoConfiguration.EloQualificationPoints)
            {
                SendQualificationCongrats(ids.ChatId, ids.TopicId, hand, chatLanguage, cancellationToken);
            }
        }

        foreach (var player in players)
        {
            AddDeferred(_customTitle.UpdateCustomTitleAsync(message.Chat.Id, player.PlayerId, cancellationToken));
        }

        // Reloaded without the pending filter, so the rebuilt batch message shows every game of
        // the batch in its current state; MessageId must be set on the original ids.
        games = await _gameRepository.GetAllGamesAsync(command.OriginalIds);
        var responseText = _gameMessageGenerator.Confirmation(games, chatLanguage, out var replyMarkup, false);

        AddDeferred(_botClient.SafeEditMessageText(
            _logger, command.OriginalIds.ChatId, command.OriginalIds.MessageId!.Value, responseText,
            ParseMode.Html, linkPreviewOptions: LinkPreviewOptions.Disabled, replyMarkup: replyMarkup,
            cancellationToken: cancellationToken));

        // Announces in the original chat which admin forced the confirmation.
        await _botClient.RespondInChat(
            command.OriginalIds, string.Format(translation.ForceConfirm_games_were_forcibly_confirmed,
                admin.ToUserLink()), cancellationToken: cancellationToken);
    }

    private void SendQualificationCongrats(long chatId, int? topicId, HandModel player, string chatLanguage,
        CancellationToken cancellationToken)
    {
        var text = _gameMessageGenerator.QualificationCongrats(player, chatLanguage);
        AddDeferred(_botClient.RespondInChat(chatId, topicId, text, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Confirms on behalf of each side that has not confirmed yet; e.g. IsConfirmed1 true and
    /// IsConfirmed2 false makes one call for hand 2. The game returned by the last call is used,
    /// and if neither side needed confirming the method throws.
    /// </summary>
    private async Task<GameModel> ConfirmAndRecalculateRatingAsync(GameModel game, TelegramIds ids)
    {
        GameModel? newGame = null;

        if (!game.IsConfirmed1)
        {
            newGame = await _ratingCalculator.ConfirmGameAndUpdateRatingAsync(game.Id, game.PlayerHand1.PlayerId);
        }

        if (!game.IsConfirmed2)
        {
            newGame = await _ratingCalculator.ConfirmGameAndUpdateRatingAsync(game.Id, game.PlayerHand2.PlayerId);
        }

        if (newGame == null)
            throw new InvalidOperationException($"Unable to force confirm {game}.");

        _logger.LogInformation($"Game {newGame.Id} from batch {ids} has been forcibly confirmed.");
        return newGame;
    }

    /// <summary>
    /// Sends the admin-named notice only to hands with IsPMAllowed; the null-forgiving
    /// TelegramUserId relies on the caller having already excluded games with a missing id.
    /// </summary>
    private void SendForceConfirmPmNotification(GameModel game, PlayerModel player, TranslationBase translation, CancellationToken cancellationToken)
    {
        var text = string.Format(translation.ForceConfirm_game_was_forcibly_confirmed, player.ToUserLink());
        if (game.PlayerHand1.IsPMAllowed)
        {
            AddDeferred(_botClient.SafeRespondPersonalMessage(_logger, _database, game.PlayerHand1.TelegramUserId!.Value, text, cancellationToken));
        }
        if (game.PlayerHand2.IsPMAllowed)
        {
            AddDeferred(_botClient.SafeRespondPersonalMessage(_logger, _database, game.PlayerHand2.TelegramUserId!.Value, text, cancellationToken));
        }
    }

    /// <summary>
    /// Returns true when at least one hand has no TelegramUserId, after posting a message into the
    /// game's chat and topic. That message shows a game summary built from the unconfirmed-game
    /// template with both history links and scores, followed by links to the players without ids.
    /// For example, if only hand 2 lacks an id, the list holds one player and the method returns
    /// true.
    /// </summary>
    private bool DetectAndProcessNoTelegramIdUsers(GameModel game, TranslationBase translation, CancellationToken cancellationToken)
    {
        var withoutTelegramIds = new List<HandModel>(2);
        if (game.PlayerHand1.TelegramUserId == null)
            withoutTelegramIds.Add(game.PlayerHand1);
        if (game.PlayerHand2.TelegramUserId == null)
            withoutTelegramIds.Add(game.PlayerHand2);

        if (withoutTelegramIds.Any())
        {
            _logger.LogWarning("Unknown Telegram Id for {players}.", string.Join(", ", withoutTelegramIds));

            var game1 = string.Format(
                translation.New_unconfirmed_game_Template,
                game.PlayerHand1.ToHistoryLink(BotName),
                game.PlayerHand2.ToHistoryLink(BotName),
                game.Score1,
                game.Score2);

            var text = string.Format(
                translation.ForceConfirm_No_telegram_Id,
                game1,
                string.Join(", ", withoutTelegramIds.Select(p => p.ToUserLink(topicId: null))));

            AddDeferred(
                _botClient.SendMessage(
                     game.Chat?.TelegramChatId,
                     text,
                     ParseMode.Html,
                     linkPreviewOptions: LinkPreviewOptions.Disabled,
                     messageThreadId: game.TelegramTopicId,
                     cancellationToken: cancellationToken));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Cancels the request: after the same dialog and initiator checks, it answers the callback,
    /// removes the confirmation message and completes the dialog without touching any game.
    /// </summary>
    public async Task DiscardConfirmationAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
    {
        var fromId = callbackQuery.From.Id;
        var message = callbackQuery.Message;
        var ids = message.GetTelegramIds();
        // Uses the translation for a null culture instead of the chat language.
        var translation = Translation(null);

        var command = (ForceConfirmCommandData)await _dialog.LoadCommandAsync(ids, player.Id);
        if (command == null)
        {
            _logger.LogWarning("Unable to locate force confirm dialog: {ids}", ids);
            return;
        }

        if (fromId != command.InitiatorId)
        {
            _logger.LogWarning("Unexpected confirming person: {fromId}.", fromId);
            return;
        }

        AddDeferred(_botClient.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, translation.Confirmation_accepted,
            cancellationToken: cancellationToken));
        AddDeferred(_botClient.TryRemoveMessage(_logger, ids, cancellationToken));
        await _dialog.CompleteAsync(ids, message.Id, command, player.Id);
    }

    /// <summary>
    /// Returns true with errorText set on the first failed check, or false with errorText null.
    /// </summary>
    private bool ParamValidationFailed(PlayerModel from, Message message, long? botId, TranslationBase translation, out string? errorText)
    {
        if (!IsSuperAdmin(from))
        {
            errorText = translation.Not_allowed_user;
            return true;
        }

        // When there is no reply, the null-conditional chain yields null, which differs from a
        // non-null bot id, so the command is rejected.
        if (message?.GetReplyToMessage()?.From.Id != botId)
        {
            errorText = translation.ForceConfirm_unable_to_recognize_game;
            return true;
        }

        errorText = null;
        return false;
    }
}
