namespace ALDENO.Translations;

/// <summary>
/// Languages the bot speaks, by their two-letter code.
/// </summary>
public enum LanguageCode
{
    en,
    ru,
    ar,
    pl,
    ka,
}
