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

    public static string ToUserLink(this PlayerHand player) =>
        LinkHelper.UserLink(player.TelegramUserId, player.TelegramUsername, player.Name);

    public static CultureInfo GetCultureInfo(this PlayerHand player, string? chatLanguage) =>
        CultureInfoHelper.GetCultureInfo(player, chatLanguage);
}
