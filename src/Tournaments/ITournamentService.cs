using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Tournaments;

/// <summary>
/// Runs a tournament in a chat: creation and its announcement, registration, the start with its
/// schedule, scores and their ratings, tables, and the finish or cancellation. Refusals come back
/// as a <see cref="TournamentServiceError"/> instead of an exception.
/// </summary>
public interface ITournamentService
{
    /// <summary>
    /// Stores a new tournament with its plan normalized by the schema validator. A tournament
    /// created straight into Registration is announced in its chat with the register button.
    /// </summary>
    Task<TournamentModel> CreateTournamentAsync(TournamentModel model, CancellationToken ct = default);

    /// <summary>
    /// Registers a player while registration is open, within the rating band and MaxParticipants.
    /// A player whom the organizer invited is confirmed on the existing row.
    /// </summary>
    Task<(TournamentParticipantModel? Participant, TournamentModel? Tournament, TournamentServiceError? Error)> RegisterAsync(
        int tournamentId, int playerId, HandType handType, CancellationToken ct = default);

    /// <summary>
    /// The organizer adds a player as an unconfirmed (invited) participant; the rating band is not
    /// checked. Refused once the tournament is finished or cancelled.
    /// </summary>
    Task<(TournamentParticipantModel? Participant, TournamentServiceError? Error)> AddParticipantAsync(
        int tournamentId, int playerId, HandType handType, int requesterId, bool isOrganizer, CancellationToken ct = default);

    /// <summary>
    /// Removes a participant. A player removing themselves deletes the row; the organizer removing
    /// someone keeps it as removed, so that player cannot register again.
    /// </summary>
    Task<TournamentServiceError?> RemoveParticipantAsync(
        int tournamentId, int participantId, int requesterId, bool isOrganizer, CancellationToken ct = default);

    /// <summary>
    /// The player withdraws their own registration; the row is deleted, so they may register
    /// again. Refused once the tournament has started or finished.
    /// </summary>
    Task<TournamentServiceError?> CancelRegistrationAsync(int tournamentId, int playerId, CancellationToken ct = default);

    /// <summary>
    /// Confirms a participant before the start: the player themselves, or anyone the caller marks
    /// with <paramref name="isOrganizer"/>.
    /// </summary>
    Task<(TournamentParticipantModel? Participant, TournamentServiceError? Error)> ConfirmParticipationAsync(
        int tournamentId, int participantId, int requesterId, bool isOrganizer, CancellationToken ct = default);

    /// <summary>
    /// Changes the hand a participant plays with, before the start; organizer or admin only.
    /// </summary>
    Task<(TournamentParticipantModel? Participant, TournamentServiceError? Error)> SetParticipantHandAsync(
        int tournamentId, int participantId, HandType handType, int requesterId, bool isAdmin, CancellationToken ct = default);

    /// <summary>
    /// Applies the non-null fields of <paramref name="update"/> before the start. Opening
    /// registration needs every required field (their names come back when missing) and posts the
    /// announcement; a change of date, place or fee resets the confirmations.
    /// </summary>
    Task<(TournamentModel? Tournament, TournamentServiceError? Error, IReadOnlyList<string>? MissingFields)> UpdateTournamentAsync(
        int tournamentId, int requesterId, bool isOrganizer, TournamentUpdate update, CancellationToken ct = default);

    /// <summary>
    /// Submits a match score for a match called to a table (or a scheduled one where players record
    /// their own scores). From the organizer (or in organizer-only mode) the match completes at
    /// once; from a player it waits for <see cref="ConfirmScoreAsync"/>.
    /// </summary>
    Task<(TournamentMatchModel? Match, TournamentServiceError? Error)> SubmitScoreAsync(
        int matchId, int tournamentId, int playerId, decimal score1, decimal score2,
        bool isOrganizer, CancellationToken ct = default);

    /// <summary>
    /// Confirms a submitted score: the match completes (and its game is rated unless the
    /// tournament is a one-day one), the winner and loser advance, the second stage is built when
    /// the first is decided, and in a one-day tournament with auto-call the freed table calls the
    /// next match.
    /// </summary>
    Task<(TournamentMatchModel? Match, TournamentServiceError? Error)> ConfirmScoreAsync(
        int matchId, int tournamentId, int playerId, bool isOrganizer, CancellationToken ct = default);

