using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Tournaments.Schedulers;

/// <summary>
/// Plain single-elimination math shared by the fixed-size and elimination schedulers.
///
/// Round numbering convention: round 1 is the FIRST playing round (the one with the
/// most matches). The final has the highest round number.
/// </summary>
internal static class BracketBuilder
{
  /// <summary>
  /// Builds the bracket skeleton with linked Nexts and seeded round 1.
  /// Returns matches grouped by round (index 0 = round 1).
  /// </summary>
  public static List<TournamentMatchModel>[] BuildSeeded(List<TournamentParticipantModel> seeded, int tournamentId)
  {
    var slots = seeded.ToList();
    // Pad to the next power of two; 5 players give 8 slots, and the 3 nulls become byes.
    int bracketSize = NextPowerOfTwo(slots.Count);
    while (slots.Count < bracketSize)
      slots.Add(null);

    int roundCount = Log2(bracketSize);
    var byRound = new List<TournamentMatchModel>[roundCount];

    for (int r = 0; r < roundCount; r++)
    {
      // Each round halves the count: 8 slots give 4, 2 and 1 matches.
      int matchesThisRound = bracketSize >> (r + 1);
      byRound[r] = new List<TournamentMatchModel>(matchesThisRound);
      for (int i = 0; i < matchesThisRound; i++)
      {
        byRound[r].Add(new TournamentMatchModel
        {
          TournamentId = tournamentId,
          Round = r + 1,
          Status = TournamentMatchStatus.Scheduled,
        });
      }
    }

    // Link Nexts: round r+1 match j gets winners from round r matches 2j and 2j+1.
    for (int r = 0; r < roundCount - 1; r++)
    {
      for (int i = 0; i < byRound[r].Count; i++)
      {
        // Even-indexed matches feed slot 1 of the parent, odd ones slot 2.
        var parent = byRound[r + 1][i / 2];
        byRound[r][i].NextMatch = parent;
        byRound[r][i].NextMatchSlot = (byte)(i % 2 == 0 ? 1 : 2);
      }
    }

    // Seed round 1.
    var slotOrder = BuildSeedSlotOrder(bracketSize);
    for (int i = 0; i < byRound[0].Count; i++)
    {
      // slotOrder gives the seed index for each bracket position, so seeded must already be
      // ranked.
      var p1 = slots[slotOrder[2 * i]];
      var p2 = slots[slotOrder[2 * i + 1]];

      var match = byRound[0][i];
      match.Participant1Id = p1?.Id;
      match.Participant1 = p1;
      match.Participant2Id = p2?.Id;
      match.Participant2 = p2;

      var winner = p1 ?? p2;
      // Paired seeds always sum to bracketSize - 1 and more than half the slots are filled, so
      // with two or more entrants two nulls never meet and byes go to the top seeds.
      if ((p1 == null) != (p2 == null))
      {
        match.IsWalkover = true;
        match.Status = TournamentMatchStatus.Walkover;
        match.WalkoverWinnerId = winner.Id;
        // Bye winners advance now, so round 2 starts with them already placed.
        PlaceWinnerInNext(match, winner);
      }
    }

    return byRound;
  }

  public static List<TournamentMatchModel> Flatten(List<TournamentMatchModel>[] byRound)
  {
    var all = new List<TournamentMatchModel>();
    foreach (var round in byRound) all.AddRange(round);
    return all;
  }

  /// <summary>
  /// Adds the synthetic third-place match that receives the two semi-final losers.
  /// Caller is responsible for inserting it into <see cref="TournamentModel.Matches"/>.
  /// </summary>
  public static TournamentMatchModel BuildThirdPlace(List<TournamentMatchModel>[] byRound, int tournamentId)
  {
    if (byRound.Length < 2)
      return null; // not enough rounds (e.g. 1v1 bracket) — no semis to take losers from

    var semis = byRound[byRound.Length - 2];
    if (semis.Count < 2)
      return null;

    // Shares the final's round number; only Bracket tells the two apart.
    var thirdPlace = new TournamentMatchModel
    {
      TournamentId = tournamentId,
      Round = byRound.Length,
      Bracket = BracketKind.ThirdPlace,
      PlaceAwarded = 3,
      Status = TournamentMatchStatus.Scheduled,
    };
    semis[0].LoserNextMatch = thirdPlace;
    semis[0].LoserNextMatchSlot = 1;
    semis[1].LoserNextMatch = thirdPlace;
    semis[1].LoserNextMatchSlot = 2;
    return thirdPlace;
  }

  /// <summary>
  /// Puts a winner into the right slot of their NextMatch (if any).
  /// </summary>
  public static void PlaceWinnerInNext(TournamentMatchModel match, TournamentParticipantModel winner)
  {
    if (match.NextMatch == null) return;
    // Any slot value other than 1 fills slot 2.
    if (match.NextMatchSlot == 1)
    {
      match.NextMatch.Participant1Id = winner.Id;
      match.NextMatch.Participant1 = winner;
    }
    else
    {
      match.NextMatch.Participant2Id = winner.Id;
      match.NextMatch.Participant2 = winner;
    }
  }

  /// <summary>
  /// Rating used for seeding: the participant's rating on the discipline they play.
  /// Each HandModel maps to a specific HandType, so the match key is direct.
  /// Players with no rating for this discipline return int.MinValue (sorted last, then by registration order).
  /// </summary>
  public static int ParticipantRating(TournamentParticipantModel p)
  {
    // A missing Player or Hands, or no hand of this type, yields int.MinValue.
    var hand = p.Player?.Hands?.FirstOrDefault(h => h.HandType == p.HandType);
    return hand?.Rating ?? int.MinValue;
  }

  public static List<TournamentParticipantModel> SeedByRating(IEnumerable<TournamentParticipantModel> participants)
  {
    // Ties, including all unrated players, are ordered by ascending Id.
    return participants
      .OrderByDescending(ParticipantRating)
      .ThenBy(p => p.Id)
      .ToList();
  }

  /// <summary>
  /// Canonical single-elim seeding order: adjacent seeds (#1/#2, #3/#4, ...) are separated
  /// as late as possible, so top seeds meet only in later rounds.
  /// </summary>
  public static int[] BuildSeedSlotOrder(int bracketSize)
  {
    int[] order = { 0 };
    // Each pass doubles the list, pairing seed k with newLength - 1 - k: size 4 gives [0,3,1,2],
    // size 8 gives [0,7,3,4,1,6,2,5].
    for (int r = 1; r < bracketSize; r *= 2)
    {
      var next = new int[r * 2];
      for (int i = 0; i < r; i++)
      {
        next[2 * i] = order[i];
        next[2 * i + 1] = r * 2 - 1 - order[i];
      }
      order = next;
    }
    return order;
  }

  public static int NextPowerOfTwo(int n)
  {
    // n of 1 or less gives 1; 8 stays 8.
    int p = 1;
    while (p < n) p <<= 1;
    return p;
  }

  public static int Log2(int powerOfTwo)
  {
    int rounds = 0;
    // Counts halvings, so 8 gives 3; a non-power input is floored.
    while (powerOfTwo > 1) { powerOfTwo >>= 1; rounds++; }
    return rounds;
  }
}
