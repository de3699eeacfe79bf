/*
 * Builds the matches of a tournament's second stage from its group-stage matches without saving
 * anything. Build rebuilds each group's membership from group-coded rounds and ranks each group
 * with RankGroup. It then takes the top places of every group in place-major order, capped by
 * AdvanceFrom, and dispatches on the format flags: a round-robin final (FinalRr), a main bracket
 * plus a lower bracket (Two), or a single bracket from SchemaBracketScheduler. Walkover scores are
 * parsed once and count toward set difference in the ranking. An empty list comes back when the
 * format has no groups, no group rounds exist or fewer than two players advance.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Tournaments.Schedulers;

/// <summary>Генератор второго этапа турнира. Берёт пришедших из групп (по places), ранжирует
/// каждую группу и строит второй этап по флагам формата.
/// Чисто: возвращает матчи, сохраняет вызывающий код.</summary>
internal static class SecondStageBuilder
{
    public static List<TournamentMatchModel> Build(
        TournamentSchema schema,
        int tournamentId,
        List<TournamentParticipantModel> participants,
        List<TournamentMatchModel> groupMatches,
        string walkoverScore)
    {
        // A schema without Type falls back to GroupsBracket. Null flags, or flags without Groups,
        // end the build with no matches.
        var flags = TournamentFormatCatalog.GetFlags(schema.Type ?? TournamentFormatCatalog.GroupsBracket);
        if (flags is not { Groups: true }) return [];

        var (woWinner, woLoser) = ParseWalkoverScore(walkoverScore);

        // Состав групп (по GroupOf маркера) — множество и состав участников.
        var groupMembers = new Dictionary<int, List<TournamentParticipantModel>>();
        // seen is shared across all groups, so a participant joins only the first group it appears
        // in, following groupMatches order. Ids not present in participants are dropped.
        var seen = new HashSet<int>();
        foreach (var match in groupMatches) {
            if (!GroupRoundCoding.IsGroupRound(match.Round)) continue;
            int group = GroupRoundCoding.GroupOf(match.Round!.Value);
            if (!groupMembers.TryGetValue(group, out var members))
                groupMembers[group] = members = [];
            foreach (var pid in new[] { match.Participant1Id, match.Participant2Id }) {
                if (pid == null) continue;
                int id = pid.Value;
                if (!seen.Add(id)) continue;
                var p = participants.FirstOrDefault(x => x.Id == id);
                if (p != null) members.Add(p);
            }
        }
        if (groupMembers.Count == 0) return [];

        // Groups are ranked in ascending group number, which fixes the group order used when
        // interleaving advancers below.
        var ranked = groupMembers.OrderBy(kv => kv.Key)
            .Select(kv => RankGroup(kv.Value, groupMatches, woWinner, woLoser))
            .ToList();

        int minGroupSize = ranked.Min(g => g.Count);

        // Пришедшие — в порядке притока: сначала первые всех групп, затем вторые и т.д.
        // (надёжнее, чем доверять nextId).
        var advancers = new List<TournamentParticipantModel>();
        // Example: groups of sizes 4, 4 and 3 with Advance 2 give minGroupSize 3. AdvanceFrom is
        // min(size, clamp(2, 1, 2)) = 2 for each group, so the advancers are A1, B1, C1, A2, B2,
        // C2.
        int advanceDepth = ranked.Max(g => AdvanceFrom(schema, g.Count, minGroupSize));
        for (int depth = 0; depth < advanceDepth; depth++)
            foreach (var g in ranked)
                if (depth < AdvanceFrom(schema, g.Count, minGroupSize)) advancers.Add(g[depth]);

        // A single advancer cannot form a match.
        if (advancers.Count < 2) return [];

        // FinalRr is checked before Two, so a format with both flags gets the round-robin final.
        if (flags.Value.FinalRr) return BuildFinalRoundRobin(schema, advancers, groupMatches);
        if (flags.Value.Two) return BuildTwoFinals(schema, tournamentId, advancers, ranked);

        return new SchemaBracketScheduler(schema).GenerateMatches(advancers);
    }

    /// <summary>Пришедших — в сетку с матчем за 3-е место; остальные участники групп —
    /// нижняя сетка. Финальный матч нижней не присуждает место.</summary>
    private static List<TournamentMatchModel> BuildTwoFinals(
        TournamentSchema schema, int tournamentId,
        List<TournamentParticipantModel> advancers, List<List<TournamentParticipantModel>> rankedGroups)
    {
        var result = new List<TournamentMatchModel>();

        // The main bracket always gets a third-place match, whatever the schema's own Placement
        // says. The with expression builds a copy, so the caller's schema is left unchanged.
        var topSchema = schema with { Placement = PlacementMode.Third };
        result.AddRange(new SchemaBracketScheduler(topSchema).GenerateMatches(advancers));

        int minGroupSize = rankedGroups.Min(g => g.Count);
        var lowerFed = new List<TournamentParticipantModel>();
        // Everyone below the advance cut feeds the lower bracket, in group order and then place
        // order. It uses the same minGroupSize cap as Build, so no one lands in both brackets.
        foreach (var g in rankedGroups)
            for (int i = AdvanceFrom(schema, g.Count, minGroupSize); i < g.Count; i++)
                lowerFed.Add(g[i]);

        // With fewer than two below the cut, no lower bracket is built; AdvanceAll, for instance,
        // leaves lowerFed empty.
        if (lowerFed.Count >= 2) {
            var lowerSchema = schema with { Placement = PlacementMode.None };
            var lower = new SchemaBracketScheduler(lowerSchema).GenerateMatches(lowerFed);
            foreach (var m in lower) {
                // финальный матч нижней не присуждает место
                if (m.Bracket == BracketKind.Final) {
                    m.Bracket = BracketKind.Lower;
                    m.PlaceAwarded = null;
                } else if (m.Bracket == BracketKind.None) {
                    m.Bracket = BracketKind.Lower;
                }
            }
            result.AddRange(lower);
        }

        return result;
    }

    /// <summary>Круговой финал среди пришедших.</summary>
    private static List<TournamentMatchModel> BuildFinalRoundRobin(
        TournamentSchema schema,
        List<TournamentParticipantModel> advancers,
        List<TournamentMatchModel> groupMatches)
    {
        var matches = new RoundRobinScheduler().GenerateMatches(advancers);

        // carry: если между пришедшими уже был матч в группе — финал не пересыгрывает.
        if (schema.Carry) {
            var advIds = advancers.Select(a => a.Id).ToHashSet();
            var playedPairs = new HashSet<(int, int)>();
            foreach (var m in groupMatches) {
                if (m.Participant1Id is not int p1 || m.Participant2Id is not int p2) continue;
                if (!advIds.Contains(p1) || !advIds.Contains(p2)) continue;
                playedPairs.Add(Key(p1, p2));
            }
            matches = matches.Where(m =>
                m.Participant1Id is not int a || m.Participant2Id is not int b ||
                !playedPairs.Contains(Key(a, b))).ToList();
        }

        return matches;

        // Puts the smaller id first, so (5, 2) and (2, 5) give the same key.
        static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);
    }

    /// <summary>
    /// AdvanceAll takes the whole group. Otherwise Advance is clamped to 1..minGroupSize-1, with at
    /// least 1, and never exceeds the group's own size. Example: Advance 3 with a smallest group of
    /// 3 gives clamp(3, 1, 2) = 2.
    /// </summary>
    private static int AdvanceFrom(TournamentSchema schema, int groupSize, int minGroupSize) =>
        schema.AdvanceAll ? groupSize : Math.Min(groupSize, Math.Clamp((int)schema.Advance, 1, Math.Max(1, minGroupSize - 1)));

    /// <summary>Итоговая живой группы: +2 за победу.</summary>
    private static List<TournamentParticipantModel> RankGroup(
        List<TournamentParticipantModel> members,
        List<TournamentMatchModel> groupMatches,
        int woWinner, int woLoser)
    {
        var ids = members.Select(m => m.Id).ToHashSet();
        var records = members.ToDictionary(p => p.Id, p => new Record {
            Participant = p,
            Name = p.Player?.CustomName ?? p.Player?.Name ?? string.Empty,
        });

        foreach (var m in groupMatches) {
            if (m.Participant1Id is not int p1 || m.Participant2Id is not int p2) continue;
            // Only matches whose two participants are both in this group count toward its table.
            if (!ids.Contains(p1) || !ids.Contains(p2)) continue;

            // A walkover gives the winner 2 points and the parsed score as set difference; with
            // the default 11:0 that is +11 for the winner and -11 for the loser. A walkover
            // without a winner id counts for nothing.
            if (m.Status == TournamentMatchStatus.Walkover && m.WalkoverWinnerId is int winnerId) {
                int loserId = winnerId == p1 ? p2 : p1;
                records[winnerId].RankingPoints += 2;
                records[winnerId].SetsDiff += woWinner - woLoser;
                records[loserId].SetsDiff += woLoser - woWinner;
            } else if (m.Status == TournamentMatchStatus.Completed && m.Score1 is decimal s1 && m.Score2 is decimal s2) {
                // Scores are truncated to int. Example: 3:1 gives p1 2 points and +2 difference,
                // and p2 -2. A tie gives each side 1 point.
                int a = (int)s1, b = (int)s2;
                records[p1].SetsDiff += a - b;
                records[p2].SetsDiff += b - a;
                if (a > b) records[p1].RankingPoints += 2;
                else if (b > a) records[p2].RankingPoints += 2;
                else { records[p1].RankingPoints++; records[p2].RankingPoints++; }
            }
        }

        // Ties break on set difference, then ascending name. A player with no name sorts as an
        // empty string.
        return records.Values
            .OrderByDescending(r => r.RankingPoints)
            .ThenByDescending(r => r.SetsDiff)
            .ThenBy(r => r.Name)
            .Select(r => r.Participant)
            .ToList();
    }

    private static (int Winner, int Loser) ParseWalkoverScore(string walkoverScore)
    {
        // Anything other than two integer parts split by one colon, such as "3" or "a:b", falls
        // back to 11:0.
        var parts = walkoverScore.Split(':');
        return parts.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int l)
            ? (w, l)
            : (11, 0);
    }

    /// <summary>
    /// Mutable per-participant tally used only inside RankGroup. Name serves only as the last
    /// tiebreak key.
    /// </summary>
    private sealed class Record
    {
        public required TournamentParticipantModel Participant;
        public int RankingPoints;
        public int SetsDiff;
        public string Name = string.Empty;
    }
}
