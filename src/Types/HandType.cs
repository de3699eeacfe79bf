namespace ALDENO.Types;

/// <summary>
/// The hand a player plays with; each hand type has its own rating.
/// </summary>
public enum HandType
{
    Strong,
    Weak
}
