using System.Globalization;
using System.Text.RegularExpressions;

namespace ALDENO.Commands.Models;

/// <summary>
/// /createtournament: the name and the start of a new tournament in the chat; the dialog asks for
/// whichever of them the command lacks.
/// </summary>
public partial class TournamentCreateCommandData : AbstractCommandModel
{
    /// <summary>Longest name taken.</summary>
    public const int MaxNameLength = 100;

    /// <summary>The forms a start is written in; the time is taken as UTC.</summary>
    private static readonly string[] StartFormats = ["d.M.yyyy H:mm", "yyyy-M-d H:mm"];

    /// <summary>A start at the end of the text: "01.06.2026 18:00" or "2026-06-01 18:00".</summary>
    [GeneratedRegex(@"(?:^|\s)(\d{1,2}\.\d{1,2}\.\d{4}|\d{4}-\d{1,2}-\d{1,2})\s+(\d{1,2}:\d{2})\s*$")]
    private static partial Regex TrailingStartRegex();

    /// <summary>The tournament's name; null until one is given.</summary>
    public string? Name { get; set; }

    /// <summary>The start, UTC; null until one is given.</summary>
    public DateTime? StartDate { get; set; }

    /// <summary>
    /// The name and the start are known.
    /// </summary>
    public bool IsFull() => Name != null && StartDate != null;

    /// <summary>
    /// The command's text after its name, "Spring Cup 01.06.2026 18:00": the start is read from
    /// the end, the rest is the name. Either may be missing.
    /// </summary>
    public static TournamentCreateCommandData FromArguments(string? arguments)
    {
        var command = new TournamentCreateCommandData();
        var text = arguments?.Trim() ?? string.Empty;
        var start = TrailingStartRegex().Match(text);
        if (start.Success && command.TrySetStart($"{start.Groups[1].Value} {start.Groups[2].Value}"))
        {
            text = text[..start.Index].Trim();
        }

        command.TrySetName(text);
        return command;
    }

    /// <summary>
    /// Takes the text as the name when it has at least three letters or digits and is not too
    /// long; false, leaving <see cref="Name"/> as it was, otherwise.
    /// </summary>
    public bool TrySetName(string? text)
    {
        text = text?.Trim();
        if (string.IsNullOrEmpty(text) || text.Count(c => !char.IsWhiteSpace(c)) < 3 || text.Length > MaxNameLength)
        {
            return false;
        }

        Name = text;
        return true;
    }

    /// <summary>
    /// Takes the text as the start, "01.06.2026 18:00" or "2026-06-01 18:00", read as UTC; false,
    /// leaving <see cref="StartDate"/> as it was, otherwise.
    /// </summary>
    public bool TrySetStart(string? text)
    {
        if (!DateTime.TryParseExact(text?.Trim(), StartFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var start))
        {
            return false;
        }

        StartDate = start;
        return true;
    }
}
