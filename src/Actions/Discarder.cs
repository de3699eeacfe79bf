using System.Net;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Commands.Models;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Dialogs;
using ALDENO.Extensions;
using ALDENO.Services;
using ALDENO.Types;

namespace ALDENO.Actions;

/// <summary>
/// The selection of games to withdraw, shared by discard and revert: the message with a button per
/// game, the ticking of a game, and the redraw of the message that shows the games.
/// </summary>
public class Discarder(ILogger<Discarder> logger, Dialog dialog, IGameRepository gameRepository, GameMessageGenerator messageGenerator)
{
    /// <summary>
    /// A selection of the games, none ticked yet, opened by the player about the message.
    /// </summary>
    public DiscardCommandData CreateDiscardingDialog(IEnumerable<GameModel> games, PlayerModel player, TranslationBase translation, Message message) =>
        new()
        {
            Games = games.ToDictionary(g => g.Id, g => (GameLine(g), false)),
            InitiatorId = player.TelegramUserId ?? 0,
            OriginalIds = message.GetTelegramIds(),
        };

    private static string GameLine(GameModel game) =>
        $"{game.PlayerHand1.Player?.GetDisplayName() ?? game.PlayerHand1.Name} – {game.PlayerHand2.Player?.GetDisplayName() ?? game.PlayerHand2.Name} {game.Score1:0.#}:{game.Score2:0.#}";

    /// <summary>
    /// The prompt and its keyboard: a button per game that ticks it, then the buttons that apply
    /// the selection, all the games, and the whole tournament when there is one.
    /// </summary>
    public (string, InlineKeyboardMarkup) GenerateSelectMessage(DiscardCommandData command, PlayerModel player, string selectCallback,
        string confirmCallback, string allCallback, TranslationBase translation, string? tournamentCallback = null, string? tournamentName = null)
    {
        var rows = command.Games
            .Select(g => new[] { InlineKeyboardButton.WithCallbackData($"{(g.Value.isSelected ? translation.IconSelected : "")}{g.Value.text}", $"{selectCallback}_{g.Key}") })
            .ToList();
        rows.Add([
            InlineKeyboardButton.WithCallbackData(translation.Discarder_button_done, confirmCallback),
            InlineKeyboardButton.WithCallbackData(translation.Discarder_button_all, allCallback),
        ]);
        if (tournamentCallback != null)
        {
            rows.Add([InlineKeyboardButton.WithCallbackData(string.Format(translation.Discarder_button_tournament, tournamentName), tournamentCallback)]);
        }

        return (string.Format(translation.Discarder_select_prompt, player.ToUserLink()), new InlineKeyboardMarkup(rows));
    }

    /// <summary>
    /// The prompt for an imported tournament whose games are no longer in the chat, with the one
    /// button that reverts it whole.
    /// </summary>
    public (string, InlineKeyboardMarkup) GenerateTournamentOnlyMessage(PlayerModel player, TranslationBase translation, string tournamentCallback, string tournamentName) =>
        (string.Format(translation.Discarder_tournament_prompt, player.ToUserLink(), WebUtility.HtmlEncode(tournamentName)),
            new InlineKeyboardMarkup(InlineKeyboardButton.WithCallbackData(string.Format(translation.Discarder_button_tournament, tournamentName), tournamentCallback)));

    /// <summary>
    /// Ticks or unticks the game of the pressed button and redraws the keyboard; only the player
    /// who opened the selection may do so.
    /// </summary>
    public async Task SelectGameAsync(ITelegramBotClient botClient, CallbackQuery callbackQuery, PlayerModel player, TranslationBase translation,
        string selectCallback, string confirmCallback, string allCallback, CancellationToken cancellationToken,
        string? tournamentCallback = null, string? tournamentName = null)
    {
        var ids = callbackQuery.Message!.GetTelegramIds();
        var command = await dialog.LoadCommandAsync(ids, player.Id) as DiscardCommandData;
        if (command == null || command.InitiatorId != callbackQuery.From.Id ||
            !int.TryParse(callbackQuery.Data?[(selectCallback.Length + 1)..], out var gameId) || !command.Games.TryGetValue(gameId, out var game))
        {
            logger.LogWarning("Unexpected selection {Data} in {Ids} by {UserId}.", callbackQuery.Data, ids, callbackQuery.From.Id);
            await botClient.SafeAnswerCallbackQuery(logger, callbackQuery.Id, translation.Dialog_wrong_user, true, cancellationToken: cancellationToken);
            return;
        }

        command.Games[gameId] = (game.text, !game.isSelected);
        await dialog.UpdateAsync(ids, ids.MessageId, command, player.Id);
        var (text, keyboard) = GenerateSelectMessage(command, player, selectCallback, confirmCallback, allCallback, translation, tournamentCallback, tournamentName);
        await botClient.SafeEditMessageText(logger, ids.ChatId, ids.MessageId!.Value, text, ParseMode.Html, keyboard, LinkPreviewOptions.Disabled, cancellationToken);
        await botClient.SafeAnswerCallbackQuery(logger, callbackQuery.Id, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Redraws the message that shows the games with their current state.
    /// </summary>
    public async Task UpdateGamesMessageAsync(ITelegramBotClient botClient, TelegramIds chatIds, string chatLanguage, CancellationToken cancellationToken)
    {
        var games = await gameRepository.GetAllGamesAsync(chatIds);
        if (games.Count == 0 || chatIds.MessageId is not { } messageId)
        {
            return;
        }

        var text = messageGenerator.Confirmation(games, chatLanguage, out var keyboard);
        await botClient.SafeEditMessageText(logger, chatIds.ChatId, messageId, text, ParseMode.Html, keyboard, LinkPreviewOptions.Disabled, cancellationToken);
    }
}
