using Microsoft.Extensions.Logging;
using ALDENO.DataProviders.Models;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Types;

namespace ALDENO.Tournaments;

public class BracketProgression
{
    private readonly ILogger<BracketProgression> _logger;
    private readonly ITournamentRepository _tournamentRepository;

    public BracketProgression(ILogger<BracketProgression> logger, ITournamentRepository tournamentRepository)
    {
        _logger = logger;
        _tournamentRepository = tournamentRepository;
    }

    /// <summary>
    /// Advance the winner of a completed match to the next match in the bracket.
    /// Works for both winners bracket and grand final.
    /// </summary>
    public async Task AdvanceWinnerAsync(TournamentMatchModel match, CancellationToken ct)
    {
        if (match.NextMatchId == null || match.NextMatchSlot == null)
            return;

        var winnerId = ResolveWinnerParticipantId(match);
        if (winnerId == null)
            return;

        await FillSlotAndResolveAsync(match.NextMatchId.Value, match.NextMatchSlot.Value, winnerId.Value, ct);
    }

    /// <summary>
    /// Advance the loser of a completed match to the losers bracket.
    /// Used in double elimination for winners bracket matches.
    /// </summary>
    public async Task AdvanceLoserAsync(TournamentMatchModel match, CancellationToken ct)
    {
        if (match.LoserNextMatchId == null || match.LoserNextMatchSlot == null)
            return;

        var loserId = ResolveLoserParticipantId(match);
        if (loserId == null)
            return;

        await FillSlotAndResolveAsync(match.LoserNextMatchId.Value, match.LoserNextMatchSlot.Value, loserId.Value, ct);
    }

    private async Task FillSlotAndResolveAsync(int matchId, byte slot, int participantId, CancellationToken ct)
    {
        var next = await _tournamentRepository.GetMatchAsync(matchId, ct);
        if (next == null) return;

        if (slot == 1)
            next.Participant1Id = participantId;
        else
            next.Participant2Id = participantId;

        // Navigation properties are cleared so the update is driven by the foreign-key ids just
        // set, not by a previously loaded participant object that could still point at the old
        // player.
        next.Participant1 = null;
        next.Participant2 = null;

        // Check if this match is now ready to resolve as a walkover
        var resolvedWalkover = false;
        if (next.Status == TournamentMatchStatus.Walkover)
        {
            // No walkover winner yet and exactly one slot is filled - that participant wins
            if (!next.WalkoverWinnerId.HasValue)
            {
                // A bye resolves only when exactly one side is filled. With both sides empty there
                // is no winner yet, and with both filled the match is a real pairing.
                if (next.Participant1Id.HasValue != next.Participant2Id.HasValue)
                {
                    next.WalkoverWinnerId = next.Participant1Id ?? next.Participant2Id;
                    resolvedWalkover = true;
                }
            }
        }

        // The next match is saved before the walkover winner is pushed on, so the recursive
        // advance reads a match whose walkover is already stored. Walkovers chain this way until a
        // match is reached that is not a walkover or has no next match.
        await _tournamentRepository.UpdateMatchAsync(next, ct);

        if (resolvedWalkover)
        {
            await AdvanceWinnerAsync(next, ct);
            // For a single-entrant walkover the loser lookup returns null because one side is
            // empty, so this call advances nothing and only a winner moves on.
            await AdvanceLoserAsync(next, ct);
        }
    }

    public static int? ResolveWinnerParticipantId(TournamentMatchModel match)
    {
        if (match.Status == TournamentMatchStatus.Walkover)
            return match.WalkoverWinnerId;

        // A tied or partly scored completed match has no winner, so nothing advances from it.
        if (match.Status == TournamentMatchStatus.Completed && match.Score1 != null && match.Score2 != null && match.Score1 != match.Score2)
            return match.Score1 > match.Score2 ? match.Participant1Id : match.Participant2Id;

        return null;
    }

    private static int? ResolveLoserParticipantId(TournamentMatchModel match)
    {
        // Without both participants there is no loser to send to the losers bracket. This also
        // covers a bye.
        if (match.Participant1Id == null || match.Participant2Id == null)
            return null;

        if (match.Status == TournamentMatchStatus.Walkover && match.WalkoverWinnerId != null)
            return match.WalkoverWinnerId == match.Participant1Id ? match.Participant2Id : match.Participant1Id;

        if (match.Status == TournamentMatchStatus.Completed && match.Score1 != null && match.Score2 != null && match.Score1 != match.Score2)
            return match.Score1 > match.Score2 ? match.Participant2Id : match.Participant1Id;

        return null;
    }

