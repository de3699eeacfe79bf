/*
 * The two states of an external tournament; Completed is the default value.
 */
namespace ALDENO.ExternalRatings.Models;

public enum TournamentStatus
{
    Completed,
    NotFinished
}
