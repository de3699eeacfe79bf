using ALDENO.Types;

namespace ALDENO.Tournaments;

/// <summary>
/// How a tournament is played: the format, the group split, who advances, the sets per stage and
/// the placement matches. Stored on the tournament as JSON.
/// </summary>
public record TournamentSchema
{
    /// <summary>Format name from TournamentFormatCatalog, e.g. "RoundRobin" or "GroupsBracket".</summary>
    public string? Type { get; init; }
    /// <summary>Sets to win in a match of a single-stage format.</summary>
    public byte Sets { get; init; } = 3;
    /// <summary>Sets to win in a group match.</summary>
    public byte SetsGroups { get; init; } = 3;
    /// <summary>Sets to win in a match after the groups.</summary>
    public byte SetsBracket { get; init; } = 3;
    /// <summary>How the groups are split: "count" (GroupCount groups) or "size" (groups of GroupSize).</summary>
    public string? GroupBy { get; init; }
    public int? GroupCount { get; init; }
    public int? GroupSize { get; init; }
    /// <summary>Players that advance from each group.</summary>
    public byte Advance { get; init; } = 2;
    /// <summary>Every group player advances.</summary>
    public bool AdvanceAll { get; init; }
    /// <summary>Results between advancing players of one group are carried into the final round.</summary>
    public bool Carry { get; init; }
    public SeedingMode? Seeding { get; init; }
    public PlacementMode Placement { get; init; }
    /// <summary>The number of participants the plan was made for.</summary>
    public int? ForN { get; init; }
}
