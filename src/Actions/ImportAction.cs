/*
 * Imports games from an external table-tennis tournament into a Telegram chat and handles the
 * dialog that asks a player for the tournament link. CheckTournamentLinkAsync and AskUrlAsync
 * drive that dialog and pass a valid link on to ImportTournamentAsync.
 * RegisterTournamentGamesAsync does the import in order: it stores the games with no message
 * attached, posts a header, saves the header's ids on the tournament, rates each game, and reloads
 * the games. It then publishes them in chunks and notifies the players. Players who appear only in
 * the external source get their rating and qualification from the tournament data, from a
 * per-tournament count cache, or from their loaded external profile.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Microsoft.Extensions.Logging;
using ALDENO.DataProviders.Models;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using Telegram.Bot;
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Models;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Dialogs;
using ALDENO.ExternalRatings.Models;
using ALDENO.ExternalRatings.Abstractions;
using ALDENO.DataProviders.Models.Comparers;
using ALDENO.Configuration;
using ALDENO.Core;
using ALDENO.Extensions;
using ALDENO.Types;
using ALDENO.Helpers;
using ALDENO.RatingSystems;
using ALDENO.Services;
using ALDENO.Services.Abstractions;
using ALDENO.Translations;
using ALDENO.Helpers.Messages;

namespace ALDENO.Actions;

public partial class ImportAction : ActionsBase,  IImportAction
{
    /// <summary>
    /// Injected collaborators, assigned once in the constructor and never replaced afterwards.
    /// </summary>
    private ILogger<ImportAction>         _logger;
    private IExternalTournamentRepository _externalTournamentRepository;
    private IRttfRepository               _rttfRepository;
    private ITelegramBotClient            _botClient;
    private IGameRepository               _gameRepository;
    private IChatService                  _chatService;
    private Dialog                        _dialog;
    private CustomTitle                   _customTitle;
    private GameMessageGenerator          _gameMessageGenerator;
    private IExternalTournamentProvider   _externalTournamentProvider;
    private IExternalProfileProvider      _externalProfileProvider;
    private IRatingCalculator             _ratingCalculator;
    private IEphemeralMessenger           _ephemeralMessenger;
    /// <summary>
    /// Used only as the placeholder text in the reply field when the bot asks for a tournament
    /// link.
    /// </summary>
    private const string TOURNAMENT_LINK_SAMPLE = "https://rttf.ru/tournaments/98275";

    public ImportAction(ILogger<ImportAction> logger, IDbService database, BotSettings botSettings, IExternalTournamentRepository externalTournamentRepository,
        IRttfRepository rttfRepository, ITelegramBotClient botClient, IGameRepository gameRepository, IChatService chatService, Dialog dialog, CustomTitle customTitle,
        GameMessageGenerator gameMessageGenerator, IExternalTournamentProvider externalTournamentProvider, IExternalProfileProvider externalProfileProvider, IRatingCalculator ratingCalculator,
        IEphemeralMessenger ephemeralMessenger)
        : base(logger, database, botSettings)
    {
        _logger = logger;
        _externalTournamentRepository = externalTournamentRepository;
        _rttfRepository = rttfRepository;
        _botClient = botClient;
        _gameRepository = gameRepository;
        _chatService = chatService;
        _dialog = dialog;
        _customTitle = customTitle;
        _gameMessageGenerator = gameMessageGenerator;
        _externalTournamentProvider = externalTournamentProvider;
        _externalProfileProvider = externalProfileProvider;
        _ratingCalculator = ratingCalculator;
        _ephemeralMessenger = ephemeralMessenger;
    }

    /// <summary>
    /// Requires a tournament that is already saved. Games are registered before the header post
    /// exists, so they start with no message id and are linked to the chunk messages later by
    /// PublishGamesAsync.
    /// </summary>
    public async Task RegisterTournamentGamesAsync(ExternalTournament tournament, TelegramIds idsWithoutMessageId, PlayerModel owner,
                                                   CancellationToken cancellationToken)
    {
        // Zero or negative means the tournament has no database row, and the games need that id as
        // their foreign key.
        if (tournament.DbId <= 0)
        {
            throw new ArgumentException(@"DbId should be specified", nameof(tournament));
        }
        
        // The chat's language picks the translation for the header and the "no games" notice.
        string chatLanguage = await _chatService.GetChatLanguage(idsWithoutMessageId.ChatId);
        var    translation  = Translation(CultureInfoHelper.GetCultureInfo(chatLanguage));

        // сохраняем игры без привязки к сообщению
        (tournament, var games) = await RegisterUnratedGamesAsync(tournament,
                                                                  new TelegramIds(idsWithoutMessageId.ChatId, null,
                                                                                  idsWithoutMessageId.TopicId),
                                                                  cancellationToken);

        // пишем пост
        var msg = await SendTournamentHeaderAsync(owner, idsWithoutMessageId, tournament, translation, cancellationToken);
        // Shows a typing indicator in the header's chat and topic while the slower rating work
        // runs.
        await _botClient.SendChatAction(msg.Chat.Id, ChatAction.Typing, msg.GetTopicId(), cancellationToken: cancellationToken);

        // пересчитываем рейтинги игроков и игр
        tournament.TelegramIds = msg.GetTelegramIds(false);
        // Saves the header post's ids on the tournament row, so later links and PM notifications
        // can point to the post.
        await _externalTournamentRepository.UpdateExternalTournamentDataAsync(tournament.DbId, tournament.TelegramIds, true, cancellationToken);

        // Taken before any rating is recalculated, so it holds the hands that were below the
        // qualification threshold at import time. Internal hands and unrated external hands are
        // included. The result is materialised with ToList so the later rating changes do not
        // alter it.
        var unqualified = games.Select(g => g.PlayerHand1).Union(games.Select(g => g.PlayerHand2))
                               .Where(p => (!p.IsRated || !p.IsExternal) && p.QualificationPoints < AldenoConfiguration.EloQualificationPoints)
                               .Distinct(new HandModelIdComparer())
                               .ToList();

        // Games are rated one at a time in list order, so each game sees the ratings left by the
        // previous one.
        foreach (var game in games)
        {
            // The returned game is not kept here; the fresh copies come from the reload below.
            await CalculateGameRatingAsync(tournament, game, cancellationToken);
        }

        // wait for hard job to be completed (calculate game rating) 
        games = await _externalTournamentRepository.GetExternalTournamentGamesAsync(tournament.DbId);

        // Zero means every game was skipped during registration, for example W/L results or games
        // where both players are external.
        if (games.Count == 0)
        {
            await _botClient.SendMessage(
                        idsWithoutMessageId.ChatId, 
                        translation.Import_Tournament_no_imported_games + translation.Import_External_players_hint, 
                        ParseMode.Html,
                        messageThreadId: idsWithoutMessageId.TopicId,
                        cancellationToken: cancellationToken);
            return;
        }
        
        // Splits the games into messages of MaxGamesPerMessage. Example with a limit of 10 and 23
        // games: (23-1)/10 = 2, so i runs 0..2. The chunks start at 0, 10 and 20 with lengths 10,
        // 10 and 23%10 = 3. Only the first chunk carries the header, because noHeader is passed as
        // i > 0.
        for (var i = 0; i <= (games.Count - 1) / _botSettings.Configuration.MaxGamesPerMessage; i++)
        {
            var start  = i * _botSettings.Configuration.MaxGamesPerMessage;
            var length = start + _botSettings.Configuration.MaxGamesPerMessage <= games.Count
                             ? _botSettings.Configuration.MaxGamesPerMessage
                             : games.Count % _botSettings.Configuration.MaxGamesPerMessage;
            await PublishGamesAsync(idsWithoutMessageId, games.GetRange(start, length), chatLanguage, i > 0, cancellationToken);
        }

        // Internal players only. This query is lazy, so the Where and Distinct run again each time
        // it is enumerated, including inside SendPmNotification and the lookups below.
        var hands = games.Select(g => g.PlayerHand1).Union(games.Select(g => g.PlayerHand2))
                         .Where(p=> !p.IsExternal)
                         .Distinct(new HandModelIdComparer());
        foreach (var hand in hands)
        {
            // Titles are updated one player at a time before that player's PM is queued.
            await _customTitle.UpdateCustomTitleAsync(idsWithoutMessageId.ChatId, hand.PlayerId, cancellationToken);
            SendPmNotification(tournament, games, hands, hand, cancellationToken);
        }

        foreach (var hand in unqualified)
        {
            // Matches by hand id against the reloaded games. A player is congratulated only if
            // rating this tournament carried them over the threshold.
            var qualifiedHand = hands.FirstOrDefault(h => h.Id == hand.Id && h.QualificationPoints >= AldenoConfiguration.EloQualificationPoints);
            if (qualifiedHand != null)
            {
                SendQualificationCongrats(idsWithoutMessageId.ChatId, idsWithoutMessageId.TopicId, qualifiedHand, chatLanguage, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Returns false instead of throwing when the provider rejects the URI with an
    /// ArgumentException. Other exception types still propagate.
    /// </summary>
    private bool TryGetNormalizedUrl(Uri uri, [NotNullWhen(true)] out string? normalizedUrl)
    {
        try
        {
            normalizedUrl = _externalTournamentProvider.GetNormalizedUri(uri).AbsoluteUri;
            return true;
        }
        catch (ArgumentException)
        {
            normalizedUrl = null;
            return false;
        }
    }

    /// <summary>
    /// Tells the requester the tournament is already imported and links to its existing post. The
    /// finished and unfinished cases use different texts, and only the finished one echoes the
    /// submitted link.
    /// </summary>
    private async Task RespondTournamentExistsAsync(ExternalTournamentModel tournament, PlayerModel owner, ImportCommandData model,
                                                    TranslationBase         translation, TelegramIds idsWithoutMessageId, CancellationToken cancellationToken)
    {
        _logger.LogWarning($@"Tournament {tournament.Link} exists, id: {tournament.Id}.");

        string message;
        if (tournament.IsFinished)
        {
            message = string.Format(
                        translation.Import_Tournament_exists,
                        owner.ToUserLink(),
                        System.Net.WebUtility.HtmlEncode(model.Uri?.ToString()),
                        tournament.TelegramPostLink);
        }
        else
        {
            message = string.Format(
                        translation.Import_Tournament_exists_not_finished,
                        owner.ToUserLink(),
                        tournament.TelegramPostLink);
        }

        await _botClient.RespondInChat(idsWithoutMessageId, message, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Queued with AddDeferred rather than awaited, so the import does not wait for the reply to be
    /// sent.
    /// </summary>
    private void SendQualificationCongrats(long chatId, int? topicId, HandModel player, string chatLanguage, CancellationToken cancellationToken)
    {
        var message = _gameMessageGenerator.QualificationCongrats(player, chatLanguage);
        AddDeferred(_botClient.RespondInChat(chatId, topicId, message, cancellationToken: cancellationToken));
    }
    
    /// <summary>
    /// Sends one private summary of the player's games in this tournament. It is skipped if the
    /// player disallows PMs or has no known Telegram user id.
    /// </summary>
    private void SendPmNotification(ExternalTournament tournament, List<GameModel> games, IEnumerable<HandModel> hands, HandModel hand,
                                    CancellationToken cancellationToken)
    {
        if (!hand.IsPMAllowed || !hand.TelegramUserId.HasValue)
        {
            _logger.LogInformation($@"Can't send tournament info to user {hand.Player} as PM is not allowed.");
            return;
        }
                    
        // Matches on PlayerId, not hand id, so games the player played with either hand type are
        // all listed.
        var playerGames = games.Where(g => g.PlayerHand1.PlayerId == hand.PlayerId || g.PlayerHand2.PlayerId == hand.PlayerId);
        // Uses the player's own language, with the configured default as fallback input, instead
        // of the chat language.
        var cultureInfo = hand.GetCultureInfo(AldenoConfiguration.LanguageCode);
        var translation = Translation(cultureInfo);
        var text = string.Empty;
        foreach (var playerGame in playerGames)
        {
            // The full hands set is passed so each line can show the current data for both
            // opponents.
            text += _gameMessageGenerator.NewConfirmedGameShort(playerGame, cultureInfo, hands);
        }

        var message = string.Format(translation.Import_new_game_PM_notification, System.Net.WebUtility.HtmlEncode(tournament.Name), tournament.Uri.AbsoluteUri, tournament.TelegramIds.ToPostLink(), text);
        AddDeferred(_botClient.SafeRespondPersonalMessage(_logger, _database, hand.TelegramUserId.Value, message, cancellationToken));
    }

    /// <summary>
    /// Refreshes both hands before rating. External hands take their rating and qualification from
    /// the tournament data. Internal hands are reloaded from the database, so ratings changed by
    /// earlier games in the same import are used.
    /// </summary>
    private async Task<GameModel> CalculateGameRatingAsync(ExternalTournament tournament, GameModel game, CancellationToken cancellationToken)
    {
        if (game.PlayerHand1.Player.IsExternal)
        {
            // External players are assumed to carry an RTTF user id. The null-forgiving operator
            // throws if the value is missing.
            game.PlayerHand1 = await SetExternalPlayerRatingAsync(tournament, game.PlayerHand1, game.PlayerHand1.Player.RttfUserId!.Value,
                                                                  cancellationToken);
        }
        else
        {
            game.PlayerHand1 = await _database.GetHandAsync(game.PlayerHand1Id);
        }

        if (game.PlayerHand2.Player.IsExternal)
        {
            game.PlayerHand2 = await SetExternalPlayerRatingAsync(tournament, game.PlayerHand2, game.PlayerHand2.Player.RttfUserId!.Value,
                                                                  cancellationToken);
        }
        else
        {
            game.PlayerHand2 = await _database.GetHandAsync(game.PlayerHand2Id);
        }

        return await _ratingCalculator.ConfirmTournamentGameAndUpdateRatingAsync(game);
    }

    /// <summary>
    /// Sets an external hand's rating and qualification. More than 5 external tournaments means
    /// fully qualified; 5 or fewer means zero points.
    /// </summary>
    internal async Task<HandModel> SetExternalPlayerRatingAsync(ExternalTournament tournament, HandModel hand, int rttfId,
                                                                CancellationToken   cancellationToken)
    {
        // The rating comes from the tournament's own rating table keyed by RTTF id, not from the
        // stored hand.
        hand.Rating = tournament.PlayerRatings[rttfId];

        // A stored count above 5 is already enough to qualify, so it is cached for this tournament
        // and no profile load is needed.
        if (hand.ExternalTournamentsCount > 5)
            tournament.PlayerTournamentsCount[rttfId] = hand.ExternalTournamentsCount;

        // The cache also stops a player who appears in several games from being loaded more than
        // once per tournament.
        if (tournament.PlayerTournamentsCount.TryGetValue(rttfId, out var tournaments))
        {
            hand.QualificationPoints = tournaments <= 5 ? 0 : AldenoConfiguration.EloQualificationPoints;
        }
        else
        {
            _logger.LogDebug("Loading profile for RTTF player {rttfId}.", rttfId);
            var (profile, error) = await _externalProfileProvider.TryLoadProfileAsync(rttfId, cancellationToken);
            if (profile != null)
            {
                // Only the tournaments for this hand type count, and 0 is used if the profile has
                // no entry for it.
                var externalTournaments = profile.RatingInfo.TryGetValue(hand.HandType, out var info) ? info.Tournaments : 0;
                hand.QualificationPoints = externalTournaments <= 5 ? 0 : AldenoConfiguration.EloQualificationPoints;
                tournament.PlayerTournamentsCount[rttfId] = externalTournaments;
                // The stored count grows by at least one for this import. Example: stored 3 and
                // profile 2 gives max(2, 4) = 4.
                var externalTournamentsCount = Math.Max(externalTournaments, hand.ExternalTournamentsCount + 1);
                await _rttfRepository.UpdateHandAsync(hand, externalTournamentsCount);
            }
            else
            {
                // No result is cached in this branch, so the next game with this player tries the
                // profile load again.
                _logger.LogError(
                            "Failed to load RTTF player profile {rttfId}: {error}, force setting qualification passed.",
                            rttfId, error);
                // If the profile cannot be loaded, the player is treated as qualified rather than
                // being held at zero points.
                hand.QualificationPoints = AldenoConfiguration.EloQualificationPoints;
            }
        }

        return hand;
    }

    /// <summary>
    /// Handles the user's reply in the link dialog. It either completes the dialog and starts the
    /// import, or asks again and keeps the dialog open.
    /// </summary>
    public async Task CheckTournamentLinkAsync(Message message, PlayerModel player, ImportCommandData model, CancellationToken cancellationToken)
    {
        if (!await ValidateAllowedChats(_botClient, message, _chatService, _ephemeralMessenger, cancellationToken))
        {
            return;
        }

        // No chat language is passed here, so the default translation is used.
        var translation = Translation(null);

        if (message.Chat.Type == ChatType.Private)
        {
            await _botClient.RespondInChat(message, translation.Import_Private_not_allowed, cancellationToken: cancellationToken);
            return;
        }

        var ids = message.GetTelegramIds();
        // The ids now point at the bot's prompt message, which is both the dialog key and the
        // message deleted below.
        ids.MessageId = model.DialogRespondId; // we're interested in the bot reply-ID rather than message to reply ID.

        // The bot's prompt and the user's reply are both deleted through deferred tasks, whichever
        // branch follows.
        AddDeferred(_botClient.TryRemoveMessage(_logger, ids, cancellationToken));
        AddDeferred(_botClient.TryRemoveMessage(_logger, message, cancellationToken));

        if (model.TrySetUri(message.Text))
        {
            // The dialog is completed before the import starts, so a later message is not handled
            // as another link reply.
            await _dialog.CompleteAsync(ids, message.Id, model, player.Id);
            await ImportTournamentAsync(message, player, model, cancellationToken);
        }
        else
        {
            // The user's text is HTML-encoded because it is echoed back in an HTML message.
            var replyText = string.Format(translation.Import_Not_link, player.ToUserLink(), System.Net.WebUtility.HtmlEncode(message.Text)) + translation.Dialog_cancel_advice;
            var replyMessage = await _botClient.SendMessage(
                                chatId:    message.Chat.Id, 
                                text:      replyText, 
                                parseMode: ParseMode.Html, 
                                replyMarkup: new ForceReplyMarkup
                                            {
                                                InputFieldPlaceholder = TOURNAMENT_LINK_SAMPLE, 
                                                Selective = true
                                            },
                                messageThreadId: message.GetTopicId(),
                                cancellationToken: cancellationToken);
            // The new prompt's id replaces the old one. The next reply is then matched against
            // this message, which is also the one deleted next time.
            model.DialogRespondId = replyMessage.Id;
            await _dialog.UpdateAsync(ids, replyMessage.Id, model, player.Id);
        }
    }
    
    /// <summary>
    /// Sends one HTML chunk of games with link previews turned off. Every game in it then records
    /// that message's id.
    /// </summary>
    private async Task PublishGamesAsync(TelegramIds ids, List<GameModel> games, string chatLanguage, bool noHeader, CancellationToken cancellationToken)
    {
        var message = _gameMessageGenerator.Confirmation(games, chatLanguage, out var markup, noHeader);
        var botMsg = await _botClient.SendMessage(
                    chatId:    ids.ChatId, 
                    text:      message,
                    messageThreadId:  ids.TopicId,
                    parseMode: ParseMode.Html, 
                    linkPreviewOptions: LinkPreviewOptions.Disabled, 
                    cancellationToken: cancellationToken);

        // The message-id updates run concurrently, and the method waits until all of them finish.
        var tasks = new List<Task>(games.Count);
        foreach (var game in games)
        {
            tasks.Add(_gameRepository.UpdateGameMessageIdAsync(game.Id, botMsg.Id));
        }

        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Starts or continues the dialog by asking for a link. The prompt's id is stored on the model
    /// so the reply can be matched in CheckTournamentLinkAsync.
    /// </summary>
    private async Task<ImportCommandData> AskUrlAsync(Message message, PlayerModel owner, ImportCommandData model, TranslationBase translation, CancellationToken cancellationToken)
    {
        var messageText = string.Format(translation.Import_Tournament_Ask_link, owner.ToUserLink()) + translation.Dialog_cancel_advice;
        var reply = await _botClient.RespondInChat(message.GetTelegramIds(true), messageText, TOURNAMENT_LINK_SAMPLE, cancellationToken);
        model.DialogRespondId = reply.Id;
        await _dialog.UpdateAsync(message.GetTelegramIds(), reply.Id, model, owner.Id);
        return model;
    }

    /// <summary>
    /// Posts the tournament summary with total and imported counts for games and players, and
    /// returns the sent message for the caller to use.
    /// </summary>
    private async Task<Message> SendTournamentHeaderAsync(
                PlayerModel owner, TelegramIds ids, ExternalTournament tournament, TranslationBase translation,
                CancellationToken            cancellationToken)
    {
        var text = string.Format(translation.Import_Tournament_header, 
                                  System.Net.WebUtility.HtmlEncode(tournament.Name),
                                  tournament.Uri, 
                                  tournament.GamesCount, 
                                  tournament.ImportedGamesCount,
                                  tournament.PlayersCount, 
                                  tournament.ImportedPlayersCount,
                                  owner.ToUserLink());

        // Adds the external-players hint when some players could not be matched to chat members.
        if (tournament.PlayersCount != tournament.ImportedPlayersCount)
        {
            text += translation.Import_External_players_hint;
        }

        return await _botClient.RespondInChat(ids, text, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Saves each usable game and counts what was imported. The tournament is returned as a copy
    /// with those counts, and the original object is not changed.
    /// </summary>
    private async Task<(ExternalTournament, List<GameModel>)> RegisterUnratedGamesAsync(
                ExternalTournament tournament, TelegramIds ids,
                CancellationToken  cancellationToken = default)
    {
        var importedGamesCount = 0;
        var importedPlayersById = new List<int>();

        var games = new List<GameModel>();
        foreach (var game in tournament.Games)
        {
            _logger.LogInformation($@"Registering game {game}.");

            // A missing score marks a game decided without a played result; it is skipped and not
            // counted.
            if (game.Score1 == null || game.Score2 == null)
            {
                _logger.LogDebug($@"Ignoring W/L game {game}");
                continue;
            }

            // Each player gets a hand, found or newly created from the RTTF id, hand type and
            // name. Players outside the chat come back as external hands.
            var hand1 = await _rttfRepository.GetOrCreateRttfPlayerHandAsync(game.Player1RttfId, game.Player1HandType, game.Player1Name, cancellationToken).ConfigureAwait(true);
            var hand2 = await _rttfRepository.GetOrCreateRttfPlayerHandAsync(game.Player2RttfId, game.Player2HandType, game.Player2Name, cancellationToken).ConfigureAwait(true);

            // A game between two external players has no chat member to rate, so it is dropped.
            if (hand1.IsExternal && hand2.IsExternal)
            {
                _logger.LogDebug($@"Ignoring a game with both external players {game}");
                continue;
            }

            var gameModel = await _gameRepository.RegisterExternalTournamentGameAsync(hand1, hand2, game.Score1.Value, game.Score2.Value, ids, tournament.DbId)
                                     .ConfigureAwait(true);

            games.Add(gameModel);
            importedGamesCount += 1;
            // Only internal players are counted as imported.
            if (!hand1.IsExternal)
            {
                importedPlayersById.Add(hand1.Player.Id);
            }

            if (!hand2.IsExternal)
            {
                importedPlayersById.Add(hand2.Player.Id);
            }
        }

        // Players are added once per game, so Distinct turns the list into a count of unique
        // players.
        var importedPlayersCount = importedPlayersById.Distinct().Count();
        // The non-destructive with copy keeps every other field and replaces just the two counts.
        var updatedTournament = tournament with { ImportedGamesCount = importedGamesCount, ImportedPlayersCount = importedPlayersCount };
        return (updatedTournament, games);
    }
}
