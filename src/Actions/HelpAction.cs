/*
 * Sends the bot's help and welcome texts and answers inline player searches. Most public handlers
 * get the current translation, add a private-chat suffix, and pass the text to SendEphemeralHelp
 * or SendEphemeralPhotoHelp. Those helpers queue two things with AddDeferred: removal of the
 * triggering command, and the ephemeral reply. The async About*Async handlers differ: they await
 * the reply themselves and use a translation supplied by the caller. SearchAsync turns a database
 * name search into inline results. It adds a button that reopens the bot with a start parameter
 * built from the cleaned-up query.
 */
using Microsoft.Extensions.Logging;
using System.Web;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.InlineQueryResults;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Commands;
using ALDENO.Commands.Models;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.Models;
using ALDENO.Pagination;
using ALDENO.Services.Abstractions;
using ALDENO.Translations;

namespace ALDENO.Actions;

/// <summary>
/// Handlers here either queue their Telegram calls through AddDeferred or await them directly.
/// Callers must not assume a send has finished when a void handler returns.
/// </summary>
public class HelpAction : ActionsBase
{
	private readonly ILogger<HelpAction> _logger;
	private readonly ITelegramBotClient _botClient;
	private readonly IEphemeralMessenger _ephemeralMessenger;

	public HelpAction(ILogger<HelpAction> logger, IDbService database, BotSettings botSettings, ITelegramBotClient botClient,
		IEphemeralMessenger ephemeralMessenger) : base(logger, database, botSettings)
	{
		_logger = logger;
		_botClient = botClient;
		_ephemeralMessenger = ephemeralMessenger;
	}

	/// <summary>
	/// Builds three blocks separated by blank lines. Help_start is a format string whose {0} is
	/// filled with the bot's full name for that translation. The translation is passed in rather
	/// than read from Translation(), so the caller decides the language.
	/// </summary>
	internal virtual string GenerateWelcomeText(TranslationBase translation)
	{
		var currentText = string.Format(translation.Help_start, _botSettings.BotFullName(translation));
		currentText += $"\n\n{translation.Help_more_info}";
		currentText += $"\n\n{translation.Help_change_language}";
		
		return currentText;
	}

	/// <summary>
	/// Reads Translation() itself. A private chat gets the more-info hint; any other chat type gets
	/// the hint to continue in private.
	/// </summary>
	internal virtual string GenerateUsageText(ChatType type)
	{
		var currentText = Translation().Help_create_game;
		if (type == ChatType.Private)
		{
			currentText += $"\n\n{Translation().Help_more_info}";
		}
		else
		{
			currentText += $"\n\n{Translation().Help_more_in_private}";
		}
		
		return currentText;
	}
	
	/// <summary>
	/// Pattern shared by most handlers below: a fixed translated text, plus the Help_additional
	/// suffix in private chats only, sent as ephemeral help.
	/// </summary>
	public void Commands(Message message, CancellationToken cancellationToken)
	{
		var translation = Translation();
		SendEphemeralHelp(message, translation.Help_commands_contents + GenerateAdditionalHelpIfPM(message, translation), cancellationToken);
	}
	
	public void Faq(Message message, CancellationToken cancellationToken)
	{
		var translation = Translation();
		// Help_FAQ_contents is a format string; {0} receives the rating system's name from
		// RatingName.
		SendEphemeralHelp(message, string.Format(translation.Help_FAQ_contents, RatingName) + GenerateAdditionalHelpIfPM(message, translation), cancellationToken);
	}
	
	/// <summary>
	/// Unlike the other help handlers, this posts an ordinary visible message to the same chat and
	/// topic. It does not try to remove the triggering command.
	/// </summary>
	public void Usage(Message message, CancellationToken cancellationToken)
	{
		var currentText = GenerateUsageText(message.Chat.Type);
		AddDeferred(_botClient.SendMessage(
        	message.Chat.Id,
        	currentText,
        	ParseMode.Html,
        	messageThreadId: message.GetTopicId(),
	        linkPreviewOptions: LinkPreviewOptions.Disabled,
	        cancellationToken: cancellationToken));
	}
	
