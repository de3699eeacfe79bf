using ALDENO.RatingSystems;

namespace ALDENO.ExternalRatings.Abstractions;

/// <summary>
/// Converts a score from an external rating system to TT Arena rating system
/// </summary>
public interface IRatingConverter {
    /// <summary>
    /// Converts an score from an external rating system to TT Arena rating system
    /// </summary>
    /// <param name="rating">Score to convert</param>
    /// <returns>Score in the same scale as <see cref="IRatingSystem"/></returns>
    public int Convert(int rating);
}
