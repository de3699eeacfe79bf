namespace ALDENO.Exceptions;

/// <summary>
/// The tournament is too old to be imported.
/// </summary>
public class TournamentExpiredException(DateTime tournamentDate) : Exception($"Tournament of {tournamentDate:d} is too old to import.")
{
    public DateTime TournamentDate { get; } = tournamentDate;
}
