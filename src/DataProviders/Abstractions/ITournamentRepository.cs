using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Implementation;
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Tournaments;
using ALDENO.Types;

namespace ALDENO.DataProviders.Abstractions;

/// <summary>
/// Tournament persistence: lifecycle, participants, schedule, matches, standings and final places.
/// </summary>
public interface ITournamentRepository {
    /// <summary>
    /// Persists a new tournament. TotalParticipants is intentionally preserved as passed — legacy behaviour
    /// overwrote it with (TablesCount * GameTable * 2) which corrupted the format for 4×2 tournaments.
    /// </summary>
    Task<TournamentModel> CreateTournamentAsync(TournamentModel model, CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads a tournament with optional child collections and — when <paramref name="searchFrom"/> is provided —
    /// its venue distance relative to that point. Legacy <c>Includes()</c> chain relied on lazy loading which is off.
    /// </summary>
    Task<TournamentModel?> GetTournamentAsync(int tournamentId,
                                              bool includeParticipants = false,
                                              bool includeMatches = false,
                                              bool includeRounds = false,
                                              Point? searchFrom = null,
                                              CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns non-deleted tournaments matching <paramref name="filter"/>, sorted by creation.
    /// </summary>
    Task<(List<TournamentModel> tournaments, PageInfo pageInfo)> GetTournamentsAsync(TournamentFilter filter,
                                                                                     PageInfo pageInfo,
                                                                                     Point? searchFrom = null,
                                                                                    CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the registration-stage tournament whose <c>StartDateTime - RegistrationOpenBeforeStart</c> is
    /// the largest value strictly less than <paramref name="now"/>. Useful for API callers that want to know
    /// which tournament they are currently being allowed to register into.
    /// </summary>
    Task<TournamentModel?> GetNearestRegistrationTournamentAsync(DateTime now, CancellationToken cancellationToken = default);

    /// <summary>
    /// Persists mutable tournament fields (name, pricing, schedule, geo, etc.). Does not touch relations.
    /// Caller is responsible for invariant checks (e.g. cannot edit a tournament that's already running).
    /// When the edit touches gating fields, clear participant confirmations via
    /// <see cref="ResetConfirmationsAsync"/> after update so prior confirmations don't carry geoproof across the change.
    /// </summary>
    Task<TournamentModel> UpdateTournamentAsync(TournamentModel model, CancellationToken cancellationToken = default);

    /// <summary>
    /// Persists the TG announcement message coordinates only — used after <c>PublishAsync</c> to record
    /// where the group-chat post landed.
    /// </summary>
    Task SetAnnouncementAsync(int tournamentId, int? announcementMessageId, long? announcementChatId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Monotonic counter bump for SSE broadcast. Called once per observable mutation (match update, score
    /// write, lifecycle transition). No-op if the tournament is missing; returns the new version.
    /// </summary>
    Task<long> BumpVersionAsync(int tournamentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Apply a tournament update and, when the change set invalidates any active participant's standing
    /// confirmation (gating fields moved, stage changed, or country crossed for non-international), clears
    /// confirmations across non-removed participants in one save. Returns the updated tournament and the list
    /// of participant-player ids whose confirmation was cleared.
    /// </summary>
    Task<(TournamentModel tournament, List<int> clearedPlayerIds)> UpdateTournamentWithConfirmationResetAsync(
        TournamentModel model, bool resetConfirmations, CancellationToken cancellationToken = default);

    /// <summary>
    /// Looks up a participant by tournament and player. Returns null when the player has no
    /// participant row there.
    /// </summary>
    Task<TournamentParticipantModel?> GetParticipantAsync(int tournamentId, int playerId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Looks up a participant by its own id. Returns null when not found.
    /// </summary>
    Task<TournamentParticipantModel?> GetParticipantByIdAsync(int participantId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds a participant with the given chosen hand. Caller is responsible for the business rule that
    /// hand type is registration-time input, not a per-tournament override — the <c>PlayerModel.Preferred*</c>
    /// fields are never mutated here (legacy code had that bug).
    /// </summary>
    Task<TournamentParticipantModel> AddParticipantAsync(int tournamentId, int playerId, HandType handType, bool confirmed, CancellationToken cancellationToken = default);

    /// <summary>
    /// With hardDelete false the row is kept and only removed from the active set; with true the
    /// row itself is deleted.
    /// </summary>
    Task RemoveParticipantAsync(int participantId, bool hardDelete, CancellationToken cancellationToken = default);
    /// <summary>
    /// Sets the Confirmed flag. ResetConfirmationsAsync clears it again after any gating edit.
    /// Null for a missing or removed participant.
    /// </summary>
    Task<TournamentParticipantModel?> ConfirmParticipationAsync(int participantId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Changes the hand type chosen at registration for this participant only. PlayerModel
    /// preferences stay untouched. Null for a missing or removed participant.
    /// </summary>
    Task<TournamentParticipantModel?> UpdateParticipantHandTypeAsync(int participantId, HandType handType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Clears the <c>Confirmed</c> flag for every active participant of the tournament, optionally keeping
    /// one player's flag intact (the organizer's own). Used after a gating edit — geoproof from the
    /// original confirmation is stale once location/address/distance/date/country change, so each
    /// participant must re-affirm. Returns the list of player ids whose flag was actually cleared, so the
    /// caller can notify each of them.
    /// </summary>
    Task<List<int>> ResetConfirmationsAsync(int tournamentId, int exceptPlayerId, CancellationToken cancellationToken = default);

    /// <summary>
    /// All matches of the tournament.
    /// </summary>
    Task<List<TournamentMatchModel>> GetMatchesAsync(int tournamentId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns null for an unknown match id.
    /// </summary>
    Task<TournamentMatchModel?> GetMatchAsync(int matchId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Persists the match fields. Callers bump the version afterwards so live screens refresh.
    /// </summary>
    Task<TournamentMatchModel> UpdateMatchAsync(TournamentMatchModel model, CancellationToken cancellationToken = default);

    /// <summary>
    /// Metadata-only move for an already-generated tournament whose playing phase has not started. Unlike
    /// <c>PrepareTablesAsync</c>, this deliberately does not replace table moves: losing MatchNumber snapshots
    /// would make reversing draw override coordinates impossible.
    /// </summary>
    Task<TournamentModel> SetTablesCountAsync(int tournamentId, byte tablesCount, IReadOnlyList<(int matchId, byte tableNumber)> moves, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets the number of sets needed to win a match, for a single stage only. Null for an
    /// unknown tournament.
    /// </summary>
    Task<TournamentModel?> SetStageSetsAsync(int tournamentId, TournamentStage stage, byte setsToWin, CancellationToken cancellationToken = default);

    /// <summary>
    /// Builds the match schedule across the given tables for the chosen type and schema, and
    /// returns the generated matches.
    /// </summary>
    Task<List<TournamentMatchModel>> GenerateScheduleAsync(int tournamentId, byte tablesCount, TournamentType tournamentType, TournamentSchema schema, CancellationToken cancellationToken = default);

    /// <summary>
    /// Promotes the top N finalists into the final stage (top 8 by default, or top 16 for the
    /// 4-table 56-participant preset). No-op for small tournaments where the same participants play on.
    /// </summary>
    Task<List<TournamentMatchModel>> BuildSecondStageAsync(int tournamentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Participants that have not been removed. This is the set confirmation resets and live
    /// broadcasts work over.
    /// </summary>
    Task<List<TournamentParticipantModel>> GetActiveParticipantsAsync(int tournamentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Next match to call: in stage order (Registration → Final), then by Round → TableNumber → MatchNumber.
    /// </summary>
    Task<TournamentMatchModel?> GetNextMatchToCallAsync(int tournamentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Standings table sorted by Score (desc), HandPoints (desc), and earliest finalization (asc).
    /// Win = 1 point, Draw = 0.5, Loss = 0. Ties broken by finalization order.
    /// </summary>
    Task<List<TournamentStandingEntry>> CalculateStandingsAsync(int tournamentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets Stage=Finished, FinishDateTime=UtcNow, rewrites TournamentPlaces with standing-based scores,
    /// and commits everything in a single save/transaction.
    /// </summary>
    Task<TournamentModel> FinishTournamentAsync(int tournamentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Tournaments that are currently running, as selected by the repository.
    /// </summary>
    Task<List<TournamentModel>> GetActiveTournamentsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Registration-stage tournaments whose registration window opened before <paramref name="startedBefore"/> but was
    /// never explicitly opened: those are the draft/pre-publish tournaments the legacy Creating worker used to sweep.
    /// </summary>
    Task<List<TournamentModel>> GetExpiredRegistrationTournamentsAsync(DateTime startedBefore, CancellationToken cancellationToken = default);
}
