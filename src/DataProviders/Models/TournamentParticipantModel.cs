using ALDENO.Types;

namespace ALDENO.DataProviders.Models;

/// <summary>
/// A player registered for a tournament.
/// </summary>
public class TournamentParticipantModel
{
    public int Id { get; set; }
    public int TournamentId { get; set; }
    public TournamentModel? Tournament { get; set; }
    public int PlayerId { get; set; }
    public PlayerModel? Player { get; set; }
    public HandType HandType { get; set; }
    public bool Confirmed { get; set; }
    /// <summary>Seed given by the organizer; participants without one follow in id order.</summary>
    public int? SeedNumber { get; set; }
    public DateTime RegisteredAt { get; set; }
    public DateTime? RemovedAt { get; set; }
}
