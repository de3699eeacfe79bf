using ALDENO.DataProviders.Models;

namespace ALDENO.Extensions;

/// <summary>
/// Comparison of players.
/// </summary>
public static class PlayerModelExtensions
{
    /// <summary>
    /// The same stored player, or the same Telegram user.
    /// </summary>
    public static bool SimilarTo(this PlayerModel player, PlayerModel? other) =>
        other != null &&
        ((player.Id > 0 && player.Id == other.Id) ||
         (player.TelegramUserId != null && player.TelegramUserId == other.TelegramUserId));
}
