/*
 * Builds the localized text and Telegram inline keyboards for game results: single confirmed
 * games, confirmation requests for one game or a batch, expired or discarded games, and
 * qualification congratulations. Each method picks a culture, takes the matching translation set,
 * and fills format templates with history links for both hands, scores and rating changes. It
 * appends optional notes for weak hands, qualifying and zero-delta games. Single-game confirmation
 * overloads all funnel into one internal Confirmation, while the batch overloads build their own
 * text. Buttons carry fixed callback strings, which are what a button press sends back.
 */
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Actions;
using ALDENO.Commands.Models;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.DataProviders.Models.Comparers;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.Helpers.Messages;
using ALDENO.Translations;
using ALDENO.Types;

namespace ALDENO.Services;

/// <summary>
/// Holds no state of its own; it relies on members inherited from ActionsBase such as Translation,
/// BotName, RatingName and _botSettings.
/// </summary>
public class GameMessageGenerator : ActionsBase
{
	public GameMessageGenerator(ILogger<GameMessageGenerator> logger, IDbService database,
		BotSettings botSettings) : base(logger, database, botSettings)
	{
	}

	/// <summary>
	/// Full message for one confirmed game. Name collisions are checked only between the game's two
	/// hands, unlike the batch path, which checks across every game in the batch.
	/// </summary>
	public string NewConfirmedGame(GameModel game, CultureInfo cultureInfo)
	{
		var translation = Translation(cultureInfo);
		var allUsers = new[] { game.PlayerHand1, game.PlayerHand2 };
		var message = translation.New_confirmed_game_Header;
		message += string.Format(translation.New_confirmed_game_Template,
			game.PlayerHand1.ToHistoryLink(BotName) + GenerateAdditionalUsername(game.PlayerHand1, allUsers),
			game.PlayerHand2.ToHistoryLink(BotName) + GenerateAdditionalUsername(game.PlayerHand2, allUsers), game.Score1, game.Score2,
			Helper.FormatPlayerRating(game.PlayerHand1, game.RatingDelta1),
			Helper.FormatPlayerRating(game.PlayerHand2, game.RatingDelta2));
		message += translation.NewLine;
		if (game.ContainsWeakHand())
		{
			message += WeakHandNote(cultureInfo);
		}

		if (game.IsQualifying)
		{
			message += string.Format(translation.New_qualification_note, BotName);
		}

		// Zero deltas on both sides append the ideal-game note. A separating newline is added here
		// only when no qualification note was written just before it.
		if (game.RatingDelta1 == 0 && game.RatingDelta2 == 0)
		{
			if (!game.IsQualifying)
			{
				message += translation.NewLine;
			}

			message += string.Format(translation.New_ideal_game_note, BotName);
		}

		return message;
	}

	/// <summary>
	/// Prefixes the weak-hand note with a newline so it starts on its own line after whatever text
	/// precedes it.
	/// </summary>
	private string WeakHandNote(CultureInfo cultureInfo)
	{
		var translation       = Translation(cultureInfo);

		var message = translation.NewLine;
		message += translation.Weak_hand_Note;

		return message;
	}

	/// <summary>
	/// One-line form used for each confirmed game in a batch listing. Passing allUsers lets the
	/// caller check username collisions against every player in the batch rather than just this
	/// game's pair.
	/// </summary>
	public string NewConfirmedGameShort(GameModel game, CultureInfo cultureInfo, IEnumerable<HandModel>? allUsers = null)
	{
		var translation = Translation(cultureInfo);

		var users = allUsers ?? new[] { game.PlayerHand1, game.PlayerHand2 };

		// This overwrites Rating on the caller's hand object with the rating at game start, so
		// FormatPlayerRating shows that value for external players. The change stays on the game
		// object after the call returns.
		if (game.PlayerHand1.IsExternal)
		{
			game.PlayerHand1.Rating = game.StartRatingPlayer1;
		}

		if (game.PlayerHand2.IsExternal)
		{
			game.PlayerHand2.Rating = game.StartRatingPlayer2;
		}

		var message = string.Format(translation.New_confirmed_games_Template,
			game.PlayerHand1.ToHistoryLink(BotName) + GenerateAdditionalUsername(game.PlayerHand1, users),
			game.PlayerHand2.ToHistoryLink(BotName) + GenerateAdditionalUsername(game.PlayerHand2, users), game.Score1, game.Score2,
			Helper.FormatPlayerRating(game.PlayerHand1, game.RatingDelta1, true),
			Helper.FormatPlayerRating(game.PlayerHand2, game.RatingDelta2, true));

		if (game.IsQualifying)
		{
			message += string.Format(translation.New_short_qualification_note, BotName);
		}

		// Closes the line after the optional qualification note, so each game ends up on exactly
		// one line in a batch.
		message += ".\n";

		return message;
	}

