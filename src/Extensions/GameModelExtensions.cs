using System.Globalization;
using ALDENO.Commands.Models;
using ALDENO.Configuration;
using ALDENO.DataProviders.Models;
using ALDENO.Helpers;
using ALDENO.Types;
using Microsoft.EntityFrameworkCore;

namespace ALDENO.Extensions;

/// <summary>
/// States of a game and lookups of games by their message.
/// </summary>
public static class GameModelExtensions
{
    /// <summary>
    /// Both sides have confirmed.
    /// </summary>
    public static bool IsConfirmed(this GameModel game) => game.IsConfirmed1 && game.IsConfirmed2;

    /// <summary>
    /// Somebody discarded the game.
    /// </summary>
    public static bool IsDiscarded(this GameModel game) => game.DiscardedById != null;

    /// <summary>
    /// Games of the chat message, or of the private message sent to a player in its place.
    /// </summary>
    public static IQueryable<GameModel> With(this IQueryable<GameModel> games, TelegramIds ids) =>
        games.Where(g =>
            (g.Chat != null && g.Chat.TelegramChatId == ids.ChatId && g.TelegramMessageId == ids.MessageId) ||
            (g.PlayerHand1.Player.TelegramUserId == ids.ChatId && g.Player1MessageId == ids.MessageId) ||
            (g.PlayerHand2.Player.TelegramUserId == ids.ChatId && g.Player2MessageId == ids.MessageId));

    /// <summary>
    /// The first game of the message, or null.
    /// </summary>
    public static GameModel? FirstOrDefault(this IQueryable<GameModel> games, TelegramIds ids) =>
        games.With(ids).FirstOrDefault();

    /// <summary>
    /// The only game of the message, or null.
    /// </summary>
    public static Task<GameModel?> SingleOrDefaultAsync(this IQueryable<GameModel> games, TelegramIds ids, CancellationToken cancellationToken = default) =>
        games.With(ids).SingleOrDefaultAsync(cancellationToken);

    /// <summary>
    /// The language of the game's card.
    /// </summary>
    public static CultureInfo GetCultureInfo(this GameModel game, string? chatLanguage) =>
        CultureInfoHelper.GetCultureInfo(game, chatLanguage);

    /// <summary>
    /// The game is still waiting for a confirmation and its time to confirm is over.
    /// </summary>
    public static bool IsExpired(this GameModel game, AldenoConfiguration configuration) =>
        !game.IsConfirmed() && !game.IsDiscarded() && DateTime.UtcNow - game.SubmitDate > configuration.ConfirmTimeout;

    /// <summary>
    /// One of the players played with the weak hand.
    /// </summary>
    public static bool ContainsWeakHand(this GameModel game) =>
        game.PlayerHand1?.HandType == HandType.Weak || game.PlayerHand2?.HandType == HandType.Weak;

    public static bool ContainsWeakHand(this IEnumerable<GameModel> games) => games.Any(g => g.ContainsWeakHand());

    public static bool ContainsWeakHand(this IEnumerable<PlayerHand> players) => players.Any(p => p.HandType == HandType.Weak);

    public static bool ContainsWeakHand(this IEnumerable<NewCommandData> commands) =>
        commands.Any(c => c.Hand1?.HandType == HandType.Weak || c.Hand2?.HandType == HandType.Weak);
}
