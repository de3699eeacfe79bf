/*
 * Turns LanguageCode values into display names read from a TranslationBase, either in one given
 * translation or with each language named in its own culture. GetNames and GetNativeNames both
 * walk every enum member through GetName, so an enum member with no switch arm makes them throw
 * NotImplementedException.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using ALDENO.Translations.Models;


namespace ALDENO.Translations;

public static class SupportedLanguages
{
    public static string GetName(LanguageCode language, TranslationBase translation)
    {
        return language switch
        {
            LanguageCode.en => translation.Language_En,
            LanguageCode.ru => translation.Language_Ru,
            LanguageCode.ar => translation.Language_Ar,
            LanguageCode.pl => translation.Language_Pl,
            LanguageCode.ka => translation.Language_Ka,

            _ => throw new NotImplementedException(),
        };
    }

    public static Dictionary<LanguageCode, string> GetNames(TranslationBase translation)
    {
        Dictionary<LanguageCode, string> result = [];

        // Each enum name is parsed back to its value, so two names sharing one value would make
        // Add throw on the duplicate key.
        foreach (string lang in Enum.GetNames(typeof(LanguageCode)))
        {
            LanguageCode code = Enum.Parse<LanguageCode>(lang);
            result.Add(code, GetName(code, translation));
        }

        return result;
    }

    public static string GetNativeName(LanguageCode language)
    {
        // The enum member's text is used as the culture name, so LanguageCode.ru gives culture
        // "ru". An unknown name makes GetCultureInfo throw.
        var translation = new TranslationBase() { CultureInfo = CultureInfo.GetCultureInfo(language.ToString()) };
        return GetName(language, translation);
    }

    public static Dictionary<LanguageCode, string> GetNativeNames()
    {
        Dictionary<LanguageCode, string> result = [];

        foreach (LanguageCode language in Enum.GetValues<LanguageCode>())
        {
            result.Add(language, GetNativeName(language));
        }

        return result;
    }
}
