/*
 * Outcomes of loading an external profile; None is the default value.
 */
namespace ALDENO.ExternalRatings.Abstractions;

public enum LoadProfileError {
    None,
    IncorrectUri,
    UnavailableUri,
    IncorrectId,
    ParsingError
}