	public void New(Message message, CancellationToken cancellationToken)
	{
		var translation = Translation();
		SendEphemeralHelp(message, translation.Help_New + GenerateAdditionalHelpIfPM(message, translation), cancellationToken);
	}
	
	public void WhoIs(Message message, CancellationToken cancellationToken)
	{
		var translation = Translation();
		SendEphemeralHelp(message, translation.Help_Whois + GenerateAdditionalHelpIfPM(message, translation), cancellationToken);
	}
	
	public void Top(Message message, CancellationToken cancellationToken)
	{
		var translation = Translation();
		SendEphemeralHelp(message, translation.Help_Top + GenerateAdditionalHelpIfPM(message, translation), cancellationToken);
	}
	
	public void Revert(Message message, CancellationToken cancellationToken)
	{
		var translation = Translation();
		SendEphemeralHelp(message, translation.Help_Revert + GenerateAdditionalHelpIfPM(message, translation), cancellationToken);
	}
	
	public void NoPmRegistrations(Message message, CancellationToken cancellationToken)
	{
		var translation = Translation();
		SendEphemeralHelp(message, translation.Help_no_PM_registration + GenerateAdditionalHelpIfPM(message, translation), cancellationToken);
	}
	
	public void Permissions(Message message, CancellationToken cancellationToken)
	{
		var translation = Translation();
		SendEphemeralHelp(message, translation.Help_permissions + GenerateAdditionalHelpIfPM(message, translation), cancellationToken);
	}
	
	/// <summary>
	/// The image resource name comes from the translation, so each language can ship its own
	/// screenshot. The embedded bytes are wrapped in a MemoryStream and uploaded under a fixed file
	/// name.
	/// </summary>
	public void PermissionsScreen(Message message, CancellationToken cancellationToken)
	{
		var translation = Translation();
		var permissionsImageResourceName = translation.Help_permissions_screen;
		var photo = new InputFileStream(new MemoryStream(Helper.GetEmbeddedImage(permissionsImageResourceName)), "Permissions.png");
		var caption = translation.Help_permissions_screen_caption + GenerateAdditionalHelpIfPM(message, translation);
		SendEphemeralPhotoHelp(message, photo, caption, cancellationToken);
	}
	
	public void CustomTitlesScreen(Message message, CancellationToken cancellationToken)
	{
		var translation = Translation();
		var imageResourceName = translation.Help_CustomTitles_screen;
		var photo = new InputFileStream(new MemoryStream(Helper.GetEmbeddedImage(imageResourceName)), "CustomTitles.png");
		var caption = translation.Help_CustomTitles_screen_caption + GenerateAdditionalHelpIfPM(message, translation);
		SendEphemeralPhotoHelp(message, photo, caption, cancellationToken);
	}
	
	/// <summary>
	/// Returns an empty string outside private chats, so the shared suffix is appended only in a
	/// one-to-one chat with the bot.
	/// </summary>
	private static string GenerateAdditionalHelpIfPM(Message message, TranslationBase translation)
	{
		return message.Chat.Type != ChatType.Private ? "" : translation.Help_additional;
	}

	/// <summary>
	/// Trigger removal is queued before the reply. Both are handed to AddDeferred rather than
	/// awaited, and the messenger receives VisibleWithNotice as its fallback mode.
	/// </summary>
	private void SendEphemeralHelp(Message message, string text, CancellationToken cancellationToken)
	{
		RemoveTriggerIfAllowed(message, cancellationToken);
		AddDeferred(_ephemeralMessenger.SendAsync(
			message,
			text,
			EphemeralFallback.VisibleWithNotice,
			cancellationToken: cancellationToken));
	}

	private void SendEphemeralPhotoHelp(Message message, InputFile photo, string caption, CancellationToken cancellationToken)
	{
		RemoveTriggerIfAllowed(message, cancellationToken);
		AddDeferred(_ephemeralMessenger.SendPhotoAsync(
			message,
			photo,
			caption,
			EphemeralFallback.VisibleWithNotice,
			cancellationToken: cancellationToken));
	}

