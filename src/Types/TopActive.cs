using ALDENO.DataProviders.Models;

namespace ALDENO.Types;

/// <summary>
/// The most active hands with their game counts.
/// </summary>
public record TopActive(List<(HandModel Hand, int Games)> Hands);
