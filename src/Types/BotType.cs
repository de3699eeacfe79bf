namespace ALDENO.Types;

/// <summary>
/// The rating system a bot instance keeps.
/// </summary>
public enum BotType
{
    Elo
}
