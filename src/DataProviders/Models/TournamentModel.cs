using System.ComponentModel.DataAnnotations.Schema;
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
    /// <summary>Null until the organizer picks a format.</summary>
    public TournamentType? TournamentType { get; set; }
    public TournamentStatus Status { get; set; }
    public int OrganizerId { get; set; }
    public PlayerModel? Organizer { get; set; }
    public int? ChatId { get; set; }
    public ChatModel? Chat { get; set; }
    public long? AnnouncementChatId { get; set; }
    public int? AnnouncementMessageId { get; set; }
    /// <summary>UTC; null while a draft has no date.</summary>
    public DateTime? StartDate { get; set; }
    /// <summary>Offset of the club's time zone, added to the UTC times for display.</summary>
    public short? StartDateUtcOffsetMinutes { get; set; }
    public DateTime? RegistrationDeadline { get; set; }
    public byte? MaxParticipants { get; set; }
    public byte? MinParticipants { get; set; }
    public int? MinRating { get; set; }
    public int? MaxRating { get; set; }
    public bool OnlyRated { get; set; }
    public bool OnlyChatMembers { get; set; }
    /// <summary>Sets to win in a match when the tournament has no schema.</summary>
    public byte SetsInMatch { get; set; } = 3;
    public byte? TablesCount { get; set; }
    public bool IsOneDayFormat { get; set; }
    /// <summary>Upper rounds whose losers join the connected lower bracket; ConsolationMixed only.</summary>
    public byte? LongRounds { get; set; }
    public bool AutoCallEnabled { get; set; }
    public int? NoShowTimeoutMinutes { get; set; }
    public bool AllowSelfScheduledScores { get; set; }
    /// <summary>Score a walkover counts as, "winner:loser".</summary>
    public string WalkoverScore { get; set; } = "11:0";
    public ResultInputMode? ResultInputMode { get; set; }
    public TournamentSchema? Schema { get; set; }
    public TournamentSchema? Plan { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? AllCompletedNotifiedAt { get; set; }
    /// <summary>Raised by every observable change, so clients can drop stale pushes.</summary>
    public long? Version { get; set; }
    /// <summary>Distance to the searcher's point when a query asked for it; not stored.</summary>
    [NotMapped]
    public double? DistanceMeters { get; set; }
    public List<TournamentParticipantModel> Participants { get; set; } = [];
    public List<TournamentMatchModel> Matches { get; set; } = [];
    public List<TournamentRoundModel> Rounds { get; set; } = [];
}
