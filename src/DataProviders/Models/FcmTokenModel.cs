using ALDENO.PushNotifications;

namespace ALDENO.DataProviders.Models;

/// <summary>
/// A push token of a player device.
/// </summary>
public class FcmTokenModel
{
    public int Id { get; set; }
    public int PlayerId { get; set; }
    public PlayerModel? Player { get; set; }
    public string Token { get; set; } = string.Empty;
    public FcmPlatform Platform { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
}
