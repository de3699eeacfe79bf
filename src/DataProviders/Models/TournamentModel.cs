using ALDENO.Tournaments;
using ALDENO.Types;

namespace ALDENO.DataProviders.Models;

/// <summary>
/// A tournament run in a chat.
/// </summary>
public class TournamentModel
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Place { get; set; }
    public string? EntryFeeNote { get; set; }
    public TournamentType TournamentType { get; set; }
    public TournamentStatus Status { get; set; }
    public int OrganizerId { get; set; }
    public PlayerModel? Organizer { get; set; }
    public int? ChatId { get; set; }
    public ChatModel? Chat { get; set; }
    public long? AnnouncementChatId { get; set; }
    public int? AnnouncementMessageId { get; set; }
    public DateTime StartDate { get; set; }
    public int? StartDateUtcOffsetMinutes { get; set; }
    public DateTime? RegistrationDeadline { get; set; }
    public int? MaxParticipants { get; set; }
    public int? MinParticipants { get; set; }
    public int? MinRating { get; set; }
    public int? MaxRating { get; set; }
    public bool OnlyRated { get; set; }
    public byte TablesCount { get; set; }
    public bool IsOneDayFormat { get; set; }
    public bool LongRounds { get; set; }
    public bool AutoCallEnabled { get; set; }
    public int? NoShowTimeoutMinutes { get; set; }
    public bool AllowSelfScheduledScores { get; set; }
    public string? WalkoverScore { get; set; }
    public ResultInputMode? ResultInputMode { get; set; }
    public TournamentSchema? Schema { get; set; }
    public TournamentSchema? Plan { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? AllCompletedNotifiedAt { get; set; }
    public List<TournamentParticipantModel> Participants { get; set; } = [];
    public List<TournamentMatchModel> Matches { get; set; } = [];
    public List<TournamentRoundModel> Rounds { get; set; } = [];
}
