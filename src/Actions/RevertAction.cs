/*
 * Handles reverting recorded games from a group chat. A command sent as a reply to a bot message
 * is validated, the games (or imported tournament) tied to that message are found, and an
 * ephemeral dialog is posted to the initiator; its state is saved through Dialog under the
 * response message's ids. Button callbacks reload that state, check that the clicker is the
 * initiator, complete the dialog and delete the prompt. Then they reverse the chosen games, or the
 * whole tournament, and post a summary. Most Telegram and push calls are handed to AddDeferred
 * instead of being awaited in the flow.
 */
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Dialogs;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.Models;
using ALDENO.PushNotifications;
using ALDENO.Services;
using ALDENO.Services.Abstractions;
using ALDENO.Translations;
using ALDENO.Types;

namespace ALDENO.Actions;

public class RevertAction : ActionsBase, IRevertAction, IAldenoAction
{
	private readonly ILogger<RevertAction> _logger;
	private readonly IExternalTournamentRepository _externalTournamentRepository;
	private readonly ITelegramBotClient _botClient;
	private readonly IGameRepository _gameRepository;
	private readonly IChatService _chatService;
	private readonly Dialog _dialog;
	private readonly CustomTitle _customTitle;
	private readonly Discarder _discarder;
	private readonly IFcmNotificationService _fcmNotificationService;
	private readonly IEphemeralMessenger _ephemeralMessenger;

	/// <summary>
	/// Action names passed to Discarder when it builds the dialog buttons.
	/// </summary>
	public const string SELECT_GAME = "SelectGameRevert";
	public const string REVERT_CONFIRMED = "RevertConfirmed";
	public const string REVERT_ALL = "RevertAll";
	public const string REVERT_TOURNAMENT = "RevertTournament";

	public RevertAction(ILogger<RevertAction> logger, IDbService database, BotSettings botSettings, IExternalTournamentRepository externalTournamentRepository,
		ITelegramBotClient botClient, IGameRepository gameRepository, IChatService chatService, Dialog dialog, CustomTitle customTitle,
		Discarder discarder, IFcmNotificationService fcmNotificationService, IEphemeralMessenger ephemeralMessenger)
		: base(logger, database, botSettings)
	{
		_logger = logger;
		_externalTournamentRepository = externalTournamentRepository;
		_botClient = botClient;
		_gameRepository = gameRepository;
		_chatService = chatService;
		_dialog = dialog;
		_customTitle = customTitle;
		_discarder = discarder;
		_fcmNotificationService = fcmNotificationService;
		_ephemeralMessenger = ephemeralMessenger;
	}

