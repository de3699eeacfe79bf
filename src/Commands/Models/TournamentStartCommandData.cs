using ALDENO.Types;

namespace ALDENO.Commands.Models;

/// <summary>
/// /starttournament: which tournament, on how many tables, and in which format; the dialog asks
/// for the tournament and the tables when the command lacks them.
/// </summary>
public class TournamentStartCommandData : AbstractCommandModel
{
    /// <summary>Most tables a tournament is played on.</summary>
    public const byte MaxTablesCount = 50;

    /// <summary>The formats that can be named, by their names in lower case.</summary>
    public static readonly IReadOnlyList<TournamentType> Formats =
    [
        Types.TournamentType.RoundRobin, Types.TournamentType.DoubleRoundRobin, Types.TournamentType.SingleElimination,
        Types.TournamentType.Mixed, Types.TournamentType.League, Types.TournamentType.ConsolationShort,
        Types.TournamentType.ConsolationLong, Types.TournamentType.ConsolationMixed,
    ];

    /// <summary>The tournament's id; null until one is given.</summary>
    public int? TournamentId { get; set; }

    /// <summary>Tables to play on; null until a count is given.</summary>
    public byte? TablesCount { get; set; }

    /// <summary>The format; null takes the tournament's own, or round robin.</summary>
    public TournamentType? TournamentType { get; set; }

    /// <summary>
    /// The tournament and the tables are known.
    /// </summary>
    public bool IsFull() => TournamentId != null && TablesCount != null;

    /// <summary>
    /// The command's text after its name, in any order: "#12" the tournament, a number the
    /// tables, a word the format ("roundrobin", "singleelimination", ...). False when a part is
    /// none of these.
    /// </summary>
    public static bool TryParse(string? arguments, out TournamentStartCommandData command)
    {
        command = new TournamentStartCommandData();
        foreach (var part in (arguments ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.StartsWith('#') ? !command.TrySetTournamentId(part) : !command.TrySetTablesCount(part) && !command.TrySetFormat(part))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Takes "12" or "#12" as the tournament; false otherwise.
    /// </summary>
    public bool TrySetTournamentId(string? text)
    {
        if (!int.TryParse(text?.Trim().TrimStart('#'), System.Globalization.NumberStyles.None, null, out var id) || id <= 0)
        {
            return false;
        }

        TournamentId = id;
        return true;
    }

    /// <summary>
    /// Takes a number from 1 to <see cref="MaxTablesCount"/> as the tables; false otherwise.
    /// </summary>
    public bool TrySetTablesCount(string? text)
    {
        if (!byte.TryParse(text?.Trim(), System.Globalization.NumberStyles.None, null, out var tables) || tables is < 1 or > MaxTablesCount)
        {
            return false;
        }

        TablesCount = tables;
        return true;
    }

    /// <summary>
    /// Takes one of <see cref="Formats"/>, by name in any case, as the format; false otherwise.
    /// </summary>
    public bool TrySetFormat(string? text)
    {
        var format = Formats.Where(f => f.ToString().Equals(text?.Trim(), StringComparison.OrdinalIgnoreCase))
            .Select(f => (TournamentType?)f).FirstOrDefault();
        if (format == null)
        {
            return false;
        }

        TournamentType = format;
        return true;
    }
}
