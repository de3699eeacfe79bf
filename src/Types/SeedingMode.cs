namespace ALDENO.Types;

/// <summary>
/// How participants are seeded into groups and brackets.
/// </summary>
public enum SeedingMode
{
    Rating,
    Even
}