	/// <summary>
	/// Entry point for the revert command. It sends at most one ephemeral reply: an error, a
	/// "nothing to revert" notice, a tournament-only prompt or a game selection prompt.
	/// </summary>
	public async Task AskRevertAsync(Message message, PlayerModel player, CancellationToken cancellationToken)
	{
		string chatLanguage = await _chatService.GetChatLanguage(message.Chat.Id);

		if (IsRemoveCommandAllowed())
		{
			// Removal of the command message is queued before validation, so it happens whether or
			// not the request is accepted.
			AddDeferred(_botClient.TryRemoveMessage(_logger, message, cancellationToken));
		}

		TranslationBase translation = Translation(CultureInfoHelper.GetCultureInfo(player, chatLanguage));

		// Returns localized error text for the first failed check, or null when the request may
		// proceed.
		string? validationError = await ParamValidationFailedAsync(player, message, _botClient.BotId, translation);
		if (validationError is not null)
		{
			await _ephemeralMessenger.SendAsync(message, validationError, EphemeralFallback.VisibleWithNotice, cancellationToken);
			return;
		}

		// Safe to dereference here because validation already rejected messages without a reply
		// target.
		Message gamesMessage = message.GetReplyToMessage()!;
		// Games already discarded by someone are dropped, so only live games are offered.
		IEnumerable<GameModel> games = (await _gameRepository.GetAllGamesAsync(gamesMessage.GetTelegramIds()))
			.Where(g => !g.DiscardedById.HasValue);

		// With no live games, the replied message may instead be the announcement of an imported
		// tournament.
		if (!games.Any())
		{
			ExternalTournamentModel? tournament = await _externalTournamentRepository.GetExternalTournamentByTelegramIdsAsync(gamesMessage.GetTelegramIds());

			if (tournament is not null)
			{
				IList<GameModel> tournamentGames = await _externalTournamentRepository.GetExternalTournamentGamesAsync(tournament.Id);
				// All returns true for an empty list, so a tournament with no games also gets the
				// "no games to revert" notice.
				if (tournamentGames.All(g => g.IsDiscarded()))
				{
					await _ephemeralMessenger.SendAsync(message, translation.Revert_no_games_to_revert, EphemeralFallback.VisibleWithNotice, cancellationToken);
					return;
				}

				// The Games map stays empty, so this dialog can only be confirmed through the
				// tournament button.
				DiscardCommandData tournamentDiscardingDialog = new()
				{
					Games = new Dictionary<int, (string, bool)>(),
					InitiatorId = player.TelegramUserId!.Value,
					OriginalIds = gamesMessage.GetTelegramIds(),
					ExternalTournamentId = tournament.Id
				};

				(string msg, InlineKeyboardMarkup markup) = _discarder.GenerateTournamentOnlyMessage(player, translation, REVERT_TOURNAMENT, tournament.Name);

				EphemeralResult ephemeralRes = await _ephemeralMessenger.SendAsync(message, msg,
					EphemeralFallback.VisibleWithNotice, cancellationToken, player.TelegramUserId, replyMarkup: markup);

				// When the ephemeral send yields no message object, no dialog state is stored for
				// later callbacks to load.
				if (ephemeralRes.Message is not null)
				{
					TelegramIds responseIds = ephemeralRes.Message.GetTelegramIds();
					// Keyed by the prompt's own ids, because button callbacks arrive on that
					// message and load the state with its ids.
					await _dialog.UpdateAsync(responseIds, responseIds.MessageId, tournamentDiscardingDialog, player.Id);
				}

				return;
			}
			else
			{
				await _ephemeralMessenger.SendAsync(message, translation.Revert_no_games_to_revert, EphemeralFallback.VisibleWithNotice, cancellationToken);
				return;
			}
		}

		DiscardCommandData discardingDialog = _discarder.CreateDiscardingDialog(games, player, translation, gamesMessage);

		// The tournament is taken from the first game that has one. For example, with games A
		// (none), B (7) and C (7), the id is 7.
		int? tournamentId = games.FirstOrDefault(g => g.ExternalTournamentId.HasValue)?.ExternalTournamentId;
		discardingDialog.ExternalTournamentId = tournamentId;

		string? tournamentName = null;
		if (tournamentId.HasValue)
		{
			ExternalTournamentModel? tournament = await _externalTournamentRepository.GetExternalTournamentAsync(tournamentId.Value);
			tournamentName = tournament?.Name;
		}

		(string selectMessage, InlineKeyboardMarkup selectMarkup) = _discarder.GenerateSelectMessage(discardingDialog, player, SELECT_GAME, REVERT_CONFIRMED, REVERT_ALL, translation, tournamentId.HasValue ? REVERT_TOURNAMENT : null, tournamentName);

		EphemeralResult responseRes = await _ephemeralMessenger.SendAsync(message, selectMessage,
			EphemeralFallback.VisibleWithNotice, cancellationToken, player.TelegramUserId, replyMarkup: selectMarkup);

		if (responseRes.Message is null) return;

		TelegramIds responseResIds = responseRes.Message.GetTelegramIds();
		await _dialog.UpdateAsync(responseResIds, responseResIds.MessageId, discardingDialog, player.Id);
	}

