namespace ALDENO.Commands.Models;

/// <summary>
/// 
/// </summary>
public class TournamentStartCommandData
{
}
