namespace ALDENO.Types.ApiResponses;

/// <summary>
/// 
/// </summary>
public class DashboardResult
{
}
