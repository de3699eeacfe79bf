using ALDENO.Configuration;
using ALDENO.Translations;
using ALDENO.Types;

namespace ALDENO.Core;

/// <summary>
/// The settings of this bot instance, read from the BotSettings section, with the
/// AldenoConfiguration section as <see cref="Configuration"/>.
/// </summary>
public class BotSettings
{
    /// <summary>The Bot API token.</summary>
    public string Token { get; init; } = string.Empty;
    /// <summary>The Bot API server's address.</summary>
    public string BaseUrl { get; init; } = string.Empty;
    /// <summary>Seconds a Bot API request may take, long polls included.</summary>
    public int RequestTimeoutSeconds { get; init; } = 100;
    public BotType Type { get; init; }
    /// <summary>The bot's username.</summary>
    public string Name { get; init; } = string.Empty;
    /// <summary>The hand types whose ratings this bot keeps.</summary>
    public List<HandType> RatingSet { get; init; } = [];
    public AldenoConfiguration Configuration { get; set; } = new();

    /// <summary>
    /// The name of the rating, shown after the number in member tags.
    /// </summary>
    public string RatingName(TranslationBase translation) => Type.ToString();

    /// <summary>
    /// The bot's full name in the translation's language.
    /// </summary>
    public string BotFullName(TranslationBase translation) =>
        CommandDescription.ResourceManager.GetString("Bot Name", translation.CultureInfo) ?? Name;
}
