/*
 * Public result for one stage: the Stage fields, plus the tables used and the duration at the
 * chosen table count.
 */
using ALDENO.Types;

namespace ALDENO.Tournaments;

public sealed record StageEstimate
{
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public string? Note { get; init; }
    public int Matches { get; init; }
    public int Sets { get; init; }
    public int Rounds { get; init; }
    public int TablesUsed { get; init; }
    public int DurationMinutes { get; init; }
}
