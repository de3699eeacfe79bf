using System.Globalization;
using ALDENO.DataProviders.Models;

namespace ALDENO.Tournaments;

/// <summary>
/// Helpers for rendering and managing tournament times (stored in UTC).
/// </summary>
public static class TournamentTimeFormatter
{
    // "01.02.2027 08:30" — short, no seconds.
    public const string Format = "dd.MM.yyyy HH:mm";

    /// <summary>
    /// A null offset leaves the UTC value as is; 06:30 UTC with offset 120 displays 08:30.
    /// </summary>
    public static DateTime ToLocalDisplay(DateTime startDateUtc, short? offsetMinutes) =>
        offsetMinutes is null ? startDateUtc : startDateUtc.AddMinutes(offsetMinutes.Value);

    /// <summary>
    /// StartDate must be set, or this throws.
    /// </summary>
    public static string FormatStart(TournamentModel tournament) =>
        ToLocalDisplay(tournament.StartDate!.Value, tournament.StartDateUtcOffsetMinutes)
            .ToString(Format, CultureInfo.InvariantCulture);
}
