using ALDENO.DataProviders.Models;
using ALDENO.Tournaments.Schedulers;
using ALDENO.Types;

namespace ALDENO.Tournaments;

// Round planner over a table-less waiting list.
//
// A pending match waits as an ordinary queue row with no table. From the full list of
// matches we DECLARE which match each table shows next:
//   * a table that already holds a live match keeps it;
//   * an empty table takes the best offer whose participants are neither on a live
//     field nor already offered to another table;
//   * among the offers the least loaded group goes first.
//
// A pending match with an empty slot (its producer is still in progress) is never
// offered and is not part of the queue.
//
// The plan builder is PLAN-ONLY: no persistence. See TableQueuePlanner.Build.
public static class TableQueuePlanner
{
    /// <summary>
    /// A match counts as live from its call to a table until its score is confirmed (called,
    /// playing, or waiting for confirmation); a live match holds its table and makes both its
    /// participants busy.
    /// </summary>
    public static bool IsLive(TournamentMatchStatus status)
        => status is TournamentMatchStatus.Called or TournamentMatchStatus.Active
                  or TournamentMatchStatus.InProgress;

    private static bool IsFinished(TournamentMatchStatus status)
        => status is TournamentMatchStatus.Completed or TournamentMatchStatus.Walkover;

    // A participant that has never ended rests forever.
    private const double NeverRested = double.MaxValue;

    /// <summary>
    /// A match with either participant still unknown is never queued or offered.
    /// </summary>
    private static bool HasEmptySlot(TournamentMatchModel pairing)
        => pairing.Participant1Id == null || pairing.Participant2Id == null;

    // Fair ordering. Composite:
    //   group load (least loaded group first)
    //                -> matches already played by both participants (fewest first)
    //                -> matches played by the more-played participant (fewest first)
    //                -> rest of the less rested participant (longest resting wins)
    //                -> bracket -> round
    //                -> deterministic tie-break by id.
    // Pure function over the snapshot held in TableQueuePlanner.FairnessContext.
    // No I/O. Declared `public static` so it can be reused.
    public static int Compare(TournamentMatchModel a, TournamentMatchModel b, FairnessContext ctx)
    {
        // 1) group balance: how much each group has already played on the field;
        // the more loaded group comes second.
        var groupComparison = ctx.GroupLoadOf(a).CompareTo(ctx.GroupLoadOf(b));
        if (groupComparison != 0)
        {
            return groupComparison;
        }

        // 2) fewest matches already played for this pairing
        var playedA = ctx.PlayedOf(a.Participant1Id!.Value) + ctx.PlayedOf(a.Participant2Id!.Value);
        var playedB = ctx.PlayedOf(b.Participant1Id!.Value) + ctx.PlayedOf(b.Participant2Id!.Value);
        var c = playedA.CompareTo(playedB);
        if (c != 0)
        {
            return c;
        }

        // 3) the pairing whose more-played participant has played less comes first
        var playedMaxA = Math.Max(ctx.PlayedOf(a.Participant1Id!.Value), ctx.PlayedOf(a.Participant2Id!.Value));
        var playedMaxB = Math.Max(ctx.PlayedOf(b.Participant1Id!.Value), ctx.PlayedOf(b.Participant2Id!.Value));
        c = playedMaxA.CompareTo(playedMaxB);
        if (c != 0)
        {
            return c;
        }

        // 4) resting: the match with the longest-resting MINIMUM of its two participants wins.
        var restA = Math.Min(ctx.RestOf(a.Participant1Id!.Value), ctx.RestOf(a.Participant2Id!.Value));
        var restB = Math.Min(ctx.RestOf(b.Participant1Id!.Value), ctx.RestOf(b.Participant2Id!.Value));
        // Operands are swapped so the larger minimum rest sorts first; two never-ended
        // participants tie at NeverRested.
        var r = restB.CompareTo(restA);
        if (r != 0)
        {
            return r;
        }

        // 5) bracket, then round
        c = a.Bracket.CompareTo(b.Bracket);
        if (c != 0)
        {
            return c;
        }

        // A null round compares as 0.
        var roundComparison = a.Round.GetValueOrDefault().CompareTo(b.Round.GetValueOrDefault());
        if (roundComparison != 0)
        {
            return roundComparison;
        }

        // 6) final tie-break: by id for a deterministic plan
        return a.Id.CompareTo(b.Id);
    }

