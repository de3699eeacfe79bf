using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using ALDENO.Types;

namespace ALDENO.ExternalRatings;

/// <summary>
/// Reads the marked elements of a rating site page. A page carries its data in the attributes of
/// elements whose class names the kind of element, e.g.
/// <c>&lt;tr class="rttf-player" data-id="101" data-name="Ivan" data-rating="512"&gt;</c>; the text
/// around them is for people and is not read. Comments, scripts and styles are skipped, attribute
/// values are HTML-decoded. Whatever is missing or malformed throws <see cref="FormatException"/>.
/// </summary>
internal sealed partial class RttfPage
{
    private readonly List<RttfMark> _marks;

    private RttfPage(List<RttfMark> marks) => _marks = marks;

    [GeneratedRegex(@"<!--.*?-->|<script\b.*?</script\s*>|<style\b.*?</style\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Ignored();

    [GeneratedRegex(@"<[a-zA-Z][a-zA-Z0-9-]*(?<attributes>(?:\s+[^\s""'>/=]+(?:\s*=\s*(?:""[^""]*""|'[^']*'|[^\s""'=<>`]+))?)*)\s*/?>")]
    private static partial Regex StartTag();

    [GeneratedRegex(@"(?<name>[^\s""'>/=]+)(?:\s*=\s*(?:""(?<value>[^""]*)""|'(?<value>[^']*)'|(?<value>[^\s""'=<>`]+)))?")]
    private static partial Regex Attribute();

    /// <summary>
    /// Collects every element that has a class attribute, in page order.
    /// </summary>
    public static RttfPage Parse(string html)
    {
        var marks = new List<RttfMark>();
        foreach (Match tag in StartTag().Matches(Ignored().Replace(html, string.Empty)))
        {
            var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match attribute in Attribute().Matches(tag.Groups["attributes"].Value))
            {
                attributes.TryAdd(attribute.Groups["name"].Value, WebUtility.HtmlDecode(attribute.Groups["value"].Value));
            }

            if (attributes.TryGetValue("class", out var classes))
            {
                marks.Add(new RttfMark(classes.Split(' ', StringSplitOptions.RemoveEmptyEntries), attributes));
            }
        }

        return new RttfPage(marks);
    }

    /// <summary>
    /// The elements of the class, in page order.
    /// </summary>
    public IReadOnlyList<RttfMark> All(string className) => _marks.Where(m => m.Classes.Contains(className)).ToList();

    /// <summary>
    /// The one element of the class; throws <see cref="FormatException"/> when there is none or more.
    /// </summary>
    public RttfMark Single(string className)
    {
        var marks = All(className);
        return marks.Count == 1
            ? marks[0]
            : throw new FormatException($"The page has {marks.Count} elements of class {className}, one was expected.");
    }
}

/// <summary>
/// One marked element of a page: its classes and its attributes, read by name.
/// </summary>
internal sealed class RttfMark(string[] classes, IReadOnlyDictionary<string, string> attributes)
{
    public string[] Classes { get; } = classes;

    /// <summary>
    /// The attribute's value, or <see langword="null"/> when it is missing or blank.
    /// </summary>
    public string? Optional(string name) =>
        attributes.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

    public string Required(string name) =>
        Optional(name) ?? throw new FormatException($"The element {string.Join(' ', Classes)} has no {name}.");

    public int Int(string name) => OptionalInt(name) ?? throw new FormatException($"The element {string.Join(' ', Classes)} has no {name}.");

    public int? OptionalInt(string name) => Optional(name) is { } value
        ? int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? number
            : throw new FormatException($"{name}=\"{value}\" is not a whole number.")
        : null;

    public decimal? OptionalDecimal(string name) => Optional(name) is { } value
        ? decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number)
            ? number
            : throw new FormatException($"{name}=\"{value}\" is not a number.")
        : null;

    /// <summary>
    /// An ISO 8601 date or date and time; one without an offset is taken as UTC.
    /// </summary>
    public DateTime Date(string name)
    {
        var value = Required(name);
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date)
            ? date
            : throw new FormatException($"{name}=\"{value}\" is not a date.");
    }

    /// <summary>
    /// An enum value written by name in any case, dashes ignored ("not-finished" is NotFinished).
    /// </summary>
    public TEnum Enum<TEnum>(string name, TEnum? fallback = null) where TEnum : struct, Enum
    {
        var value = Optional(name);
        if (value == null)
        {
            return fallback ?? throw new FormatException($"The element {string.Join(' ', Classes)} has no {name}.");
        }

        return System.Enum.TryParse<TEnum>(value.Replace("-", string.Empty), true, out var result) && System.Enum.IsDefined(result)
            ? result
            : throw new FormatException($"{name}=\"{value}\" is not a {typeof(TEnum).Name}.");
    }

    public HandType Hand(string name, HandType? fallback = null) => Enum(name, fallback);
}
