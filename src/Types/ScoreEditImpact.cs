namespace ALDENO.Types;

/// <summary>
/// What a changed match score does to later matches.
/// </summary>
public enum ScoreEditImpact
{
    NoDownstreamEffect,
    KnockoutChainUpdated,
    WinnerChangesCompletedDownstream
}
