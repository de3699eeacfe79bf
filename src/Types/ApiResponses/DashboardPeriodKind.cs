namespace ALDENO.Types.ApiResponses;

/// <summary>
/// Period of the dashboard figures.
/// </summary>
public enum DashboardPeriodKind
{
    Week,
    Month,
    Year,
}