    // Feed the planner with EVERY match of the tournament. Two outputs:
    //   * Queue  - the pending matches with both participants, best first; an entry is
    //              ready when none of its participants is on a live field;
    //   * Tables - a table holding a live match keeps it; every other table gets the
    //              next ready offer.
    // The planner offers each participant once: at most one table per participant.
    public static Plan Build(IReadOnlyCollection<TournamentMatchModel> matches, int tablesCount, DateTime now)
    {
        // The context is built once, so every comparison in one plan sees the same load, played
        // counts and rest values.
        var ctx = FairnessContext.Build(matches, now);

        // live matches keep their table numbers
        var slotMatches = new Dictionary<int, TournamentMatchModel>();
        foreach (var match in matches)
        {
            // If two live matches claim one table number, the first in input order keeps it and
            // the other is not shown on any table.
            if (match.TableNumber is byte tableNumber && IsLive(match.Status)
                && !slotMatches.ContainsKey(tableNumber))
            {
                slotMatches[tableNumber] = match;
            }
        }

        // A participant of any live match, with or without a table, blocks every pending match it
        // belongs to.
        var busyParticipantIds = new HashSet<int>();
        foreach (var match in matches)
        {
            if (!IsLive(match.Status))
            {
                continue;
            }
            if (match.Participant1Id is int first)
            {
                busyParticipantIds.Add(first);
            }
            if (match.Participant2Id is int second)
            {
                busyParticipantIds.Add(second);
            }
        }

        // pending matches with both participants, best first; a participant still
        // playing elsewhere blocks its match
        var entries = matches
            .Where(pairing => pairing.Status == TournamentMatchStatus.Pending && !HasEmptySlot(pairing))
            .OrderBy(pairing => pairing, Comparer<TournamentMatchModel>.Create((a, b) => Compare(a, b, ctx)))
            .Select(pairing =>
            {
                var blockers = new List<int>();
                if (pairing.Participant1Id is int first && busyParticipantIds.Contains(first))
                {
                    blockers.Add(first);
                }
                if (pairing.Participant2Id is int second && busyParticipantIds.Contains(second))
                {
                    blockers.Add(second);
                }
                return new QueueEntry(pairing, blockers.Count == 0, blockers);
            })
            .ToList();
        // Only ready entries can be offered, but the returned Queue also lists blocked ones with
        // their blockers.
        var readyEntries = entries.Where(e => e.IsReady).ToList();

        // as many slots as tables, or up to the highest table number in use
        var totalSlots = Math.Max(tablesCount, slotMatches.Keys.DefaultIfEmpty(0).Max());

        // A copy, so offers made during this plan raise the load of their group without touching
        // the context.
        var localGroupLoad = new Dictionary<int, int>(ctx.GroupLoad);
        var committed = new HashSet<int>();
        var tables = new List<TableSlot>(totalSlots);
        // Table numbers are 1-based; a live match on a number above tablesCount widens the plan,
        // e.g. 4 tables with a live match on table 6 yields 6 slots.
        for (var number = 1; number <= totalSlots; number++)
        {
            slotMatches.TryGetValue(number, out var current);
            // a table with a live match gets no next offer
            var next = current is null ? TakeNextOffer(readyEntries, localGroupLoad, committed) : null;
            tables.Add(new TableSlot(number, current, next));
        }

        return new Plan(Tables: tables, Queue: entries);
    }

    // the first ready candidate with the least loaded group whose participants are not
    // yet offered to another table
    private static TournamentMatchModel? TakeNextOffer(
        List<QueueEntry> readyEntries,
        Dictionary<int, int> localGroupLoad,
        HashSet<int> committed)
    {
        QueueEntry? best = null;
        // Scanning in fairness order and keeping only a strictly smaller load means the
        // best-ranked entry wins among equal loads.
        var bestLoad = int.MaxValue;
        foreach (var entry in readyEntries)
        {
            var pairing = entry.Match;
            if (committed.Contains(pairing.Participant1Id!.Value)
                || committed.Contains(pairing.Participant2Id!.Value))
            {
                continue;
            }
            // Non-group matches and groups without recorded load count as load 0.
            var load = pairing.Round is int round
                       && GroupRoundCoding.IsGroupRound(round)
                       && localGroupLoad.TryGetValue(GroupRoundCoding.GroupOf(round), out var groupLoad)
                ? groupLoad
                : 0;
            if (load < bestLoad)
            {
                best = entry;
                bestLoad = load;
                // Load 0 is the floor, so nothing later can beat this entry.
                if (load == 0)
                {
                    break;
                }
            }
        }
        if (best is null)
        {
            return null;
        }
        var chosen = best.Match;
        // Removing the chosen entry and committing both participants keeps any participant from
        // being offered to two tables.
        readyEntries.Remove(best);
        committed.Add(chosen.Participant1Id!.Value);
        committed.Add(chosen.Participant2Id!.Value);
        // Raising the local load makes the next empty table prefer another group; e.g. group A at
        // 2 and B at 3, after offering an A match both are at 3 and the earlier-ranked entry wins.
        if (chosen.Round is int chosenRound && GroupRoundCoding.IsGroupRound(chosenRound))
        {
            Increment(localGroupLoad, GroupRoundCoding.GroupOf(chosenRound));
        }
        return chosen;
    }