	/// <summary>
	/// Handles a toggle button. The toggling is done by Discarder; the dialog is reloaded here only
	/// to decide whether the tournament button and its name stay on the redrawn prompt. If the
	/// state is missing or of another type, the tournament button is left off.
	/// </summary>
	public async Task SelectGameAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
	{
		Message message = callbackQuery.Message!;

		string chatLanguage = await _chatService.GetChatLanguage(message.Chat.Id);

		TranslationBase translation = Translation(CultureInfoHelper.GetCultureInfo(player, chatLanguage));

		TelegramIds ids = message.GetTelegramIds();

		AbstractCommandModel? command = await _dialog.LoadCommandAsync(ids, player.Id);
		DiscardCommandData? discardingDialog = command as DiscardCommandData;

		string? tournamentName = null;
		if (discardingDialog?.ExternalTournamentId.HasValue == true)
		{
			ExternalTournamentModel? tournament = await _externalTournamentRepository.GetExternalTournamentAsync(discardingDialog.ExternalTournamentId.Value);
			tournamentName = tournament?.Name;
		}

		await _discarder.SelectGameAsync(_botClient, callbackQuery, player, translation, SELECT_GAME, REVERT_CONFIRMED, REVERT_ALL, cancellationToken, discardingDialog?.ExternalTournamentId.HasValue == true ? REVERT_TOURNAMENT : null, tournamentName);
	}

	/// <summary>
	/// Confirms only the games toggled on in the dialog.
	/// </summary>
	public async Task RevertSelectedAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
	{
		await RevertSelectedAsync(callbackQuery, player, false, cancellationToken);
	}

	/// <summary>
	/// Confirms every live game of the original message, ignoring the toggles.
	/// </summary>
	public async Task RevertAllAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
	{
		await RevertSelectedAsync(callbackQuery, player, true, cancellationToken);
	}

	/// <summary>
	/// Shared confirm path for both buttons, with revertAll choosing where the game ids come from.
	/// </summary>
	private async Task RevertSelectedAsync(CallbackQuery callbackQuery, PlayerModel player, bool revertAll, CancellationToken cancellationToken)
	{
		long fromId = callbackQuery.From.Id;
		Message message = callbackQuery.Message!;
		TelegramIds ids = message.GetTelegramIds();

		string chatLanguage = await _chatService.GetChatLanguage(ids.ChatId);

		TranslationBase translation = Translation(CultureInfoHelper.GetCultureInfo(player, chatLanguage));

		AbstractCommandModel? command = await _dialog.LoadCommandAsync(ids, player.Id);
		// Rejects the click when no discard dialog is stored for this message or the clicker did
		// not start it, and answers with an alert.
		if (command is not DiscardCommandData discardingDialog || fromId != discardingDialog.InitiatorId)
		{
			_logger.LogWarning($"Unexpected user for reverting dialog {ids}: {fromId}.");
			AddDeferred(_botClient.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, translation.Dialog_wrong_user, true, cancellationToken: cancellationToken));
			return;
		}

		// With revertAll the selection comes from the database, not the dialog: every game tied to
		// the original message that is not already discarded. Otherwise only the games toggled on
		// (isSelected true) in the dialog are used. Either branch is a deferred query, so each Any,
		// Count and foreach below enumerates it again.
		IEnumerable<int> selectedGames = revertAll
		? (await _gameRepository.GetAllGamesAsync(discardingDialog.OriginalIds))
			.Where(g => !g.IsDiscarded())
			.Select(g => g.Id)
		: discardingDialog.Games.Where(g => g.Value.isSelected).Select(g => g.Key);

