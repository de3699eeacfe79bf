/*
 * Builds one ordered standings list for a tournament from its active participants and its matches.
 * Calculate picks a strategy from the format flags when the schema has a type, and otherwise from
 * TournamentType. The strategies are group-only ranking, placement by awarded places, round robin,
 * or single elimination. Every strategy fills per-participant PlayerStats through
 * AccumulateRoundRobinMatch: a win is worth 2 points, a draw 1 each, and a walkover uses the
 * configured walkover score. The strategy then sorts and numbers the entries. The class holds no
 * fields, so each call works only on the model it is given.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Tournaments.Schedulers;
using ALDENO.Types;

namespace ALDENO.Tournaments;

public class TournamentStandingsCalculator
{
    /// <summary>
    /// Returns entries already in display order with 1-based places. Every participant whose
    /// RemovedAt is set is left out on every path.
    /// </summary>
    public List<TournamentStandingEntry> Calculate(TournamentModel tournament)
    {
        // When the schema or its type is missing, flags stays null and the TournamentType switch
        // further down decides instead.
        var flags = tournament.Schema?.Type is { } schemaType
            ? TournamentFormatCatalog.GetFlags(schemaType)
            : null;
        List <TournamentStandingEntry> standings;
        TournamentStage overallStage;
        // The consolation formats carry no flags, yet they are brackets whose matches award places.
        var consolation = tournament.TournamentType is TournamentType.ConsolationShort or TournamentType.ConsolationLong
            or TournamentType.ConsolationMixed;

        // The group test runs before the bracket test. A grouped format whose matches are still
        // all group rounds is therefore ranked by groups, even when its flags also mark a bracket.
        if (flags is { } f)
        {
            // Groups без етап Bracket: класиране в рамките на групите с общ подреден списък.
            if (f.Groups && !BracketStageExists(tournament))
            {
                standings = CalculateGroupPhaseOverall(tournament);
                overallStage = TournamentStage.Groups;
            }
            else if (f is { Bracket: true } or { Two: true } || consolation)
            {
                // Bracket formats, formats flagged Two, and the three consolation types all rank
                // by places awarded from the bracket matches.
                standings = CalculateConsolation(tournament);
                overallStage = TournamentStage.Bracket;
            }
            else if (f is { Groups: true, FinalRr: true })
            {
                // Matches with a negative Round are skipped here. A null Round does not match the
                // `< 0` pattern, so those matches still count.
                standings = CalculateRoundRobin(tournament, positiveRoundsOnly: true);
                overallStage = TournamentStage.Bracket;
            }
            else
            {
                // Any other flagged format is a plain round robin over every match.
                standings = CalculateRoundRobin(tournament, positiveRoundsOnly: false);
                overallStage = TournamentStage.Single;
            }
        }
        else
        {
            // Without flags, Swiss and both double-elimination types share the consolation
            // placement logic, and only SingleElimination uses the round-based elimination
            // ranking.
            switch (tournament.TournamentType)
            {
                case TournamentType.SingleElimination:
                    standings = CalculateSingleElimination(tournament);
                    overallStage = TournamentStage.Bracket;
                    break;
                case TournamentType.ConsolationShort:
                case TournamentType.ConsolationLong:
                case TournamentType.ConsolationMixed:
                case TournamentType.Swiss:
                case TournamentType.DoubleElimination:
                case TournamentType.CadetDoubleElim:
                    standings = CalculateConsolation(tournament);
                    overallStage = TournamentStage.Bracket;
                    break;
                default:
                    standings = CalculateRoundRobin(tournament, positiveRoundsOnly: false);
                    overallStage = TournamentStage.Single;
                    break;
            }
        }

        // Every entry is stamped with the one overall stage, and its group number is cleared. This
        // also drops the group numbers set by CalculateGroupStandings.
        return standings
            .Select(e => e with { Stage = overallStage, GroupNumber = null })
            .ToList();
    }

    /// <summary>
    /// Is true as soon as one match lies outside the group rounds, as decided by GroupRoundCoding.
    /// With no matches at all it is false.
    /// </summary>
    private static bool BracketStageExists(TournamentModel tournament) =>
        tournament.Matches.Any(m => !GroupRoundCoding.IsGroupRound(m.Round));

    /// <summary>
    /// Merges the per-group tables into one list. It sorts by group place first, so every group
    /// winner comes before every runner-up. Example: two groups of three give places 1,1,2,2,3,3,
    /// which become overall places 1 to 6 with the two winners at 1 and 2.
    /// </summary>
    private List<TournamentStandingEntry> CalculateGroupPhaseOverall(TournamentModel tournament)
    {
        var grouped = CalculateGroupStandings(tournament);
        var sorted = grouped
            .OrderBy(e => e.Place)
            .ThenByDescending(e => e.RankingPoints)
            .ThenByDescending(e => e.SetsWon - e.SetsLost)
            .ThenByDescending(e => e.SetsWon)
            .ThenBy(e => e.PlayerName)
            .ToList();

        // Places are renumbered 1..n with no shared places, even when all sort keys tie.
        var result = new List<TournamentStandingEntry>(sorted.Count);
        for (var i = 0; i < sorted.Count; i++)
            result.Add(sorted[i] with { Place = i + 1, GroupNumber = null });

        return result;
    }

    /// <summary>
    /// Ranks each group on its own and returns entries grouped by ascending group number. A group's
    /// members are the active participants who appear in at least one of its matches, so a
    /// participant with no group match gets no entry.
    /// </summary>
    private List<TournamentStandingEntry> CalculateGroupStandings(TournamentModel tournament)
    {
        var groupMatches = tournament.Matches.Where(m => GroupRoundCoding.IsGroupRound(m.Round)).ToList();
        if (groupMatches.Count == 0)
            return new List<TournamentStandingEntry>();

        var participantById = tournament.Participants
            .Where(p => !p.RemovedAt.HasValue)
            .ToDictionary(p => p.Id);

        // A SortedDictionary keeps the output in ascending group order. The HashSet stops a
        // participant from being counted twice across several matches.
        var groupToParticipants = new SortedDictionary<int, HashSet<int>>();
        foreach (var match in groupMatches)
        {
            var g = GroupRoundCoding.GroupOf(match.Round!.Value);
            if (!groupToParticipants.TryGetValue(g, out var set))
                groupToParticipants[g] = set = new HashSet<int>();

            // Ids not in participantById, meaning removed participants, are never added. This
            // keeps the participantById[id] lookup below from failing.
            if (match.Participant1Id.HasValue && participantById.ContainsKey(match.Participant1Id.Value))
                set.Add(match.Participant1Id.Value);
            if (match.Participant2Id.HasValue && participantById.ContainsKey(match.Participant2Id.Value))
                set.Add(match.Participant2Id.Value);
        }

        // The walkover score is parsed once and applied to every walkover in every group.
        var (woWin, woLose) = ParseWalkoverScore(tournament.WalkoverScore);
        var result = new List<TournamentStandingEntry>();

        foreach (var (groupNum, members) in groupToParticipants)
        {
            // Stats are keyed by participant id, the same key that match
            // Participant1Id/Participant2Id use, while the entry carries PlayerId.
            var stats = members
                .Select(id => participantById[id])
                .ToDictionary(p => p.Id, p => new PlayerStats
                {
                    PlayerId = p.PlayerId,
                    PlayerName = p.Player?.CustomName ?? p.Player?.Name ?? string.Empty,
                    AvatarPath = GetAvatarPath(p.Player?.Images)
                });

            // Only matches of this group are accumulated, so points won in another group never
            // leak into this table.
            foreach (var match in groupMatches.Where(m => GroupRoundCoding.GroupOf(m.Round!.Value) == groupNum))
                AccumulateRoundRobinMatch(match, stats, woWin, woLose);

            var sorted = stats.Values
                .OrderByDescending(s => s.RankingPoints)
                .ThenByDescending(s => s.SetsWon - s.SetsLost)
                .ThenByDescending(s => s.PointsWon - s.PointsLost)
                .ThenBy(s => s.PlayerName)
                .ToList();

            // Places within a group are 1-based and never shared. Equal keys are split by name
            // order.
            for (var i = 0; i < sorted.Count; i++)
                result.Add(ToEntry(sorted[i], i + 1) with { Stage = TournamentStage.Groups, GroupNumber = groupNum });
        }

        return result;
    }

    /// <summary>
    /// Adds one match to the running stats. A walkover needs a winner and both participants, and it
    /// raises WalkoverWins/WalkoverLosses but not Wins/Losses. A completed match treats the two
    /// scores as sets: 3:1 gives p1 sets 3/1, one win and 2 points, and gives p2 sets 1/3 and one
    /// loss.
    /// </summary>
    private static void AccumulateRoundRobinMatch(
        TournamentMatchModel match,
        Dictionary<int, PlayerStats> stats,
        int woWinner,
        int woLoser)
    {
        // Walkover: победителят получава rankingPoints 2 и sets_won/lost по WO еквивалент
        if (match.Status == TournamentMatchStatus.Walkover
            && match.WalkoverWinnerId.HasValue
            && match.Participant1Id.HasValue
            && match.Participant2Id.HasValue)
        {
            var winnerId = match.WalkoverWinnerId.Value;
            // Unless Participant1 is the recorded winner, Participant1 is taken as the loser.
            var loserId = winnerId == match.Participant1Id.Value
                ? match.Participant2Id.Value
                : match.Participant1Id.Value;

            if (stats.TryGetValue(winnerId, out var walkoverWinner)) walkoverWinner.WalkoverWins++;
            if (stats.TryGetValue(loserId, out var walkoverLoser)) walkoverLoser.WalkoverLosses++;

            // Each side of a walkover is updated on its own, so a side missing from stats is
            // skipped while the other side still counts.
            if (stats.TryGetValue(winnerId, out var wWin))
            {
                // Example with walkover score "3:0": the winner gets 2 points and sets 3/0, and
                // the loser gets sets 0/3 and no points.
                wWin.RankingPoints += 2;
                wWin.SetsWon += woWinner;
                wWin.SetsLost += woLoser;
            }

            if (stats.TryGetValue(loserId, out var wLose))
            {
                wLose.SetsWon += woLoser;
                wLose.SetsLost += woWinner;
            }

            return;
        }

        // Matches that are not completed, or that lack a score or a participant, add nothing, so
        // pending matches leave the table unchanged.
        if (match.Status != TournamentMatchStatus.Completed
            || !match.Score1.HasValue || !match.Score2.HasValue
            || !match.Participant1Id.HasValue || !match.Participant2Id.HasValue)
            return;

        var s1 = (int)match.Score1.Value;
        var s2 = (int)match.Score2.Value;

        // If either side is missing from stats, neither side is updated. A match against a removed
        // participant therefore counts for nobody.
        if (!stats.TryGetValue(match.Participant1Id.Value, out var p1)) return;
        if (!stats.TryGetValue(match.Participant2Id.Value, out var p2)) return;

        p1.SetsWon += s1;
        p1.SetsLost += s2;
        p2.SetsWon += s2;
        p2.SetsLost += s1;

        if (s1 > s2)
        {
            p1.Wins++;
            p1.RankingPoints += 2;
            p2.Losses++;
        }
        else if (s2 > s1)
        {
            p2.Wins++;
            p2.RankingPoints += 2;
            p1.Losses++;
        }
        else
        {
            // Equal scores are a draw worth 1 point to each side, with no win or loss recorded.
            p1.RankingPoints += 1;
            p2.RankingPoints += 1;
        }
    }

    /// <summary>
    /// Copies the accumulated totals into an entry. WalkoverLosses is tracked but not carried into
    /// the entry.
    /// </summary>
    private static TournamentStandingEntry ToEntry(PlayerStats s, int place) => new()
    {
        Place = place,
        PlayerId = s.PlayerId,
        PlayerName = s.PlayerName,
        AvatarPath = s.AvatarPath,
        Wins = s.Wins,
        Losses = s.Losses,
        SetsWon = s.SetsWon,
        SetsLost = s.SetsLost,
        PointsWon = s.PointsWon,
        PointsLost = s.PointsLost,
        WalkoverWins = s.WalkoverWins,
        RankingPoints = s.RankingPoints
    };

    /// <summary>
    /// Accumulates every match of the tournament with the round-robin rules, group and bracket
    /// rounds alike. The stats shown next to a bracket place are therefore whole-tournament totals.
    /// </summary>
    private Dictionary<int, PlayerStats> BuildBracketStats(TournamentModel tournament)
    {
        var stats = tournament.Participants
            .Where(p => !p.RemovedAt.HasValue)
            .ToDictionary(p => p.Id, p => new PlayerStats
            {
                PlayerId = p.PlayerId,
                PlayerName = p.Player?.CustomName ?? p.Player?.Name ?? string.Empty,
                AvatarPath = GetAvatarPath(p.Player?.Images)
            });

        var (woWin, woLose) = ParseWalkoverScore(tournament.WalkoverScore);
        foreach (var match in tournament.Matches)
            AccumulateRoundRobinMatch(match, stats, woWin, woLose);

        return stats;
    }

    /// <summary>
    /// Overlays the accumulated totals on an entry built elsewhere. An id with no stats returns the
    /// entry unchanged.
    /// </summary>
    private static TournamentStandingEntry WithStats(
        TournamentStandingEntry entry,
        int participantId,
        Dictionary<int, PlayerStats> stats)
    {
        if (!stats.TryGetValue(participantId, out var s))
            return entry;
        return entry with
        {
            Wins = s.Wins,
            Losses = s.Losses,
            SetsWon = s.SetsWon,
            SetsLost = s.SetsLost,
            PointsWon = s.PointsWon,
            PointsLost = s.PointsLost,
            WalkoverWins = s.WalkoverWins,
            RankingPoints = s.RankingPoints
        };
    }

    /// <summary>
    /// Every active participant gets an entry, including one with no matches, who ranks on zero
    /// totals. Ties end in name order, and places are never shared.
    /// </summary>
    private List<TournamentStandingEntry> CalculateRoundRobin(TournamentModel tournament, bool positiveRoundsOnly = false)
    {
        var participants = tournament.Participants
            .Where(p => !p.RemovedAt.HasValue)
            .ToList();

        var stats = participants.ToDictionary(
            p => p.Id,
            p => new PlayerStats
            {
                PlayerId = p.PlayerId,
                PlayerName = p.Player?.CustomName ?? p.Player?.Name ?? string.Empty,
                AvatarPath = GetAvatarPath(p.Player?.Images)
            });

        var (woWin, woLose) = ParseWalkoverScore(tournament.WalkoverScore);

        foreach (var match in tournament.Matches)
        {
            if (positiveRoundsOnly && match.Round is < 0)
                continue;
            AccumulateRoundRobinMatch(match, stats, woWin, woLose);
        }

        var sorted = stats.Values
            .OrderByDescending(s => s.RankingPoints)
            .ThenByDescending(s => s.SetsWon - s.SetsLost)
            .ThenByDescending(s => s.PointsWon - s.PointsLost)
            .ThenBy(s => s.PlayerName)
            .ToList();

        var result = new List<TournamentStandingEntry>();
        for (var i = 0; i < sorted.Count; i++)
            result.Add(ToEntry(sorted[i], i + 1));

        return result;
    }

    /// <summary>
    /// Ranks by awarded places. Record keeps the lowest place a participant earns. A final gives 1
    /// and 2. A terminal match with PlaceAwarded 5 gives the winner 5 and the loser 6. A match that
    /// feeds another match gives only its loser the place, because the winner plays on.
    /// </summary>
    private List<TournamentStandingEntry> CalculateConsolation(TournamentModel tournament)
    {
        var participants = tournament.Participants.Where(p => !p.RemovedAt.HasValue).ToList();
        var stats = BuildBracketStats(tournament);
        var placeByParticipant = new Dictionary<int, int>();
        // The latest bracket round each participant lost in, for those no match places.
        var wentOutInRound = new Dictionary<int, int>();

        // Unresolved winners or losers come in as null and are ignored.
        void Record(int? participantId, int place)
        {
            if (!participantId.HasValue) return;
            if (!placeByParticipant.TryGetValue(participantId.Value, out var existing) || place < existing)
                placeByParticipant[participantId.Value] = place;
        }

        foreach (var match in tournament.Matches)
        {
            var winnerId = ResolveWinner(match);
            var loserId = ResolveLoser(match);
            // Only non-group rounds count, a null Round counts as 0, and Math.Max keeps the latest
            // round in which the participant lost. Later this only orders participants who have no
            // recorded place.
            if (loserId is { } lost && !GroupRoundCoding.IsGroupRound(match.Round))
                wentOutInRound[lost] = Math.Max(wentOutInRound.GetValueOrDefault(lost), match.Round ?? 0);

            // The final is handled before PlaceAwarded, so any place stored on the final match
            // itself is ignored.
            if (match.Bracket == BracketKind.Final)
            {
                Record(winnerId, 1);
                Record(loserId, 2);
                continue;
            }

            if (!match.PlaceAwarded.HasValue) continue;
            var place = match.PlaceAwarded.Value;

            if (match.NextMatchId is null)
            {
                Record(winnerId, place);
                Record(loserId, place + 1);
            }
            else
            {
                Record(loserId, place);
            }
        }

        // Participants without an awarded place get int.MaxValue, so they sort after all placed
        // ones. The round they went out in, the latest first, then the stat keys and the id order
        // them among themselves.
        var ordered = participants
            .OrderBy(p => placeByParticipant.TryGetValue(p.Id, out var pl) ? pl : int.MaxValue)
            .ThenByDescending(p => wentOutInRound.GetValueOrDefault(p.Id))
            .ThenByDescending(p => Stat(p.Id).RankingPoints)
            .ThenByDescending(p => Stat(p.Id).SetsWon - Stat(p.Id).SetsLost)
            .ThenByDescending(p => Stat(p.Id).SetsWon)
            .ThenBy(p => Stat(p.Id).PlayerName)
            .ThenBy(p => p.Id)
            .ToList();

        // Участниците без присъдено място получават първото свободно място без препокриване.
        var takenPlaces = new HashSet<int>(placeByParticipant.Values);
        var nextFreePlace = 1;
        // The sort puts unplaced participants after placed ones, and nextFreePlace only moves up,
        // so they take free places in sort order. Example: recorded places {1,2,5} and three
        // unplaced participants give 3, 4, then 6.
        int FinalPlace(int participantId)
        {
            if (placeByParticipant.TryGetValue(participantId, out var p)) return p;
            while (takenPlaces.Contains(nextFreePlace)) nextFreePlace++;
            takenPlaces.Add(nextFreePlace);
            return nextFreePlace;
        }

        var result = new List<TournamentStandingEntry>();
        foreach (var p in ordered)
        {
            var resolvedPlace = FinalPlace(p.Id);
            result.Add(WithStats(new TournamentStandingEntry
            {
                Place = resolvedPlace,
                PlayerId = p.PlayerId,
                PlayerName = p.Player?.CustomName ?? p.Player?.Name ?? string.Empty,
                AvatarPath = GetAvatarPath(p.Player?.Images)
            }, p.Id, stats));
        }

        return result;

        // Falls back to a zeroed PlayerStats so a missing id still yields sort keys.
        PlayerStats Stat(int participantId) => stats.TryGetValue(participantId, out var s) ? s : new PlayerStats();
    }

    /// <summary>
    /// A walkover returns its recorded winner even when a participant slot is empty. A completed
    /// match needs both participants and unequal scores. A draw or any other status gives null.
    /// </summary>
    private static int? ResolveWinner(TournamentMatchModel match)
    {
        if (match.Status == TournamentMatchStatus.Walkover && match.WalkoverWinnerId.HasValue)
            return match.WalkoverWinnerId.Value;
        if (match.Status == TournamentMatchStatus.Completed && match.Score1.HasValue && match.Score2.HasValue
            && match.Score1 != match.Score2 && match.Participant1Id.HasValue && match.Participant2Id.HasValue)
            return match.Score1 > match.Score2 ? match.Participant1Id : match.Participant2Id;
        return null;
    }

    /// <summary>
    /// Unlike ResolveWinner, both participants must be present before a loser can be named.
    /// </summary>
    private static int? ResolveLoser(TournamentMatchModel match)
    {
        if (!match.Participant1Id.HasValue || !match.Participant2Id.HasValue)
            return null;

        if (match.Status == TournamentMatchStatus.Walkover && match.WalkoverWinnerId.HasValue)
            return match.WalkoverWinnerId.Value == match.Participant1Id.Value
                ? match.Participant2Id
                : match.Participant1Id;

        if (match.Status == TournamentMatchStatus.Completed && match.Score1.HasValue && match.Score2.HasValue
            && match.Score1 != match.Score2)
            return match.Score1 > match.Score2 ? match.Participant2Id : match.Participant1Id;

        return null;
    }

    /// <summary>
    /// Ranks by the round in which each participant was knocked out. Participants knocked out in
    /// the same round share a place, and the next place skips ahead. Example with rounds 1–3 and
    /// eight players: champion 1, finalist 2, semifinal losers 3 and 3, quarterfinal losers 5 each.
    /// </summary>
    private List<TournamentStandingEntry> CalculateSingleElimination(TournamentModel tournament)
    {
        var participants = tournament.Participants.Where(p => !p.RemovedAt.HasValue).ToList();
        var stats = BuildBracketStats(tournament);

        var eliminatedInRound = new Dictionary<int, int>();
        // A null Round counts as 0, and with no matches DefaultIfEmpty makes maxRound 0.
        var maxRound = tournament.Matches.Select(m => m.Round ?? 0).DefaultIfEmpty().Max();

        foreach (var match in tournament.Matches.Where(m =>
                     m.Status == TournamentMatchStatus.Completed || m.Status == TournamentMatchStatus.Walkover))
        {
            if (!match.Participant1Id.HasValue || !match.Participant2Id.HasValue)
                continue;

            int loserId;
            // In a walkover the loser is whichever participant is not the recorded winner.
            if (match.Status == TournamentMatchStatus.Walkover && match.WalkoverWinnerId.HasValue)
                loserId = match.WalkoverWinnerId.Value == match.Participant1Id.Value
                    ? match.Participant2Id.Value
                    : match.Participant1Id.Value;
            else if (match.Score1 is null || match.Score2 is null)
                continue;
            else
                loserId = match.Score1 >= match.Score2
                    ? match.Participant2Id.Value
                    : match.Participant1Id.Value;

            // A later match overwrites an earlier entry, so the last match in list order decides
            // the round.
            eliminatedInRound[loserId] = match.Round ?? 0;
        }

        // Anyone not yet eliminated gets -(maxRound+1), below every -round, so they sort first.
        // With maxRound 3 that is -4, against -3 for a final loser and -1 for a first-round loser.
        var ordered = participants
            .OrderBy(p => eliminatedInRound.TryGetValue(p.Id, out var r) ? -r : -(maxRound + 1))
            .ThenBy(p => p.Id)
            .ToList();

        var result = new List<TournamentStandingEntry>();
        var place = 1;
        for (var i = 0; i < ordered.Count; i++)
        {
            var participant = ordered[i];
            // Place moves to i+1 only when the knockout round changes, which gives shared,
            // competition-style places.
            if (i > 0 && eliminatedInRound.GetValueOrDefault(ordered[i - 1].Id, maxRound + 1)
                      != eliminatedInRound.GetValueOrDefault(participant.Id, maxRound + 1))
            {
                place = i + 1;
            }

            result.Add(WithStats(new TournamentStandingEntry
            {
                Place = place,
                PlayerId = participant.PlayerId,
                PlayerName = participant.Player?.CustomName ?? participant.Player?.Name ?? string.Empty,
                AvatarPath = GetAvatarPath(participant.Player?.Images)
            }, participant.Id, stats));
        }

        return result;
    }

    /// <summary>
    /// Uses the first image of type Avatar, prefixing its name with "Images/avatar/". The result is
    /// null when images are null or none is an avatar.
    /// </summary>
    private static string? GetAvatarPath(IList<ImageModel>? images)
    {
        if (images?.FirstOrDefault(i => i.Type == ImageType.Avatar) is { } avatar)
            return "Images/avatar/" + avatar.Name;
        return null;
    }

    /// <summary>
    /// Expects "winner:loser", for example "3:0" giving (3, 0). Anything that does not split into
    /// exactly two integers falls back to (11, 0).
    /// </summary>
    private static (int Winner, int Loser) ParseWalkoverScore(string walkoverScore)
    {
        var parts = walkoverScore.Split(':');
        if (parts.Length == 2
            && int.TryParse(parts[0], out var w)
            && int.TryParse(parts[1], out var l))
            return (w, l);

        return (11, 0);
    }

    /// <summary>
    /// A mutable per-participant accumulator that lives only for one strategy call and is turned
    /// into entries through ToEntry or WithStats.
    /// </summary>
    private sealed class PlayerStats
    {
        public int PlayerId { get; set; }
        public string PlayerName { get; set; } = string.Empty;
        public string? AvatarPath { get; set; }
        public int Wins { get; set; }
        public int Losses { get; set; }
        public int SetsWon { get; set; }
        public int SetsLost { get; set; }
        public decimal PointsWon { get; set; }
        public decimal PointsLost { get; set; }
        public int WalkoverWins { get; set; }
        public int WalkoverLosses { get; set; }
        public int RankingPoints { get; set; }
    }
}
