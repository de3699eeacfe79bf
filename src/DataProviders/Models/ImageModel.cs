using ALDENO.Types;

namespace ALDENO.DataProviders.Models;

/// <summary>
/// An image of a player, such as the avatar.
/// </summary>
public class ImageModel
{
    public int Id { get; set; }
    public int PlayerId { get; set; }
    public PlayerModel? Player { get; set; }
    public ImageType Type { get; set; }
    public Guid Name { get; set; }
    public string? TelegramFileId { get; set; }
    public DateTime CreatedAt { get; set; }
}