		// The callback is answered only when something will be reverted; an empty selection gets
		// no answer.
		if (selectedGames.Any())
		{
			AddDeferred(_botClient.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, translation.Discard_accepted, true, cancellationToken: cancellationToken));
		}

		// The dialog is completed and the prompt deleted even when the selection is empty, so
		// confirming nothing just closes the dialog.
		await _dialog.CompleteAsync(ids, ids.MessageId, discardingDialog, player.Id);
		// When the ids carry no receiver, the clicking user is used as the ephemeral message's
		// receiver.
		AddDeferred(_ephemeralMessenger.DeleteAsync(ids.ChatId, ids.MessageId, ids.ReceiverUserId ?? fromId, ids.EphemeralMessageId, cancellationToken));

		if (!selectedGames.Any())
		{
			return;
		}

		List<GameModel> games = new(selectedGames.Count());

		foreach (int id in selectedGames)
		{
			// Games the repository does not return are left out, so the summary can list fewer
			// games than were selected.
			GameModel? game = await RevertGameAsync(id, player.Id, cancellationToken);
			if (game is not null)
			{
				games.Add(game);
			}
		}

		// Refreshes the original games message so it reflects the reverted games.
		AddDeferred(_discarder.UpdateGamesMessageAsync(_botClient, discardingDialog.OriginalIds, chatLanguage, cancellationToken));
		await SendRevertResultsMessageAsync(translation, message, discardingDialog, games, player, cancellationToken);
	}

	/// <summary>
	/// Builds the summary: a header naming the initiator, then one line per distinct non-external
	/// hand with its summed rating change negated. For example, a hand that was PlayerHand1 in G1
	/// (RatingDelta1 +12) and PlayerHand2 in G2 (RatingDelta2 −5) sums to 7 and is shown with −7.
	/// The summary goes to overrideResponseIds when given, otherwise to the original message.
	/// </summary>
	internal async Task SendRevertResultsMessageAsync(TranslationBase translation, Message message, DiscardCommandData discardingDialog, List<GameModel> games, PlayerModel initiator, CancellationToken cancellationToken, TelegramIds? overrideResponseIds = null)
	{
		string msg = string.Format(translation.Revert_OK_Header, initiator.ToUserLink());

		// Union alone may keep separate instances of the same hand, so DistinctBy on Id ensures
		// each hand appears once.
		foreach (HandModel hand in games.Select(g => g.PlayerHand1).Union(games.Select(g => g.PlayerHand2)).DistinctBy(h => h.Id).Where(h => !h.IsExternal))
		{
			int ratingDelta = games.Where(g => g.PlayerHand1Id == hand.Id).Sum(g => g.RatingDelta1) + games.Where(g => g.PlayerHand2Id == hand.Id).Sum(g => g.RatingDelta2);
			msg += string.Format(
				translation.Revert_OK_Template,
				hand.ToHistoryLink(BotName),
				Helper.FormatPlayerRating(hand, -ratingDelta));

			// Each listed hand's player gets a custom title refresh in the original chat, since
			// their rating changed.
			AddDeferred(_customTitle.UpdateCustomTitleAsync(discardingDialog.OriginalIds.ChatId, hand.PlayerId, cancellationToken));
		}
		await _botClient.RespondInChat(overrideResponseIds ?? discardingDialog.OriginalIds, msg, cancellationToken: cancellationToken);
	}

	/// <summary>
	/// Reverts one game through the repository. It then notifies both hands in each hand's own
	/// culture (no chat language), showing each side's rating delta negated. It returns null
	/// without any notice when the repository returns nothing.
	/// </summary>
	public async Task<GameModel?> RevertGameAsync(int gameId, int playerId, CancellationToken cancellationToken)
	{
		// The repository performs the revert on behalf of playerId and returns the game with its
		// rating deltas, which the notices below reverse.
		GameModel? game = await _gameRepository.RevertGameAsync(gameId, playerId);

		if (game is null) return null;

		TranslationBase translation1 = Translation(CultureInfoHelper.GetCultureInfo(game.PlayerHand1, null));
		string personalMessageTemplate = translation1.Revert_PM_results_discarded;
		string message1 = string.Format(personalMessageTemplate,
				game.PlayerHand1.ToHistoryLink(BotName),
				game.PlayerHand2.ToHistoryLink(BotName),
				game.Score1,
				game.Score2,
				Helper.FormatPlayerRating(game.PlayerHand1, -game.RatingDelta1));

		// A personal message needs a Telegram account, so hands without one are skipped here.
		if (game.PlayerHand1.TelegramUserId is not null)
		{
			AddDeferred(SafeRespondPersonalMessage(_botClient, game.PlayerHand1, message1, cancellationToken));
		}

		string pushMessageTemplate = translation1.Push_GameReverted_Text;
		string pushMessage1 = string.Format(pushMessageTemplate,
				game.PlayerHand1.GetDisplayNameRTL(),
				game.PlayerHand2.GetDisplayNameRTL(),
				game.Score1,
				game.Score2,
				Helper.FormatPlayerRating(game.PlayerHand1, -game.RatingDelta1, true));
		// The push notice is queued whether or not the hand has a Telegram account.
		AddDeferred(_fcmNotificationService.SendRevertGameNotificationAsync(game.PlayerHand1.Player, game, translation1.Push_GameReverted_Title, pushMessage1, cancellationToken));

		// Mirrors the first hand's notices, using PlayerHand2's culture and RatingDelta2.
		TranslationBase translation2 = Translation(CultureInfoHelper.GetCultureInfo(game.PlayerHand2, null));
		personalMessageTemplate = translation2.Revert_PM_results_discarded;
		string message2 = string.Format(personalMessageTemplate,
				game.PlayerHand1.ToHistoryLink(BotName),
				game.PlayerHand2.ToHistoryLink(BotName),
				game.Score1,
				game.Score2,
				Helper.FormatPlayerRating(game.PlayerHand2, -game.RatingDelta2));

		if (game.PlayerHand2.TelegramUserId is not null)
		{
			AddDeferred(SafeRespondPersonalMessage(_botClient, game.PlayerHand2, message2, cancellationToken));
		}

		string pushMessageTemplate2 = translation2.Push_GameReverted_Text;
		string pushMessage2 = string.Format(pushMessageTemplate2,
				game.PlayerHand1.GetDisplayNameRTL(),
				game.PlayerHand2.GetDisplayNameRTL(),
				game.Score1,
				game.Score2,
				Helper.FormatPlayerRating(game.PlayerHand2, -game.RatingDelta2, true));
		AddDeferred(_fcmNotificationService.SendRevertGameNotificationAsync(game.PlayerHand2.Player, game, translation2.Push_GameReverted_Title, pushMessage2, cancellationToken));

		return game;
	}

	/// <summary>
	/// Reverts every live game of the dialog's tournament. It removes the messages those games were
	/// posted in, marks the tournament itself reverted, rewrites its announcement, and posts the
	/// summary.
	/// </summary>
	public async Task RevertExternalTournamentAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
	{
		long fromId = callbackQuery.From.Id;
		Message message = callbackQuery.Message!;
		TelegramIds ids = message.GetTelegramIds();

		string chatLanguage = await _chatService.GetChatLanguage(ids.ChatId);
		TranslationBase translation = Translation(CultureInfoHelper.GetCultureInfo(player, chatLanguage));

		AbstractCommandModel? command = await _dialog.LoadCommandAsync(ids, player.Id);
		if (command is not DiscardCommandData discardingDialog || fromId != discardingDialog.InitiatorId)
		{
			_logger.LogWarning($"Unexpected user for reverting tournament dialog {ids}: {fromId}.");
			AddDeferred(_botClient.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, translation.Dialog_wrong_user, true, cancellationToken: cancellationToken));
			return;
		}

		// The pattern also binds the non-null value to tournamentId. A dialog without a tournament
		// is dropped without answering the callback.
		if (discardingDialog.ExternalTournamentId is not int tournamentId)
		{
			_logger.LogWarning($"RevertExternalTournamentAsync called but ExternalTournamentId is null for dialog {ids}.");
			return;
		}

		ExternalTournamentModel? tournament = await _externalTournamentRepository.GetExternalTournamentAsync(tournamentId);
		if (tournament is null)
		{
			_logger.LogWarning($"Tournament {tournamentId} not found.");
			return;
		}

		// The age limit counts from the import date, and super admins are exempt. For example,
		// with RevertTimeoutDays 3, a tournament imported 4 days ago is refused unless the user is
		// a super admin.
		if (DateTime.UtcNow - tournament.ImportDate > TimeSpan.FromDays(_botSettings.Configuration.RevertTimeoutDays) && !IsSuperAdmin(player))
		{
			AddDeferred(_botClient.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, string.Format(Translation(null).Revert_timeout, _botSettings.Configuration.RevertTimeoutDays), true, cancellationToken: cancellationToken));
			return;
		}

		// The callback is acknowledged before the slow reverting work begins.
		AddDeferred(_botClient.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, translation.Discard_accepted, true, cancellationToken: cancellationToken));

		await _dialog.CompleteAsync(ids, ids.MessageId, discardingDialog, player.Id);
		AddDeferred(_ephemeralMessenger.DeleteAsync(ids.ChatId, ids.MessageId, ids.ReceiverUserId ?? fromId, ids.EphemeralMessageId, cancellationToken));

		List<GameModel> allTournamentGames = await _externalTournamentRepository.GetExternalTournamentGamesAsync(tournamentId);
		// Games already discarded are skipped, so they are neither reverted again nor summarized.
		List<int> selectedGames = allTournamentGames.Where(g => !g.IsDiscarded()).Select(g => g.Id).ToList();
		List<GameModel> games = new(selectedGames.Count);

		foreach (int id in selectedGames)
		{
			GameModel? game = await RevertGameAsync(id, player.Id, cancellationToken);
			if (game is not null)
			{
				games.Add(game);
			}
		}

		// Several games can share one posted message; grouping by chat, topic and message id
		// removes each message once. For example, five games posted in one message produce a
		// single removal.
		foreach (GameModel game in allTournamentGames.Where(g => g.TelegramMessageId.HasValue)
			.GroupBy(g => new { g.ChatId, g.TelegramTopicId, g.TelegramMessageId })
			.Select(g => g.First())
			.ToList())
		{
			// Games without a loaded chat are skipped, because the removal needs the chat's
			// Telegram id.
			if (game.Chat is not null && game.TelegramMessageId.HasValue)
			{
				AddDeferred(_botClient.TryRemoveMessage(_logger, game.Chat.TelegramChatId, game.TelegramMessageId.Value, cancellationToken));
			}
		}

		// Runs after the per-game reverts, marking the tournament itself as reverted by this
		// player.
		await _externalTournamentRepository.RevertExternalTournamentAsync(tournamentId, player.Id);

		if (tournament.TelegramIds is not null)
		{
			// The announcement is rewritten in the importer's culture, not the clicker's.
			string tournamentMessageText = Translation(CultureInfoHelper.GetCultureInfo(tournament.ImportedBy, null)).Revert_tournament_reverted_header;
			string msg = string.Format(tournamentMessageText,
				tournament.ImportedBy.ToUserLink(),
				tournament.Name,
				player.ToUserLink(),
				tournament.Link);

			AddDeferred(_botClient.SafeEditMessageText(_logger,
				tournament.TelegramIds.Value.ChatId,
				tournament.TelegramIds.Value.MessageId!.Value,
				msg,
				ParseMode.Html,
				linkPreviewOptions: LinkPreviewOptions.Disabled,
				cancellationToken: cancellationToken));
		}

		// Passing the tournament's ids posts the summary against its announcement; when those are
		// null, the dialog's original ids are used.
		await SendRevertResultsMessageAsync(translation, message, discardingDialog, games, player, cancellationToken, tournament.TelegramIds);
	}

	/// <summary>
	/// Checks run in order, and the first failure's text is returned: not a private chat, the
	/// sender is a chat admin or super admin, the command replies to this bot's message, and that
	/// message is within the revert timeout.
	/// </summary>
	private async Task<string?> ParamValidationFailedAsync(PlayerModel from, Message message, long? botId, TranslationBase translation)
	{
		if (message.Chat.Type == ChatType.Private)
		{
			return translation.Not_PM_command;
		}

		if (!await _chatService.IsChatAdminAsync(from.Id, message.Chat.Id) && !IsSuperAdmin(from))
		{
			return translation.Not_allowed_user;
		}

		Message? reversingMessage = message?.GetReplyToMessage();
		// The command must reply to a message the bot itself sent; a missing reply or a reply to
		// anyone else is refused.
		if (reversingMessage is null || reversingMessage.From.Id != botId)
		{
			return translation.Revert_unable_to_recognize_game;
		}

		// Age is measured from the replied bot message's date; super admins bypass the limit, as
		// in the tournament path.
		if (DateTime.UtcNow - reversingMessage.Date > TimeSpan.FromDays(_botSettings.Configuration.RevertTimeoutDays) && !IsSuperAdmin(from))
		{
			return string.Format(Translation(null).Revert_timeout, _botSettings.Configuration.RevertTimeoutDays);
		}

		return null;
	}
}
