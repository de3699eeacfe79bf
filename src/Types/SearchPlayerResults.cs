using ALDENO.DataProviders.Models;

namespace ALDENO.Types;

/// <summary>
/// A player found by name, with the distance from the search point when one was given.
/// </summary>
public record SearchPlayerResults(PlayerModel Player, double? Distance);
