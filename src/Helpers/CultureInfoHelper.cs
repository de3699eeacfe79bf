using System.Globalization;
using ALDENO.Configuration;
using ALDENO.DataProviders.Models;
using ALDENO.Translations;
using ALDENO.Types;

namespace ALDENO.Helpers;

/// <summary>
/// Picks the language of a reply: the language a player chose, else the chat's, else the one of
/// the player's Telegram client, else the default.
/// </summary>
public static class CultureInfoHelper
{
    /// <summary>
    /// The culture of a supported language code; the default language for any other.
    /// </summary>
    public static CultureInfo GetCultureInfo(string? language)
    {
        var code = language?.Split('-', '_')[0].ToLowerInvariant();
        return CultureInfo.GetCultureInfo(Enum.TryParse<LanguageCode>(code, out var supported) && Enum.IsDefined(supported)
            ? supported.ToString()
            : AldenoConfiguration.LanguageCode);
    }

    public static CultureInfo GetCultureInfo(PlayerModel? player, string? chatLanguage = null) =>
        GetCultureInfo(player?.LanguageCode ?? chatLanguage ?? player?.TelegramLanguageCode);

    public static CultureInfo GetCultureInfo(HandModel? hand, string? chatLanguage = null) =>
        GetCultureInfo(hand?.Player, chatLanguage);

    public static CultureInfo GetCultureInfo(PlayerHand? player, string? chatLanguage) =>
        GetCultureInfo(chatLanguage ?? player?.LanguageCode);

    /// <summary>
    /// Several players read the message: the chat's language, else the first player's.
    /// </summary>
    public static CultureInfo GetCultureInfo(IEnumerable<PlayerHand> players, string? chatLanguage) =>
        GetCultureInfo(chatLanguage ?? players.Select(p => p.LanguageCode).FirstOrDefault(l => l != null));

    /// <summary>
    /// Several stored players read the message: the chat's language, else the first player's.
    /// </summary>
    public static CultureInfo GetCultureInfo(IEnumerable<PlayerModel> players, string? chatLanguage) =>
        GetCultureInfo(chatLanguage ?? players.Select(p => p.LanguageCode ?? p.TelegramLanguageCode).FirstOrDefault(l => l != null));

    public static CultureInfo GetCultureInfo(IEnumerable<HandModel> hands, string? chatLanguage) =>
        GetCultureInfo(hands.Select(h => h.Player), chatLanguage);

    /// <summary>
    /// A game card: the chat's language, else the first player's.
    /// </summary>
    public static CultureInfo GetCultureInfo(GameModel game, string? chatLanguage) =>
        GetCultureInfo(game.PlayerHand1?.Player, chatLanguage ?? game.Chat?.LanguageCode);
}
