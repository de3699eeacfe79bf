using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Tournaments;

// All properties are nullable: only non-null values are applied when updating a tournament.
public record TournamentUpdate
{
    /// <summary>
    /// Since null means keep the current value, no field can be cleared back to null through this
    /// record.
    /// </summary>
    public string? Name { get; init; }

    public string? Description { get; init; }

    public TournamentStatus? Status { get; init; }

    public byte? SetsInMatch { get; init; }

    // Start date and registration deadline are both entered (and interpreted) in the club's
    // local timezone. StartDateUtcOffsetMinutes is that timezone's offset, captured at creation
    // or edit time — the stored DateTimes are the UTC equivalent. Nullable because tournaments
    // created before this feature don't have an offset recorded.
    public DateTime? StartDate { get; init; }

    /// <summary>
    /// Added to the stored UTC times for display; 180 shows 05:30 UTC as 08:30.
    /// </summary>
    public short? StartDateUtcOffsetMinutes { get; init; }

    // Last day players can submit registration requests.
    public DateTime? RegistrationDeadline { get; init; }

    public string? PlaceAddress { get; init; }

    public int? MinRating { get; init; }

    public int? MaxRating { get; init; }

    public bool? OnlyRated { get; init; }

    public bool? OnlyChatMembers { get; init; }

    /// <summary>
    /// Both participant limits are bytes, so neither can exceed 255.
    /// </summary>
    public byte? MinParticipants { get; init; }

    public byte? MaxParticipants { get; init; }

    public string? EntryFeeNote { get; init; }

    public ResultInputMode? ResultInputMode { get; init; }

    public string? WalkoverScore { get; init; }

    /// <summary>
    /// When updating, pass the current structure in prefilled mode instead of loading it from the API.
    /// </summary>
    public TournamentSchema? Plan { get; init; }
}