	/// <summary>
	/// Adapter that converts both the player and the set to HandModel, so the collision rule lives
	/// in one place.
	/// </summary>
	private string GenerateAdditionalUsername(PlayerHand player, IEnumerable<PlayerHand> players)
	{
		return GenerateAdditionalUsername(player.ToHandModel(), players.Select(p => p.ToHandModel()));
	}

	/// <summary>
	/// Adds the Telegram username only when the player has one and some other player in the set has
	/// a name that transliterates to the same string. The PlayerId check keeps the player from
	/// matching itself. For example, two distinct ids whose names transliterate equally both get
	/// the alternative username appended. The text is localized by the player's own culture, not
	/// the message culture.
	/// </summary>
	public string GenerateAdditionalUsername(HandModel player, IEnumerable<HandModel> players)
	{
		if (player.TelegramUsername != null &&
		    players.Any(p => p.Name.Transliterate() == player.Name.Transliterate() && p.PlayerId != player.PlayerId))
		{
			return string.Format(Translation(CultureInfoHelper.GetCultureInfo(player)).Top_alternative_username,
				player.TelegramUsername);
		}

		return string.Empty;
	}

	/// <summary>
	/// Requires a complete command; IsFull failing throws, which is what justifies the
	/// null-forgiving accesses on hands and scores below.
	/// </summary>
	public string Confirmation(NewCommandData command, CultureInfo cultureInfo,
		string chatLanguage, out InlineKeyboardMarkup keyboard, PlayerHand? recipient = null)
	{
		if (!command.IsFull())
		{
			throw new ArgumentNullException(nameof(command));
		}

		return Confirmation(command.Hand1!, command.Hand2!, command.Score1!.Value, command.Score2!.Value,
			command.IsConfirmed1, command.IsConfirmed2, false, cultureInfo, chatLanguage, out keyboard, recipient);
	}

	/// <summary>
	/// Uses PlayerCard1/PlayerCard2 rather than PlayerHand1/PlayerHand2. A null culture is resolved
	/// inside the core method from the players still to confirm.
	/// </summary>
	public string Confirmation(GameModel game, CultureInfo? cultureInfo, string chatLanguage, out InlineKeyboardMarkup keyboard, PlayerHand? recipient = null)
	{
		return Confirmation(game.PlayerCard1, game.PlayerCard2, game.Score1, game.Score2, game.IsConfirmed1,
			game.IsConfirmed2, false, cultureInfo, chatLanguage, out keyboard, recipient);
	}

	/// <summary>
	/// Same text as Confirmation, but the keyboard offers discard only and no players are asked to
	/// confirm.
	/// </summary>
	public string ConfirmationDiscard(NewCommandData command, CultureInfo cultureInfo,
		string chatLanguage, out InlineKeyboardMarkup keyboard)
	{
		if (!command.IsFull())
		{
			throw new ArgumentNullException(nameof(command));
		}

		return Confirmation(command.Hand1!, command.Hand2!, command.Score1!.Value, command.Score2!.Value,
			command.IsConfirmed1, command.IsConfirmed2, true, cultureInfo, chatLanguage, out keyboard);
	}

	public string ConfirmationDiscard(GameModel game, CultureInfo? cultureInfo, string chatLanguage, out InlineKeyboardMarkup keyboard)
	{
		return Confirmation(game.PlayerCard1, game.PlayerCard2, game.Score1, game.Score2, game.IsConfirmed1,
			game.IsConfirmed2, true, cultureInfo, chatLanguage, out keyboard);
	}

	/// <summary>
	/// Final text for a confirmation that ran out of time: discarded header, the expired template,
	/// a blank line and the expiry note. No keyboard is produced.
	/// </summary>
	public string ConfirmationExpired(GameModel game, CultureInfo cultureInfo)
	{
		var translation = Translation(cultureInfo);
		var message     = translation.New_discarded_match;
		message += string.Format(translation.New_expired_game_Template, game.PlayerHand1.ToHistoryLink(BotName),
			game.PlayerHand2.ToHistoryLink(BotName), game.Score1, game.Score2);
		message += string.Format("\n\n{0}", translation.Confirmation_expired);
		return message;
	}
	