    // MAX EndedAt per participant (participants of FINISHED matches). The last end
    // wins: a participant that finished twice is as rested as his latest exit.
    private static void AccumulateLastEnded(Dictionary<int, DateTime> map, int participantId, DateTime endedAt)
    {
        // Keeps the latest EndedAt regardless of input order.
        if (!map.TryGetValue(participantId, out var existing) || endedAt > existing)
        {
            map[participantId] = endedAt;
        }
    }

    private static void Increment(Dictionary<int, int> map, int key)
        => map[key] = map.TryGetValue(key, out var count) ? count + 1 : 1;

    public sealed record QueueEntry(TournamentMatchModel Match, bool IsReady, IReadOnlyList<int> BlockerParticipantIds);

    public sealed record TableSlot(int TableNumber, TournamentMatchModel? CurrentMatch, TournamentMatchModel? NextInQueue);

    public sealed record Plan(IReadOnlyList<TableSlot> Tables, IReadOnlyList<QueueEntry> Queue);

    // Snapshot of the tournament used by the fair ordering: group load (live and
    // finished group matches), played matches and last end per participant.
    public sealed class FairnessContext
    {
        internal DateTime Now { get; init; }

        internal Dictionary<int, int> GroupLoad { get; } = new Dictionary<int, int>();

        internal Dictionary<int, int> Played { get; } = new Dictionary<int, int>();

        internal Dictionary<int, DateTime> LastEnded { get; } = new Dictionary<int, DateTime>();

        public static FairnessContext Build(IEnumerable<TournamentMatchModel> matches, DateTime now)
        {
            var ctx = new FairnessContext { Now = now };
            foreach (var match in matches)
            {
                var live = IsLive(match.Status);
                var finished = IsFinished(match.Status);
                // Group load counts live and finished group matches, while Played and LastEnded
                // count finished ones only.
                if ((live || finished)
                    && match.Round is int round && GroupRoundCoding.IsGroupRound(round))
                {
                    Increment(ctx.GroupLoad, GroupRoundCoding.GroupOf(round));
                }
                if (!finished)
                {
                    continue;
                }
                if (match.Participant1Id is int first)
                {
                    Increment(ctx.Played, first);
                    // A finished match without EndedAt still counts as played but does not move
                    // the participant's last end.
                    if (match.EndedAt is DateTime endedAt)
                    {
                        AccumulateLastEnded(ctx.LastEnded, first, endedAt);
                    }
                }
                if (match.Participant2Id is int second)
                {
                    Increment(ctx.Played, second);
                    if (match.EndedAt is DateTime endedAt)
                    {
                        AccumulateLastEnded(ctx.LastEnded, second, endedAt);
                    }
                }
            }
            return ctx;
        }

        internal int GroupLoadOf(TournamentMatchModel match)
            => match.Round is int round
               && GroupRoundCoding.IsGroupRound(round)
               && GroupLoad.TryGetValue(GroupRoundCoding.GroupOf(round), out var load)
                ? load
                : 0;

        internal int PlayedOf(int participantId)
            => Played.TryGetValue(participantId, out var count) ? count : 0;

        /// <summary>
        /// Minutes since the participant's last end; a participant with none rests NeverRested and
        /// so ranks ahead of anyone with a recorded end.
        /// </summary>
        internal double RestOf(int participantId)
            => LastEnded.TryGetValue(participantId, out var endedAt)
                ? (Now - endedAt).TotalMinutes
                : NeverRested;
    }
}
