namespace ALDENO.DataProviders.Models;

/// <summary>
/// A signed-in session of a player.
/// </summary>
public class PlayerSessionModel
{
    public int Id { get; set; }
    public int PlayerId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime LastSeenAt { get; set; }
    public string? UserAgent { get; set; }
}
