namespace ALDENO.DataProviders.Models;

/// <summary>
/// A token that identifies one participation in a tournament.
/// </summary>
public class TournamentParticipationTokenModel
{
    public int Id { get; set; }
    public string Token { get; set; } = string.Empty;
    public int ParticipantId { get; set; }
    public TournamentParticipantModel? Participant { get; set; }
    public int PlayerId { get; set; }
    public PlayerModel? Player { get; set; }
    public int TournamentId { get; set; }
    public TournamentModel? Tournament { get; set; }
    public DateTime CreatedAt { get; set; }
}
