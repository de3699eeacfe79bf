/*
 * Packs a group number and an in-group round into one negative round value and unpacks it again;
 * group 2, round 3 becomes -197.
 */
namespace ALDENO.Tournaments.Schedulers
{
    internal static class GroupRoundCoding
    {
        private const int Stride = 100;

        public static int Encode(int groupNumber, int roundWithinGroup)
            => -(groupNumber * Stride) + roundWithinGroup;

        public static bool IsGroupRound(int? round) => round is < 0;

        public static int GroupOf(int round) => (-round + Stride - 1) / Stride;

        public static int RoundWithinGroupOf(int round) => round + GroupOf(round) * Stride;
    }
}
