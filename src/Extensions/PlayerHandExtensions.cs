using System.Globalization;
using ALDENO.Helpers;
using ALDENO.Types;

namespace ALDENO.Extensions;

/// <summary>
/// Names, links and language of a player read from a message.
/// </summary>
public static class PlayerHandExtensions
{
    public static string ToHistoryLink(this PlayerHand player, string botName) =>
        player.PlayerId > 0 ? LinkHelper.HistoryLink(botName, player.PlayerId, player.Name) : player.ToUserLink();

    /// <summary>
    /// A mention of the player; without <paramref name="mention"/>, a link to the player's games
    /// in the bot when its name is given, else the plain name.
    /// </summary>
    public static string ToUserLink(this PlayerHand player, string? botName = null, bool mention = true) =>
        mention ? LinkHelper.UserLink(player.TelegramUserId, player.TelegramUsername, player.Name)
        : botName != null ? player.ToHistoryLink(botName) : System.Net.WebUtility.HtmlEncode(player.Name);

    public static CultureInfo GetCultureInfo(this PlayerHand player, string? chatLanguage) =>
        CultureInfoHelper.GetCultureInfo(player, chatLanguage);
}