    /// <summary>
    /// The participant on the opposite side of <paramref name="oneSideId"/> in <paramref name="match"/> - i.e. that match's loser when
    /// <paramref name="oneSideId"/> is the winner.
    /// </summary>
    public static int? OtherSide(TournamentMatchModel match, int? oneSideId)
    {
        if (oneSideId.HasValue)
            return oneSideId == match.Participant1Id ? match.Participant2Id : match.Participant1Id;
        else
            return null;
    }

    /// <summary>
    /// Handles the bracket after a score edit: if the edited match's downstream slot holds <paramref name="oldOccupantId"/>
    /// (the old winner) and that match has not been played to a decision yet, swaps it to <paramref name="newOccupantId"/>.
    /// Never clobbers a downstream match that is already underway or decided - returns
    /// the <c>blocked</c> flag in that case so the caller can warn the owner that their downstream edit will be needed.
    /// No-op when the old occupant id is null.
    /// </summary>
    public async Task<(bool refilled, bool blocked)> ReadvanceChainAsync(int? nextMatchId, byte? slot, int? oldOccupantId, int? newOccupantId, IReadOnlyList<TournamentMatchModel> allMatches, CancellationToken ct)
    {
        if (nextMatchId == null || slot == null || oldOccupantId == null)
            return (false, false);

        // The caller's in-memory list is checked first so that edits already made in this pass are
        // seen. The repository is only a fallback for matches not in the list.
        var next = allMatches.FirstOrDefault(m => m.Id == nextMatchId.Value)
            ?? await _tournamentRepository.GetMatchAsync(nextMatchId.Value, ct);
        if (next == null)
        {
            _logger.LogWarning("Edit-score: downstream match {NextMatchId} referenced by an edited match was not found", nextMatchId.Value);
            return (false, false);
        }

        var currentOccupantId = slot == 1 ? next.Participant1Id : next.Participant2Id;
        // The swap happens only when the slot still holds the old winner. A slot already changed
        // by an earlier leg, or filled by someone else, is left alone.
        if (currentOccupantId != oldOccupantId) // not ours anymore (already swapped or never ours)
            return (false, false);

        // If the downstream match has already seen play (or is currently in play itself), the corrected result it was built from has
        // already happened - never clobber it; the caller warns the owner that their downstream edit will be needed.
        if (IsDownstreamInMotion(next) || await HasAdvancedFurtherAsync(next, allMatches, ct))
            return (false, true);

        if (slot == 1)
            next.Participant1Id = newOccupantId; // may null-clear on the removal leg
        else
            next.Participant2Id = newOccupantId;

        next.Participant1 = null;
        next.Participant2 = null;
        await _tournamentRepository.UpdateMatchAsync(next, ct);

        return (true, false);
    }

    /// <summary>
    /// Scheduled or pending states are absent from this list, so only those matches may have their
    /// participants replaced.
    /// </summary>
    private static bool IsDownstreamInMotion(TournamentMatchModel next)
        => next.Status is TournamentMatchStatus.Assigned or TournamentMatchStatus.InProgress
            or TournamentMatchStatus.AwaitingResult or TournamentMatchStatus.Completed
            or TournamentMatchStatus.Walkover;

    /// <summary>True if a player who has reached match <paramref name="match"/> (i.e. is on one side of it) has already advanced
    /// further down the bracket - i.e. their slot in that match's next winner or loser match is occupied.</summary>
    private async Task<bool> HasAdvancedFurtherAsync(TournamentMatchModel match, IReadOnlyList<TournamentMatchModel> allMatches, CancellationToken ct)
    {
        // Both exits are checked because in double elimination a player can have moved on through
        // either the winner path or the loser path.
        if (await IsSlotOccupiedAsync(match.NextMatchId, match.NextMatchSlot, allMatches, ct))
            return true;
        if (await IsSlotOccupiedAsync(match.LoserNextMatchId, match.LoserNextMatchSlot, allMatches, ct))
            return true;
        return false;
    }

    private async Task<bool> IsSlotOccupiedAsync(int? nextMatchId, byte? slot, IReadOnlyList<TournamentMatchModel> allMatches, CancellationToken ct)
    {
        if (nextMatchId == null || slot == null)
            return false;
        var next = allMatches.FirstOrDefault(m => m.Id == nextMatchId.Value)
            ?? await _tournamentRepository.GetMatchAsync(nextMatchId.Value, ct);
        if (next == null)
            return false;
        return slot == 1 ? next.Participant1Id != null : next.Participant2Id != null;
    }
}
