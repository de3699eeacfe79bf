/*
 * Lets a player withdraw unconfirmed games through an inline-keyboard dialog. AskDiscardAsync
 * sends a selection message that only that player sees and stores the dialog state under that
 * message's ids. SelectGameAsync toggles choices through Discarder. DiscardSelectedAsync and
 * DiscardAllAsync then load the state, check that the presser started the dialog, close the dialog
 * and remove the message. DiscardGamesAsync discards each game and then refreshes the chat's games
 * message and the private cards once. DiscardGameAsync does the repository discard for one game,
 * can edit the messages that show it, and alerts an opponent who had already confirmed. Many
 * Telegram and push calls are handed to AddDeferred rather than awaited in place.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Actions.Abstractions;
using ALDENO.Cache;
using ALDENO.Commands.Models;
using ALDENO.Core;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Dialogs;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.PushNotifications;
using ALDENO.Services;
using ALDENO.Services.Abstractions;
using ALDENO.Types;

namespace ALDENO.Actions
{
    public class DiscardAction : ActionsBase, IDiscardAction
    {
        private ILogger<DiscardAction> _logger;
        private ITelegramBotClient _botClient;
        private IGameRepository _gameRepository;
        private IChatService _chatService;
        private Dialog _dialog;
        private Discarder _discarder;
        private GameMessageGenerator _messageGenerator;
        private IFcmNotificationService _notificationService;
        private IEphemeralMessenger _ephemeralMessenger;
        /// <summary>
        /// These three callback names go to Discarder both when the selection keyboard is first
        /// built and when it is rebuilt after a toggle.
        /// </summary>
        public const string SELECT_GAME = "SelectGameDiscard";
        public const string CONFIRM_DISCARD = "ConfirmDiscard";
        public const string CONFIRM_ALL = "ConfirmAll";

        public DiscardAction(ILogger<DiscardAction> logger, IDbService database, BotSettings botSettings, ITelegramBotClient botClient,
            IGameRepository gameRepository, IChatService chatService, Dialog dialog, Discarder discarder, GameMessageGenerator messageGenerator,
            IFcmNotificationService notificationService, IEphemeralMessenger ephemeralMessenger)
            : base(logger, database, botSettings)
        {
            _logger = logger;
            _botClient = botClient;
            _gameRepository = gameRepository;
            _chatService = chatService;
            _dialog = dialog;
            _discarder = discarder;
            _messageGenerator = messageGenerator;
            _notificationService = notificationService;
            _ephemeralMessenger = ephemeralMessenger;
        }


        public async Task AskDiscardAsync(IEnumerable<GameModel> discardingGames, CallbackQuery callbackQuery, PlayerModel confirmer, string chatLanguage, CancellationToken cancellationToken)
        {
            // The culture comes from the confirming player together with the chat language.
            var culture = CultureInfoHelper.GetCultureInfo(confirmer, chatLanguage);
            var t = Translation(culture);
            var msg = callbackQuery.Message!;
            var callbackId = callbackQuery.Id;

            var discardingDialog = _discarder.CreateDiscardingDialog(discardingGames, confirmer, t, msg);
            var (discardMessage, discardGameKeyboard) = _discarder.GenerateSelectMessage(discardingDialog, confirmer, SELECT_GAME, CONFIRM_DISCARD, CONFIRM_ALL, t);
            // The message is aimed at the confirmer's Telegram user. If it cannot be shown to that
            // user alone, the fallback shows it visibly with a notice.
            var result = await _ephemeralMessenger.SendAsync(msg, discardMessage, EphemeralFallback.VisibleWithNotice, cancellationToken, confirmer.TelegramUserId, discardGameKeyboard, callbackId);

            // When nothing was sent, the callback is not answered and no dialog state is stored,
            // so no state exists without a message to carry it.
            if (result.Message == null)
            {
                return;
            }

            AddDeferred(_botClient.SafeAnswerCallbackQuery(_logger, callbackId, cancellationToken: cancellationToken));
            var ids = result.Message.GetTelegramIds();
            // State is stored under the ids of the sent message, which are the ids
            // DiscardSelectedAsync later reads from the pressed button's message.
            await _dialog.UpdateAsync(ids, ids.MessageId, discardingDialog, confirmer.Id);
        }

        public async Task SelectGameAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
        {
            var chatLanguage = await _chatService.GetChatLanguage(callbackQuery.Message!.Chat.Id);
            var translation = Translation(CultureInfoHelper.GetCultureInfo(player, chatLanguage));
            await _discarder.SelectGameAsync(_botClient, callbackQuery, player, translation, SELECT_GAME, CONFIRM_DISCARD, CONFIRM_ALL, cancellationToken);
        }

        public async Task DiscardSelectedAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
        {
            await DiscardSelectedAsync(callbackQuery, player, false, cancellationToken);
        }

        public async Task DiscardAllAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
        {
            await DiscardSelectedAsync(callbackQuery, player, true, cancellationToken);
        }

        /// <summary>
        /// Both public entry points share this path, and discardAll only changes where the game ids
        /// come from.
        /// </summary>
        private async Task DiscardSelectedAsync(CallbackQuery callbackQuery, PlayerModel player, bool discardAll, CancellationToken cancellationToken)
        {
            var chatLanguage = await _chatService.GetChatLanguage(callbackQuery.Message!.Chat.Id);
            var translation = Translation(CultureInfoHelper.GetCultureInfo(player, chatLanguage));
            var fromId = callbackQuery.From.Id;
            var ids = callbackQuery.Message!.GetTelegramIds();
            // A missing dialog yields null, and that case takes the same rejection path as a wrong
            // user.
            var discardingDialog = (DiscardCommandData)await _dialog.LoadCommandAsync(ids, player.Id);

            // Only the user who opened the dialog may complete it. Anyone else gets an alert, and
            // the dialog stays open for its owner.
            if (discardingDialog == null || fromId != discardingDialog.InitiatorId)
            {
                _logger.LogWarning($"Unexpected user for discarding dialog {ids}: {fromId}.");
                AddDeferred(_botClient.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, translation.Dialog_wrong_user, showAlert: true, cancellationToken: cancellationToken));
                return;
            }

            // The games were posted in the dialog's original chat, so that chat's language is used
            // for every message from here on.
            chatLanguage = await _chatService.GetChatLanguage(discardingDialog.OriginalIds.ChatId);

            // In discard-all mode, every game in the original batch qualifies where this player is
            // either side and the game is neither confirmed nor discarded. Otherwise the
            // qualifying games are the ones marked selected in the dialog. The query is lazy, but
            // it runs over a list that was already loaded, so checking Any and looping over it do
            // not hit the repository again.
            IEnumerable<int> selectedGames =
                discardAll ? (await _gameRepository.GetAllGamesAsync(discardingDialog.OriginalIds)).Where(g => (g.PlayerHand1.PlayerId == player.Id || g.PlayerHand2.PlayerId == player.Id)
                    && !g.IsConfirmed() && !g.IsDiscarded()).Select(g => g.Id)
                : discardingDialog.Games.Where(g => g.Value.isSelected).Select(g => g.Key);

            // The acceptance alert is only sent when there is something to discard.
            if (selectedGames.Any())
            {
                AddDeferred(_botClient.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, translation.Discard_accepted, showAlert: true, cancellationToken: cancellationToken));
            }

            // The dialog is closed and its message removed even when nothing was selected. The
            // receiver id falls back to the presser when the ids carry none.
            await _dialog.CompleteAsync(ids, ids.MessageId, discardingDialog, player.Id);
            AddDeferred(_ephemeralMessenger.DeleteAsync(ids.ChatId, ids.MessageId, ids.ReceiverUserId ?? fromId, ids.EphemeralMessageId, cancellationToken));

            if (!selectedGames.Any())
            {
                return;
            }

            await DiscardGamesAsync(selectedGames, player, discardingDialog.OriginalIds, chatLanguage, cancellationToken);
        }

        /// <summary>
        /// Ids that load as null or as confirmed games are skipped with a warning. Each discard
        /// passes updateMessages as false because the chat message and private cards are refreshed
        /// once after the loop. The returned list holds whatever DiscardGameAsync returned, which
        /// is the unchanged game when the repository refused it.
        /// </summary>
        public async Task<List<GameModel>> DiscardGamesAsync(IEnumerable<int> selectedGames, PlayerModel player, TelegramIds chatIds, string chatLanguage, CancellationToken cancellationToken)
        {
            List<GameModel> games = [];

            foreach (var discardingGameKey in selectedGames)
            {
                var discardingGame = await _gameRepository.GetGameAsync(discardingGameKey);

                if (discardingGame != null && !discardingGame.IsConfirmed())
                {
                    games.Add(await DiscardGameAsync(discardingGame, player, false, chatLanguage, cancellationToken));
                }
                else
                {
                    _logger.LogWarning($"Attempt to discard already confirmed game {discardingGame}");
                }
            }

            // A failed chat message update is only logged, so the private cards are still
            // refreshed.
            try
            {
                await _discarder.UpdateGamesMessageAsync(_botClient, chatIds, chatLanguage, cancellationToken);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Unable to update games message in chat {chatId}. Bot may not have access to the chat.", chatIds.ChatId);
            }

            await RefreshConfirmationPmCardsAsync(chatIds, chatLanguage, cancellationToken);
            return games;
        }

        /// <summary>
        /// All games in the batch are reloaded after the discards, so the cards show their current
        /// state.
        /// </summary>
        private async Task RefreshConfirmationPmCardsAsync(TelegramIds chatIds, string chatLanguage, CancellationToken cancellationToken)
            => await base.RefreshBatchPmCardsAsync(_botClient, _gameRepository, _messageGenerator, await _gameRepository.GetAllGamesAsync(chatIds), chatLanguage, cancellationToken);


        public async Task<GameModel> DiscardGameAsync(GameModel game, PlayerModel discarder, bool updateMessages, string chatLanguage, CancellationToken cancellationToken = default)
        {
            // The hands are taken from the game as it was passed in, before the discard, and the
            // opponent check below uses them.
            var player1 = game.PlayerHand1;
            var player2 = game.PlayerHand2;

            _logger.LogInformation($"Game \"{game}\" has been discarded by {discarder}.");

            // A null result means no discard happened. The input game is then returned without any
            // message edits or notifications.
            var discardedGame = await _gameRepository.DiscardGameAsync(game.Id, discarder.Id);

            if (discardedGame == null)
            {
                _logger.LogWarning("Unable to discard a game, it seems to be already confirmed or not found.");
                return game;
            }

            string discardMessage;

            if (updateMessages)
            {
                // Notify Chat
                if (discardedGame.Chat != null && discardedGame.TelegramMessageId != null)
                {
                    var games = await _gameRepository.GetAllGamesAsync(new TelegramIds(discardedGame));

                    // A batch of several games, say three, has its whole confirmation message
                    // regenerated with the keyboard. A single game's message is replaced by the
                    // discard text with no keyboard.
                    if (games.Count > 1)
                    {
                        var batchMessage = _messageGenerator.Confirmation(games, chatLanguage, out var keyboard);
                        AddDeferred(_botClient.SafeEditMessageText(_logger, discardedGame.Chat.TelegramChatId, discardedGame.TelegramMessageId.Value, batchMessage,
                            ParseMode.Html, replyMarkup: keyboard, linkPreviewOptions: LinkPreviewOptions.Disabled, cancellationToken: cancellationToken));
                    }
                    else
                    {
                        discardMessage = CreateDiscardMessage(discardedGame, CultureInfoHelper.GetCultureInfo(discardedGame, chatLanguage));
                        AddDeferred(_botClient.SafeEditMessageText(_logger, discardedGame.Chat.TelegramChatId, discardedGame.TelegramMessageId.Value, discardMessage,
                            ParseMode.Html, linkPreviewOptions: LinkPreviewOptions.Disabled, cancellationToken: cancellationToken));
                    }
                }

                // Notify Player1
                if (discardedGame.Player1MessageId != null && discardedGame.PlayerCard1.TelegramUserId != null)
                {
                    discardMessage = CreateDiscardMessage(discardedGame, CultureInfoHelper.GetCultureInfo(discardedGame.PlayerCard1, chatLanguage));
                    AddDeferred(_botClient.SafeEditMessageText(_logger, discardedGame.PlayerCard1.TelegramUserId.Value, discardedGame.Player1MessageId.Value, discardMessage,
                        ParseMode.Html, linkPreviewOptions: LinkPreviewOptions.Disabled, cancellationToken: cancellationToken));
                }

                // Notify Player2
                if (discardedGame.Player2MessageId != null && discardedGame.PlayerCard2.TelegramUserId != null)
                {
                    discardMessage = CreateDiscardMessage(discardedGame, CultureInfoHelper.GetCultureInfo(discardedGame.PlayerCard2, chatLanguage));
                    AddDeferred(_botClient.SafeEditMessageText(_logger, discardedGame.PlayerCard2.TelegramUserId.Value, discardedGame.Player2MessageId.Value, discardMessage,
                        ParseMode.Html, linkPreviewOptions: LinkPreviewOptions.Disabled, cancellationToken: cancellationToken));
                }
            }

            // The opponent is told only when the other side had already confirmed. For example, if
            // player 1 confirmed and player 2 discards, player 1 is the one awaiting and gets both
            // a personal message and a push. A discarder who is neither side never matches.
            if ((discardedGame.IsConfirmed1 && discarder.Id == player2.PlayerId) 
                || (discardedGame.IsConfirmed2 && discarder.Id == player1.PlayerId))
            {
                HandModel awaiting;
                HandModel discarderHand;

                if (discarder.Id == discardedGame.PlayerHand1.PlayerId)
                {
                    discarderHand = player1;
                    awaiting = player2;
                }
                else
                {
                    discarderHand = player2;
                    awaiting = player1;
                }

                var translation = Translation(CultureInfoHelper.GetCultureInfo(awaiting, chatLanguage));
                discardMessage = string.Format(translation.Your_opponent_trying_to_discard_a_match_results, discarderHand.ToHistoryLink(BotName));
                // The personal message is awaited, while the push notification goes through
                // AddDeferred.
                await SafeRespondPersonalMessage(_botClient, awaiting, discardMessage, cancellationToken);

                AddDeferred(_notificationService.SendDiscardedGameNotificationAsync(awaiting.Player, discardedGame, translation.Push_GameDiscarded_title, translation.Push_GameDiscarded_text, cancellationToken));
            }

            return discardedGame;
        }

        /// <summary>
        /// The text is a heading followed by a template filled with both players' history links and
        /// the two scores.
        /// </summary>
        private string CreateDiscardMessage(GameModel game, System.Globalization.CultureInfo cultureInfo)
        {
            var t = Translation(cultureInfo);

            return t.New_discarded_match +
                string.Format(t.New_discarded_game_Template, game.PlayerHand1.ToHistoryLink(BotName), game.PlayerHand2.ToHistoryLink(BotName),
                    game.Score1, game.Score2);
        }
    }
}
