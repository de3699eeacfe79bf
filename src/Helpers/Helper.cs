using System.Globalization;
using ALDENO.DataProviders.Models;

namespace ALDENO.Helpers;

/// <summary>
/// Shared helpers for links, images and translations.
/// </summary>
public static class Helper
{
    /// <summary>
    /// The texts in the culture's language.
    /// </summary>
    public static TranslationBase GetTranslation(CultureInfo? culture) =>
        new() { CultureInfo = culture ?? CultureInfoHelper.GetCultureInfo((string?)null) };

    /// <summary>
    /// The bytes of an image embedded in the program under the resource name.
    /// </summary>
    public static byte[] GetEmbeddedImage(string resourceName)
    {
        var assembly = typeof(Helper).Assembly;
        var name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"Embedded image {resourceName} was not found.");
        using var stream = assembly.GetManifestResourceStream(name)!;
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// The hand's rating with the change a game made, e.g. "1012 (+12)"; short leaves out the
    /// space.
    /// </summary>
    public static string FormatPlayerRating(HandModel hand, int ratingDelta, bool isShort = false) =>
        $"{hand.Rating}{(isShort ? "" : " ")}({ratingDelta:+0;-0;0})";
}
