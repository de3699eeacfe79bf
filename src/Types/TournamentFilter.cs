namespace ALDENO.Types;

/// <summary>
/// 
/// </summary>
public class TournamentFilter
{
}
