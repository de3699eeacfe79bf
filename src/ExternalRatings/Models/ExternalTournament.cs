namespace ALDENO.ExternalRatings.Models;

/// <summary>
/// 
/// </summary>
public class ExternalTournament
{
}