	/// <summary>
	/// Shared core for single-game confirmation. It collects the hands that have not confirmed yet
	/// and, when a recipient is given, narrows them to that player. If the recipient has already
	/// confirmed, the list becomes empty and the confirm request names no one.
	/// </summary>
	internal string Confirmation(PlayerHand player1, PlayerHand player2, decimal score1, decimal score2,
		bool isConfirmed1, bool isConfirmed2, bool isDiscardOnly, CultureInfo? cultureInfo, 
		string chatLanguage, out InlineKeyboardMarkup keyboard, PlayerHand? recipient = null)
	{
		var users = new List<PlayerHand>();

		if (!isConfirmed1)
		{
			users.Add(player1);
		}

		if (!isConfirmed2)
		{
			users.Add(player2);
		}

		if (recipient != null)
		{
			users = users.Where(u => u.PlayerId == recipient.PlayerId).ToList();
		}

		if (cultureInfo == null)
		{
			// The culture comes from the still-pending users, after the recipient filter, falling
			// back to the chat language.
			cultureInfo = CultureInfoHelper.GetCultureInfo(users, chatLanguage);
		}

		var allUsers = new[] { player1, player2 };

		var translation = Translation(cultureInfo);

		var message = translation.New_unconfirmed_game_Header;
		// The unconfirmed template receives RatingName as its fifth argument, {4}.
		message += string.Format(translation.New_unconfirmed_game_Template + ".\n",
			player1.ToHistoryLink(BotName) + GenerateAdditionalUsername(player1, allUsers),
			player2.ToHistoryLink(BotName) + GenerateAdditionalUsername(player2, allUsers), score1, score2,
			RatingName);

		if (allUsers.ContainsWeakHand())
		{
			message += WeakHandNote(cultureInfo);
		}

		if (isDiscardOnly)
		{
			message += translation.New_game_Discard_request;
			// Discard-only keyboard: a single button that sends "MatchDiscarded".
			keyboard = new InlineKeyboardMarkup(new InlineKeyboardButton(translation.ButtonDiscard)
				{ CallbackData = "MatchDiscarded" });
		}
		else
		{
			message += string.Format(translation.New_game_Confirm_request,
				string.Join(", ", users.Select(user => user.ToUserLink())));

			// A flat button array makes one row, with Confirm and Discard side by side.
			keyboard = new InlineKeyboardMarkup(new[]
			{
				new InlineKeyboardButton(translation.ButtonConfirm) { CallbackData = "MatchConfirmed" },
				new InlineKeyboardButton(translation.ButtonDiscard) { CallbackData = "MatchDiscarded" },
			});
		}

		return message;
	}