	/// <summary>
	/// Removal is skipped when the base class setting forbids it, and in private chats. A private
	/// chat has no group clutter to clean up.
	/// </summary>
	private void RemoveTriggerIfAllowed(Message message, CancellationToken cancellationToken)
	{
		if (!IsRemoveCommandAllowed())
		{
			return;
		}

		if (message.Chat.Type == ChatType.Private)
		{
			return;
		}

		// TryRemoveMessage receives the logger, so a failed deletion goes through the extension
		// instead of this method.
		AddDeferred(_botClient.TryRemoveMessage(_logger, message, cancellationToken));
	}
	
	/// <summary>
	/// Same shared pattern, covering the case where the command list is not shown to a user.
	/// </summary>
	public void BugWithCommandDisplaying(Message message, CancellationToken cancellationToken)
	{
		var translation = Translation();
		SendEphemeralHelp(message, translation.Help_bug_don_t_show_commands_list + GenerateAdditionalHelpIfPM(message, translation), cancellationToken);
	}
	
	public void WhyWinDecreasesRating(Message message, CancellationToken cancellationToken)
	{
		var translation = Translation();
		SendEphemeralHelp(message, translation.Help_win_decreases_rating + GenerateAdditionalHelpIfPM(message, translation), cancellationToken);
	}
	
	public void AboutElo(Message message, CancellationToken cancellationToken)
	{
		var translation = Translation();
		// Help_about_Elo is filled with RatingName at {0}, like the FAQ text.
		SendEphemeralHelp(message, string.Format(translation.Help_about_Elo, RatingName) + GenerateAdditionalHelpIfPM(message, translation), cancellationToken);
	}
	
	public void Import(Message message, CancellationToken cancellationToken)
	{
		var translation = Translation();
		SendEphemeralHelp(message, translation.Help_Import + GenerateAdditionalHelpIfPM(message, translation), cancellationToken);
	}
	
	public void Skills(Message message, CancellationToken cancellationToken)
	{
		var translation = Translation();
		SendEphemeralHelp(message, translation.Help_skills + GenerateAdditionalHelpIfPM(message, translation), cancellationToken);
	}

	/// <summary>
	/// Uses the translation passed by the caller. The send is awaited here, so the returned task
	/// finishes only after the messenger call does. The trigger removal is still only queued.
	/// </summary>
	public async Task AboutQualifyingAsync(Message message, TranslationBase translation, CancellationToken cancellationToken)
	{
		RemoveTriggerIfAllowed(message, cancellationToken);
		var text = translation.Help_about_qualifying + GenerateAdditionalHelpIfPM(message, translation);
		await _ephemeralMessenger.SendAsync(
			message,
			text,
			EphemeralFallback.VisibleWithNotice,
			cancellationToken: cancellationToken);
	}
	
	public async Task AboutIdealGameAsync(Message message, TranslationBase translation, CancellationToken cancellationToken)
	{
		RemoveTriggerIfAllowed(message, cancellationToken);
		var text = translation.Help_about_ideal_game + GenerateAdditionalHelpIfPM(message, translation);
		await _ephemeralMessenger.SendAsync(
			message,
			text,
			EphemeralFallback.VisibleWithNotice,
			cancellationToken: cancellationToken);
	}
	
	public async Task AboutRankingAsync(Message message, TranslationBase translation, CancellationToken cancellationToken)
	{
		RemoveTriggerIfAllowed(message, cancellationToken);
		var text = translation.Help_about_ranking + GenerateAdditionalHelpIfPM(message, translation);
		await _ephemeralMessenger.SendAsync(
			message,
			text,
			EphemeralFallback.VisibleWithNotice,
			cancellationToken: cancellationToken);
	}
	
