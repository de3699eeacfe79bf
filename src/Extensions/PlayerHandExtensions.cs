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
    /// A mention of the player, or without <paramref name="mention"/> the plain name; a mention
    /// reads the same in any forum topic.
    /// </summary>
    public static string ToUserLink(this PlayerHand player, int? topicId = null, bool mention = true) =>
        mention ? LinkHelper.UserLink(player.TelegramUserId, player.TelegramUsername, player.Name) : System.Net.WebUtility.HtmlEncode(player.Name);

    public static CultureInfo GetCultureInfo(this PlayerHand player, string? chatLanguage) =>
        CultureInfoHelper.GetCultureInfo(player, chatLanguage);
}