	/// <summary>
	/// Batch view over stored games. allUsers is deduplicated by hand id for collision checks.
	/// users holds the Player of each side that is still pending in a non-discarded game,
	/// deduplicated by player.
	/// </summary>
	public string Confirmation(IEnumerable<GameModel> games, string chatLanguage, out InlineKeyboardMarkup keyboard,
		bool noHeader = false, HandModel? recipient = null)
	{
		var  allUsers  = games.Select(g => g.PlayerHand1).Union(games.Select(g => g.PlayerHand2)).Distinct(new HandModelIdComparer());
		var  users     = games.Where(g => !g.IsDiscarded() && !g.IsConfirmed1).Select(g => g.PlayerHand1.Player).Union(games.Where(g => !g.IsDiscarded() && !g.IsConfirmed2).Select(g => g.PlayerHand2.Player)).Distinct(new PlayerModelComparer());

		if (recipient != null)
		{
			// With a recipient, the pending list shrinks to that player alone, or to nobody if
			// they have nothing pending.
			users = users.Where(p => p.Id == recipient.PlayerId).Distinct(new PlayerModelComparer());
		}

		// True only when every game is already confirmed or discarded: nothing is left to confirm.
		var allGamesSettled = games.All(g => g.IsConfirmed() || g.IsDiscarded());
		
		// Culture priority: the recipient's own language first; otherwise the pending players'
		// while anything is open; otherwise all players' once every game is settled.
		var culture = recipient != null ? CultureInfoHelper.GetCultureInfo(recipient, chatLanguage) : !allGamesSettled ? CultureInfoHelper.GetCultureInfo(users, chatLanguage) : CultureInfoHelper.GetCultureInfo(allUsers, chatLanguage);
		var translation = Translation(culture);

		var message = "";

		if (!noHeader)
		{
			// Any expired game switches the header to the confirmed form even if other games are
			// still pending.
			if (allGamesSettled || games.Any(g => g.IsExpired(_botSettings.Configuration)))
			{
				message = translation.New_confirmed_games_Header;
			}
			else
			{
				message = translation.New_unconfirmed_games_Header;
			}
		}

		// Status is checked in a fixed order: confirmed, then discarded, then expired, then
		// pending. A game matching an earlier test never reaches a later one.
		foreach (var game in games)
		{
			if (game.IsConfirmed())
			{
				message += NewConfirmedGameShort(game, culture, allUsers);
			}
			else if (game.IsDiscarded())
			{
				message += string.Format(
					translation.New_discarded_game_Template + ".\n",
					game.PlayerHand1.ToHistoryLink(BotName) + GenerateAdditionalUsername(game.PlayerHand1, allUsers),
					game.PlayerHand2.ToHistoryLink(BotName) + GenerateAdditionalUsername(game.PlayerHand2, allUsers),
					game.Score1, game.Score2);
			}
			else if (game.IsExpired(_botSettings.Configuration))
			{
				message += string.Format(
					translation.New_expired_game_Template + ".\n",
					game.PlayerHand1.ToHistoryLink(BotName) + GenerateAdditionalUsername(game.PlayerHand1, allUsers),
					game.PlayerHand2.ToHistoryLink(BotName) + GenerateAdditionalUsername(game.PlayerHand2, allUsers),
					game.Score1, game.Score2);
			}
			else
			{
				message += string.Format(
					translation.New_unconfirmed_games_Template + ".\n",
					game.PlayerHand1.ToHistoryLink(BotName) + GenerateAdditionalUsername(game.PlayerHand1, allUsers),
					game.PlayerHand2.ToHistoryLink(BotName) + GenerateAdditionalUsername(game.PlayerHand2, allUsers),
					game.Score1, game.Score2);
			}
		}

		if (games.ContainsWeakHand())
		{
			message += WeakHandNote(culture);
		}

		// Any expired game suppresses all buttons, both for a recipient and in the group view.
		var anyExpired = games.Any(g => g.IsExpired(_botSettings.Configuration));

		if (recipient != null)
		{
			// The recipient's open games are those not confirmed and not discarded. anyUnconfirmed
			// then checks the recipient's own side, choosing side 1 when their id matches
			// PlayerHand1 and side 2 otherwise.
			var unconfirmedGames = games.Where(g => !g.IsConfirmed() && !g.IsDiscarded() && (g.PlayerHand1.PlayerId == recipient.PlayerId || g.PlayerHand2.PlayerId == recipient.PlayerId));

			var anyUnconfirmed = unconfirmedGames.Any(g => g.PlayerHand1.PlayerId == recipient.PlayerId ? !g.IsConfirmed1 : !g.IsConfirmed2);

			if (anyExpired || !unconfirmedGames.Any())
			{
				keyboard = null;
			}
			else if (anyUnconfirmed)
			{
				message += string.Format(translation.New_game_Confirm_request,
					string.Join(", ", users.Select(user => user.ToUserLink())));

				keyboard = new InlineKeyboardMarkup(new[]
				{
					new[]
					{
						InlineKeyboardButton.WithCallbackData(translation.ButtonConfirmAll,
							"MatchConfirmedAll"),
					},
					new[]
					{
						InlineKeyboardButton.WithCallbackData(translation.ButtonDiscardAll,
							"MatchDiscardedAll"),
					}
				});
			}
			else
			{
				// The recipient has confirmed all of their own sides but the games are still open,
				// so only discard-all is offered.
				message += translation.New_game_Discard_request;
				keyboard = new InlineKeyboardMarkup(new[]
				{
					new[]
					{
						InlineKeyboardButton.WithCallbackData(translation.ButtonDiscardAll,
							"MatchDiscardedAll")
					}
				});
			}
		}
		else if (!allGamesSettled && !anyExpired)
		{
			// Group view with open, unexpired games: the pending players are named and both batch
			// buttons are laid out in separate rows.
			message += string.Format(translation.New_game_Confirm_request,
				string.Join(", ", users.Select(user => user.ToUserLink())));

			keyboard = new InlineKeyboardMarkup(new[]
			{
				new[]
				{
					InlineKeyboardButton.WithCallbackData(translation.ButtonConfirmAll, "MatchConfirmedAll")
				},
				new[]
				{
					InlineKeyboardButton.WithCallbackData(translation.ButtonDiscardAll, "MatchDiscardedAll")
				}
			});
		}
		else
		{
			keyboard = null;
		}

		return message;
	}

