namespace ALDENO.DataProviders.Models;

/// <summary>
/// A round of a tournament.
/// </summary>
public class TournamentRoundModel
{
    public int Id { get; set; }
    public int TournamentId { get; set; }
    public TournamentModel? Tournament { get; set; }
    public int RoundNumber { get; set; }
    public DateTime? StartDate { get; set; }
}
