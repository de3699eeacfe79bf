namespace ALDENO.Types.ApiResponses;

/// <summary>
/// The outcome of a game for the player the dashboard is about.
/// </summary>
public enum DashboardResult
{
    Win,
    Loss,
    Draw,
}
