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
    /// Reads button data written as "{prefix}_{id}_{value}", e.g. "UseRTTFName_42_True" or
    /// "SelectProfileLanguage_42_ru"; an enum value is read by its name. False when the data has
    /// another prefix or form.
    /// </summary>
    public static bool TryParseCallbackLink<T>(string? data, string prefix, out int id, out T value)
    {
        id = 0;
        value = default!;
        if (data == null || !data.StartsWith(prefix + "_", StringComparison.Ordinal))
        {
            return false;
        }

        var parts = data[(prefix.Length + 1)..].Split('_', 2);
        if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var parsedId))
        {
            return false;
        }

        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        if (type.IsEnum)
        {
            if (parts[1].Length == 0 || char.IsAsciiDigit(parts[1][0]) || parts[1][0] == '-' ||
                !Enum.TryParse(type, parts[1], false, out var member) || !Enum.IsDefined(type, member!))
            {
                return false;
            }

            value = (T)member!;
        }
        else
        {
            try
            {
                value = (T)Convert.ChangeType(parts[1], type, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
                return false;
            }
        }

        id = parsedId;
        return true;
    }

    /// <summary>
    /// The hand's rating with the change a game made, e.g. "1012 (+12)"; short leaves out the
    /// space.
    /// </summary>
    public static string FormatPlayerRating(HandModel hand, int ratingDelta, bool isShort = false) =>
        $"{hand.Rating}{(isShort ? "" : " ")}({ratingDelta:+0;-0;0})";
}
