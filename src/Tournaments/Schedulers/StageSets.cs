using ALDENO.Tournaments;

namespace ALDENO.Tournaments.Schedulers;

/// <summary>Число сетов в матче для множественных форматов: на групповом этапе бывает отдельное
/// число сетов (TournamentSchema.SetsGroups).</summary>
internal static class StageSets
{
    /// <summary>
    /// Group matches use SetsGroups; other matches use SetsBracket when the format has groups or a
    /// bracket, else Sets.
    /// </summary>
    public static byte ForMatch(TournamentSchema schema, bool isGroupMatch) =>
        isGroupMatch
            ? schema.SetsGroups
            : TournamentFormatCatalog.GetFlags(schema.Type) is { Groups: true } or { Bracket: true }
                ? schema.SetsBracket
                : schema.Sets;
}
