using System.Globalization;
using System.Net;
using ALDENO.DataProviders.Models;
using ALDENO.Helpers;

namespace ALDENO.Extensions;

/// <summary>
/// Names, links, languages and comparison of players.
/// </summary>
public static class PlayerModelExtensions
{
    /// <summary>
    /// The same stored player, or the same Telegram user.
    /// </summary>
    public static bool SimilarTo(this PlayerModel player, PlayerModel? other) =>
        other != null &&
        ((player.Id > 0 && player.Id == other.Id) ||
         (player.TelegramUserId != null && player.TelegramUserId == other.TelegramUserId));

    /// <summary>
    /// The name shown for the player: the chosen one, the external rating's when the player asked
    /// for it, else the Telegram name.
    /// </summary>
    public static string GetDisplayName(this PlayerModel player) =>
        player.CustomName ?? (player.UseRttfName && player.RttfUsername != null ? player.RttfUsername : player.Name);

    /// <summary>
    /// An HTML mention of the player.
    /// </summary>
    public static string ToUserLink(this PlayerModel player) =>
        LinkHelper.UserLink(player.TelegramUserId, player.TelegramUsername, player.GetDisplayName());

    /// <summary>
    /// An HTML mention of the player that shows the name.
    /// </summary>
    public static string ToUserLink(this PlayerModel player, string name) =>
        LinkHelper.UserLink(player.TelegramUserId, player.TelegramUsername, name);

    public static CultureInfo GetCultureInfo(this PlayerModel player, string? chatLanguage = null) =>
        CultureInfoHelper.GetCultureInfo(player, chatLanguage);

    /// <summary>
    /// The texts in the player's language.
    /// </summary>
    public static TranslationBase GetTranslation(this PlayerModel player) =>
        Helper.GetTranslation(player.GetCultureInfo());
}

/// <summary>
/// HTML links to players.
/// </summary>
internal static class LinkHelper
{
    /// <summary>
    /// A mention by id, else a link to the username, else the plain name.
    /// </summary>
    public static string UserLink(long? telegramUserId, string? telegramUsername, string name)
    {
        var text = WebUtility.HtmlEncode(name);
        if (telegramUserId is { } id)
        {
            return $"<a href=\"tg://user?id={id}\">{text}</a>";
        }

        return telegramUsername != null ? $"<a href=\"https://t.me/{telegramUsername}\">{text}</a>" : text;
    }

    /// <summary>
    /// A link that opens the player's games in the bot.
    /// </summary>
    public static string HistoryLink(string botName, int playerId, string name) =>
        $"<a href=\"https://t.me/{botName}?start=history_{playerId}\">{WebUtility.HtmlEncode(name)}</a>";
}
