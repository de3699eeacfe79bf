/*
 * Handles presses on the inline buttons of game confirmation cards in Telegram, for a single game
 * and for a batch of games shown on one card. Each path finds the games from the pressed message
 * and its ids. It links a player known only by username to the presser's Telegram account, then
 * rejects presses from users outside the game. Confirmations go through the rating calculator,
 * which returns the reloaded game; its state (one side or both confirmed) decides which group
 * card, personal cards, direct messages, push notifications, qualification congratulations and
 * custom titles follow. Telegram and push calls are mostly handed to AddDeferred rather than
 * awaited in place; the batch path ends by redrawing every card of the batch.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Actions.Abstractions;
using ALDENO.Configuration;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.DataProviders.Models.Comparers;
using ALDENO.Exceptions;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.PushNotifications;
using ALDENO.RatingSystems;
using ALDENO.Services;
using ALDENO.Translations;
using ALDENO.Types;

namespace ALDENO.Actions;

/// <summary>
/// Serves the callback entry points ConfirmGameAsync(CallbackQuery…) and ConfirmGamesAsync, and the
/// public ConfirmGameAsync(GameModel…) overload, which both the callback path and other callers can
/// use to record one player's confirmation.
/// </summary>
public class ConfirmAction : ActionsBase, IConfirmAction
{
    private readonly ILogger<ConfirmAction> _logger;
    private readonly ITelegramBotClient _client;
    private readonly IGameRepository _gameRepository;
    private readonly IChatService _chatService;
    private readonly CustomTitle _customTitle;
    private readonly GameMessageGenerator _gameMessageGenerator;
    private readonly IRatingCalculator _ratingCalculator;
    private readonly IDiscardAction _discardAction;
    private readonly IFcmNotificationService _fcmNotificationService;
    /// <summary>
    /// Callback data values compared in the switch statements below: the first two for single-game
    /// cards, the "All" pair for batch cards.
    /// </summary>
    public const string MATCH_CONFIRMED = "MatchConfirmed";
    public const string MATCH_DISCARDED = "MatchDiscarded";
    public const string MATCH_CONFIRMED_ALL = "MatchConfirmedAll";
    public const string MATCH_DISCARDED_ALL = "MatchDiscardedAll";

    /// <summary>
    /// The logger, database and settings also go to ActionsBase; _database and BotName used below
    /// come from there and are not assigned in this class.
    /// </summary>
    public ConfirmAction(ILogger<ConfirmAction> logger, IDbService database, BotSettings botSettings, ITelegramBotClient client,
        IGameRepository gameRepository, IChatService chatService, CustomTitle customTitle, GameMessageGenerator gameMessageGenerator,
        IRatingCalculator ratingCalculator, IDiscardAction discardAction, IFcmNotificationService fcmNotificationService)
        : base(logger, database, botSettings)
    {
        _logger = logger;
        _client = client;
        _gameRepository = gameRepository;
        _chatService = chatService;
        _customTitle = customTitle;
        _gameMessageGenerator = gameMessageGenerator;
        _ratingCalculator = ratingCalculator;
        _discardAction = discardAction;
        _fcmNotificationService = fcmNotificationService;
    }

    /// <summary>
    /// Handles one press on a single-game card. The game is located by the pressed message's ids,
    /// the presser is checked against both player cards, and the callback data then picks confirm
    /// or discard.
    /// </summary>
    public async Task ConfirmGameAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
    {
        // Callback queries from inline keyboards on bot messages carry the message, so it is
        // dereferenced without a check.
        var message = callbackQuery.Message!;
        
        var ids = message.GetTelegramIds();
        var game = await _gameRepository.GetGameAsync(ids);

        var fromId = callbackQuery.From.Id;
        var fromUser = callbackQuery.From;
        var chatLanguage = await _chatService.GetChatLanguage(ids.ChatId);
            
        _logger.LogInformation("Confirming game {ids} by {fromUser}): {callbackQuery.Data}", ids, fromUser, callbackQuery.Data);

        // The presser's player record is fetched or created before the game lookup, so it exists
        // even when the game is missing.
        var confirmer = await fromUser.GetOrCreatePlayerAsync(_database, message.Chat.Id, cancellationToken);

        if (game == null)
        {
            _logger.LogWarning($"Game with confirmation id {ids} not found.");
            // The true argument makes the answer an alert shown to the presser instead of a short
            // toast, here and in the other alert answers below.
            AddDeferred(_client.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, Translation().Confirmation_Match_not_found, true, nameof(ConfirmGameAsync), cancellationToken));
            
            return;
        }

        // Must run before the user check: a player entered by username has no TelegramUserId until
        // this links it, and would otherwise be rejected as a wrong user.
        game = await UpdateUserProfileAndRefreshGameAsync(ids, game, fromUser);
        
        // secure action
        if (fromId != game.PlayerCard1.TelegramUserId &&
            fromId != game.PlayerCard2.TelegramUserId &&
            (callbackQuery.Data != MATCH_DISCARDED ||
             (fromId != game.PlayerCard1.TelegramUserId && fromId != game.PlayerCard2.TelegramUserId)))
        {
            // Reached when the presser is neither card's Telegram user; once those two tests hold,
            // the discard clause is true as well, so confirm and discard are gated alike. The log
            // names card 2 as the expected user.
            _logger.LogWarning($"Wrong user to confirm. Expected {(game.PlayerCard2.TelegramUserId.HasValue ? game.PlayerCard2.TelegramUserId : "null")} ({game.PlayerCard2.TelegramUsername}), actual {fromId} ({confirmer.GetDisplayName()}).");
            AddDeferred(_client.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, Translation().Confirmation_Wrong_user_to_confirm, true, nameof(ConfirmGameAsync), cancellationToken));

            return;
        }
                
        switch(callbackQuery.Data)
        {
            case MATCH_CONFIRMED:
                // Only the presser's own side is tested, so a player may still confirm when only
                // the opponent has confirmed.
                if ((game.IsConfirmed1 && fromId == game.PlayerCard1.TelegramUserId) ||
                    (game.IsConfirmed2 && fromId == game.PlayerCard2.TelegramUserId))
                {
                    AddDeferred(_client.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, Translation().Confirmation_already_confirmed, true, nameof(ConfirmGameAsync), cancellationToken));
                    return;
                }
                
                try
                {
                    // Outcomes are reported by exception: GameExpiredException is handled apart,
                    // and any other exception counts as "not confirmed".
                    await ConfirmGameAsync(game, confirmer, chatLanguage, cancellationToken);                    
                    
                    AddDeferred(_client.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, Translation().Confirmation_accepted, cancellationToken: cancellationToken));
                }
                catch (Exception ex)
                {
                    _logger.LogInformation($"Game {message.Chat.Id}:{message.Id} has NOT been confirmed: {ex.Message}");

                    if (ex is GameExpiredException)
                    {
                        // For an expired game the presser gets an alert, the group message is
                        // rewritten to the expired text in the game's culture, and both hands
                        // receive a direct message in their own culture.
                        AddDeferred(_client.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, Translation().Confirmation_expired, true, nameof(ConfirmGameAsync), cancellationToken));

                        var expiredMessage = _gameMessageGenerator.ConfirmationExpired(game, game.GetCultureInfo(chatLanguage));
                        // ids.MessageId is forced with !, so this path expects the pressed message
                        // to carry a message id.
                        AddDeferred(_client.SafeEditMessageText(_logger, ids.ChatId, ids.MessageId!.Value, expiredMessage, ParseMode.Html, linkPreviewOptions: LinkPreviewOptions.Disabled, cancellationToken: cancellationToken));

                        var hands = new[] { game.PlayerHand1, game.PlayerHand2 };
                        foreach (var hand in hands)
                        {
                            expiredMessage = _gameMessageGenerator.ConfirmationExpired(game, hand.GetCultureInfo());
                            AddDeferred(SafeRespondPersonalMessage(_client, hand, expiredMessage, cancellationToken));
                        }
                    }
                    else
                    {
                        // The text is localized for the opponent, who receives it next: if the
                        // presser is card 1, card 2's culture is used, otherwise card 1's.
                        var cultureInfo = fromId == game.PlayerCard1.TelegramUserId
                            ? game.PlayerCard2.GetCultureInfo(chatLanguage)
                            : game.PlayerCard1.GetCultureInfo(chatLanguage);

                        // The "not confirmed" message goes to the hand other than the presser;
                        // identity is compared with the hands here and with the cards above.
                        AddDeferred(SafeRespondPersonalMessage(_client, fromId == game.PlayerHand1.TelegramUserId ? game.PlayerHand2 : game.PlayerHand1, Translation(cultureInfo).Confirmation_Match_not_confirmed, cancellationToken));
                    }
                }

                break;
            case MATCH_DISCARDED:
                _logger.LogInformation($"Game {message.GetTelegramIds()} has been discarded by {fromUser}.");
                
                // A game confirmed by both sides can no longer be discarded; break leaves the
                // switch without touching the game.
                if (game.IsConfirmed())
                {
                    AddDeferred(_client.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, Translation().Discard_unavailable_for_already_confirmed_games, true, nameof(ConfirmGameAsync), cancellationToken));
                    _logger.LogWarning($"Attempt to discard already confirmed game {game}");
                    break;
                }
                
                // The toast is queued before the discard runs, so the presser gets it whatever
                // DiscardGameAsync does.
                AddDeferred(_client.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, Translation().Discard_accepted, cancellationToken: cancellationToken));
                
                // The discard is recorded against the player argument passed in, not the confirmer
                // resolved above, and updateMessages asks it to rewrite the cards.
                await _discardAction.DiscardGameAsync(game, player, updateMessages: true, chatLanguage: chatLanguage, cancellationToken: cancellationToken);
                
                break;
            default:
                _logger.LogWarning("Unexpected callback parameter: " + callbackQuery.Data);
                break;
        }
    }
    
    /// <summary>
    /// Records one player's confirmation and fans out the results. Both hands' qualification points
    /// are read first because the rating update can change them, and the before/after pair decides
    /// who just passed qualification.
    /// </summary>
    public async Task<GameModel> ConfirmGameAsync(GameModel game, PlayerModel confirmer, string chatLanguage, CancellationToken cancellationToken)
    {
        // A rated hand is treated as already at the threshold, so it never triggers
        // congratulations. Example with a threshold of 10: an unrated hand at 8 that ends with 10
        // passes (8 < 10 and 10 ≥ 10); a rated hand starts at 10 and fails the first test.
        int prevQualificationPoints1 = game.PlayerHand1.IsRated ? AldenoConfiguration.EloQualificationPoints : game.PlayerHand1.QualificationPoints;
        int prevQualificationPoints2 = game.PlayerHand2.IsRated ? AldenoConfiguration.EloQualificationPoints : game.PlayerHand2.QualificationPoints;

        // Records the confirmation by game and player id and returns the game reloaded, so every
        // check below reads the updated state rather than the game argument.
        var confirmedGame = await _ratingCalculator.ConfirmGameAndUpdateRatingAsync(game.Id, confirmer.Id);
        
        // Each hand gets its own translation, used for its direct message and push text.
        var translation1 = Translation(confirmedGame.PlayerHand1.GetCultureInfo(chatLanguage));
        var translation2 = Translation(confirmedGame.PlayerHand2.GetCultureInfo(chatLanguage));

        // True once both sides have confirmed; otherwise only this player has confirmed so far.
        if (confirmedGame.IsConfirmed())
        {
            _logger.LogInformation($"Game {game} has been confirmed.");

            // Awaited before the congratulations, so group card posting or editing happens first.
            await ProcessConfirmedGameAsync(confirmedGame, translation1, translation2, chatLanguage, cancellationToken);

            // Congratulate players who have just passed the qualification.
            if (prevQualificationPoints1 < AldenoConfiguration.EloQualificationPoints &&
                confirmedGame.PlayerHand1.QualificationPoints >= AldenoConfiguration.EloQualificationPoints)
            {
                // Nothing is posted when the game has no chat; the push notification below is
                // still queued.
                SendQualificationCongrats(confirmedGame.Chat?.TelegramChatId, confirmedGame.TelegramTopicId, confirmedGame.PlayerHand1, chatLanguage, cancellationToken);
                AddDeferred(_fcmNotificationService.SendQualificationPassedNotificationAsync(
                    confirmedGame.PlayerHand1.Player,
                    translation1.Push_QualificationPassed_Title,
                    translation1.Push_QualificationPassed_Text,
                    cancellationToken));
            }
            if (prevQualificationPoints2 < AldenoConfiguration.EloQualificationPoints &&
                confirmedGame.PlayerHand2.QualificationPoints >= AldenoConfiguration.EloQualificationPoints)
            {
                SendQualificationCongrats(confirmedGame.Chat?.TelegramChatId, confirmedGame.TelegramTopicId, confirmedGame.PlayerHand2, chatLanguage, cancellationToken);
                AddDeferred(_fcmNotificationService.SendQualificationPassedNotificationAsync(
                    confirmedGame.PlayerHand2.Player,
                    translation2.Push_QualificationPassed_Title,
                    translation2.Push_QualificationPassed_Text,
                    cancellationToken));
            }
        }
        else
        {
            // Partial confirmation: the opponent is told in private, then the group and personal
            // cards are redrawn to show who has confirmed.
            _logger.LogInformation($"Game {game} has been confirmed by one of players.");
            
            SendConfirmationPMtoOpponent(confirmedGame, confirmer.Id, chatLanguage, cancellationToken);

            await ProcessPartiallyConfirmedGameAsync(confirmedGame, chatLanguage, cancellationToken);
        }

        return confirmedGame;
    }

    /// <summary>
    /// Redraws the cards of a game that one side has confirmed. The group card is edited only when
    /// the game has a chat and a message id; each personal card only when both its message id and
    /// its player's Telegram user id are known.
    /// </summary>
    private async Task ProcessPartiallyConfirmedGameAsync(GameModel game, string chatLanguage, CancellationToken cancellationToken)
    {
        if (game.Chat != null)
        {
            if (game.TelegramMessageId.HasValue)
            {
                // Loads every game sharing this game's group message; more than one means the
                // message is a batch card and must be rendered as a batch.
                var games = await _gameRepository.GetAllGamesAsync(new TelegramIds(game));

                string chatMessage;
                InlineKeyboardMarkup? keyboard;
                if (games.Count > 1)
                {
                    // The batch rendering takes no culture, so it uses the chat language for all
                    // games.
                    chatMessage = _gameMessageGenerator.Confirmation(games, chatLanguage, out keyboard);
                }
                else
                {
                    chatMessage = _gameMessageGenerator.Confirmation(game, null, chatLanguage, out keyboard);
                }

                AddDeferred(_client.SafeEditMessageText(_logger, game.Chat.TelegramChatId, game.TelegramMessageId.Value, chatMessage, ParseMode.Html, linkPreviewOptions: LinkPreviewOptions.Disabled, replyMarkup: keyboard, cancellationToken: cancellationToken));
            }
        }

        if (game.Player1MessageId.HasValue)
        {
            if (game.PlayerCard1.TelegramUserId.HasValue)
            {
                string message;
                InlineKeyboardMarkup? keyboard;

                // A player who already confirmed sees the discard view; one who has not sees the
                // confirm buttons, localized for that player.
                if (game.IsConfirmed1)
                {
                    message = _gameMessageGenerator.ConfirmationDiscard(game, game.PlayerCard1.GetCultureInfo(chatLanguage), chatLanguage, out keyboard);
                }
                else
                {
                    message = _gameMessageGenerator.Confirmation(game, game.PlayerCard1.GetCultureInfo(chatLanguage), chatLanguage, out keyboard, game.PlayerCard1);
                }

                AddDeferred(_client.SafeEditMessageText(_logger, game.PlayerCard1.TelegramUserId.Value, game.Player1MessageId.Value, message, ParseMode.Html, linkPreviewOptions: LinkPreviewOptions.Disabled, replyMarkup: keyboard, cancellationToken: cancellationToken));
            }
        }
        if (game.Player2MessageId.HasValue)
        {
            if (game.PlayerCard2.TelegramUserId.HasValue)
            {
                string message;
                InlineKeyboardMarkup? keyboard;

                if (game.IsConfirmed2)
                {
                    message = _gameMessageGenerator.ConfirmationDiscard(game, game.PlayerCard2.GetCultureInfo(chatLanguage), chatLanguage, out keyboard);
                }
                else
                {
                    message = _gameMessageGenerator.Confirmation(game, game.PlayerCard2.GetCultureInfo(chatLanguage), chatLanguage, out keyboard, game.PlayerCard2);
                }                
                
                AddDeferred(_client.SafeEditMessageText(_logger, game.PlayerCard2.TelegramUserId.Value, game.Player2MessageId.Value, message, ParseMode.Html, linkPreviewOptions: LinkPreviewOptions.Disabled, replyMarkup: keyboard, cancellationToken: cancellationToken));
            }
        }
    }
    
    /// <summary>
    /// Finalizes a game confirmed by both sides: posts or edits the group card, deletes both
    /// personal confirmation cards, sends each hand the confirmed result and a push in its own
    /// language, and updates both custom titles.
    /// </summary>
    private async Task ProcessConfirmedGameAsync(GameModel game, TranslationBase translation1, TranslationBase translation2, string chatLanguage, CancellationToken cancellationToken)
    {
        if (game.Chat != null)
        {
            // Without a group message yet, a new message is posted and its id saved. This is
            // awaited inside a try so a chat the bot cannot reach is only logged and the personal
            // steps below still run.
            if (!game.TelegramMessageId.HasValue)
            {
                var chatMessage = _gameMessageGenerator.NewConfirmedGame(game, game.GetCultureInfo(chatLanguage));
                try
                {
                    var responseMessage = await _client.RespondInChat(game.Chat.TelegramChatId, game.TelegramTopicId, chatMessage, cancellationToken: cancellationToken);

                    await _gameRepository.UpdateGameMessageIdAsync(game.Id, responseMessage.Id);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unable to send new game information to chat {chatId}. Bot may not have access to the chat.", game.Chat.TelegramChatId);
                }
            }
            else
            {
                var games = await _gameRepository.GetAllGamesAsync(new TelegramIds(game));

                string chatMessage;
                InlineKeyboardMarkup? keyboard;
                // A batch card keeps the batch rendering and its keyboard; a lone game gets the
                // confirmed text with keyboard null, which removes its buttons.
                if (games.Count > 1)
                {
                    chatMessage = _gameMessageGenerator.Confirmation(games, chatLanguage, out keyboard);
                }
                else
                {
                    chatMessage = _gameMessageGenerator.NewConfirmedGame(game, game.GetCultureInfo(chatLanguage));
                    keyboard = null;
                }

                AddDeferred(_client.SafeEditMessageText(_logger, game.Chat.TelegramChatId, game.TelegramMessageId.Value, chatMessage, ParseMode.Html, linkPreviewOptions: LinkPreviewOptions.Disabled, replyMarkup: keyboard, cancellationToken: cancellationToken));
            }
        }
        
        if (game.Player1MessageId.HasValue)
        {
            if (game.PlayerCard1.TelegramUserId.HasValue)
            {
                // The personal confirmation cards are removed because each hand is sent a new
                // confirmed-game message just below.
                AddDeferred(_client.TryRemoveMessage(_logger, game.PlayerCard1.TelegramUserId.Value, game.Player1MessageId.Value, cancellationToken));
            }
        }

        if (game.Player2MessageId.HasValue)
        {
            if (game.PlayerCard2.TelegramUserId.HasValue)
            {
                AddDeferred(_client.TryRemoveMessage(_logger, game.PlayerCard2.TelegramUserId.Value, game.Player2MessageId.Value, cancellationToken));
            }
        }

        var message = _gameMessageGenerator.NewConfirmedGame(game, translation1.CultureInfo);
        AddDeferred(SafeRespondPersonalMessage(_client, game.PlayerHand1, message, cancellationToken));

        message = _gameMessageGenerator.NewConfirmedGame(game, translation2.CultureInfo);
        AddDeferred(SafeRespondPersonalMessage(_client, game.PlayerHand2, message, cancellationToken));

        AddDeferred(_fcmNotificationService.SendConfirmedGameNotificationAsync(game.PlayerHand1.Player, game, translation1.Push_GameConfirmed_Title, translation1.Push_GameConfirmed_Text, cancellationToken));
        AddDeferred(_fcmNotificationService.SendConfirmedGameNotificationAsync(game.PlayerHand2.Player, game, translation2.Push_GameConfirmed_Title, translation2.Push_GameConfirmed_Text, cancellationToken));

        // The chat id may be null for a game without a chat; UpdateCustomTitleAsync receives it as
        // is.
        AddDeferred(_customTitle.UpdateCustomTitleAsync(game.Chat?.TelegramChatId, game.PlayerHand1.PlayerId, cancellationToken));
        AddDeferred(_customTitle.UpdateCustomTitleAsync(game.Chat?.TelegramChatId, game.PlayerHand2.PlayerId, cancellationToken));
    }

    /// <summary>
    /// Posts a qualification congratulation to the group chat; a game without a chat has no chat
    /// id, and then nothing is sent.
    /// </summary>
    private void SendQualificationCongrats(long? chatId, int? topicId, HandModel player, string chatLanguage, CancellationToken cancellationToken)
    {
        if (!chatId.HasValue) return;
        var message = _gameMessageGenerator.QualificationCongrats(player, chatLanguage);
        AddDeferred(SafeSendChatMessageAsync(chatId.Value, topicId, message, cancellationToken));
    }

    /// <summary>
    /// Wraps RespondInChat so that a failure to post is logged as a warning and never reaches the
    /// deferred queue as an exception.
    /// </summary>
    private async Task SafeSendChatMessageAsync(long chatId, int? topicId, string text, CancellationToken cancellationToken)
    {
        try
        {
            await _client.RespondInChat(chatId, topicId, text, cancellationToken: cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unable to send message to chat {chatId}. Bot may not have access to the chat.", chatId);
        }
    }

    /// <summary>
    /// Sends the partial-confirmation notice to the hand opposite the confirmer.
    /// </summary>
    private void SendConfirmationPMtoOpponent(GameModel game, int confirmerId, string chatLanguage, CancellationToken cancellationToken)
    {
        HandModel confirmationPlayer;
        HandModel matchPlayer;

        // confirmerId is a player id and is compared with PlayerId. Any id that is not hand 1's falls
        // through to hand 2.
        if (confirmerId == game.PlayerHand1.PlayerId)
        {
            confirmationPlayer = game.PlayerHand1;
            matchPlayer = game.PlayerHand2;
        }
        else
        {
            confirmationPlayer = game.PlayerHand2;
            matchPlayer = game.PlayerHand1;
        }

        SendConfirmationNotification(matchPlayer, confirmationPlayer, chatLanguage, cancellationToken);
    }

    /// <summary>
    /// Fills the receiver's localized template with a history link to the confirmer and queues it
    /// as a direct message to the receiver.
    /// </summary>
    private void SendConfirmationNotification(HandModel receiver, HandModel confirmer, string chatLanguage, CancellationToken cancellationToken)
    {
        var message = string.Format(Translation(receiver.GetCultureInfo(chatLanguage)).Player_confirmed_match, confirmer.ToHistoryLink(BotName));
        AddDeferred(SafeRespondPersonalMessage(_client, receiver, message, cancellationToken));
    }
    
    /// <summary>
    /// If the user who pressed the button matches a player known only by username,
    /// links that Telegram account to the player and reloads the game.
    /// </summary>
    private async Task<GameModel> UpdateUserProfileAndRefreshGameAsync(TelegramIds ids, GameModel game, User fromUser)
    {
        // Stays null when no card needs linking, so the caller's game object is returned
        // unchanged.
        GameModel? refreshedGame = null;

        // Matches only a card with no TelegramUserId whose stored username equals the presser's; a
        // presser without a username never matches.
        if (fromUser.Username != null &&
            ((!game.PlayerCard2.TelegramUserId.HasValue && fromUser.Username.Equals(game.PlayerCard2.TelegramUsername)) ||
             (!game.PlayerCard1.TelegramUserId.HasValue && fromUser.Username.Equals(game.PlayerCard1.TelegramUsername))))
        {
            // Linking is keyed by username and also stores the presser's full name and language
            // code.
            await _database.UpdateTelegramUserIdAsync(fromUser.Username, fromUser.Id, fromUser.FullName(), fromUser.LanguageCode);
            refreshedGame = await _gameRepository.GetGameAsync(ids);
        }

        // If the reload finds nothing, the game passed in is returned.
        return refreshedGame ?? game;
    }
    
    /// <summary>
    /// If the user who pressed the button matches a player of the batch known only by username,
    /// links that Telegram account to the player and reloads the unconfirmed games of the batch.
    /// </summary>
    private async Task<(IEnumerable<GameModel> games, GameModel? resultingGame)> UpdateUserProfileAndRefreshGamesAsync(TelegramIds ids, IEnumerable<GameModel> games, User fromUser)
    {
        // Username is forced with !; ConfirmGamesAsync reads it the same way before calling here.
        var fromUsername = fromUser.Username!;
        var fromId = fromUser.Id;

        // Picks the first batch game in which a hand with no Telegram id carries the presser's
        // username.
        var resultingGame = games.FirstOrDefault(game => 
            (!game.PlayerHand1.TelegramUserId.HasValue && game.PlayerHand1.TelegramUsername.Equals(fromUsername)) ||
            (!game.PlayerHand2.TelegramUserId.HasValue && game.PlayerHand2.TelegramUsername.Equals(fromUsername)));

        if (resultingGame != null)
        {
            // Uses the username stored on the matching hand, hand 1 first; as the match was by
            // equality this is the presser's username.
            var username = !resultingGame.PlayerHand1.TelegramUserId.HasValue && fromUsername.Equals(resultingGame.PlayerHand1.TelegramUsername)
                ? resultingGame.PlayerHand1.TelegramUsername
                : resultingGame.PlayerHand2.TelegramUsername;

            await _database.UpdateTelegramUserIdAsync(username!, fromId, fromUser.FullName(), fromUser.LanguageCode);
            // Reloads the unconfirmed games now that the presser's Telegram id is linked, so the
            // id checks in the caller see it.
            games = await GetUnconfirmedGamesAsync(ids, fromId, fromUsername);
        }

        // A non-null resultingGame tells the caller that a username match was linked, which it
        // accepts as proof the presser belongs to the batch.
        return (games, resultingGame);
    }
    
    /// <summary>
    /// Handles one press on a batch card, either in the group or on a personal card. It confirms
    /// every listed game for the presser or opens the discard dialog, then redraws all cards of the
    /// batch.
    /// </summary>
    public async Task ConfirmGamesAsync(CallbackQuery callbackQuery, CancellationToken cancellationToken)
    {        
        var message = callbackQuery.Message!;
        
        var ids = message.GetTelegramIds();
        // Username is forced with !, and is compared with stored usernames to find games of
        // players not yet linked.
        var fromUsername = callbackQuery.From.Username!;
        var fromId = callbackQuery.From.Id;
        var fromUser = callbackQuery.From;
        var chatLanguage = await _chatService.GetChatLanguage(ids.ChatId);
        
        var confirmer = await fromUser.GetOrCreatePlayerAsync(_database, message.Chat.Id, cancellationToken);
        
        // games is a deferred LINQ query over the loaded list, so each Any, All or foreach below
        // runs the filter again on the in-memory game objects.
        var games = await GetUnconfirmedGamesAsync(ids, fromId, fromUsername);
        if (!games.Any())
        {
            // Covers both an unknown message and a batch in which the presser has nothing left to
            // confirm.
            _logger.LogWarning($"Game with confirmation id {ids} not found for user {fromId} ({fromUsername}).");
            AddDeferred(_client.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, Translation().Confirmation_No_unconfirmed_games, true, nameof(ConfirmGamesAsync), cancellationToken));
            return;
        }
        
        // games is replaced by the reloaded set when a username match was linked.
        var refreshed = await UpdateUserProfileAndRefreshGamesAsync(ids, games, fromUser);
        games = refreshed.games;
        
        // secure action
        if (refreshed.resultingGame == null && !games.Any(game => 
                fromId == game.PlayerHand1.TelegramUserId ||
                fromId == game.PlayerHand2.TelegramUserId))
        {
            // Passes when a username was just linked or when any remaining game has the presser's
            // Telegram id on either hand.
            _logger.LogWarning($"Wrong user to confirm {ids}. Attempt from {fromId} ({fromUsername}).");
            AddDeferred(_client.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, Translation().Confirmation_Wrong_user_to_confirm, true, nameof(ConfirmGamesAsync), cancellationToken));

            return;
        }
        
        switch (callbackQuery.Data)
        {
            case MATCH_CONFIRMED_ALL:
                // Stops when every game already shows the presser's confirmation; an empty set
                // also stops here, as All over no items is true.
                if (games.All(game => 
                        (game.IsConfirmed1 && fromId == game.PlayerCard1.TelegramUserId) ||
                        (game.IsConfirmed2 && fromId == game.PlayerCard2.TelegramUserId)))
                {
                    _logger.LogWarning($"All games from batch {ids} were already confirmed by {fromId} ({fromUsername}).");
                    AddDeferred(_client.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, Translation().Confirmation_already_confirmed, true, nameof(ConfirmGamesAsync), cancellationToken));
                    return;
                }
                
                // Each hand is counted once across the batch, deduplicated by HandModelIdComparer.
                // players and unqualified stay lazy queries and are enumerated only in the loops
                // at the end.
                var players = games.Select(g => g.PlayerHand1).Union(games.Select(g => g.PlayerHand2)).Distinct(new HandModelIdComparer());
                // Players who haven't passed the qualification yet
                var unqualified = players.Where(p => !p.IsRated && p.QualificationPoints < AldenoConfiguration.EloQualificationPoints);

                // Map of partial opponents. Key: player, who sent their confirmation. Value: (hand of game, hand(opponent)).
                var partialOpponents = new Dictionary<int, (HandModel, HandModel)>();
                // Opponents of games this press fully confirmed who hold a personal card for that
                // game; TryAdd keeps the first pairing found for each opponent.
                var finishedOpponents = new Dictionary<int, (HandModel, HandModel)>();

                // Personal confirmation messages of the batch's games, used to tell which players
                // get a separate confirmed-game message.
                var playerCards = await _gameRepository.GetConfirmationMessagesForGamesAsync(games.Select(g => g.Id));
                // (PlayerId, GameId) pairs that have a confirmation card
                var playerGamesWithCard = playerCards
                    .SelectMany(c => c.Games.Select(cg => (c.PlayerId, cg.GameId)))
                    .ToHashSet();

                foreach (var game in games)
                {
                    // Read from the game state before this press; a confirmer not on hand 1 is
                    // assumed to be on hand 2.
                    var alreadyConfirmedByConfirmer = game.PlayerHand1.PlayerId == confirmer.Id ? game.IsConfirmed1 : game.IsConfirmed2;

                    GameModel confirmedGame;
                    try
                    {
                        // Confirms one game for the presser; the reloaded result decides the
                        // branch below.
                        confirmedGame = await _ratingCalculator.ConfirmGameAndUpdateRatingAsync(game.Id, confirmer.Id);
                    }
                    catch (GameExpiredException)
                    {
                        ProcessExpiredGames(callbackQuery, game, cancellationToken);
                        // Ends the foreach, not the switch: the expired game's notices are sent,
                        // later games in the batch are not confirmed, and the code goes on to the
                        // notifications.
                        break;
                    }

                    // Opponent is whichever hand is not the confirmer; hand is the confirmer's
                    // own.
                    var opponent = confirmedGame.PlayerHand1.PlayerId != confirmer.Id
                        ? confirmedGame.PlayerHand1 : confirmedGame.PlayerHand2;
                    var hand = confirmedGame.PlayerHand1.PlayerId == confirmer.Id
                        ? confirmedGame.PlayerHand1 : confirmedGame.PlayerHand2;
                    if (confirmedGame.IsConfirmed())
                    {
                        _logger.LogInformation($"Game {confirmedGame.Id} from batch {ids} has been confirmed.");

                        // Built once in the chat culture and sent to each hand without a personal
                        // card for this game.
                        var confirmedMessage = _gameMessageGenerator.NewConfirmedGame(confirmedGame, confirmedGame.GetCultureInfo(chatLanguage));
                        foreach (var player in new[] { confirmedGame.PlayerHand1, confirmedGame.PlayerHand2 })
                        {
                            if (!playerGamesWithCard.Contains((player.PlayerId, confirmedGame.Id)))
                            {
                                AddDeferred(SafeRespondPersonalMessage(_client, player, confirmedMessage, cancellationToken));
                            }
                        }
                        // This opponent had a confirmation card already, so he doesn't get the notification in the loop.
                        if (playerGamesWithCard.Contains((opponent.PlayerId, confirmedGame.Id)))
                        {
                            finishedOpponents.TryAdd(opponent.PlayerId, (opponent, hand));
                        }
                    }
                    else if (!alreadyConfirmedByConfirmer)
                    {
                        _logger.LogInformation($"Game {confirmedGame.Id} ({ids}) has been confirmed by one of players {fromId} ({fromUsername}).");

                        // A later game with the same opponent overwrites the earlier pair, so each
                        // opponent gets one notice per press.
                        partialOpponents[opponent.PlayerId] = (opponent, hand);
                    }
                }

                // Read after the confirmations, so it reflects the batch as it is now.
                var terminalCardPlayers = await GetTerminalCardPlayersAsync(ids);

                // Send notification to opponents of players who confirmed the match themselves
                foreach (var (receiver, confirmedBy) in partialOpponents.Values.Concat(finishedOpponents
                    .Where(kv => !partialOpponents.ContainsKey(kv.Key) && !terminalCardPlayers.Contains(kv.Key))
                    .Select(kv => kv.Value)))
                {
                    SendConfirmationNotification(receiver, confirmedBy, chatLanguage, cancellationToken);
                }

                AddDeferred(_client.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, Translation().Confirmation_accepted, cancellationToken: cancellationToken));

                // A press on a personal card comes from the private chat: the congratulation and
                // the member tags go to the group chat of the batch's games.
                var groupGame = games.FirstOrDefault(g => g.Chat != null);
                // Hands are reloaded by id because the loaded copies may hold the points from
                // before this press; only hands that now reach the threshold are congratulated.
                foreach (var unqualifiedPlayer in unqualified)
                {
                    var reloaded = await _database.GetHandAsync(unqualifiedPlayer.Id, false);
                    if (reloaded.QualificationPoints >= AldenoConfiguration.EloQualificationPoints)
                    {
                        // groupGame may be null; the chat id is then null and
                        // SendQualificationCongrats sends nothing.
                        SendQualificationCongrats(groupGame?.Chat?.TelegramChatId, groupGame?.TelegramTopicId, reloaded, chatLanguage, cancellationToken);
                    }
                }

                foreach (var player in players)
                {
                    // Titles are refreshed for every player of the batch, whether or not their
                    // game was confirmed by this press.
                    AddDeferred(_customTitle.UpdateCustomTitleAsync(groupGame?.Chat?.TelegramChatId, player.PlayerId, cancellationToken));
                }

                break;
            case MATCH_DISCARDED_ALL:
                _logger.LogInformation($"Player {fromUser} is trying to discard game {ids}.");
                // Only games not yet confirmed by both sides are offered for discard. return skips
                // the card refresh below; the discard dialog handles the cards.
                await _discardAction.AskDiscardAsync(games.Where(game => !game.IsConfirmed()), callbackQuery, confirmer, chatLanguage, cancellationToken);
                return;
            default:
                // Unknown data falls through to the refresh below.
                _logger.LogWarning("Unexpected callback parameter: " + callbackQuery.Data);
                break;
        }

        // The batch is read again so the cards show the state after this press.
        var batchGames = await GetBatchGamesAsync(ids);
        TelegramIds chatIds = ids;
        // When the press came from a personal card, the pressed message is not any game's group
        // message. The group card of the batch is used instead; without one, the ids keep only
        // chat and topic, so no group message is edited.
        if (!batchGames.Any(g => g.TelegramMessageId == ids.MessageId))
        {
            var batchGame = batchGames.FirstOrDefault(g => g.Chat != null && g.TelegramMessageId.HasValue);
            chatIds = batchGame != null
                ? new TelegramIds(batchGame)
                : new TelegramIds(ids.ChatId, null, ids.TopicId);
        }
        await RefreshBatchCardsAsync(batchGames, chatIds, chatLanguage, cancellationToken);
    }
    
    /// <summary>
    /// Answers the press with the expired alert and tells both hands in private, each in its own
    /// culture.
    /// </summary>
    private void ProcessExpiredGames(CallbackQuery callbackQuery, GameModel game, CancellationToken cancellationToken)
    {
        AddDeferred(_client.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, Translation().Confirmation_expired, true, nameof(ProcessExpiredGames), cancellationToken));

        foreach (var hand in new[] { game.PlayerHand1, game.PlayerHand2 })
        {
            var expiredMessage = _gameMessageGenerator.ConfirmationExpired(game, hand.GetCultureInfo());
            AddDeferred(SafeRespondPersonalMessage(_client, hand, expiredMessage, cancellationToken));
        }
    }

    /// <summary>
    /// Returns a lazy filter: batch games not fully confirmed, not discarded, in which the presser
    /// is a hand by Telegram id or, for a hand with no id yet, by username.
    /// </summary>
    private async Task<IEnumerable<GameModel>> GetUnconfirmedGamesAsync(TelegramIds confirmationIds, long fromId, string fromUsername)
    {
        var batchGames = await GetBatchGamesAsync(confirmationIds);
        return batchGames.Where(game => !game.IsConfirmed() &&
            !game.DiscardedById.HasValue && (
                game.PlayerHand1.TelegramUserId == fromId ||
                game.PlayerHand2.TelegramUserId == fromId ||
                (!game.PlayerHand1.TelegramUserId.HasValue && game.PlayerHand1.TelegramUsername == fromUsername) ||
                (!game.PlayerHand2.TelegramUserId.HasValue && game.PlayerHand2.TelegramUsername == fromUsername)));
    }

    /// <summary>
    /// Order matters: the group-message lookup is tried first. Only when it finds nothing are the
    /// ids treated as a personal card, and if any of those games has a group message, that whole
    /// group batch is returned.
    /// </summary>
    private async Task<List<GameModel>> GetBatchGamesAsync(TelegramIds confirmationIds)
    {
        // Primary group marker (channel/group batch) or, as a fallback, DM personal card marker.
        var batchGames = await _gameRepository.GetAllGamesAsync(confirmationIds);
        if (batchGames.Count > 0)
            return batchGames;

        var pmGames = await _gameRepository.GetGamesByConfirmationMessageAsync(confirmationIds);
        var channelGame = pmGames.FirstOrDefault(g => g.Chat != null && g.TelegramMessageId.HasValue);
        if (channelGame != null)
        {
            var channelBatch = await _gameRepository.GetAllGamesAsync(new TelegramIds(channelGame));
            if (channelBatch.Count > 0)
                return channelBatch;
        }

        // Reached when no game of the personal card has a group card, or when that group card's
        // batch lookup came back empty.
        return pmGames; // no group card, only the players' personal cards
    }
    
    /// <summary>
    /// Reloads the batch from the same ids and passes it to the base-class overload of the same
    /// name.
    /// </summary>
    private async Task<HashSet<int>> GetTerminalCardPlayersAsync(TelegramIds ids)
    {
        var batchGames = await GetBatchGamesAsync(ids);
        return await GetTerminalCardPlayersAsync(_gameRepository, batchGames);
    }

    /// <summary>
    /// Redraws every card of a batch after a batch press. The list is materialized once, an empty
    /// batch does nothing, and the group card is edited only when chatIds carries a message id.
    /// </summary>
    private async Task RefreshBatchCardsAsync(IEnumerable<GameModel> batchGames, TelegramIds chatIds, string chatLanguage, CancellationToken cancellationToken)
    {
        var games = batchGames.ToList();
        if (games.Count == 0) return;

        if (chatIds.MessageId.HasValue)
        {
            // The batch rendering returns the text and its keyboard together, so buttons drop away
            // as games are confirmed.
            var chatMessage = _gameMessageGenerator.Confirmation(games, chatLanguage, out var replyMarkup);
            AddDeferred(_client.SafeEditMessageText(_logger, chatIds.ChatId, chatIds.MessageId.Value, chatMessage, ParseMode.Html, linkPreviewOptions: LinkPreviewOptions.Disabled, replyMarkup: replyMarkup, cancellationToken: cancellationToken));
        }

        // Personal cards are refreshed even when no group card was edited.
        await RefreshBatchPmCardsAsync(_client, _gameRepository, _gameMessageGenerator, games, chatLanguage, cancellationToken);
    }
}
