using ALDENO.DataProviders.Models;

namespace ALDENO.Exceptions;

/// <summary>
/// The external tournament has already been imported.
/// </summary>
public class TournamentAlreadyRegisteredException(ExternalTournamentModel tournament) : Exception($"Tournament {tournament.Link} is already registered.")
{
    public ExternalTournamentModel Tournament { get; } = tournament;
}
