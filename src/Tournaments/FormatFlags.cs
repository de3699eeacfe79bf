namespace ALDENO.Tournaments;

/// <summary>
/// What a tournament format consists of. A format with groups plays a group stage first and then
/// a bracket, a final round robin (FinalRr) or two brackets (Two: advancers and the rest).
/// </summary>
public readonly record struct FormatFlags
{
    /// <summary>A group stage of round robins comes first.</summary>
    public bool Groups { get; init; }
    /// <summary>A knockout bracket (after the groups when Groups is set).</summary>
    public bool Bracket { get; init; }
    /// <summary>Circles of a plain round robin: 1 or 2; 0 when the format is not one.</summary>
    public int Rr { get; init; }
    /// <summary>The group advancers play a final round robin.</summary>
    public bool FinalRr { get; init; }
    /// <summary>The advancers play one bracket and the other group players a second one.</summary>
    public bool Two { get; init; }
    /// <summary>Pairs play when they agree, over days; no tables are planned.</summary>
    public bool Async { get; init; }
}
