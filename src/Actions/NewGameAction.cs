/*
 * Registers game results posted in a group chat. A full command is checked by
 * RegisterNewGameWithStatusAsync for the same player on both sides, a valid score and the daily
 * limit, then stored as an unconfirmed game. A confirmation card is posted and its message id is
 * saved on the game. The batch path registers each command, posts one shared card and gathers
 * every problem into a single reply. A command without a score goes to DialogAsync, which asks for
 * the score and, once a reply to that question holds one, calls RegisterNewGameAsync again;
 * removing the question is deferred for the command to await.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Models;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Dialogs;
using ALDENO.Extensions;
using ALDENO.Services;
using ALDENO.Types;

namespace ALDENO.Actions;

/// <summary>
/// Registers game results posted in a group: a single result gets its own card, several results
/// of one message share a card; a result without its score is completed through a dialog.
/// </summary>
public partial class NewGameAction(
    ILogger<NewGameAction> logger,
    IDbService database,
    BotSettings botSettings,
    ITelegramBotClient botClient,
    IGameRepository gameRepository,
    IChatService chatService,
    GameMessageGenerator messageGenerator,
    Dialog dialog) : ActionsBase(logger, database, botSettings), INewGameAction
{
    /// <summary>
    /// A score, the sender's or first named player's games first: "3:1", "3-1", "2.5:0.5".
    /// </summary>
    [GeneratedRegex(@"(?<!\d)(\d{1,3}(?:[.,]5)?)\s*[:\-–]\s*(\d{1,3}(?:[.,]5)?)(?!\d)")]
    private static partial Regex ScoreRegex();

    public List<string> HandTypeSwitches { get; } = ["#weak"];

    /// <summary>
    /// Fills the translated instruction with the switches joined by ", "; with the default list
    /// that is just "#weak".
    /// </summary>
    public string GenerateChangeRatingTypeInstruction() =>
        string.Format(Translation().New_game_change_rating_type_instruction, string.Join(", ", HandTypeSwitches));

    /// <summary>
    /// Reads the score from the text; false when it holds none.
    /// </summary>
    public static bool TryParseScore(string? text, out decimal score1, out decimal score2)
    {
        // Both outs must be set even when nothing matches, so a text without a score leaves 0 and
        // 0.
        score1 = score2 = 0;
        // The lookarounds keep a score from being cut out of a longer number: "1234:1" doesn't
        // match, while "won 3-1" gives groups "3" and "1".
        var match = ScoreRegex().Match(text ?? string.Empty);
        // The comma is swapped for a dot and parsed with the invariant culture, so "2,5:0,5" and
        // "2.5:0.5" both give 2.5 and 0.5 whatever the current culture.
        return match.Success &&
               decimal.TryParse(match.Groups[1].Value.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture, out score1) &&
               decimal.TryParse(match.Groups[2].Value.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture, out score2);
    }

    public async Task RegisterNewGameAsync(Message message, NewCommandData command, CancellationToken cancellationToken)
    {
        // Private chats get a help text and nothing is stored.
        if (message.Chat.Type == ChatType.Private)
        {
            await botClient.RespondInChat(message, Translation().Help_no_PM_registration, cancellationToken: cancellationToken);
            return;
        }

        // A command that isn't full yet is completed through the dialog instead of being
        // registered.
        if (!command.IsFull())
        {
            await DialogAsync(message, command, cancellationToken);
            return;
        }

        var ids = message.GetTelegramIds();
        var (game, status) = await RegisterNewGameWithStatusAsync(command, ids, cancellationToken);
        // The reply explains the refusal and no card is posted.
        if (status != GameRegistrationStatus.Registered)
        {
            await botClient.RespondInChat(message, StatusText(command, status), cancellationToken: cancellationToken);
            return;
        }

        // The card is written in the chat's language, not the sender's.
        var chatLanguage = await chatService.GetChatLanguage(message.Chat.Id);
        var card = messageGenerator.Confirmation(game, null, chatLanguage, out var keyboard);
        var sent = await botClient.RespondInChat(ids, card, keyboard, cancellationToken);
        // Links the game to its card by saving the card's message id.
        await gameRepository.UpdateGameMessageIdAsync(game.Id, sent.Id);
    }

    /// <summary>
    /// The game is stored without chat ids and comes back null when registration is refused.
    /// </summary>
    public async Task<GameModel> RegisterNewGameAsync(NewCommandData command, CancellationToken cancellationToken) =>
        (await RegisterNewGameWithStatusAsync(command, cancellationToken)).game;

    public Task<(GameModel game, GameRegistrationStatus status)> RegisterNewGameWithStatusAsync(NewCommandData command, CancellationToken cancellationToken) =>
        RegisterNewGameWithStatusAsync(command, null, cancellationToken);

    /// <summary>
    /// Checks the result and stores it as an unconfirmed game at the ids; the game is null when
    /// the status is not Registered.
    /// </summary>
    private async Task<(GameModel game, GameRegistrationStatus status)> RegisterNewGameWithStatusAsync(NewCommandData command, TelegramIds? ids,
        CancellationToken cancellationToken)
    {
        var configuration = _botSettings.Configuration;
        // Both hands of one player are refused before any database call, even with different hand
        // types.
        if (command.Hand1!.PlayerId == command.Hand2!.PlayerId)
        {
            return (null!, GameRegistrationStatus.SamePlayer);
        }

        var (score1, score2) = (command.Score1!.Value, command.Score2!.Value);
        // With a maximum of 5, the scores 6:0 and 0:0 (zero sum) are refused, while 0:0.5 passes.
        if (score1 < 0 || score2 < 0 || score1 + score2 == 0 || score1 > configuration.MaxAllowedScore || score2 > configuration.MaxAllowedScore)
        {
            return (null!, GameRegistrationStatus.InvalidScore);
        }

        // Hands are fetched or created before the limit check, so they exist even when the game is
        // then refused.
        var hand1 = await _database.GetOrCreatePlayerHandAsync(command.Hand1.PlayerId, command.Hand1.HandType, cancellationToken);
        var hand2 = await _database.GetOrCreatePlayerHandAsync(command.Hand2.PlayerId, command.Hand2.HandType, cancellationToken);
        // Any non-null result means the limit is reached; the value itself isn't used here.
        if (await gameRepository.ValidateGamesLimitAsync(hand1.Id, hand2.Id, score1, score2) != null)
        {
            return (null!, GameRegistrationStatus.DailyLimitExceeded);
        }

        // The per-side confirmation flags of the command are stored with the game.
        var game = await gameRepository.RegisterNewUnconfirmedGameAsync(hand1, hand2, score1, score2,
            command.IsConfirmed1, command.IsConfirmed2, ids);
        logger.LogInformation("Game {Game} registered.", game);
        return (game, GameRegistrationStatus.Registered);
    }

    private string StatusText(NewCommandData command, GameRegistrationStatus status)
    {
        var translation = Translation();
        // A status with no case here gives an empty text.
        return status switch
        {
            GameRegistrationStatus.SamePlayer => string.Format(translation.New_game_error_same_player, command.Hand1!.ToUserLink()),
            GameRegistrationStatus.InvalidScore => string.Format(translation.New_game_error_score, command.Score1, command.Score2,
                _botSettings.Configuration.MaxAllowedScore),
            GameRegistrationStatus.DailyLimitExceeded => string.Format(translation.New_game_error_daily_limit,
                command.Hand1!.ToUserLink(), command.Hand2!.ToUserLink()),
            _ => string.Empty,
        };
    }

    public async Task RegisterNewGamesAsync(Message message, List<NewCommandData> commands, List<string> failedCommands, CancellationToken cancellationToken)
    {
        if (message.Chat.Type == ChatType.Private)
        {
            await botClient.RespondInChat(message, Translation().Help_no_PM_registration, cancellationToken: cancellationToken);
            return;
        }

        var ids = message.GetTelegramIds();
        var batch = await RegisterNewGamesAsync(ids, commands, cancellationToken);
        // Only the registered entries carry a game.
        var games = batch.Where(b => b.Game != null).Select(b => b.Game!).ToList();
        if (games.Count > 0)
        {
            var chatLanguage = await chatService.GetChatLanguage(message.Chat.Id);
            // The one card lists every game the repository holds for these ids, including the ones
            // just stored.
            var card = messageGenerator.Confirmation(await gameRepository.GetAllGamesAsync(ids), chatLanguage, out var keyboard);
            var sent = await botClient.RespondInChat(ids, card, keyboard, cancellationToken);
            foreach (var game in games)
            {
                // Every new game of the batch points at the same shared card.
                await gameRepository.UpdateGameMessageIdAsync(game.Id, sent.Id);
            }
        }

        // A full command that failed is explained by its status; an incomplete one is named only
        // by its second hand, because its InvalidScore status would cite scores it doesn't have.
        var problems = batch.Where(b => b.Status != GameRegistrationStatus.Registered)
            .Select(b => b.Command.IsFull() ? StatusText(b.Command, b.Status) : WebUtility.HtmlEncode(b.Command.Hand2?.Name ?? string.Empty))
            .ToList();
        if (failedCommands.Count > 0)
        {
            // The lines that couldn't be read as results are HTML-encoded and quoted as one block.
            problems.Add(string.Format(Translation().New_game_failed_lines, WebUtility.HtmlEncode(string.Join("\n", failedCommands))));
        }

        if (problems.Count > 0)
        {
            // All problems go out in one reply, one per line.
            await botClient.RespondInChat(message, string.Join("\n", problems), cancellationToken: cancellationToken);
        }
    }

    public async Task<List<GameBatchEntity>> RegisterNewGamesAsync(TelegramIds targetChatIds, List<NewCommandData> commands, CancellationToken cancellationToken)
    {
        var results = new List<GameBatchEntity>();
        foreach (var command in commands)
        {
            // Within a batch an incomplete command isn't asked about: it is marked InvalidScore
            // with no game.
            if (!command.IsFull())
            {
                results.Add(new GameBatchEntity(command, null, GameRegistrationStatus.InvalidScore));
                continue;
            }

            var (game, status) = await RegisterNewGameWithStatusAsync(command, targetChatIds, cancellationToken);
            results.Add(new GameBatchEntity(command, game, status));
        }

        return results;
    }

    /// <summary>
    /// An answer to the bot's question completes the result with the score it holds and registers
    /// it; otherwise the bot asks for the score in reply to the message.
    /// </summary>
    public async Task DialogAsync(Message message, NewCommandData command, CancellationToken cancellationToken)
    {
        // The sender's player record, created if new, owns the dialog state.
        var player = await message.From!.GetOrCreatePlayerAsync(_database, message.Chat.Id, cancellationToken);
        var question = message.GetReplyToMessage();
        // Only a reply to a message sent by this bot counts as an answer to its question.
        var answering = question?.From?.Id == botClient.BotId;
        // A reply without a readable score falls through and is asked again.
        if (answering && TryParseScore(message.Text, out var score1, out var score2))
        {
            command.Score1 = score1;
            command.Score2 = score2;
            await dialog.CompleteAsync(question!.GetTelegramIds(), message.Id, command, player.Id);
            // Removing the question is deferred; the command awaits it through WhenDeferredAsync,
            // which logs a failure.
            AddDeferred(botClient.TryRemoveMessage(logger, question, cancellationToken));
            // Goes through the full path again, so the chat check and the same validation apply to
            // the completed command.
            await RegisterNewGameAsync(message, command, cancellationToken);
            return;
        }

        // "3:1" is passed with the question as the sample answer.
        var text = string.Format(Translation().New_game_ask_score, player.ToUserLink(), command.Hand2?.ToUserLink()) + Translation().Dialog_cancel_advice;
        var prompt = await botClient.RespondInChat(message.GetTelegramIds(), text, "3:1", cancellationToken);
        // The state is kept under the question's ids when the user was answering, otherwise under
        // the user's message, and continues at the new prompt.
        await dialog.UpdateAsync(answering ? question!.GetTelegramIds() : message.GetTelegramIds(), prompt.Id, command, player.Id);
    }
}
