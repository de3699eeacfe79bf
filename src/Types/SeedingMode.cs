namespace ALDENO.Types;

/// <summary>
/// How participants, ranked by rating, are dealt into groups.
/// </summary>
public enum SeedingMode
{
    /// <summary>Groups are filled one after another, so the top seeds share group 1.</summary>
    Rating,
    /// <summary>One player per group in turn, always starting again from group 1.</summary>
    Even,
    /// <summary>One player per group, reversing direction on each pass.</summary>
    Snake
}
