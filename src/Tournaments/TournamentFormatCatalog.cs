using ALDENO.Types;

namespace ALDENO.Tournaments;

/// <summary>
/// The formats a <see cref="TournamentSchema"/> can name, with their flags and the tournament type
/// each belongs to. Several formats can share one type (the group formats are all Mixed); a type
/// maps back to its main format.
/// </summary>
public static class TournamentFormatCatalog
{
    public const string RoundRobin = "RoundRobin";
    public const string DoubleRoundRobin = "DoubleRoundRobin";
    public const string League = "League";
    public const string SingleElimination = "SingleElimination";
    public const string GroupsBracket = "GroupsBracket";
    public const string GroupsFinalRr = "GroupsFinalRr";
    public const string GroupsTwo = "GroupsTwo";
    public const string ConsolationShort = "ConsolationShort";
    public const string ConsolationLong = "ConsolationLong";
    public const string ConsolationMixed = "ConsolationMixed";

    /// <summary>
    /// The consolation formats carry neither Groups nor Bracket: their lower brackets come from
    /// ConsolationScheduler, which the repository picks by tournament type.
    /// </summary>
    private static readonly Dictionary<string, (FormatFlags Flags, TournamentType Type)> Formats =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [RoundRobin] = (new FormatFlags { Rr = 1 }, TournamentType.RoundRobin),
            [DoubleRoundRobin] = (new FormatFlags { Rr = 2 }, TournamentType.DoubleRoundRobin),
            [League] = (new FormatFlags { Rr = 1, Async = true }, TournamentType.League),
            [SingleElimination] = (new FormatFlags { Bracket = true }, TournamentType.SingleElimination),
            [GroupsBracket] = (new FormatFlags { Groups = true, Bracket = true }, TournamentType.Mixed),
            [GroupsFinalRr] = (new FormatFlags { Groups = true, FinalRr = true }, TournamentType.Mixed),
            [GroupsTwo] = (new FormatFlags { Groups = true, Bracket = true, Two = true }, TournamentType.Mixed),
            [ConsolationShort] = (new FormatFlags(), TournamentType.ConsolationShort),
            [ConsolationLong] = (new FormatFlags(), TournamentType.ConsolationLong),
            [ConsolationMixed] = (new FormatFlags(), TournamentType.ConsolationMixed),
        };

    /// <summary>The format names, as stored in a schema.</summary>
    public static IReadOnlyCollection<string> Names => Formats.Keys;

    /// <summary>Flags of a format name (any letter case); null for a null or unknown name.</summary>
    public static FormatFlags? GetFlags(string? type) =>
        type is not null && Formats.TryGetValue(type, out var format) ? format.Flags : null;

    /// <summary>The stored spelling of a format name; null when unknown.</summary>
    public static string? Normalize(string? type) =>
        type is null ? null : Formats.Keys.FirstOrDefault(k => string.Equals(k, type, StringComparison.OrdinalIgnoreCase));

    /// <summary>The tournament type a format belongs to; null for a null or unknown name.</summary>
    public static TournamentType? ToTournamentType(string? type) =>
        type is not null && Formats.TryGetValue(type, out var format) ? format.Type : null;

    /// <summary>
    /// The main format of a tournament type. Types without a format of their own (Swiss and the
    /// double eliminations) get the single-elimination bracket.
    /// </summary>
    public static string FromTournamentType(TournamentType type) => type switch
    {
        TournamentType.RoundRobin => RoundRobin,
        TournamentType.DoubleRoundRobin => DoubleRoundRobin,
        TournamentType.League => League,
        TournamentType.Mixed => GroupsBracket,
        TournamentType.ConsolationShort => ConsolationShort,
        TournamentType.ConsolationLong => ConsolationLong,
        TournamentType.ConsolationMixed => ConsolationMixed,
        _ => SingleElimination,
    };
}
