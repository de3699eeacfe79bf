/*
 * Equality is delegated to the SimilarTo extension, while hashing uses TelegramUserId, so players
 * treated as equal must share that id.
 */
using ALDENO.Extensions;

namespace ALDENO.DataProviders.Models.Comparers
{
    public class PlayerModelComparer : IEqualityComparer<PlayerModel>
    {
        public bool Equals(PlayerModel? x, PlayerModel? y)
        {
            return x != null && x.SimilarTo(y);
        }

        public int GetHashCode(PlayerModel obj)
        {
            return obj.TelegramUserId.GetHashCode();
        }
    }
}