	/// <summary>
	/// Batch view over unsaved commands; any incomplete command makes it throw. Distinct here uses
	/// PlayerHand's own equality, not an id comparer.
	/// </summary>
	public string Confirmation(IEnumerable<NewCommandData> commands, string chatLanguage, out InlineKeyboardMarkup keyboard, PlayerHand? recipient = null)
	{
		if (commands.Any(c => !c.IsFull()))
		{
			throw new ArgumentNullException(nameof(commands));
		}
		
		var users = commands.Select(g => g.Hand1).Union(commands.Select(g => g.Hand2)).Distinct();

		CultureInfo culture;
		string message;
		
		if (recipient != null)
		{
			culture = CultureInfoHelper.GetCultureInfo(recipient, chatLanguage);

			message = Translation(culture).New_unconfirmed_games_Header;
		}
		else
		{
			culture = CultureInfoHelper.GetCultureInfo(chatLanguage);

			// Without a recipient, a shared language is used when every hand has the same code.
			// For example, codes "en", "en" and "de" give two distinct values, so the chat
			// language is kept. An empty command list passes null here.
			var languages = commands.Select(cmd => cmd.Hand1.LanguageCode).Union(commands.Select(cmd => cmd.Hand2.LanguageCode)).Distinct();

			if (languages.Count() <= 1)
			{
				culture = CultureInfoHelper.GetCultureInfo(languages.FirstOrDefault());
			}
			
			message = Translation(culture).New_unconfirmed_games_Header;
		}

		foreach (var command in commands)
		{
			message += string.Format(
				Translation(culture).New_unconfirmed_games_Template + ".\n",
				command.Hand1.ToHistoryLink(BotName) + GenerateAdditionalUsername(command.Hand1, users),
				command.Hand2.ToHistoryLink(BotName) + GenerateAdditionalUsername(command.Hand2, users),
				command.Score1, command.Score2);
		}

		if (commands.ContainsWeakHand())
		{
			message += WeakHandNote(culture);
		}
		
		// A recipient with no pending side of their own, including one who appears in no command,
		// gets only discard-all, and the method returns early.
		if (recipient != null && !commands.Where(cmd => cmd.Hand1.PlayerId == recipient.PlayerId || cmd.Hand2.PlayerId == recipient.PlayerId).Any(cmd => recipient.PlayerId == cmd.Hand1.PlayerId ? !cmd.IsConfirmed1 : !cmd.IsConfirmed2))
		{
			message += Translation(culture).New_game_Discard_request;

			keyboard = new InlineKeyboardMarkup(new[]
			{
				new[]
				{
					InlineKeyboardButton.WithCallbackData(Translation(culture).ButtonDiscardAll,
						"MatchDiscardedAll")
				}
			});
			
			return message;
		}

		// With a recipient, only that player's link is listed, once. Otherwise every unconfirmed
		// hand's link is listed, deduplicated by the link string itself.
		var confirmPlayers = recipient != null ? commands.Where(cmd => cmd.Hand1.PlayerId == recipient.PlayerId || cmd.Hand2.PlayerId == recipient.PlayerId).Where(cmd => recipient.PlayerId == cmd.Hand1.PlayerId ? !cmd.IsConfirmed1 : !cmd.IsConfirmed2).Select(cmd => (recipient.PlayerId == cmd.Hand1.PlayerId ? cmd.Hand1 : cmd.Hand2).ToUserLink(null, false))
			.Distinct() : commands.Where(cmd => !cmd.IsConfirmed1).Select(cmd => cmd.Hand1.ToUserLink(null, false))
			.Union(commands.Where(cmd => !cmd.IsConfirmed2).Select(cmd => cmd.Hand2.ToUserLink(null, false)))
			.Distinct();
		
		message += string.Format(Translation(culture).New_game_Confirm_request, string.Join(", ", confirmPlayers));

		keyboard = new InlineKeyboardMarkup(new[]
		{
			new[]
			{
				InlineKeyboardButton.WithCallbackData(Translation(culture).ButtonConfirmAll, "MatchConfirmedAll")
			},
			new[]
			{
				InlineKeyboardButton.WithCallbackData(Translation(culture).ButtonDiscardAll, "MatchDiscardedAll")
			}
		});

		return message;
	}

	/// <summary>
	/// Congratulates a newly qualified player, showing their history link and their current Rating
	/// in the player's or chat culture.
	/// </summary>
	public string QualificationCongrats(HandModel player, string chatLanguage)
	{
		return string.Format(Translation(CultureInfoHelper.GetCultureInfo(player, chatLanguage)).Qualification_congrats, player.ToHistoryLink(BotName), player.Rating);
	}
}
