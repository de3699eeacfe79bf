/*
 * Pairs a date with a rating as one point of history.
 */
namespace ALDENO.Types.ApiResponses;

public record RatingPoint(DateTime Date, int Rating);
