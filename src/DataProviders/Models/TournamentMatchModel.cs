/*
 * Holds one tournament match: two optional participants, their scores and status, and the matches
 * that its winner and its loser move on to. Participants can stay null until the earlier matches
 * that feed them are decided.
 */
using ALDENO.Types;

namespace ALDENO.DataProviders.Models;

/// <summary>
/// A match of a tournament.
/// </summary>
public class TournamentMatchModel
{
    public int Id { get; set; }
    public int TournamentId { get; set; }
    public TournamentModel? Tournament { get; set; }
    /// <summary>Round number; negative for group rounds (GroupRoundCoding), null for lower-bracket matches without one.</summary>
    public int? Round { get; set; }
    public BracketKind Bracket { get; set; }
    /// <summary>
    /// Null while the place is still empty, for example before the feeding match ends.
    /// </summary>
    public int? Participant1Id { get; set; }
    public TournamentParticipantModel? Participant1 { get; set; }
    public int? Participant2Id { get; set; }
    public TournamentParticipantModel? Participant2 { get; set; }
    public decimal? Score1 { get; set; }
    public decimal? Score2 { get; set; }
    public TournamentMatchStatus Status { get; set; }
    public byte? TableNumber { get; set; }
    public byte? SetsToWin { get; set; }
    /// <summary>
    /// Together with NextMatchSlot, this tells where the winner goes: the match, and the
    /// participant place in it.
    /// </summary>
    public int? NextMatchId { get; set; }
    public TournamentMatchModel? NextMatch { get; set; }
    public byte? NextMatchSlot { get; set; }
    /// <summary>
    /// The same for the loser, null when the loser has no next match.
    /// </summary>
    public int? LoserNextMatchId { get; set; }
    public TournamentMatchModel? LoserNextMatch { get; set; }
    public byte? LoserNextMatchSlot { get; set; }
    public bool IsWalkover { get; set; }
    /// <summary>
    /// Used together with IsWalkover to name the side that gets the walkover.
    /// </summary>
    public int? WalkoverWinnerId { get; set; }
    public TournamentParticipantModel? WalkoverWinner { get; set; }
    /// <summary>
    /// Who entered the result and when. ConfirmedById and ConfirmDate record the later
    /// confirmation.
    /// </summary>
    public int? SubmittedById { get; set; }
    public PlayerModel? SubmittedBy { get; set; }
    public DateTime? SubmitDate { get; set; }
    public int? ConfirmedById { get; set; }
    public PlayerModel? ConfirmedBy { get; set; }
    public DateTime? ConfirmDate { get; set; }
    /// <summary>
    /// The id of the game this match is linked to, if any.
    /// </summary>
    public int? GameId { get; set; }
    public DateTime? ScheduledAt { get; set; }
    public DateTime? CalledAt { get; set; }
    public int CallAttempts { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    /// <summary>
    /// The place handed out by this match, when it decides one.
    /// </summary>
    public int? PlaceAwarded { get; set; }
}
