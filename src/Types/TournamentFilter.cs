namespace ALDENO.Types;

/// <summary>
/// Conditions for listing tournaments; a null or false member leaves its condition out.
/// </summary>
public class TournamentFilter
{
    /// <summary>Combined with <see cref="Statuses"/> by OR.</summary>
    public TournamentStatus? Status { get; set; }
    public List<TournamentStatus>? Statuses { get; set; }
    public TournamentType? TournamentType { get; set; }
    /// <summary>The chat's database id.</summary>
    public int? ChatId { get; set; }
    public int? OrganizerId { get; set; }
    /// <summary>Tournaments this player organizes or takes part in (not removed).</summary>
    public int? ParticipantOrOrganizerId { get; set; }
    /// <summary>Drafts are listed only when this player organizes them.</summary>
    public int? ExcludeDraftsNotOwnedBy { get; set; }
    /// <summary>Hides registrations whose start day has passed.</summary>
    public bool HideExpiredRegistrations { get; set; }
    /// <summary>Hides cancelled tournaments that nobody joined.</summary>
    public bool HideEmptyCancelled { get; set; }
    /// <summary>Loads the matches with their players.</summary>
    public bool IncludeMatchesForActive { get; set; }
}
