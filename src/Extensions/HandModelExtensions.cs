using ALDENO.Configuration;
using ALDENO.DataProviders.Models;

namespace ALDENO.Extensions;

/// <summary>
/// Qualification of a hand.
/// </summary>
public static class HandModelExtensions
{
    /// <summary>
    /// The hand has not yet reached the qualification points, and was never rated.
    /// </summary>
    public static bool IsNotQualified(this HandModel hand) =>
        !hand.IsRated && hand.QualificationPoints < AldenoConfiguration.EloQualificationPoints;
}
