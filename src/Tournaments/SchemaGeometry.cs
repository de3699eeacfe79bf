namespace ALDENO.Tournaments;

/// <summary>
/// Counting rules shared by the schedulers, the validator and the estimates.
/// </summary>
public static class SchemaGeometry
{
    /// <summary>TournamentSchema.GroupBy value: GroupCount groups.</summary>
    public const string ByCount = "count";
    /// <summary>TournamentSchema.GroupBy value: groups of at most GroupSize players.</summary>
    public const string BySize = "size";
    /// <summary>Group size used when a schema gives neither a count nor a size.</summary>
    public const int DefaultGroupSize = 4;

    /// <summary>Pairs among n players: the matches of one round robin.</summary>
    public static int C2(int n) => n < 2 ? 0 : n * (n - 1) / 2;

    /// <summary>Rounds of a round robin: n - 1 for an even n, n for an odd one (one player rests each round).</summary>
    public static int RrRounds(int n) => n < 2 ? 0 : n % 2 == 0 ? n - 1 : n;

    /// <summary>Minutes a match takes at one table: five per set needed to win.</summary>
    public static int MatchMinutes(int setsToWin) => 5 * Math.Max(1, setsToWin);

    /// <summary>
    /// Sizes of the groups for n players, largest first and differing by at most one. By "count"
    /// there are groupCount groups, by "size" as many groups as it takes to keep each at most
    /// groupSize; without either, groups of <see cref="DefaultGroupSize"/>. Every group gets at
    /// least two players, so 5 players in 4 groups give [3, 2].
    /// </summary>
    public static int[] GroupSplit(int n, string? groupBy, int? groupCount, int? groupSize)
    {
        if (n <= 0)
            return [];

        bool byCount = string.Equals(groupBy, ByCount, StringComparison.OrdinalIgnoreCase);
        bool bySize = string.Equals(groupBy, BySize, StringComparison.OrdinalIgnoreCase);
        int count;
        if (byCount && groupCount > 0)
            count = groupCount.Value;
        else if (bySize && groupSize > 0)
            count = CeilDiv(n, groupSize.Value);
        else if (groupCount > 0)
            count = groupCount.Value;
        else
            count = CeilDiv(n, groupSize > 0 ? groupSize.Value : DefaultGroupSize);

        count = Math.Clamp(count, 1, Math.Max(1, n / 2));
        int size = n / count, extra = n % count;
        var sizes = new int[count];
        for (int i = 0; i < count; i++)
            sizes[i] = size + (i < extra ? 1 : 0);
        return sizes;
    }

    private static int CeilDiv(int a, int b) => (a + b - 1) / b;
}
