namespace ALDENO.Types;

/// <summary>
/// Which placement matches a knockout bracket plays.
/// </summary>
public enum PlacementMode
{
    None,
    Third,
    All
}