	/// <summary>
	/// The welcome text is always sent first. A second recommendation message follows only when the
	/// start came from a deep link; it is sent without the link preview option used for the first.
	/// </summary>
	public async Task WelcomeAsync(Message message, StartCommandData command, CancellationToken cancellationToken)
	{
		var translation = Translation();
		var currentText = GenerateWelcomeText(translation);
		await _botClient.SendMessage(
	        message.Chat.Id,
	        currentText,
	        ParseMode.Html,
	        messageThreadId: message.GetTopicId(),
	        linkPreviewOptions: LinkPreviewOptions.Disabled,
	        cancellationToken: cancellationToken);
        
		    if (command.Type == StartType.DeepLink)
		    {
		        await _botClient.SendMessage(
		            message.Chat.Id,
		            translation.Settings_RTTF_link_recommendation,
		            ParseMode.Html,
		            messageThreadId: message.GetTopicId(),
		            cancellationToken: cancellationToken);
		    }
	}

	/// <summary>
	/// Sends to the player's Telegram user id, which is their private chat with the bot. The
	/// explanation text is formatted with the button's own label so it can refer to the button by
	/// name.
	/// </summary>
	public async Task SearchSwitchMessage(PlayerModel player, StartCommandData command, CancellationToken cancellationToken)
	{
		var translation = Translation();
		var replyMarkup = GenerateSearchSwitchButtons(translation, command.SearchString);
		
		var text = string.Format(translation.Search_explanation, translation.Search_Button_Continue_search);
		await _botClient.SendMessage(
			player.TelegramUserId,
			text,
			ParseMode.Html,
			replyMarkup: replyMarkup,
			cancellationToken: cancellationToken);
	}

	/// <summary>
	/// One row holding one button. SwitchInlineQueryCurrentChat opens the bot's inline mode in the
	/// current chat with searchString already typed in.
	/// </summary>
	private static InlineKeyboardMarkup GenerateSearchSwitchButtons(TranslationBase translation, string searchString)
	{
		var searchSwitchButtons = new List<InlineKeyboardButton[]>();
		searchSwitchButtons.Add(new[]
		{
			new InlineKeyboardButton(translation.Search_Button_Continue_search)
			{
				SwitchInlineQueryCurrentChat = searchString
			}
		});
		return new InlineKeyboardMarkup(searchSwitchButtons);
	}	

	/// <summary>
	/// Answers an inline query with the players whose names match it. The button under the
	/// results opens the bot to go on searching.
	/// </summary>
	public async Task SearchAsync(InlineQuery inlineQuery, CancellationToken cancellationToken)
	{
		// The query is trimmed before searching and at most 20 matches are requested. The second
		// element of the returned tuple is discarded.
		var (results, _) = await _database.SearchByName(inlineQuery.Query.Trim(), new PageInfo { PageSize = 20 },
			cancellationToken: cancellationToken);
		var articles = results.Select(r => new InlineQueryResultArticle(
			r.Player.Id.ToString(),
			r.Player.GetDisplayName(),
			new InputTextMessageContent(r.Player.ToUserLink()) { ParseMode = ParseMode.Html })
		{
			// Lists the ratings of the player's hands in HandType order. For example, hands rated
			// 1500 and 1420 give "1500 / 1420"; a player with no hands gets an empty description.
			Description = string.Join(" / ", r.Player.Hands.OrderBy(h => h.HandType).Select(h => h.Rating)),
		});
		// Start parameters accept only a limited character set, so spaces become underscores and
		// anything other than ASCII letters, digits or underscores is dropped. For example, " Ann
		// Lee! " becomes "Ann_Lee".
		var searchPayload = new string(inlineQuery.Query.Trim().Replace(' ', '_').Where(c => char.IsAsciiLetterOrDigit(c) || c == '_').ToArray());
		// cacheTime 0 with isPersonal true stops Telegram from reusing results across queries or
		// users. The payload is cut to 50 characters before the search prefix is prepended.
		await _botClient.AnswerInlineQuery(inlineQuery.Id, articles, cacheTime: 0, isPersonal: true,
			button: new InlineQueryResultsButton(Translation().Search_Button_Continue_search)
			{
				StartParameter = CommandBuilder.SearchStartPrefix + searchPayload[..Math.Min(searchPayload.Length, 50)],
			},
			cancellationToken: cancellationToken);
	}
}
