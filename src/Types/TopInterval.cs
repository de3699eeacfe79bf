namespace ALDENO.Types;

/// <summary>
/// Period of a leaderboard.
/// </summary>
public enum TopInterval
{
    Weekly,
    Monthly,
    Yearly,
    All
}