    /// <summary>
    /// Starts the tournament: checks the participants and generates the schedule for the type and
    /// schema (the type's default schema when none is given). With too few participants the count
    /// and the minimum come back.
    /// </summary>
    Task<(TournamentModel? Tournament, TournamentServiceError? Error, int ShortfallCount, int MinParticipants)> StartTournamentAsync(
        int tournamentId, int requesterId, byte tablesCount, TournamentType tournamentType, TournamentSchema? schema,
        CancellationToken ct = default);

    /// <summary>
    /// Cancels the tournament, tells the participants by push and marks the announcement cancelled.
    /// With <paramref name="registerCompleted"/> on a running tournament the played games are
    /// registered and reported as on a finish instead.
    /// </summary>
    Task<TournamentServiceError?> CancelTournamentAsync(int tournamentId, int requesterId, bool registerCompleted = false,
        CancellationToken ct = default);

    /// <summary>
    /// Finishes a running tournament once no match is open (else their ids come back). In the
    /// background the games of a one-day tournament are rated, the standings' top places and the
    /// games are posted to the chat in place of the announcement, and each player gets their place
    /// and rating change.
    /// </summary>
    Task<(TournamentModel? Tournament, TournamentServiceError? Error, IReadOnlyList<int> OpenMatchIds)> FinishTournamentAsync(
        int tournamentId, int requesterId, CancellationToken ct = default);

    /// <summary>
    /// Calls a match with both players known onto a table: the requested table, or the
    /// match's current one when none is given. Refused when another live match holds the
    /// table or either player is at another live table.
    /// </summary>
    Task<(TournamentMatchModel? Match, TournamentServiceError? Error, byte? TableNumber)> CallMatchAsync(
        int tournamentId, int matchId, int requesterId, byte? tableNumber, CancellationToken ct = default);

    /// <summary>
    /// Moves a match that is live on a table to another table, swapping with the match there.
    /// </summary>
    Task<(TournamentMatchModel? Match, TournamentServiceError? Error)> MoveMatchAsync(
        int tournamentId, int matchId, int requesterId, byte tableNumber, CancellationToken ct = default);

    /// <summary>
    /// Takes a called match off its table and back to Scheduled.
    /// </summary>
    Task<(TournamentMatchModel? Match, TournamentServiceError? Error)> UnassignMatchAsync(
        int tournamentId, int matchId, int requesterId, CancellationToken ct = default);

    /// <summary>
    /// Changes the tables count of a running tournament; live matches on tables past the new count
    /// move to free tables.
    /// </summary>
    Task<(TournamentModel? Tournament, TournamentServiceError? Error)> SetTablesCountAsync(
        int tournamentId, int requesterId, bool isOrganizer, byte tablesCount, CancellationToken ct = default);

    /// <summary>
    /// Sets the set-win target for one stage of the tournament's format while it is running.
    /// </summary>
    Task<(TournamentModel? Tournament, TournamentServiceError? Error)> SetStageSetsAsync(
        int tournamentId, int requesterId, bool isOrganizer, TournamentStage stage, byte setsToWin, CancellationToken ct = default);

    /// <summary>
    /// Awards the match to <paramref name="winnerId"/> (a participant id) without play; the winner
    /// advances as after a score.
    /// </summary>
    Task<(TournamentMatchModel? Match, TournamentServiceError? Error)> RecordWalkoverAsync(
        int tournamentId, int matchId, int winnerId, int requesterId, CancellationToken ct = default);

    /// <summary>
    /// The organizer corrects a completed score that is not rated yet. When the winner changes, the
    /// bracket chain after the match is run again; the impact tells how far it reached.
    /// </summary>
    Task<(TournamentMatchModel? Match, ScoreEditImpact Impact, TournamentServiceError? Error)> EditMatchScoreAsync(
        int tournamentId, int matchId, int requesterId, bool isOrganizer, decimal score1, decimal score2,
        CancellationToken ct = default);
}
