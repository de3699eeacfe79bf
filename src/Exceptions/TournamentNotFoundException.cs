namespace ALDENO.Exceptions;

/// <summary>
/// No tournament has the given id.
/// </summary>
public class TournamentNotFoundException(int tournamentId) : Exception($"Tournament {tournamentId} was not found.")
{
}
