/*
 * Builds a single-elimination bracket from rating-seeded participants and adds lower-bracket
 * matches that decide further places. The last _longRounds upper rounds before the final, after
 * clamping, send their losers into one connected lower bracket. That bracket pairs them, drops in
 * each later round's losers, narrows to a single third-place match and then stamps places by band.
 * Each earlier upper round sends its losers into its own isolated band, built recursively so every
 * path ends on a one-player walkover that carries an exact place. The builders link matches
 * through NextMatch/LoserNextMatch and slots, and append each new match to one shared sink list.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Tournaments.Schedulers
{
    public sealed class ConsolationScheduler : ITournamentScheduler
    {
        /// <summary>
        /// Requested number of upper rounds before the final whose losers join the connected lower
        /// bracket; it is accepted as given and clamped in GenerateMatches, so a negative value
        /// means none.
        /// </summary>
        private readonly int _longRounds;

        public ConsolationScheduler(int longRounds)
        {
            _longRounds = longRounds;
        }

        public List<TournamentMatchModel> GenerateMatches(List<TournamentParticipantModel> participants)
        {
            // The final lookup below is only reached with at least two players.
            if (participants.Count < 2)
                return new List<TournamentMatchModel>();

            var tournamentId = participants[0].TournamentId;
            var seeded = BracketBuilder.SeedByRating(participants);
            var byRound = BracketBuilder.BuildSeeded(seeded, tournamentId);
            var totalRounds = byRound.Length;

            // The sink starts with the flattened upper bracket; lower matches follow it, the
            // connected bracket first and then the bands in round order.
            var sink = new List<TournamentMatchModel>(BracketBuilder.Flatten(byRound));

            var final = byRound[^1][0];
            final.Bracket = BracketKind.Final;
            final.PlaceAwarded = 1;

            // Capped at totalRounds - 1 because the final's loser is always second and never needs
            // a lower match. With 4 rounds and 9 requested, 3 are used and longStart is 1.
            var longRounds = Math.Clamp(_longRounds, 0, totalRounds - 1);
            // With longRounds 0, longStart equals totalRounds, so the connected bracket is skipped
            // and rounds 1 to totalRounds - 1 each get a band.
            var longStart = totalRounds - longRounds;

            if (longRounds > 0)
                BuildConnectedLowerBracket(byRound, longStart, tournamentId, sink);

            // Rounds before longStart each get their own band. Round r's losers compete for
            // places starting at 2^(totalRounds - r) + 1.
            for (int r = 1; r < longStart; r++)
                BuildIsolatedPlacementBand(byRound[r - 1], r, totalRounds, tournamentId, sink);

            return sink;
        }

        /// <summary>
        /// Gives the losers of one upper round their band and routes loser i into entry i of the
        /// placement tree. Example: with 16 players and 4 rounds, round 1 has bandBase 8, so its 8
        /// losers play for places 9 to 16.
        /// </summary>
        private static void BuildIsolatedPlacementBand(
            List<TournamentMatchModel> upperRound,
            int r,
            int totalRounds,
            int tournamentId,
            List<TournamentMatchModel> sink)
        {
            // A walkover upper match produces no loser, so it gets no place in the band.
            var losers = upperRound.Where(m => !m.IsWalkover).ToList();
            var playerCount = losers.Count;
            if (playerCount == 0)
                return;

            var bandBase = 1 << (totalRounds - r);
            var placements = BuildFullPlacement(playerCount, bandBase, tournamentId, sink);
            for (int i = 0; i < losers.Count; i++)
            {
                var (entryMatch, slot) = placements[i];
                losers[i].LoserNextMatch = entryMatch;
                losers[i].LoserNextMatchSlot = slot;
            }
        }

        /// <summary>
        /// Recursively builds a placement tree for playerCount players sharing places bandBase + 1
        /// to bandBase + playerCount, returning one (match, slot) entry per player position in that
        /// order. Each base match sends its winner to the upper sub-band and its loser to the lower
        /// one.
        /// </summary>
        private static List<(TournamentMatchModel Match, byte Slot)> BuildFullPlacement(
            int playerCount,
            int bandBase,
            int tournamentId,
            List<TournamentMatchModel> sink)
        {
            if (playerCount <= 0)
                return new List<(TournamentMatchModel, byte)>();

            // The leaf where every path through the tree ends: a lone player gets a walkover
            // holding the band's only place.
            if (playerCount == 1)
            {
                var walkover = NewLowerMatch(tournamentId);
                walkover.IsWalkover = true;
                walkover.Status = TournamentMatchStatus.Walkover;
                walkover.PlaceAwarded = (byte)(bandBase + 1);
                sink.Add(walkover);
                return [(walkover, 1)];
            }

            // winnersBandSize players go to the winners' sub-band (the odd extra player included)
            // and losersBandSize to the losers' sub-band, which starts winnersBandSize places lower.
            // For 5 players: 3 and 2.
            var winnersBandSize = (playerCount + 1) / 2;
            var losersBandSize = playerCount / 2;
            // One base match per loser of the losers' sub-band, since each base match sends
            // exactly one player down.
            var pairs = losersBandSize;

            var winnersBandEntries = BuildFullPlacement(winnersBandSize, bandBase, tournamentId, sink);
            var losersBandEntries = BuildFullPlacement(losersBandSize, bandBase + winnersBandSize, tournamentId, sink);

            var entries = new (TournamentMatchModel Match, byte Slot)[playerCount];
            int winnersIndex = 0, losersIndex = 0;

            // Base match k pairs position k with its mirror playerCount - 1 - k, and takes winner
            // and loser entries in k order. For 4 players at bandBase 8, positions 0-3 and 1-2
            // meet; their winners play for 9 and 10, their losers for 11 and 12.
            for (int k = 0; k < pairs; k++)
            {
                var baseMatch = NewLowerMatch(tournamentId);
                baseMatch.Round = 1;

                entries[k] = (baseMatch, 1);
                entries[playerCount - 1 - k] = (baseMatch, 2);

                var (winnersMatch, winnersSlot) = winnersBandEntries[winnersIndex++];
                baseMatch.NextMatch = winnersMatch;
                baseMatch.NextMatchSlot = winnersSlot;

                var (losersMatch, losersSlot) = losersBandEntries[losersIndex++];
                baseMatch.LoserNextMatch = losersMatch;
                baseMatch.LoserNextMatchSlot = losersSlot;

                sink.Add(baseMatch);
            }

            // With an odd count the middle player skips the base round and enters the winners'
            // sub-band directly, using the one winnersBandEntries slot left over.
            if (playerCount % 2 == 1)
            {
                var (winnersMatch, winnersSlot) = winnersBandEntries[winnersIndex++];
                entries[pairs] = (winnersMatch, winnersSlot);
            }

            return entries.ToList();
        }

        /// <summary>
        /// Records each lower round in order so StampLowerBands can hand out places from the bottom
        /// up. Example with 8 players and longStart 1: 4 round-1 losers form 2 matches, their
        /// winners meet the 2 round-2 losers in 2 matches, and one consolidation gives the
        /// third-place match.
        /// </summary>
        private static void BuildConnectedLowerBracket(
            List<TournamentMatchModel>[] byRound,
            int longStart,
            int tournamentId,
            List<TournamentMatchModel> sink)
        {
            var totalRounds = byRound.Length;
            var lowerRounds = new List<List<TournamentMatchModel>>();

            var survivors = PairUpperLosersAmongThemselves(byRound[longStart - 1], tournamentId, sink);
            lowerRounds.Add(survivors);

            // Each later upper round's losers drop into the survivors. A consolidation round
            // between drops halves the survivors again, but not after the last drop; the loop
            // below takes over there.
            for (int r = longStart + 1; r <= totalRounds - 1; r++)
            {
                var upperLosers = byRound[r - 1];
                var mixed = DropInto(survivors, upperLosers, tournamentId, sink);
                lowerRounds.Add(mixed);

                survivors = mixed;

                if (survivors.Count > 1 && r < totalRounds - 1)
                {
                    var consolidated = ConsolidateSurvivors(survivors, tournamentId, sink);
                    lowerRounds.Add(consolidated);
                    survivors = consolidated;
                }
            }

            // When the last drop leaves a single match, no consolidation runs and that match
            // becomes third place.
            while (survivors.Count > 1)
            {
                var consolidated = ConsolidateSurvivors(survivors, tournamentId, sink);
                lowerRounds.Add(consolidated);

                survivors = consolidated;
            }

            // survivors ends empty only when no lower match was built at all, and then no
            // third-place match is marked.
            if (survivors.Count == 1)
            {
                var thirdPlace = survivors[0];
                thirdPlace.Bracket = BracketKind.ThirdPlace;
                thirdPlace.PlaceAwarded = 3;
            }

            // Each non-walkover upper match in the feeding rounds sends one loser down. Adding 2
            // for the finalists gives the count to stamp from, e.g. 6 + 2 = 8 in the 8-player
            // example.
            var totalPlayersAuthored = 0;
            for (int r = longStart; r <= totalRounds - 1; r++)
                totalPlayersAuthored += byRound[r - 1].Count(m => !m.IsWalkover);

            var totalPlayers = 2 + totalPlayersAuthored;
            StampLowerBands(lowerRounds, totalPlayers);
        }

        /// <summary>
        /// Pairs the losers of the first feeding round top against bottom and returns the new lower
        /// matches as the first survivors. With an odd count, the middle loser gets a walkover in
        /// slot 1 so it still advances.
        /// </summary>
        private static List<TournamentMatchModel> PairUpperLosersAmongThemselves(
            List<TournamentMatchModel> upperRound,
            int tournamentId,
            List<TournamentMatchModel> sink)
        {
            var losers = upperRound.Where(m => !m.IsWalkover).ToList();
            var survivors = new List<TournamentMatchModel>();

            var n = losers.Count;
            var firstRoundSlots = n / 2;
            for (int i = 0; i < firstRoundSlots; i++)
            {
                var match = NewLowerMatch(tournamentId);

                var top = losers[i];
                var bottom = losers[n - 1 - i];

                top.LoserNextMatch = match;
                top.LoserNextMatchSlot = 1;

                bottom.LoserNextMatch = match;
                bottom.LoserNextMatchSlot = 2;

                sink.Add(match);
                survivors.Add(match);
            }

            if (n % 2 == 1)
            {
                var walkover = NewLowerMatch(tournamentId);
                var middle = losers[n / 2];

                middle.LoserNextMatch = walkover;
                middle.LoserNextMatchSlot = 1;

                walkover.IsWalkover = true;
                walkover.Status = TournamentMatchStatus.Walkover;

                sink.Add(walkover);
                survivors.Add(walkover);
            }

            return survivors;
        }

        /// <summary>
        /// Creates max(survivors, droppers) matches: survivor i takes slot 1 and droppers are taken
        /// in reverse, with a one-sided match made a walkover. Example: 3 survivors and 2 droppers
        /// give 3 matches, droppers 1 and 0 against survivors 0 and 1, and survivor 2 alone on a
        /// walkover.
        /// </summary>
        private static List<TournamentMatchModel> DropInto(
            List<TournamentMatchModel> survivors,
            List<TournamentMatchModel> upperFeed,
            int tournamentId,
            List<TournamentMatchModel> sink)
        {
            var feed = upperFeed.Where(m => !m.IsWalkover).ToList();
            var pairings = Math.Max(survivors.Count, feed.Count);
            var output = new List<TournamentMatchModel>(pairings);

            for (int i = 0; i < pairings; i++)
            {
                var match = NewLowerMatch(tournamentId);

                if (i < survivors.Count)
                {
                    survivors[i].NextMatch = match;
                    survivors[i].NextMatchSlot = 1;
                }

                var upperIndex = feed.Count - 1 - i;
                if (upperIndex >= 0 && upperIndex < feed.Count && i < feed.Count)
                {
                    feed[upperIndex].LoserNextMatch = match;
                    feed[upperIndex].LoserNextMatchSlot = 2;
                }

                var haveSurvivor = i < survivors.Count;
                var haveLoser = i < feed.Count;
                if (haveSurvivor ^ haveLoser)
                {
                    match.IsWalkover = true;
                    match.Status = TournamentMatchStatus.Walkover;
                }

                sink.Add(match);
                output.Add(match);
            }

            return output;
        }

        /// <summary>
        /// Pairs neighbouring survivors (0 with 1, 2 with 3) through NextMatch. An odd last
        /// survivor gets a walkover, so the output holds count / 2 rounded up.
        /// </summary>
        private static List<TournamentMatchModel> ConsolidateSurvivors(
            List<TournamentMatchModel> survivors,
            int tournamentId,
            List<TournamentMatchModel> sink)
        {
            var output = new List<TournamentMatchModel>();
            var count = survivors.Count;

            var pairs = count / 2;
            for (int i = 0; i < pairs; i++)
            {
                var match = NewLowerMatch(tournamentId);
                survivors[2 * i].NextMatch = match;
                survivors[2 * i].NextMatchSlot = 1;

                survivors[2 * i + 1].NextMatch = match;
                survivors[2 * i + 1].NextMatchSlot = 2;

                sink.Add(match);
                output.Add(match);
            }

            if (count % 2 == 1)
            {
                var leftover = survivors[count - 1];
                var match = NewLowerMatch(tournamentId);

                leftover.NextMatch = match;
                leftover.NextMatchSlot = 1;

                match.IsWalkover = true;
                match.Status = TournamentMatchStatus.Walkover;

                sink.Add(match);
                output.Add(match);
            }

            return output;
        }

        /// <summary>
        /// Counts down from totalPlayers. Lower matches here get no LoserNextMatch, so each
        /// authored match in a round eliminates one player, and each such match gets the best of
        /// the places those players share. In the 8-player example the first lower round gets 7
        /// (places 7-8) and the drop round gets 5 (places 5-6).
        /// </summary>
        private static void StampLowerBands(List<List<TournamentMatchModel>> lowerRounds, int totalPlayers)
        {
            int remaining = totalPlayers;

            // lowest → highest band
            foreach (var round in lowerRounds)
            {
                // The third-place match already carries place 3 and is left out of the countdown.
                if (round.Any(m => m.Bracket == BracketKind.ThirdPlace))
                    continue;

                var authored = round.Count(m => !m.IsWalkover);
                if (authored == 0)
                    continue;

                var highest = remaining - authored + 1;
                foreach (var m in round)
                {
                    if (m.IsWalkover)
                        continue;
                    // A place that is already set is kept.
                    if (m.PlaceAwarded == null)
                        m.PlaceAwarded = (byte)highest;
                }

                remaining -= authored;
            }
        }

        /// <summary>
        /// Every lower match starts as a scheduled Lower match of the tournament; callers turn it
        /// into a walkover or a third-place match afterwards.
        /// </summary>
        private static TournamentMatchModel NewLowerMatch(int tournamentId) => new()
        {
            TournamentId = tournamentId,
            Bracket = BracketKind.Lower,
            Status = TournamentMatchStatus.Scheduled,
        };
    }
}
