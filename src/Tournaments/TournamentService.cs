/*
 * Runs the tournament life cycle for a chat bot and its web app. This covers creation,
 * registration and invitations, editing, start and table calls. It also covers score submission
 * and confirmation, walkovers, score edits, cancellation and finishing. Each public method loads
 * the tournament or match through the repository, checks status and permissions, and returns an
 * error value instead of throwing. After a change is saved, side effects follow: the chat
 * announcement is posted or edited, bracket progression advances winners and losers, and a
 * background fan-out bumps the tournament version and signals the refresh debouncer. Notifications
 * and the completion report run detached from the caller, and their failures are only logged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ALDENO;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.Configuration;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.PushNotifications;
using ALDENO.RatingSystems;
using ALDENO.Notifications;
using ALDENO.Services;
using ALDENO.Translations;
using ALDENO.Tournaments.Schedulers;
using ALDENO.Types;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Types.ReplyMarkups;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ALDENO.Core;

namespace ALDENO.Tournaments;

/// <summary>
/// The completion fan-out resolves ITournamentService from a new scope and casts the result back to
/// this class. The container must therefore map that interface to TournamentService, or the cast
/// fails inside the detached work.
/// </summary>
public class TournamentService : ITournamentService
{
    private readonly ILogger<TournamentService> _logger;
    private readonly ITournamentRepository _tournamentRepository;
    /// <summary>
    /// Supplies the winner and loser advance after a decided match. It also supplies the winner
    /// lookup, the other-side lookup and the chain re-advance that score edits rely on.
    /// </summary>
    private readonly BracketProgression _bracketProgression;
    /// <summary>
    /// Used for player hands in rating checks and game registration, and passed to the helper that
    /// sends personal messages.
    /// </summary>
    private readonly IDbService _database;
    private readonly IRatingCalculator _ratingCalculator;
    private readonly IFcmNotificationService _pushService;
    private readonly ITelegramBotClient _botClient;
    private readonly IChatService _chatService;
    /// <summary>
    /// Supplies the start-without-confirmation switch, the web app base URL for links and the
    /// number of games per chat message.
    /// </summary>
    private readonly BotSettings _botSettings;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Every registered service receives each invite, registration and match-call event. An empty
    /// set makes those dispatches finish without sending anything.
    /// </summary>
    private readonly IEnumerable<INotificationService> _notificationServices;
    /// <summary>
    /// Used only by RunCompletionFanOutAsync. It gives the detached completion work its own service
    /// scope, which is disposed when that work ends.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Renders the game lists for the chat report and the short game lines in each player's
    /// summary.
    /// </summary>
    private readonly GameMessageGenerator _messageGenerator;
    private readonly IGameRepository _gameRepository;
    /// <summary>
    /// Receives the recipient list and change kind from every data-changed fan-out.
    /// </summary>
    private readonly ITournamentRefreshDebouncer _refreshDebouncer;

    /// <summary>
    /// Inclusive bounds checked by SetStageSetsAsync: a stage can require from 1 to 5 won sets.
    /// </summary>
    private const byte MinSetsToWin = 1;
    private const byte MaxSetsToWin = 5;
    /// <summary>
    /// Upper bound for SetTablesCountAsync. Table numbers are bytes and start at 1, so valid counts
    /// run from 1 to 50.
    /// </summary>
    private const byte MaxTablesCount = 50;

    public TournamentService(
        ILogger<TournamentService> logger,
        ITournamentRepository tournamentRepository,
        BracketProgression bracketProgression,
        IDbService database,
        IRatingCalculator ratingCalculator,
        IFcmNotificationService pushService,
        ITelegramBotClient botClient,
        IChatService chatService,
        BotSettings botSettings,
        TimeProvider timeProvider,
        IEnumerable<INotificationService> notificationServices,
        IServiceScopeFactory scopeFactory,
        GameMessageGenerator messageGenerator,
        IGameRepository gameRepository,
        ITournamentRefreshDebouncer refreshDebouncer)
    {
        _logger = logger;
        _tournamentRepository = tournamentRepository;
        _bracketProgression = bracketProgression;
        _database = database;
        _ratingCalculator = ratingCalculator;
        _pushService = pushService;
        _botClient = botClient;
        _chatService = chatService;
        _botSettings = botSettings;
        _timeProvider = timeProvider;
        _notificationServices = notificationServices;
        _scopeFactory = scopeFactory;
        _messageGenerator = messageGenerator;
        _gameRepository = gameRepository;
        _refreshDebouncer = refreshDebouncer;
    }

    /// <summary>
    /// Chooses which of the two service methods DispatchTournamentNotifications calls. Any value
    /// other than Invited goes to the registration branch.
    /// </summary>
    private enum TournamentNotificationKind { Invited, Registered }

    /// <summary>
    /// Fire-and-forget delivery of registration/invite notifications through every notification
    /// service. Detached from the caller's cancellation; failures are logged.
    /// </summary>
    private void DispatchTournamentNotifications(TournamentNotificationKind kind, int tournamentId, int participantId, int playerId)
    {
        // Task.WhenAll starts every service's call before awaiting, so a slow service does not
        // hold back the others. If several fail, the awaited exception is the first one and it is
        // logged once. The returned task is discarded, so the caller never sees the outcome.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.WhenAll(_notificationServices.Select(service => kind switch
                {
                    TournamentNotificationKind.Invited => service.NotifyTournamentInvitedAsync(tournamentId, participantId, playerId, CancellationToken.None),
                    _ => service.NotifyTournamentRegisteredAsync(tournamentId, participantId, playerId, CancellationToken.None)
                }));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error sending tournament registration notifications (fire-and-forget)");
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Derived fields are normalized before the insert, and only then is the record saved and
    /// announced. The announcement reloads the tournament by id, so it must come after the
    /// repository has stored it and assigned the id.
    /// </summary>
    public async Task<TournamentModel> CreateTournamentAsync(TournamentModel model, CancellationToken ct = default)
    {
        // AllowSelfScheduledScores is a server-derived invariant, not a caller-provided value.
        model.AllowSelfScheduledScores = model.TournamentType.HasValue && TournamentTypePolicy.AllowsSelfScheduledScores(model.TournamentType.Value);

        // Only the combined consolation format uses long rounds, and then at least one.
        model.LongRounds = model.TournamentType == TournamentType.ConsolationMixed
            ? Math.Max((byte)1, model.LongRounds ?? (byte)1)
            : null;
        // Normalize the stored plan through the central validator. ForN is the target player
        // count, falling back to MaxParticipants.
        if (model.Plan != null)
        {
            // Example: a plan without ForN on a tournament with MaxParticipants 16 is validated
            // for 16 players. With neither value set, it is validated for 2.
            var targetN = model.Plan.ForN ?? (int)(model.MaxParticipants ?? 2);
            var validation = TournamentSchemaValidator.Validate(model.Plan, targetN, false, true);
            // Only the validator's normalized Schema is kept; the plan as passed in is replaced
            // before saving.
            model.Plan = validation.Schema;
        }

        // The returned model replaces the argument, so the Id and Status read below are the stored
        // values.
        model = await _tournamentRepository.CreateTournamentAsync(model, ct);

        // Announce only when the tournament opens for registration at creation;
        // draft creations are announced on the Draft→Registration transition.
        if (model.Status == TournamentStatus.Registration)
        {
            // A tournament created as a draft skips this. UpdateTournamentAsync makes the post
            // later, when the status moves to Registration.
            await AnnounceRegistrationOpenedAsync(model.Id, ct);
        }

        return model;
    }

    /// <summary>
    /// Self-registration by a player. The checks run in order: tournament exists, registration
    /// open, existing row, rating band, capacity. An existing invited row is handled before the
    /// capacity check, so a player invited by the organizer can still confirm when the roster has
    /// reached MaxParticipants.
    /// </summary>
    public async Task<(TournamentParticipantModel? Participant, TournamentModel? Tournament, TournamentServiceError? Error)> RegisterAsync(int tournamentId, int playerId, HandType handType, CancellationToken ct = default)
    {
        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: ct);
        if (tournament == null)
            return (null, null, TournamentServiceError.TournamentNotFound);

        // Draft, Active, Finished and Cancelled tournaments all refuse self-registration.
        if (tournament.Status != TournamentStatus.Registration)
            return (null, null, TournamentServiceError.RegistrationClosed);

        var existing = await _tournamentRepository.GetParticipantAsync(tournamentId, playerId, ct);
        if (existing != null)
        {
            // A soft-removed row blocks registering again. Only CancelRegistrationAsync
            // hard-deletes a row, and that is what lets a player return.
            if (existing.RemovedAt != null)
                return (null, null, TournamentServiceError.RemovedByOrganizer);
            if (existing.Confirmed)
                return (null, null, TournamentServiceError.AlreadyRegistered);

            // Host added this player as invited (Confirmed=false); registering confirms the existing
            // row instead of adding a duplicate participant.
            // Recheck eligibility — the rating band may have changed between invite and reply.
            if (await IsRatingIneligibleAsync(tournament, playerId, existing.HandType, ct))
                return (null, null, TournamentServiceError.ParticipantRatingNotEligible);

            // Confirming reuses the invite row, so the participant id stays the same and no second
            // row is created for the player.
            var confirmedExisting = await _tournamentRepository.ConfirmParticipationAsync(existing.Id, ct);
            // The announcement shows the confirmed count, so it is refreshed only after the change
            // is saved.
            await RefreshAnnouncementAsync(tournamentId, ct);
            DispatchTournamentNotifications(TournamentNotificationKind.Registered, tournamentId, existing.Id, playerId);
            NotifyDataChanged(tournamentId, TournamentChange.Participants);
            return (confirmedExisting, tournament, null);
        }

        if (await IsRatingIneligibleAsync(tournament, playerId, handType, ct))
            return (null, null, TournamentServiceError.ParticipantRatingNotEligible);

        // With no MaxParticipants set, the capacity query is skipped entirely. Example: with a
        // limit of 8 and 8 active rows the result is TournamentFull; with 7 active rows the player
        // becomes the eighth.
        if (tournament.MaxParticipants.HasValue)
        {
            var activeParticipants = await _tournamentRepository.GetActiveParticipantsAsync(tournamentId, ct);
            if (activeParticipants.Count >= tournament.MaxParticipants.Value)
                return (null, null, TournamentServiceError.TournamentFull);
        }

        // Self-registration is stored as already confirmed. Organizer adds are stored unconfirmed
        // and wait for ConfirmParticipationAsync or RegisterAsync.
        var participant = await _tournamentRepository.AddParticipantAsync(
            tournamentId, playerId, handType, confirmed: true, ct);
        await RefreshAnnouncementAsync(tournamentId, ct);
        DispatchTournamentNotifications(TournamentNotificationKind.Registered, tournamentId, participant.Id, playerId);
        NotifyDataChanged(tournamentId, TournamentChange.Participants);
        return (participant, tournament, null);
    }

    /// <summary>
    /// Returns true when the player's hand rating falls outside the tournament's inclusive band.
    /// Either bound may be missing. With both missing, the method returns false without reading the
    /// hand. Example: with a band of 1200–1500, a rating of 1500 is eligible, while 1501 or 1199 is
    /// not.
    /// </summary>
    private async Task<bool> IsRatingIneligibleAsync(TournamentModel tournament, int playerId, HandType handType, CancellationToken ct)
    {
        if (tournament.MinRating == null && tournament.MaxRating == null)
            return false;

        var hand = await _database.GetOrCreatePlayerHandAsync(playerId, handType, ct);

        if (tournament.MinRating.HasValue && hand.Rating < tournament.MinRating.Value)
            return true;
        if (tournament.MaxRating.HasValue && hand.Rating > tournament.MaxRating.Value)
            return true;

        return false;
    }

    /// <summary>
    /// Organizer-side add. The player gets an unconfirmed row, which they or the organizer confirm
    /// later. The only status refusals are Finished and Cancelled, so rows can also be added in
    /// Draft, Registration and Active.
    /// </summary>
    public async Task<(TournamentParticipantModel? Participant, TournamentServiceError? Error)> AddParticipantAsync(
        int tournamentId, int playerId, HandType handType, int requesterId, bool isOrganizer, CancellationToken ct = default)
    {
        // Rating-band eligibility is intentionally not checked when the organizer adds a player.
        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: ct);
        if (tournament == null)
            return (null, TournamentServiceError.TournamentNotFound);

        // Access is granted by either the caller's isOrganizer flag or a requester id that matches
        // the stored organizer id.
        if (!isOrganizer && tournament.OrganizerId != requesterId)
            return (null, TournamentServiceError.Forbidden);

        if (tournament.Status is TournamentStatus.Finished or TournamentStatus.Cancelled)
            return (null, TournamentServiceError.InvalidStatus);

        // Only an active (not removed) participant row blocks adding the player again.
        var existing = await _tournamentRepository.GetParticipantAsync(tournamentId, playerId, ct);
        // A soft-removed row does not block this, so the organizer can bring back a player they
        // removed. The repository add then runs while that older row is still present.
        if (existing is { RemovedAt: null })
            return (null, TournamentServiceError.AlreadyRegistered);

        var participant = await _tournamentRepository.AddParticipantAsync(tournamentId, playerId, handType, confirmed: false, ct);
        await RefreshAnnouncementAsync(tournamentId, ct);
        // When the organizer adds themselves, no invite notification is sent, but the data-changed
        // fan-out below still runs.
        if (playerId != tournament.OrganizerId)
        {
            DispatchTournamentNotifications(TournamentNotificationKind.Invited, tournamentId, participant.Id, playerId);
        }
        NotifyDataChanged(tournamentId, TournamentChange.Participants);
        return (participant, null);
    }

    /// <summary>
    /// Removes a participant by row id. The row must belong to this tournament, so an id from
    /// another tournament reports ParticipantNotFound and nothing is changed.
    /// </summary>
    public async Task<TournamentServiceError?> RemoveParticipantAsync(
        int tournamentId, int participantId, int requesterId, bool isOrganizer, CancellationToken ct = default)
    {
        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: ct);
        if (tournament == null)
            return TournamentServiceError.TournamentNotFound;

        if (!isOrganizer && tournament.OrganizerId != requesterId)
            return TournamentServiceError.Forbidden;

        var participant = await _tournamentRepository.GetParticipantByIdAsync(participantId, ct);
        if (participant == null || participant.TournamentId != tournamentId)
            return TournamentServiceError.ParticipantNotFound;

        // The flag is passed as the repository's second argument, which CancelRegistrationAsync
        // fills by name as hardDelete. An organizer removing their own row therefore hard-deletes
        // it, while every other removal keeps a soft-removed row that blocks re-registration.
        var selfRemoval = participant.PlayerId == requesterId;
        await _tournamentRepository.RemoveParticipantAsync(participantId, selfRemoval, ct);
        await RefreshAnnouncementAsync(tournamentId, ct);
        NotifyDataChanged(tournamentId, TournamentChange.Participants);
        return null;
    }

    // The player withdraws their own registration; the row is deleted, so they may register again.
    // Refused once the tournament has started or finished.
    public async Task<TournamentServiceError?> CancelRegistrationAsync(
        int tournamentId, int playerId, CancellationToken ct = default)
    {
        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: ct);
        if (tournament == null)
            return TournamentServiceError.TournamentNotFound;

        // Draft, Registration and Cancelled tournaments still allow the player to withdraw.
        if (tournament.Status is TournamentStatus.Active or TournamentStatus.Finished)
            return TournamentServiceError.CannotCancelAfterStart;

        var participant = await _tournamentRepository.GetParticipantAsync(tournamentId, playerId, ct);
        // A row already soft-removed by the organizer counts as not registered, so the player
        // cannot clear that removal by withdrawing.
        if (participant is null || participant.RemovedAt != null)
            return TournamentServiceError.NotRegistered;

        await _tournamentRepository.RemoveParticipantAsync(participant.Id, hardDelete: true, ct);
        await RefreshAnnouncementAsync(tournamentId, ct);
        NotifyDataChanged(tournamentId, TournamentChange.Participants);
        return null;
    }

    /// <summary>
    /// Turns an invite into a confirmed registration, allowed only before the start. The rating
    /// band and MaxParticipants are not rechecked on this path, unlike in RegisterAsync.
    /// </summary>
    public async Task<(TournamentParticipantModel? Participant, TournamentServiceError? Error)> ConfirmParticipationAsync(
        int tournamentId, int participantId, int requesterId, bool isOrganizer, CancellationToken ct = default)
    {
        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: ct);
        if (tournament == null)
            return (null, TournamentServiceError.TournamentNotFound);

        // Confirm only makes sense while the tournament has not started yet.
        if (tournament.Status != TournamentStatus.Draft && tournament.Status != TournamentStatus.Registration)
            return (null, TournamentServiceError.InvalidStatus);

        var participant = await _tournamentRepository.GetParticipantByIdAsync(participantId, ct);
        if (participant == null || participant.TournamentId != tournamentId || participant.RemovedAt != null)
            return (null, TournamentServiceError.ParticipantNotFound);

        // This compares the participant's player id, not the organizer id. A non-organizer may
        // confirm only their own row, and the tournament's organizer needs the isOrganizer flag to
        // confirm anyone else's.
        if (!isOrganizer && participant.PlayerId != requesterId)
            return (null, TournamentServiceError.Forbidden);

        if (participant.Confirmed)
            return (null, TournamentServiceError.AlreadyConfirmed);

        var updated = await _tournamentRepository.ConfirmParticipationAsync(participantId, ct);
        // A null result from the repository update is reported as ParticipantNotFound, the same as
        // a row that failed the checks above.
        if (updated == null)
            return (null, TournamentServiceError.ParticipantNotFound);

        await RefreshAnnouncementAsync(tournamentId, ct);
        // The notification uses the updated row's player id, so it goes to the invited player even
        // when the organizer confirmed on their behalf.
        DispatchTournamentNotifications(TournamentNotificationKind.Registered, tournamentId, updated.Id, updated.PlayerId);
        NotifyDataChanged(tournamentId, TournamentChange.Participants);
        return (updated, null);
    }

    /// <summary>
    /// Changes which hand a participant plays with, before the start. If the requested hand is
    /// already set, the row is returned unchanged and nothing is written.
    /// </summary>
    public async Task<(TournamentParticipantModel? Participant, TournamentServiceError? Error)> SetParticipantHandAsync(
        int tournamentId, int participantId, HandType handType, int requesterId, bool isAdmin, CancellationToken ct = default)
    {
        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: ct);
        if (tournament == null)
            return (null, TournamentServiceError.TournamentNotFound);

        // The access flag here is isAdmin rather than isOrganizer. Either the stored organizer id
        // or the admin flag grants access.
        if (tournament.OrganizerId != requesterId && !isAdmin)
            return (null, TournamentServiceError.Forbidden);
        if (tournament.Status != TournamentStatus.Draft && tournament.Status != TournamentStatus.Registration)
            return (null, TournamentServiceError.InvalidStatus);

        var participant = await _tournamentRepository.GetParticipantByIdAsync(participantId, ct);
        if (participant == null || participant.TournamentId != tournamentId || participant.RemovedAt != null)
            return (null, TournamentServiceError.ParticipantNotFound);

        if (participant.HandType == handType)
            return (participant, null);

        var updated = await _tournamentRepository.UpdateParticipantHandTypeAsync(participantId, handType, ct);
        if (updated == null)
            return (null, TournamentServiceError.ParticipantNotFound);

        return (updated, null);
    }

    /// <summary>
    /// Applies a partial update: each null field in TournamentUpdate keeps the stored value.
    /// Validation and change detection compare the update with the stored tournament before any
    /// field is copied, because after copying the old and new values would match. The save can also
    /// reset participant confirmations, and the affected players are then notified.
    /// </summary>
    public async Task<(TournamentModel? Tournament, TournamentServiceError? Error, IReadOnlyList<string>? MissingFields)> UpdateTournamentAsync(
        int tournamentId, int requesterId, bool isOrganizer, TournamentUpdate update, CancellationToken ct = default)
    {
        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: ct);
        if (tournament == null)
            return (null, TournamentServiceError.TournamentNotFound, null);

        if (!isOrganizer && tournament.OrganizerId != requesterId)
            return (null, TournamentServiceError.Forbidden, null);

        if (tournament.Status is TournamentStatus.Active or TournamentStatus.Finished)
            return (null, TournamentServiceError.CannotEditActiveOrFinished, null);

        // StartDate must not be in the past (compared to UTC now).
        var now = _timeProvider.GetUtcNow().UtcDateTime;
        // Only a supplied StartDate is checked here. A past date already stored is caught by the
        // publishing check below when registration is, or becomes, open.
        if (update.StartDate.HasValue && update.StartDate.Value < now)
            return (null, TournamentServiceError.StartDateInPast, null);

        // Reverting Registration→Draft is refused while anyone besides the organizer has confirmed.
        if (update.Status == TournamentStatus.Draft &&
            tournament.Status == TournamentStatus.Registration)
        {
            var participants = await _tournamentRepository.GetActiveParticipantsAsync(tournamentId, ct);
            // The organizer's own confirmed row does not count. Example: the organizer plus one
            // other confirmed player blocks the revert, while the organizer alone allows it.
            if (participants.Any(p => p.Confirmed && p.PlayerId != tournament.OrganizerId))
                return (null, TournamentServiceError.CannotRevertToDraftWithConfirmedParticipants, null);
        }

        // When registration is being opened (or stays open), every required field must be populated.
        bool openingForRegistration = update.Status == TournamentStatus.Registration
                                   || (update.Status == null && tournament.Status == TournamentStatus.Registration);
        // This is true both for the Draft→Registration transition and for any edit to a tournament
        // already open, so an open tournament cannot be edited into an incomplete state.
        if (openingForRegistration)
        {
            // The missing keys are returned as the third tuple element, for example ["name",
            // "startDate"], and the tournament is left unchanged.
            var missing = ValidateRequiredFieldsForPublishing(tournament, update, now);
            if (missing.Count > 0)
                return (null, TournamentServiceError.RequiredFieldsMissing, missing);
        }

        // Participant confirmation resets must be decided before the entity is mutated.
        bool shouldResetParticipants =
            (update.StartDate.HasValue && !SameInstantToSecond(update.StartDate, tournament.StartDate)) ||
            (update.PlaceAddress != null && update.PlaceAddress != tournament.Place) ||
            (update.EntryFeeNote != null && update.EntryFeeNote != tournament.EntryFeeNote);

        // This flag only decides whether the announcement is edited. Changes to name, description
        // or capacity keep confirmations, while changes to start date, place or fee also reset
        // them.
        bool announcedFieldChanged =
            shouldResetParticipants ||
            (update.Name != null && update.Name != tournament.Name) ||
            (update.Description != null && update.Description != tournament.Description) ||
            (update.MaxParticipants.HasValue &&
             update.MaxParticipants != tournament.MaxParticipants);

        // Draft→Registration transition needs an announcement post.
        bool registrationOpening = update.Status == TournamentStatus.Registration
            && tournament.Status != TournamentStatus.Registration;

        // Allowed fields only (whitelist)
        if (update.Name != null)
            tournament.Name = update.Name;
        if (update.Description != null)
            tournament.Description = update.Description;
        if (update.Status.HasValue)
            tournament.Status = update.Status.Value;
        if (update.SetsInMatch.HasValue)
            tournament.SetsInMatch = update.SetsInMatch.Value;
        // Start times are compared to the second by SameInstantToSecond, so resending the same
        // date with different milliseconds does not reset confirmations.
        if (update.StartDate.HasValue)
        {
            tournament.StartDate = update.StartDate;
            // The stored offset is overwritten with whatever the update carries, so a date sent
            // without its offset replaces the old offset too.
            tournament.StartDateUtcOffsetMinutes = update.StartDateUtcOffsetMinutes;
        }
        // Only a supplied deadline replaces the stored one. The clamp below then works on the
        // merged values.
        if (update.RegistrationDeadline.HasValue)
            tournament.RegistrationDeadline = update.RegistrationDeadline;
        if (update.PlaceAddress != null)
            tournament.Place = update.PlaceAddress;

        // Clamp RegistrationDeadline to StartDate when it falls after it.
        if (tournament.RegistrationDeadline.HasValue && tournament.StartDate.HasValue &&
            tournament.RegistrationDeadline.Value > tournament.StartDate.Value)
        {
            // Example: a start at 18:00 with a deadline at 20:00 the same day stores a deadline of
            // 18:00. When registration is open, the publishing check has already rejected such a
            // deadline, so the clamp only takes effect for drafts.
            tournament.RegistrationDeadline = tournament.StartDate;
        }

        if (update.OnlyRated.HasValue)
            tournament.OnlyRated = update.OnlyRated.Value;
        if (update.MinRating.HasValue)
            tournament.MinRating = update.MinRating.Value;
        if (update.MaxRating.HasValue)
            tournament.MaxRating = update.MaxRating.Value;
        // Turning OnlyRated off clears both bounds, even bounds supplied in the same update. With
        // OnlyRated on, bounds from the update or the stored ones remain.
        if (!tournament.OnlyRated)
        {
            tournament.MinRating = null;
            tournament.MaxRating = null;
        }
        if (update.OnlyChatMembers.HasValue)
            tournament.OnlyChatMembers = update.OnlyChatMembers.Value;
        // The two participant limits are not compared here. Only the publishing check relates
        // them, and only when registration is open.
        if (update.MinParticipants.HasValue)
            tournament.MinParticipants = update.MinParticipants.Value;
        if (update.MaxParticipants.HasValue)
            tournament.MaxParticipants = update.MaxParticipants.Value;
        if (update.EntryFeeNote != null)
            tournament.EntryFeeNote = update.EntryFeeNote;
        if (update.ResultInputMode.HasValue)
            tournament.ResultInputMode = update.ResultInputMode.Value;
        if (update.WalkoverScore != null)
            tournament.WalkoverScore = update.WalkoverScore;
        // Normalize the stored plan whenever the caller provides one, against the known roster size.
        if (update.Plan != null)
        {
            // The target size uses the MaxParticipants merged just above. A plan sent together
            // with a new capacity is therefore validated for the new value.
            var targetN = update.Plan.ForN ?? (int)(tournament.MaxParticipants ?? 2);
            var validation = TournamentSchemaValidator.Validate(update.Plan, targetN, false, true);
            tournament.Plan = validation.Schema;
        }

        // A single repository call saves the tournament and, when asked, clears confirmations. It
        // returns the saved tournament and the ids of players whose confirmation it cleared; the
        // loop and the announcement choice below use that list.
        var (updated, clearedPlayerIds) = await _tournamentRepository.UpdateTournamentWithConfirmationResetAsync(tournament, shouldResetParticipants, ct);

        // Per-player notification that the confirmation was reset because the tournament
        // details changed. Sent after the save, without awaiting delivery.
        foreach (var playerId in clearedPlayerIds)
        {
            _pushService.SendParticipationResetNotificationAsync(playerId, updated.Id, updated.Name, ct);
        }

        // Announcement: a new post on Draft→Registration; an edit when an announced field
        // changed or confirmations were reset.
        if (registrationOpening)
        {
            // AnnounceRegistrationOpenedAsync also returns early when a post id is already stored.
            // Reopening after a revert to Draft therefore keeps the existing post instead of
            // posting a second one.
            await AnnounceRegistrationOpenedAsync(updated.Id, ct);
        }
        else if (announcedFieldChanged || clearedPlayerIds.Count > 0)
        {
            await RefreshAnnouncementAsync(updated.Id, ct);
        }

        return (updated, null, null);
    }

    /// <summary>
    /// Lists the required fields that are missing or invalid for opening registration,
    /// evaluated against the update merged over the stored tournament.
    /// </summary>
    private static List<string> ValidateRequiredFieldsForPublishing(TournamentModel tournament, TournamentUpdate update, DateTime now)
    {
        // Collects every failing field key instead of stopping at the first one. The keys are
        // camelCase names of the update fields.
        var missing = new List<string>();

        var name = update.Name ?? tournament.Name;
        // Whitespace does not count toward the three-character minimum: "a b" has two non-space
        // characters and fails, while "abc" passes.
        if (string.IsNullOrEmpty(name) || name.Count(c => !char.IsWhiteSpace(c)) < 3)
            missing.Add("name");

        var address = update.PlaceAddress ?? tournament.Place;
        if (string.IsNullOrWhiteSpace(address))
            missing.Add("placeAddress");

        var feeNote = update.EntryFeeNote ?? tournament.EntryFeeNote;
        if (string.IsNullOrWhiteSpace(feeNote))
            missing.Add("entryFeeNote");

        var startDate = update.StartDate ?? tournament.StartDate;
        // A start earlier than now fails; a start exactly at now passes.
        if (startDate == null || startDate.Value < now)
            missing.Add("startDate");

        var registrationDeadline = update.RegistrationDeadline ?? tournament.RegistrationDeadline;
        // A deadline equal to the start date is accepted, and a later one is reported. When the
        // start date is missing, only the null check applies to the deadline.
        if (registrationDeadline == null || (startDate != null && registrationDeadline.Value > startDate.Value))
            missing.Add("registrationDeadline");

        var minParticipants = update.MinParticipants ?? tournament.MinParticipants;
        var maxParticipants = update.MaxParticipants ?? tournament.MaxParticipants;
        // Example: a minimum of 1 reports minParticipants, and a minimum of 4 with a maximum of 3
        // reports maxParticipants. With no minimum, maxParticipants is reported only when the
        // maximum is also missing.
        if (minParticipants == null || minParticipants < 2)
            missing.Add("minParticipants");
        if (maxParticipants == null || (minParticipants != null && maxParticipants < minParticipants))
            missing.Add("maxParticipants");

        var onlyRated = update.OnlyRated ?? tournament.OnlyRated;
        var minRating = onlyRated ? (update.MinRating ?? tournament.MinRating) : null;
        var maxRating = onlyRated ? (update.MaxRating ?? tournament.MaxRating) : null;
        // Rating bounds are optional; only an empty or inverted band is reported. For example,
        // 1500–1500 and 1500–1200 both add maxRating. With OnlyRated off, stored bounds are
        // ignored, matching the clearing done by UpdateTournamentAsync.
        if (minRating != null && maxRating != null && maxRating <= minRating)
            missing.Add("maxRating");

        return missing;
    }

    /// <summary>
    /// Records a score for a match. An organizer's submission, or any submission in OrganizerOnly
    /// mode, completes the match at once and runs rating, bracket advance, second-stage build and
    /// auto-call. A participant's submission leaves the match InProgress until ConfirmScoreAsync.
    /// </summary>
    public async Task<(TournamentMatchModel? Match, TournamentServiceError? Error)> SubmitScoreAsync(
        int matchId, int tournamentId, int playerId, decimal score1, decimal score2,
        bool isOrganizer, CancellationToken ct = default)
    {
        var match = await _tournamentRepository.GetMatchAsync(matchId, ct);
        if (match == null || match.TournamentId != tournamentId)
            return (null, TournamentServiceError.MatchNotFound);

        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: ct);
        if (tournament == null)
            return (null, TournamentServiceError.TournamentNotFound);

        if (tournament.Status != TournamentStatus.Active)
            return (null, TournamentServiceError.TournamentNotActive);

        var isParticipant = match.Participant1?.PlayerId == playerId || match.Participant2?.PlayerId == playerId;

        // In OrganizerOnly mode every non-organizer is refused here. Every submission that gets
        // past this point in that mode takes the completing branch below.
        if (tournament.ResultInputMode == ResultInputMode.OrganizerOnly && !isOrganizer)
            return (null, TournamentServiceError.OrganizerOnly);

        if (!isOrganizer && !isParticipant)
            return (null, TournamentServiceError.NotParticipant);

        // A score still waiting for confirmation (InProgress) counts as live and can be
        // resubmitted. The new score and submitter overwrite the earlier ones.
        if (match.Status == TournamentMatchStatus.Completed || match.Status == TournamentMatchStatus.Walkover)
            return (null, TournamentServiceError.MatchAlreadyCompleted);

        var isLiveStatus = match.Status is TournamentMatchStatus.Called or TournamentMatchStatus.Active or TournamentMatchStatus.InProgress;
        // Formats that allow self-scheduled scores accept a result for a match never called to a
        // table. In other formats the match must first be Called, Active or InProgress.
        var canSelfScheduledSubmit = tournament.AllowSelfScheduledScores && match.Status == TournamentMatchStatus.Scheduled;
        if (!isLiveStatus && !canSelfScheduledSubmit)
            return (null, TournamentServiceError.MatchNotStarted);

        var now = _timeProvider.GetUtcNow().UtcDateTime;
        match.Score1 = score1;
        match.Score2 = score2;
        match.SubmittedById = playerId;
        match.SubmitDate = now;
        // The ??= assignments keep times recorded earlier by a call or start. They only fill the
        // times for matches that skipped those steps, such as self-scheduled ones.
        match.StartedAt ??= now;
        match.EndedAt ??= now;

        if (isOrganizer || tournament.ResultInputMode == ResultInputMode.OrganizerOnly)
        {
            match.Status = TournamentMatchStatus.Completed;
            match.ConfirmedById = playerId;
            match.ConfirmDate = now;

            // Multi-day formats create the rated game for each match here. One-day formats leave
            // GameId empty and rate all matches in RegisterTournamentGamesAsync when the
            // tournament ends.
            if (!tournament.IsOneDayFormat)
                await ConfirmMatchWithRatingAsync(match, tournament.Chat?.TelegramChatId, ct);

            // Winner and loser advance before the match is saved. The GameId set by the rating
            // step is written in the same update.
            await _bracketProgression.AdvanceWinnerAsync(match, ct);
            await _bracketProgression.AdvanceLoserAsync(match, ct);
            match = await _tournamentRepository.UpdateMatchAsync(match, ct);
            // Runs after the save, so the second-stage builder sees this result as decided.
            await TryBuildSecondStageAsync(tournamentId, ct);
            // The completed match's table goes to the next match. A match that never had a table
            // skips auto-call.
            await TryCallNextMatchAsync(tournament, match.TableNumber, ct);
        }
        else
        {
            // InProgress is the state ConfirmScoreAsync requires. It marks a participant's score
            // that still needs the opponent or the organizer.
            match.Status = TournamentMatchStatus.InProgress;
            match = await _tournamentRepository.UpdateMatchAsync(match, ct);
        }

        NotifyDataChanged(tournamentId, TournamentChange.Score);
        return (match, null);
    }

    public async Task<(TournamentMatchModel? Match, TournamentServiceError? Error)> ConfirmScoreAsync(
        int matchId, int tournamentId, int playerId, bool isOrganizer, CancellationToken ct = default)
    {
        var match = await _tournamentRepository.GetMatchAsync(matchId, ct);
        if (match == null || match.TournamentId != tournamentId)
            return (null, TournamentServiceError.MatchNotFound);

        if (match.Status != TournamentMatchStatus.InProgress)
            return (null, TournamentServiceError.MatchNotWaitingConfirmation);

        // The opponent of the one who submitted the score, or the organizer, confirms it.
        var isParticipant = match.Participant1?.PlayerId == playerId || match.Participant2?.PlayerId == playerId;
        // Example: if player A submitted, A cannot confirm, B can, and a player outside the match
        // is refused. The organizer passes in every case.
        if ((!isParticipant || match.SubmittedById == playerId) && !isOrganizer)
            return (null, TournamentServiceError.Forbidden);

        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: ct);
        // If the tournament cannot be loaded, the match is still completed and advanced. The
        // null-conditional checks below then skip rating and auto-call.
        if (tournament is { Status: not TournamentStatus.Active })
            return (null, TournamentServiceError.TournamentNotActive);

        var now = _timeProvider.GetUtcNow().UtcDateTime;

        match.Status = TournamentMatchStatus.Completed;
        match.ConfirmedById = playerId;
        match.ConfirmDate = now;
        match.EndedAt ??= now;

        // Uses the same rating rule as SubmitScoreAsync: games are created per match only outside
        // the one-day format.
        if (tournament is { IsOneDayFormat: false })
            await ConfirmMatchWithRatingAsync(match, tournament.Chat?.TelegramChatId, ct);

        await _bracketProgression.AdvanceWinnerAsync(match, ct);
        await _bracketProgression.AdvanceLoserAsync(match, ct);
        match = await _tournamentRepository.UpdateMatchAsync(match, ct);

        // Build the second-stage play-offs as soon as the first stage is decided.
        await TryBuildSecondStageAsync(tournamentId, ct);

        // A confirmed score frees its table, so auto-call the next waiting match onto it.
        if (tournament != null)
            await TryCallNextMatchAsync(tournament, match.TableNumber, ct);

        NotifyDataChanged(tournamentId, TournamentChange.Score);
        return (match, null);
    }

    /// <summary>
    /// Starts a Draft or Registration tournament by generating its schedule. The two numbers in the
    /// result are filled only for NotEnoughParticipants, where the first is the current active
    /// count; for example, 3 active players against a minimum of 4 returns (3, 4). Every other
    /// result returns zeros.
    /// </summary>
    public async Task<(TournamentModel? Tournament, TournamentServiceError? Error, int ShortfallCount, int MinParticipants)> StartTournamentAsync(int tournamentId, int requesterId, byte tablesCount, Types.TournamentType tournamentType, TournamentSchema? schema, CancellationToken ct = default)
    {
        // This load must include participants with their players, since the checks below read
        // tournament.Participants and each player's Hands.
        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, true, cancellationToken: ct);
        if (tournament == null)
            return (null, TournamentServiceError.TournamentNotFound, 0, 0);

        if (tournament.Status != TournamentStatus.Registration && tournament.Status != TournamentStatus.Draft)
            return (null, TournamentServiceError.InvalidStatus, 0, 0);

        var participants = tournament.Participants.Where(p => p.RemovedAt is null).ToList();
        var participantsCount = participants.Count;

        if (tournament.MinParticipants.HasValue && participantsCount < tournament.MinParticipants.Value)
            return (null, TournamentServiceError.NotEnoughParticipants, participantsCount, tournament.MinParticipants.Value);

        // Unconfirmed invites block the start unless the bot configuration allows starting without
        // confirmation.
        if (!_botSettings.Configuration.AllowStartWithoutConfirmation && participants.Any(p => !p.Confirmed))
            return (null, TournamentServiceError.UnconfirmedParticipants, 0, 0);

        if (tournament.MinRating.HasValue || tournament.MaxRating.HasValue)
        {
            var outOfBand = participants.Any(p =>
            {
                // A participant with no hand of the registered type is treated as eligible, not
                // refused.
                var hand = p.Player.Hands.FirstOrDefault(h => h.HandType == p.HandType);
                if (hand == null) return false;
                // The band is inclusive on both ends, as in IsRatingIneligibleAsync, but here the
                // check uses hands already loaded instead of querying the database.
                if (tournament.MinRating.HasValue && hand.Rating < tournament.MinRating.Value) return true;
                if (tournament.MaxRating.HasValue && hand.Rating > tournament.MaxRating.Value) return true;
                return false;
            });
            if (outOfBand)
                return (null, TournamentServiceError.ParticipantRatingNotEligible, 0, 0);
        }

        // The caller may pass a schema explicitly; otherwise the default for the type is used.
        var resolvedSchema = schema ?? SchemaCalculator.DefaultSchemaFor(tournamentType, tournament.SetsInMatch);

        // A schema without a type takes the tournament type.
        if (string.IsNullOrWhiteSpace(resolvedSchema.Type))
            resolvedSchema = resolvedSchema with { Type = TournamentFormatCatalog.FromTournamentType(tournamentType) };

        // A schema whose type disagrees with the requested tournament type is overridden by it.
        if (TournamentFormatCatalog.ToTournamentType(resolvedSchema.Type) != tournamentType)
            resolvedSchema = resolvedSchema with { Type = TournamentFormatCatalog.FromTournamentType(tournamentType) };

        // The schema is validated against the actual active count at start. The validator's
        // schema, not the resolved one, is what sizes the generated schedule.
        var validatedSchema = TournamentSchemaValidator.Validate(resolvedSchema, participantsCount, true, false).Schema;

        // The repository generates the schedule. The tournament is then reloaded with its related
        // data so the announcement edit and the returned model reflect the new state.
        await _tournamentRepository.GenerateScheduleAsync(tournamentId, tablesCount, tournamentType, validatedSchema, ct);

        tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, true, true, true, cancellationToken: ct);
        if (tournament != null)
            await EditAnnouncementForStartAsync(tournament, ct);

        NotifyDataChanged(tournamentId, TournamentChange.Started);
        return (tournament, null, 0, 0);
    }

    /// <summary>
    /// Cancels any tournament that is not already finished or cancelled. With registerCompleted on
    /// an Active tournament, played games go through the same completion fan-out as finishing. In
    /// every other case, each active participant gets a cancellation push instead.
    /// </summary>
    public async Task<TournamentServiceError?> CancelTournamentAsync(int tournamentId, int requesterId, bool registerCompleted = false, CancellationToken ct = default)
    {
        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, true, true, cancellationToken: ct);
        if (tournament == null)
            return TournamentServiceError.TournamentNotFound;

        if (tournament.Status is TournamentStatus.Finished or TournamentStatus.Cancelled)
            return TournamentServiceError.AlreadyFinishedOrCancelled;

        // This is captured before the status is overwritten on the next line; read afterwards, the
        // Active check would always fail.
        var registerPlayedGames = registerCompleted && tournament.Status == TournamentStatus.Active;

        tournament.Status = TournamentStatus.Cancelled;
        await _tournamentRepository.UpdateTournamentAsync(tournament, ct);

        if (registerPlayedGames)
        {
            var standings = await _tournamentRepository.CalculateStandingsAsync(tournamentId, ct);
            // Unlike FinishTournamentAsync, entries are not filtered by group here. ToDictionary
            // throws on a repeated player id, so the standings must hold one entry per player.
            var standingsByPlayer = standings.ToDictionary(s => s.PlayerId);
            // Not awaited. The fan-out runs in its own service scope and can continue after this
            // method returns, and its exceptions are not observed here.
            _ = RunCompletionFanOutAsync(tournament, standingsByPlayer);
        }
        else
        {
            foreach (var p in tournament.Participants.Where(p => p.RemovedAt is null))
                _pushService.SendTournamentCancelledNotificationAsync(p.PlayerId, tournament.Id, tournament.Name, ct);
        }

        // The announcement is marked cancelled in both branches, whether or not games were
        // registered.
        await EditAnnouncementForCancellationAsync(tournament, ct);
        NotifyDataChanged(tournamentId, TournamentChange.Cancelled);
        return null;
    }

    /// <summary>
    /// Finishes an Active tournament only when no match is still open. It then starts the
    /// completion fan-out and returns a reloaded tournament.
    /// </summary>
    public async Task<(TournamentModel? Tournament, TournamentServiceError? Error, IReadOnlyList<int> OpenMatchIds)> FinishTournamentAsync(
        int tournamentId, int requesterId, CancellationToken ct = default)
    {
        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, true, true, cancellationToken: ct);
        if (tournament == null)
            return (null, TournamentServiceError.TournamentNotFound, Array.Empty<int>());

        if (tournament.Status != TournamentStatus.Active)
            return (null, TournamentServiceError.TournamentNotActive, Array.Empty<int>());

        // Any unfinished match blocks finishing; the open match ids are returned to the caller.
        var openMatchIds = tournament.Matches
            .Where(m => m.Status is TournamentMatchStatus.Scheduled or TournamentMatchStatus.Called or TournamentMatchStatus.Active or TournamentMatchStatus.InProgress)
            .Select(m => m.Id)
            .ToList();

        // Example: with matches 12 and 15 still Scheduled, the call returns OpenMatches with [12,
        // 15] and nothing is changed.
        if (openMatchIds.Count > 0)
            return (null, TournamentServiceError.OpenMatches, openMatchIds);

        // This holds the repository result and is replaced by a fresh reload at the end, falling
        // back to it when the reload returns null.
        var finished = await _tournamentRepository.FinishTournamentAsync(tournamentId, ct);

        var standings = await _tournamentRepository.CalculateStandingsAsync(tournamentId, ct);
        // Only entries without a group number are kept. Per-group entries therefore do not collide
        // on the player id key, and places in the report and pushes come from the overall
        // standings.
        var standingsByPlayer = standings
            .Where(s => s.GroupNumber is null)
            .ToDictionary(s => s.PlayerId);

        _ = RunCompletionFanOutAsync(tournament, standingsByPlayer);
        NotifyDataChanged(tournamentId, TournamentChange.Finished);

        finished = await _tournamentRepository.GetTournamentAsync(tournamentId, true, true, cancellationToken: ct) ?? finished;
        return (finished, null, Array.Empty<int>());
    }

    /// <summary>
    /// Calls a match with both players known onto a table: the requested table, or the
    /// match's current one when none is given. Refused when another live match holds the
    /// table or either player is at another live table.
    /// </summary>
    public async Task<(TournamentMatchModel? Match, TournamentServiceError? Error, byte? TableNumber)> CallMatchAsync(
        int tournamentId, int matchId, int requesterId, byte? tableNumber, CancellationToken ct = default)
    {
        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: ct);
        if (tournament == null)
            return (null, TournamentServiceError.TournamentNotFound, null);

        if (tournament.Status != TournamentStatus.Active)
            return (null, TournamentServiceError.TournamentNotActive, null);

        var match = await _tournamentRepository.GetMatchAsync(matchId, ct);
        if (match == null || match.TournamentId != tournamentId)
            return (null, TournamentServiceError.MatchNotFound, null);

        // A match already Called can be called again, for example to another table or as a
        // repeated call. CallAttempts counts each call.
        if (match.Status is not (TournamentMatchStatus.Scheduled or TournamentMatchStatus.Called))
            return (null, TournamentServiceError.InvalidMatchStatus, null);

        if (match.Participant1Id == null || match.Participant2Id == null)
            return (null, TournamentServiceError.MatchNotReady, null);

        // The requested table wins over the current one. A match with neither gets
        // TableNumberRequired.
        var targetTable = tableNumber ?? match.TableNumber;

        if (targetTable is null)
            return (null, TournamentServiceError.TableNumberRequired, null);
        // Example: with TablesCount 4, table 5 is out of range. With TablesCount null or 0, any
        // table from 1 upward is accepted.
        if (!IsTableWithinCapacity(tournament, targetTable.Value))
            return (null, TournamentServiceError.TableNumberOutOfRange, null);

        // The match itself is excluded, so its own live status never marks its table or its
        // players as busy.
        var allMatches = (await _tournamentRepository.GetMatchesAsync(tournamentId, ct)).Where(m => m.Id != matchId).ToList();
        // Staying on the current table skips the occupancy test; only a different table must be
        // free. The occupied table number is returned alongside the TableOccupied error.
        if (match.TableNumber != targetTable && IsTableOccupied(allMatches, targetTable.Value))
            return (null, TournamentServiceError.TableOccupied, targetTable.Value);
        // Participant rows are compared, so a player already live at any table blocks this call,
        // even at an uncapped table.
        if (AreParticipantsBusy(allMatches, match))
            return (null, TournamentServiceError.ParticipantBusy, null);

        match.TableNumber = targetTable.Value;
        match.CalledAt = _timeProvider.GetUtcNow().UtcDateTime;
        match.Status = TournamentMatchStatus.Called;
        match.CallAttempts++;
        match = await _tournamentRepository.UpdateMatchAsync(match, ct);

        NotifyMatchCalled(tournament, match);
        return (match, null, null);
    }

    /// <summary>
    /// Moves a live match to another table. If another live match already holds that table, the two
    /// matches swap tables.
    /// </summary>
    public async Task<(TournamentMatchModel? Match, TournamentServiceError? Error)> MoveMatchAsync(
        int tournamentId, int matchId, int requesterId, byte tableNumber, CancellationToken ct = default)
    {
        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: ct);
        if (tournament == null)
            return (null, TournamentServiceError.TournamentNotFound);

        if (tournament.Status != TournamentStatus.Active)
            return (null, TournamentServiceError.TournamentNotActive);

        var match = await _tournamentRepository.GetMatchAsync(matchId, ct);
        if (match == null || match.TournamentId != tournamentId)
            return (null, TournamentServiceError.MatchNotFound);

        // Moving only makes sense for a match that is live on a table.
        if (match.TableNumber is null || match.Status is not (TournamentMatchStatus.Called or TournamentMatchStatus.Active or TournamentMatchStatus.InProgress))
            return (null, TournamentServiceError.MatchNotOnTable);

        if (!IsTableWithinCapacity(tournament, tableNumber))
            return (null, TournamentServiceError.TableNumberOutOfRange);

        // Moving to the same table returns the match as it is, without a write or a notification.
        if (match.TableNumber.Value == tableNumber)
            return (match, null);

        var allMatches = (await _tournamentRepository.GetMatchesAsync(tournamentId, ct))
            .Where(m => m.Id != matchId).ToList();

        // The first live match found on the target table is treated as the occupant and receives
        // the source table.
        var occupant = allMatches.FirstOrDefault(m =>
            m.TableNumber == tableNumber && IsLiveOnTable(m.Status));

        var sourceTable = match.TableNumber.Value;
        match.TableNumber = tableNumber;
        if (occupant != null)
        {
            // Example: match A on table 2 moves to table 5, which match B holds. B is saved on
            // table 2 first, then A is saved on table 5.
            occupant.TableNumber = sourceTable;
            await _tournamentRepository.UpdateMatchAsync(occupant, ct);
        }

        match = await _tournamentRepository.UpdateMatchAsync(match, ct);

        // Notify both the moved match and, if any, the swap partner.
        NotifyMatchCalled(tournament, match);
        // Both players of the displaced match are told their new table as well.
        if (occupant != null)
            NotifyMatchCalled(tournament, occupant);

        return (match, null);
    }

    /// <summary>
    /// Takes a Called or Active match off its table and back to Scheduled, clearing the call and
    /// start times. InProgress matches, which hold a submitted score, are refused. CallAttempts is
    /// kept.
    /// </summary>
    public async Task<(TournamentMatchModel? Match, TournamentServiceError? Error)> UnassignMatchAsync(
        int tournamentId, int matchId, int requesterId, CancellationToken ct = default)
    {
        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: ct);
        if (tournament == null)
            return (null, TournamentServiceError.TournamentNotFound);

        if (tournament.Status != TournamentStatus.Active)
            return (null, TournamentServiceError.TournamentNotActive);

        var match = await _tournamentRepository.GetMatchAsync(matchId, ct);
        if (match == null || match.TournamentId != tournamentId)
            return (null, TournamentServiceError.MatchNotFound);

        if (match.TableNumber is null || match.Status is not (TournamentMatchStatus.Called or TournamentMatchStatus.Active))
            return (null, TournamentServiceError.MatchNotOnTable);

        match.TableNumber = null;
        match.Status = TournamentMatchStatus.Scheduled;
        match.CalledAt = null;
        match.StartedAt = null;
        match = await _tournamentRepository.UpdateMatchAsync(match, ct);

        return (match, null);
    }

    /// <summary>
    /// Changes the number of tables while the tournament runs. Live matches on tables above the new
    /// count move to the lowest free tables, taken in ascending order of their current table.
    /// </summary>
    public async Task<(TournamentModel? Tournament, TournamentServiceError? Error)> SetTablesCountAsync(
        int tournamentId, int requesterId, bool isOrganizer, byte tablesCount, CancellationToken ct = default)
    {
        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: ct);
        if (tournament == null)
            return (null, TournamentServiceError.TournamentNotFound);

        if (!isOrganizer && tournament.OrganizerId != requesterId)
            return (null, TournamentServiceError.Forbidden);

        if (tournament.Status != TournamentStatus.Active)
            return (null, TournamentServiceError.TournamentNotActive);

        if (tablesCount is < 1 or > MaxTablesCount)
            return (null, TournamentServiceError.TableNumberOutOfRange);

        var allMatches = await _tournamentRepository.GetMatchesAsync(tournamentId, ct);
        var liveOnTables = allMatches.Where(m => m.TableNumber is not null && IsLiveOnTable(m.Status)).ToList();
        // Counts distinct tables, so two live matches on one table count once.
        var alreadyUsed = liveOnTables.Select(m => m.TableNumber!.Value).Distinct().Count();
        // Example: live matches on tables 1, 3 and 6 use 3 tables. A new count of 2 is refused,
        // while a count of 4 moves the match on table 6 to table 2.
        if (tablesCount < alreadyUsed)
            return (null, TournamentServiceError.TablesCountBelowActive);

        var overflow = liveOnTables.Where(m => m.TableNumber!.Value > tablesCount)
            .OrderBy(m => m.TableNumber!.Value)
            .ToList();

        // The free slots are tables 1 to tablesCount that hold no live match, in ascending order.
        var freeSlots = new Queue<byte>(Enumerable.Range(1, tablesCount)
            .Select(i => (byte)i)
            .Where(slot => !liveOnTables.Any(m => m.TableNumber!.Value == slot)));

        var relocations = new List<(int matchId, byte newTable)>(overflow.Count);
        foreach (var m in overflow)
        {
            // Reached when live matches share a table above the new count. alreadyUsed counted
            // tables, while overflow counts matches.
            if (freeSlots.Count == 0)
                return (null, TournamentServiceError.TablesCountBelowActive);
            var newTable = freeSlots.Dequeue();
            m.TableNumber = newTable;
            relocations.Add((m.Id, newTable));
        }

        // The repository receives the new count together with the list of (match id, new table)
        // pairs.
        var updated = await _tournamentRepository.SetTablesCountAsync(tournamentId, tablesCount, relocations, ct);

        // Moved matches are announced as called so their players learn the new table. Each of
        // those calls also runs the data-changed fan-out, so the explicit signal below only runs
        // when nothing moved.
        if (overflow.Count > 0)
        {
            foreach (var m in overflow)
                NotifyMatchCalled(tournament, m);
        }
        else
        {
            NotifyDataChanged(tournamentId, TournamentChange.MatchCall);
        }

        var fresh = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: ct) ?? updated;
        return (fresh, null);
    }

    /// <summary>
    /// Sets the set-win target for one stage of the tournament's format while it is running.
    /// </summary>
    public async Task<(TournamentModel? Tournament, TournamentServiceError? Error)> SetStageSetsAsync(
        int tournamentId, int requesterId, bool isOrganizer, TournamentStage stage, byte setsToWin, CancellationToken ct = default)
    {
        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: ct);
        if (tournament == null)
            return (null, TournamentServiceError.TournamentNotFound);

        if (!isOrganizer && tournament.OrganizerId != requesterId)
            return (null, TournamentServiceError.Forbidden);

        if (tournament.Status != TournamentStatus.Active)
            return (null, TournamentServiceError.TournamentNotActive);

        // Example: 0 and 6 are refused, while 1 through 5 are accepted.
        if (setsToWin is < MinSetsToWin or > MaxSetsToWin)
            return (null, TournamentServiceError.SetsOutOfRange);

        // Only a stage the format actually runs can carry a set-win goal.
        if (!StageExistsInFormat(tournament, stage))
            return (null, TournamentServiceError.StageNotInFormat);

        var updated = await _tournamentRepository.SetStageSetsAsync(tournamentId, stage, setsToWin, ct);
        if (updated == null)
            return (null, TournamentServiceError.TournamentNotFound);

        NotifyDataChanged(tournamentId, TournamentChange.Settings);
        var fresh = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: ct) ?? updated;
        return (fresh, null);
    }

    /// <summary>
    /// Whether the tournament's format runs the stage. The format comes from the schema
    /// when there is one, otherwise from the tournament type.
    /// </summary>
    private static bool StageExistsInFormat(TournamentModel tournament, TournamentStage stage)
    {
        // The schema type takes precedence. The tournament type is used only when the schema
        // yields no flags, and with neither available the stage is rejected.
        var flags = TournamentFormatCatalog.GetFlags(tournament.Schema?.Type)
                    ?? (tournament.TournamentType is { } type ? TournamentFormatCatalog.GetFlags(TournamentFormatCatalog.FromTournamentType(type)) : null);
        if (flags is not { } format)
            return false;
        // Bracket applies to formats with groups (their knockout part) or with a bracket. Single
        // applies only when neither flag is set, and any other stage value is false.
        return stage switch
        {
            TournamentStage.Groups => format.Groups,
            TournamentStage.Bracket => format.Groups || format.Bracket,
            TournamentStage.Single => !format.Groups && !format.Bracket,
            _ => false
        };
    }

    /// <summary>
    /// Called, Active and InProgress hold a table. Scheduled, Completed and Walkover do not.
    /// </summary>
    private static bool IsLiveOnTable(TournamentMatchStatus status) =>
        status is TournamentMatchStatus.Called or TournamentMatchStatus.Active or TournamentMatchStatus.InProgress;

    private static bool IsTableWithinCapacity(TournamentModel tournament, byte tableNumber)
    {
        if (tableNumber < 1) return false;
        // A missing or zero table count means no upper limit, only the lower bound of 1.
        if (tournament.TablesCount is null || tournament.TablesCount == 0) return true;
        return tableNumber <= tournament.TablesCount.Value;
    }

    private static bool IsTableOccupied(IEnumerable<TournamentMatchModel> matches, byte tableNumber)
        => matches.Any(m => m.TableNumber == tableNumber && IsLiveOnTable(m.Status));

    /// <summary>
    /// True when either player of this match is in another match that is live on a table.
    /// </summary>
    private static bool AreParticipantsBusy(IEnumerable<TournamentMatchModel> matches, TournamentMatchModel match)
    {
        // The participant row ids of this match are collected, and an empty side is skipped. A
        // match with both sides empty is never busy.
        var sides = new[] { match.Participant1Id, match.Participant2Id }
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .ToHashSet();
        if (sides.Count == 0) return false;

        // A match counts as busy only when its player sits in another live match; scheduled or
        // finished matches are ignored.
        return matches.Any(m => IsLiveOnTable(m.Status)
                                 && ((m.Participant1Id.HasValue && sides.Contains(m.Participant1Id.Value))
                                     || (m.Participant2Id.HasValue && sides.Contains(m.Participant2Id.Value))));
    }

    /// <summary>
    /// Fire-and-forget alert to both players that their match was called to a table,
    /// followed by the data-changed fan-out.
    /// </summary>
    private void NotifyMatchCalled(TournamentModel tournament, TournamentMatchModel match)
    {
        // Each player is told the other's name: first the custom name, then the name, then an
        // empty string.
        var opponentNameP1 = match.Participant2?.Player?.CustomName ?? match.Participant2?.Player?.Name ?? string.Empty;
        var opponentNameP2 = match.Participant1?.Player?.CustomName ?? match.Participant1?.Player?.Name ?? string.Empty;
        // A match without a table reports table 0.
        var tableNumber = match.TableNumber.GetValueOrDefault();
        // Each player is told whether their opponent plays the weak hand, so each opponent's flag
        // goes to the other side.
        var p2Weak = match.Participant2?.HandType == HandType.Weak;
        var p1Weak = match.Participant1?.HandType == HandType.Weak;

        if (match.Participant1 != null)
            FireAndForget(
                DispatchMatchCalledAsync(tournament.Id, match.Id, match.Participant1.PlayerId, tableNumber, opponentNameP1, p2Weak),
                "send match-call notification to player {PlayerId} for tournament {TournamentId}",
                match.Participant1.PlayerId, tournament.Id);

        if (match.Participant2 != null)
            FireAndForget(
                DispatchMatchCalledAsync(tournament.Id, match.Id, match.Participant2.PlayerId, tableNumber, opponentNameP2, p1Weak),
                "send match-call notification to player {PlayerId} for tournament {TournamentId}",
                match.Participant2.PlayerId, tournament.Id);

        // Sent even when both sides are null, so clients still refresh.
        NotifyDataChanged(tournament.Id, TournamentChange.MatchCall);
    }

    /// <summary>
    /// Sends the match-call notification through every notification service.
    /// </summary>
    private Task DispatchMatchCalledAsync(int tournamentId, int matchId, int playerId, byte tableNumber, string opponentName, bool opponentPlaysWeakHand) =>
        Task.WhenAll(_notificationServices.Select(service => service.NotifyMatchCalledAsync(tournamentId, matchId, playerId, tableNumber, opponentName, opponentPlaysWeakHand, CancellationToken.None)));

    /// <summary>
    /// Logs a failed fire-and-forget task without letting the failure propagate to the caller.
    /// </summary>
    private void FireAndForget(Task task, string failureFormat, params object[] failureArgs) =>
        task.ContinueWith(
            t => _logger.LogWarning(t.Exception, "Failed to " + failureFormat, failureArgs),
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

    /// <summary>
    /// Fire-and-forget data-changed fan-out: bumps the tournament version, then signals the
    /// refresh debouncer for every active participant and the organizer.
    /// </summary>
    private void NotifyDataChanged(int tournamentId, TournamentChange change)
    {
        // The version is bumped first, then recipients are collected and the debouncer is
        // signalled. A failure at any step skips the remaining steps and is logged as a warning.
        _ = Task.Run(async () =>
        {
            try
            {
                await _tournamentRepository.BumpVersionAsync(tournamentId, CancellationToken.None);

                var participants = await _tournamentRepository.GetActiveParticipantsAsync(tournamentId, CancellationToken.None);
                var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: CancellationToken.None);
                var recipients = participants.Select(p => p.PlayerId).ToList();
                // The organizer is appended even when also a participant, so the list can hold the
                // same id twice.
                if (tournament != null) recipients.Add(tournament.OrganizerId);
                _refreshDebouncer.Signal(tournamentId, recipients, change);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to fan out data-changed refresh for tournament {TournamentId}", tournamentId);
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Declares a walkover for any match not yet decided. winnerId is a participant row id,
    /// compared with Participant1Id and Participant2Id. Walkovers never create rated games:
    /// ConfirmMatchWithRatingAsync and RegisterTournamentGamesAsync both skip them.
    /// </summary>
    public async Task<(TournamentMatchModel? Match, TournamentServiceError? Error)> RecordWalkoverAsync(
        int tournamentId, int matchId, int winnerId, int requesterId, CancellationToken ct = default)
    {
        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: ct);
        if (tournament == null)
            return (null, TournamentServiceError.TournamentNotFound);

        var match = await _tournamentRepository.GetMatchAsync(matchId, ct);
        if (match == null || match.TournamentId != tournamentId)
            return (null, TournamentServiceError.MatchNotFound);

        if (match.Status == TournamentMatchStatus.Completed || match.Status == TournamentMatchStatus.Walkover)
            return (null, TournamentServiceError.MatchAlreadyCompleted);

        // An empty side never equals winnerId, so a match with one side filled accepts only that
        // side as the winner.
        if (winnerId != match.Participant1Id && winnerId != match.Participant2Id)
            return (null, TournamentServiceError.NotParticipant);

        // A submitted score still waiting for confirmation is dropped: the walkover is now the outcome.
        if (match.Status == TournamentMatchStatus.InProgress)
        {
            match.Score1 = null;
            match.Score2 = null;
            match.SubmittedById = null;
            match.SubmitDate = null;
        }

        match.IsWalkover = true;
        match.WalkoverWinnerId = winnerId;
        match.Status = TournamentMatchStatus.Walkover;
        match.ConfirmedById = requesterId;
        match.ConfirmDate = _timeProvider.GetUtcNow().UtcDateTime;

        // Here the match is saved before the advances, whereas the score paths advance first and
        // save afterwards.
        match = await _tournamentRepository.UpdateMatchAsync(match, ct);
        await _bracketProgression.AdvanceWinnerAsync(match, ct);
        await _bracketProgression.AdvanceLoserAsync(match, ct);
        await TryBuildSecondStageAsync(tournamentId, ct);
        // The walkover match's table, if it has one, is offered to the next match as well.
        await TryCallNextMatchAsync(tournament, match.TableNumber, ct);
        NotifyDataChanged(tournamentId, TournamentChange.Score);
        return (match, null);
    }

    /// <summary>
    /// Corrects the score of a completed, unrated match and reports how far the change reaches. If
    /// the winner is unchanged, the method saves and returns NoDownstreamEffect. A changed winner
    /// in a group round only shifts standings; in any other round, the winner and loser chains are
    /// re-advanced.
    /// </summary>
    public async Task<(TournamentMatchModel? Match, ScoreEditImpact Impact, TournamentServiceError? Error)> EditMatchScoreAsync(
        int tournamentId, int matchId, int requesterId, bool isOrganizer, decimal score1, decimal score2,
        CancellationToken ct = default)
    {
        var match = await _tournamentRepository.GetMatchAsync(matchId, ct);
        if (match == null || match.TournamentId != tournamentId)
            return (null, ScoreEditImpact.NoDownstreamEffect, TournamentServiceError.MatchNotFound);

        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: ct);
        if (tournament == null)
            return (null, ScoreEditImpact.NoDownstreamEffect, TournamentServiceError.TournamentNotFound);

        if (!isOrganizer && tournament.OrganizerId != requesterId)
            return (null, ScoreEditImpact.NoDownstreamEffect, TournamentServiceError.Forbidden);

        if (tournament.Status != TournamentStatus.Active)
            return (null, ScoreEditImpact.NoDownstreamEffect, TournamentServiceError.TournamentNotActive);

        if (match.Status != TournamentMatchStatus.Completed)
            return (null, ScoreEditImpact.NoDownstreamEffect, TournamentServiceError.MatchNotCompleted);

        if (match.Participant1Id == null || match.Participant2Id == null)
            return (null, ScoreEditImpact.NoDownstreamEffect, TournamentServiceError.MatchNotCompleted);

        // A match already written into the rating has a game linked to it; its score can no
        // longer be edited here.
        if (match.GameId != null)
            return (null, ScoreEditImpact.NoDownstreamEffect, TournamentServiceError.MatchScoreLocked);

        // Ties are refused because the winner must follow from the score.
        if (score1 == score2)
            return (null, ScoreEditImpact.NoDownstreamEffect, TournamentServiceError.MatchScoreTieNotAllowed);

        // The winner is resolved before and after the score is overwritten; comparing the two
        // picks the branch below.
        var oldWinnerId = BracketProgression.ResolveWinnerParticipantId(match);

        var now = _timeProvider.GetUtcNow().UtcDateTime;
        match.Score1 = score1;
        match.Score2 = score2;
        match.SubmittedById = requesterId;
        match.SubmitDate = now;
        match.ConfirmedById = requesterId;
        match.ConfirmDate = now;

        var newWinnerId = BracketProgression.ResolveWinnerParticipantId(match);

        match = await _tournamentRepository.UpdateMatchAsync(match, ct);

        if (oldWinnerId == newWinnerId)
        {
            NotifyDataChanged(tournamentId, TournamentChange.Score);
            return (match, ScoreEditImpact.NoDownstreamEffect, null);
        }

        var allMatches = await _tournamentRepository.GetMatchesAsync(tournamentId, ct);
        // Each loser is the other side of the same match for the old and the new winner.
        var oldLoserId = BracketProgression.OtherSide(match, oldWinnerId);
        var newLoserId = BracketProgression.OtherSide(match, newWinnerId);

        // Group-round winners advance nowhere; only the standings change. The impact reports
        // whether a knockout stage already exists.
        var formatFlags = TournamentFormatCatalog.GetFlags(tournament.Schema?.Type);
        // Here the flags come from the schema type only, not the tournament type.
        if (formatFlags is { Groups: true } && GroupRoundCoding.IsGroupRound(match.Round))
        {
            var knockoutExists = allMatches.Any(m => !GroupRoundCoding.IsGroupRound(m.Round));
            NotifyDataChanged(tournamentId, TournamentChange.Score);
            return (match, knockoutExists ? ScoreEditImpact.WinnerChangesCompletedDownstream : ScoreEditImpact.NoDownstreamEffect, null);
        }

        // Each chain starts at this match's next-match link for its side and swaps the old
        // participant for the new one. It returns the blocked and refilled flags read below.
        var winnerChain = await _bracketProgression.ReadvanceChainAsync(match.NextMatchId, match.NextMatchSlot, oldWinnerId, newWinnerId, allMatches, ct);
        var loserChain = await _bracketProgression.ReadvanceChainAsync(match.LoserNextMatchId, match.LoserNextMatchSlot, oldLoserId, newLoserId, allMatches, ct);

        NotifyDataChanged(tournamentId, TournamentChange.Score);
        // Blocked takes precedence over refilled. For example, a refilled winner chain with a
        // blocked loser chain gives WinnerChangesCompletedDownstream, two refilled chains give
        // KnockoutChainUpdated, and neither gives NoDownstreamEffect.
        var impact = winnerChain.blocked || loserChain.blocked
            ? ScoreEditImpact.WinnerChangesCompletedDownstream
            : winnerChain.refilled || loserChain.refilled
                ? ScoreEditImpact.KnockoutChainUpdated
                : ScoreEditImpact.NoDownstreamEffect;
        return (match, impact, null);
    }

    /// <summary>
    /// Calculates and saves ratings for a confirmed match. Skipped for walkovers and when players are missing.
    /// </summary>
    private async Task ConfirmMatchWithRatingAsync(TournamentMatchModel match, long? telegramChatId, CancellationToken ct)
    {
        // Rating failures are logged and swallowed, so the match still completes with GameId null.
        // A null GameId also keeps EditMatchScoreAsync able to change the score.
        if (match.IsWalkover || match.Participant1 == null || match.Participant2 == null)
            return;

        try
        {
            var hand1 = await _database.GetOrCreatePlayerHandAsync(
                match.Participant1.PlayerId, match.Participant1.HandType, ct);
            var hand2 = await _database.GetOrCreatePlayerHandAsync(
                match.Participant2.PlayerId, match.Participant2.HandType, ct);

            var game = await _ratingCalculator.ConfirmTournamentMatchAsync(match, hand1, hand2, telegramChatId);
            // Only the model is changed here; the caller's UpdateMatchAsync writes the game id.
            match.GameId = game.Id;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to calculate rating for match {MatchId}", match.Id);
        }
    }

    /// <summary>
    /// Tries to build the second-stage play-offs after a result; notifies clients when new
    /// matches were generated. Failures are logged.
    /// </summary>
    private async Task TryBuildSecondStageAsync(int tournamentId, CancellationToken ct)
    {
        try
        {
            // Called after every decided result. An empty list means nothing new was built and no
            // extra signal is sent.
            var generated = await _tournamentRepository.BuildSecondStageAsync(tournamentId, ct);
            if (generated.Count > 0)
                NotifyDataChanged(tournamentId, TournamentChange.Score);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to build the second stage for tournament {TournamentId}", tournamentId);
        }
    }

    /// <summary>
    /// Auto-calls the next ready scheduled match onto a freed table (one-day format with
    /// auto-call on). When nothing can be called yet but matches are still open, the
    /// organizer is alerted that the table is free.
    /// </summary>
    private async Task TryCallNextMatchAsync(TournamentModel tournament, byte? freedTable, CancellationToken ct)
    {
        // Matches are never auto-called in multi-day formats, with auto-call off, or when the
        // finished match had no table.
        if (freedTable is null || !tournament.IsOneDayFormat || !tournament.AutoCallEnabled)
            return;

        try
        {
            var next = await _tournamentRepository.GetNextMatchToCallAsync(tournament.Id, ct);
            if (next == null)
            {
                var allMatches = await _tournamentRepository.GetMatchesAsync(tournament.Id, ct);
                // Example: if no match is ready but one still waits for an opponent, the organizer
                // gets a table-free alert. When nothing is open at all, no alert is sent.
                if (allMatches.Any(m => m.Status is TournamentMatchStatus.Scheduled or TournamentMatchStatus.Called
                    or TournamentMatchStatus.Active or TournamentMatchStatus.InProgress))
                {
                    _pushService.SendTableFreeAlertAsync(tournament.OrganizerId, tournament.Id, tournament.Name, freedTable.Value, ct);
                }
                return;
            }

            // The freed table is assigned directly, and CallAttempts counts this automatic call
            // like a manual one.
            next.TableNumber = freedTable.Value;
            next.CalledAt = _timeProvider.GetUtcNow().UtcDateTime;
            next.Status = TournamentMatchStatus.Called;
            next.CallAttempts++;
            await _tournamentRepository.UpdateMatchAsync(next, ct);
            NotifyMatchCalled(tournament, next);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to auto-call next match onto freed table {Table} in tournament {TournamentId}", freedTable, tournament.Id);
        }
    }

    /// <summary>
    /// Posts the registration announcement once to the linked chat. It stores the message id and
    /// chat id, which the refresh and the start and cancel edits rely on. Errors never reach the
    /// caller.
    /// </summary>
    private async Task AnnounceRegistrationOpenedAsync(int tournamentId, CancellationToken ct)
    {
        try
        {
            var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, true, cancellationToken: ct);
            if (tournament == null || tournament.ChatId == null) return;
            // An existing post is kept, so a repeated call does not post again.
            if (tournament.AnnouncementMessageId != null) return;
            // A chat already marked inaccessible is skipped without trying to send.
            if (tournament.Chat is not { IsInaccessible: false } chat) return;

            var culture = CultureInfoHelper.GetCultureInfo(chat.LanguageCode);
            var text = BuildAnnouncementText(tournament, culture);
            var keyboard = BuildAnnouncementKeyboard(tournament.Id, culture);

            // The message goes to the chat's default topic, or the main thread when there is none.
            var sent = await _botClient.SendMessage(
                chatId: chat.TelegramChatId,
                messageThreadId: chat.DefaultTopicId,
                text: text,
                parseMode: Telegram.Bot.Types.Enums.ParseMode.Html,
                linkPreviewOptions: Telegram.Bot.Types.LinkPreviewOptions.Disabled,
                replyMarkup: keyboard,
                cancellationToken: ct);

            await _tournamentRepository.SetAnnouncementAsync(
                tournament.Id,
                sent.MessageId,
                chat.TelegramChatId,
                ct);
        }
        catch (ApiRequestException ex) when (ex.IsChatNotFound())
        {
            // A missing chat is marked inaccessible, so later posts and reports skip it.
            var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: ct);
            if (tournament?.Chat != null)
                await _chatService.SetChatInaccessibleAsync(tournament.Chat.TelegramChatId, true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to post registration announcement for tournament {TournamentId}", tournamentId);
        }
    }

    /// <summary>
    /// Edits the stored announcement with the current details and confirmed count. This runs only
    /// while registration is open, so the final text written at start or cancellation is never
    /// overwritten.
    /// </summary>
    private async Task RefreshAnnouncementAsync(int tournamentId, CancellationToken ct)
    {
        try
        {
            var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, true, cancellationToken: ct);
            if (tournament == null) return;
            if (tournament.AnnouncementMessageId == null || tournament.AnnouncementChatId == null) return;
            if (tournament.Status != TournamentStatus.Registration) return;

            // Chat may be null here, in which case the culture helper receives a null language
            // code.
            var culture = CultureInfoHelper.GetCultureInfo(tournament.Chat?.LanguageCode);
            var text = BuildAnnouncementText(tournament, culture);
            var keyboard = BuildAnnouncementKeyboard(tournament.Id, culture);

            await _botClient.SafeEditMessageText(
                _logger,
                chatId: tournament.AnnouncementChatId.Value,
                messageId: tournament.AnnouncementMessageId.Value,
                text: text,
                parseMode: Telegram.Bot.Types.Enums.ParseMode.Html,
                linkPreviewOptions: Telegram.Bot.Types.LinkPreviewOptions.Disabled,
                replyMarkup: keyboard,
                cancellationToken: ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to refresh registration announcement for tournament {TournamentId}", tournamentId);
        }
    }

    /// <summary>
    /// Best-effort removal of the registration announcement from the chat; the stored
    /// reference is cleared once the message was removed.
    /// </summary>
    private async Task DeleteAnnouncementAsync(TournamentModel tournament, CancellationToken ct)
    {
        if (tournament.AnnouncementMessageId == null || tournament.AnnouncementChatId == null) return;
        if (await _botClient.TryRemoveMessage(_logger, tournament.AnnouncementChatId.Value,
                tournament.AnnouncementMessageId.Value, ct))
        {
            // The stored reference is cleared only when the removal succeeded, so a failed removal
            // keeps it.
            await _tournamentRepository.SetAnnouncementAsync(tournament.Id, null, null, ct);
        }
    }

    /// <summary>
    /// Replaces the announcement text with a started header and drops the register button by
    /// passing a null reply markup.
    /// </summary>
    private async Task EditAnnouncementForStartAsync(TournamentModel tournament, CancellationToken ct)
    {
        if (tournament.AnnouncementMessageId == null || tournament.AnnouncementChatId == null) return;
        try
        {
            var culture = CultureInfoHelper.GetCultureInfo(tournament.Chat?.LanguageCode);
            var translation = Helper.GetTranslation(culture);
            var text = BuildAnnouncementText(
                tournament, culture,
                registrationOpen: false,
                header: translation.Tournament_Announcement_Started);

            await _botClient.SafeEditMessageText(
                _logger,
                chatId: tournament.AnnouncementChatId.Value,
                messageId: tournament.AnnouncementMessageId.Value,
                text: text,
                parseMode: Telegram.Bot.Types.Enums.ParseMode.Html,
                linkPreviewOptions: Telegram.Bot.Types.LinkPreviewOptions.Disabled,
                replyMarkup: null,
                cancellationToken: ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to update announcement on start for tournament {TournamentId}", tournament.Id);
        }
    }

    private async Task EditAnnouncementForCancellationAsync(TournamentModel tournament, CancellationToken ct)
    {
        if (tournament.AnnouncementMessageId == null || tournament.AnnouncementChatId == null) return;
        try
        {
            var culture = CultureInfoHelper.GetCultureInfo(tournament.Chat?.LanguageCode);
            // The cancelled line goes before the usual body. The name is HTML-encoded because the
            // message is sent in HTML mode.
            var prefix = string.Format(Helper.GetTranslation(culture).Tournament_Announcement_Cancelled, WebUtility.HtmlEncode(tournament.Name));
            var text = prefix + "\n" + BuildAnnouncementText(tournament, culture, registrationOpen: false);

            await _botClient.SafeEditMessageText(
                _logger,
                chatId: tournament.AnnouncementChatId.Value,
                messageId: tournament.AnnouncementMessageId.Value,
                text: text,
                parseMode: Telegram.Bot.Types.Enums.ParseMode.Html,
                linkPreviewOptions: Telegram.Bot.Types.LinkPreviewOptions.Disabled,
                replyMarkup: null,
                cancellationToken: ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to mark announcement cancelled for tournament {TournamentId}", tournament.Id);
        }
    }

    /// <summary>
    /// Compares two times truncated to whole seconds: 10:00:00.2 and 10:00:00.9 are equal, while
    /// 10:00:00.9 and 10:00:01.0 are not. Two nulls count as equal, and one null does not. Only
    /// ticks are compared, not DateTimeKind.
    /// </summary>
    private static bool SameInstantToSecond(DateTime? a, DateTime? b)
    {
        if (a == null) return b == null;
        if (b == null) return false;
        return a.Value.Ticks / TimeSpan.TicksPerSecond == b.Value.Ticks / TimeSpan.TicksPerSecond;
    }

    /// <summary>
    /// Counts confirmed, not-removed participants.
    /// </summary>
    private static int ConfirmedParticipantCount(TournamentModel tournament) =>
        tournament.Participants.Count(p => p.RemovedAt is null && p.Confirmed);

    /// <summary>
    /// Builds the HTML body shared by the post and its edits: header, optional description, info
    /// lines, participant count, optional format note and page link. The lines are joined by
    /// newlines, with blank lines between sections.
    /// </summary>
    private string BuildAnnouncementText(TournamentModel tournament, CultureInfo culture, bool registrationOpen = true, string? header = null)
    {
        var translation = Helper.GetTranslation(culture);
        var registered = ConfirmedParticipantCount(tournament);
        // Example: 5 confirmed with a maximum of 12 shows "5/12", and with no maximum shows "5".
        // Unconfirmed invites are not counted.
        var participantsLine = tournament.MaxParticipants.HasValue
            ? $"{registered}/{tournament.MaxParticipants.Value}"
            : registered.ToString();

        // A custom header, such as the started one, replaces the default and still receives the
        // encoded name as its format argument.
        var lines = new List<string>
        {
            string.Format(header ?? translation.Tournament_Announcement_Header, WebUtility.HtmlEncode(tournament.Name))
        };

        if (!string.IsNullOrWhiteSpace(tournament.Description))
        {
            lines.Add(string.Empty);
            // User text is HTML-encoded because the message uses HTML parse mode.
            lines.Add(WebUtility.HtmlEncode(tournament.Description!));
        }

        lines.Add(string.Empty);

        if (tournament.TournamentType is { } formatType)
            lines.Add($"<b>{translation.Tournament_Info_Type}:</b> {TournamentTypeName(formatType, translation)}");
        if (tournament.StartDate is not null)
            lines.Add($"<b>{translation.Tournament_Info_Start}:</b> {TournamentTimeFormatter.FormatStart(tournament)}");
        if (!string.IsNullOrWhiteSpace(tournament.Place))
            lines.Add($"<b>{translation.Tournament_Info_Place}:</b> {WebUtility.HtmlEncode(tournament.Place)}");
        if (!string.IsNullOrWhiteSpace(tournament.EntryFeeNote))
            lines.Add($"<b>{translation.Tournament_Info_Fee}:</b> {WebUtility.HtmlEncode(tournament.EntryFeeNote)}");
        lines.Add(string.Format(translation.Tournament_Announcement_Participants, participantsLine));

        // The format note appears only while registration is open; the start and cancel edits pass
        // false.
        if (registrationOpen)
        {
            lines.Add(string.Empty);
            lines.Add(translation.Tournament_Announcement_Format_Note);
        }

        lines.Add(string.Empty);
        lines.Add(string.Format(translation.Tournament_Announcement_Link, TournamentPageUrl(tournament.Id)));

        return string.Join("\n", lines);
    }

    private InlineKeyboardMarkup BuildAnnouncementKeyboard(int tournamentId, CultureInfo culture)
    {
        var translation = Helper.GetTranslation(culture);
        // The callback data is a fixed prefix followed by the id, for example
        // TournamentRegister_42 for tournament 42.
        var button = new InlineKeyboardButton(translation.Tournament_Announcement_Button_Register)
        {
            CallbackData = $"TournamentRegister_{tournamentId}"
        };
        return new InlineKeyboardMarkup(button);
    }

    /// <summary>
    /// Trailing slashes on the configured base are trimmed, so a base with or without a final "/"
    /// gives the same URL.
    /// </summary>
    private string TournamentPageUrl(int tournamentId) =>
        $"{_botSettings.Configuration.WebAppUrl.TrimEnd('/')}/tournaments/{tournamentId}";

    /// <summary>
    /// Types without a mapping fall back to the enum member name.
    /// </summary>
    internal static string TournamentTypeName(Types.TournamentType type, TranslationBase translation) => type switch
    {
        Types.TournamentType.RoundRobin           => translation.Tournament_Type_RoundRobin,
        Types.TournamentType.SingleElimination    => translation.Tournament_Type_SingleElimination,
        Types.TournamentType.Mixed                => translation.Tournament_Type_Mixed,
        Types.TournamentType.League               => translation.Tournament_Type_League,
        Types.TournamentType.DoubleRoundRobin     => translation.Tournament_Type_DoubleRoundRobin,
        Types.TournamentType.ConsolationShort     => translation.Tournament_Type_ConsolationShort,
        Types.TournamentType.ConsolationLong      => translation.Tournament_Type_ConsolationLong,
        Types.TournamentType.ConsolationMixed     => translation.Tournament_Type_ConsolationMixed,
        _                                         => type.ToString()
    };

    private async Task RunCompletionFanOutAsync(TournamentModel tournament, IDictionary<int, TournamentStandingEntry> standingsByPlayer)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        // The cast requires the container to resolve ITournamentService to this class. The new
        // instance's dependencies come from the scope created above and are disposed with it.
        var service = (TournamentService)scope.ServiceProvider.GetRequiredService<ITournamentService>();
        await service.CompleteTournamentNotificationsAsync(tournament, standingsByPlayer, CancellationToken.None);
    }

    internal async Task CompleteTournamentNotificationsAsync(TournamentModel tournament, IDictionary<int, TournamentStandingEntry> standingsByPlayer, CancellationToken ct)
    {
        // One-day formats create their rated games only now. Other formats already created a game
        // for each confirmed match and simply load them.
        var games = tournament.IsOneDayFormat
            ? await RegisterTournamentGamesAsync(tournament, ct)
            : await _gameRepository.GetTournamentGamesAsync(tournament.Id);

        // Games are gathered first, because the report and the private summaries list them and
        // each push carries a net rating change computed from them.
        await SendTournamentCompletionReportAsync(tournament, standingsByPlayer, games, ct);

        try
        {
            // Each block is wrapped on its own, so a failure in the private messages does not stop
            // the pushes.
            SendCompletionPmSummaries(tournament, standingsByPlayer, games, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to send tournament completion PM summaries for tournament {TournamentId}", tournament.Id);
        }

        try
        {
            foreach (var participant in tournament.Participants.Where(p => p.RemovedAt is null))
            {
                // A player without a standings entry gets place 0.
                var place = standingsByPlayer.TryGetValue(participant.PlayerId, out var s) ? s.Place : 0;
                var netDelta = NetRatingDelta(games, participant.PlayerId);
                _pushService.SendTournamentFinishedNotificationAsync(participant.PlayerId, tournament.Id, tournament.Name, place, netDelta, ct);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to send tournament finished push for tournament {TournamentId}", tournament.Id);
        }
    }

    /// <summary>
    /// Sums a player's rating deltas over the games, taking the delta of whichever side they
    /// played. Example: +12 and -5 give +7, and games without the player add 0.
    /// </summary>
    private static int NetRatingDelta(IEnumerable<GameModel> games, int playerId) =>
        games.Sum(g => g.PlayerHand1?.PlayerId == playerId ? g.RatingDelta1
                     : g.PlayerHand2?.PlayerId == playerId ? g.RatingDelta2
                     : 0);

    /// <summary>
    /// Creates rated games for completed matches that have no game yet. Walkovers and matches
    /// missing a side or a score are left out. Each match is tried on its own, so a failure is
    /// logged and the rest continue. Only games created in this run are returned.
    /// </summary>
    private async Task<List<GameModel>> RegisterTournamentGamesAsync(TournamentModel tournament, CancellationToken ct)
    {
        var registered = new List<GameModel>();
        try
        {
            var pendingMatches = (await _tournamentRepository.GetMatchesAsync(tournament.Id, ct))
                .Where(m => m.Status is TournamentMatchStatus.Completed or TournamentMatchStatus.Walkover
                    && m.GameId is null
                    && !m.IsWalkover
                    && m.Participant1 != null
                    && m.Participant2 != null)
                .ToList();

            foreach (var match in pendingMatches)
            {
                if (match.Score1 == null || match.Score2 == null) continue;
                try
                {
                    var hand1 = await _database.GetOrCreatePlayerHandAsync(
                        match.Participant1!.PlayerId, match.Participant1.HandType, ct);
                    var hand2 = await _database.GetOrCreatePlayerHandAsync(
                        match.Participant2!.PlayerId, match.Participant2.HandType, ct);
                    var game = await _ratingCalculator.ConfirmTournamentMatchAsync(
                        match, hand1, hand2, tournament.Chat?.TelegramChatId);
                    // Each match is saved with its game id right away, so a later run skips it.
                    match.GameId = game.Id;
                    await _tournamentRepository.UpdateMatchAsync(match, ct);
                    registered.Add(game);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to register game for tournament match {MatchId}", match.Id);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to register tournament games for tournament {TournamentId}", tournament.Id);
        }

        return registered;
    }

    /// <summary>
    /// Reports the end of the tournament in the linked chat. It removes the announcement, posts a
    /// summary with the game count and the top three, then lists the games. A missing chat is
    /// marked inaccessible after the try block.
    /// </summary>
    private async Task SendTournamentCompletionReportAsync(TournamentModel tournament, IDictionary<int, TournamentStandingEntry> standingsByPlayer, List<GameModel> games, CancellationToken ct)
    {
        var chatNotFound = false;
        try
        {
            if (tournament.ChatId == null || tournament.Chat == null || tournament.Chat.IsInaccessible)
                return;

            var chatLanguage = tournament.Chat.LanguageCode;
            var culture = CultureInfoHelper.GetCultureInfo(chatLanguage);
            var translation = Helper.GetTranslation(culture);

            // The announcement is removed before the report is posted.
            await DeleteAnnouncementAsync(tournament, ct);

            var tournamentLink = $"<a href=\"{TournamentPageUrl(tournament.Id)}\">{WebUtility.HtmlEncode(tournament.Name)}</a>";
            var reportLines = new List<string>
            {
                string.Format(translation.Tournament_Completed_Header, tournamentLink),
                string.Empty,
                string.Format(translation.Tournament_Completed_Games, games.Count)
            };

            // Takes up to three entries with the lowest place values. Fewer standings give a
            // shorter list, and none omits the section.
            var top = standingsByPlayer.Values.OrderBy(s => s.Place).Take(3).ToList();
            if (top.Count > 0)
            {
                reportLines.Add(string.Empty);
                reportLines.Add(translation.Tournament_Completed_Standings);
                foreach (var s in top)
                {
                    // Places beyond third get no medal.
                    var medal = s.Place switch { 1 => "🥇", 2 => "🥈", 3 => "🥉", _ => string.Empty };
                    reportLines.Add($"{medal} {s.Place}. {WebUtility.HtmlEncode(s.PlayerName)} ({s.Wins}-{s.Losses})");
                }
            }

            await _botClient.SendMessage(
                chatId: tournament.Chat.TelegramChatId,
                messageThreadId: tournament.Chat.DefaultTopicId,
                text: string.Join("\n", reportLines),
                parseMode: Telegram.Bot.Types.Enums.ParseMode.Html,
                cancellationToken: ct);

            await PublishTournamentGamesAsync(tournament, games, chatLanguage, ct);
        }
        catch (ApiRequestException ex) when (ex.IsChatNotFound())
        {
            // Only a flag is set here; marking the chat inaccessible happens after the try block.
            chatNotFound = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to send tournament completion report for tournament {TournamentId}", tournament.Id);
        }

        if (chatNotFound && tournament.Chat != null)
            await _chatService.SetChatInaccessibleAsync(tournament.Chat.TelegramChatId, true);
    }

    private async Task PublishTournamentGamesAsync(TournamentModel tournament, List<GameModel> games, string chatLanguage, CancellationToken ct)
    {
        if (games.Count == 0 || tournament.Chat == null) return;

        // Example: 23 games with MaxGamesPerMessage 10 are sent as three messages of 10, 10 and 3,
        // and only the first carries the header. The setting must be positive for the loop to
        // advance.
        var chunkSize = _botSettings.Configuration.MaxGamesPerMessage;
        for (var offset = 0; offset < games.Count; offset += chunkSize)
        {
            var chunk = games.GetRange(offset, Math.Min(chunkSize, games.Count - offset));
            var html = _messageGenerator.Confirmation(
                chunk, chatLanguage, out var inline,
                noHeader: offset > 0,
                recipient: null);

            await _botClient.SendMessage(
                chatId: tournament.Chat.TelegramChatId,
                messageThreadId: tournament.Chat.DefaultTopicId,
                text: html,
                parseMode: Telegram.Bot.Types.Enums.ParseMode.Html,
                linkPreviewOptions: Telegram.Bot.Types.LinkPreviewOptions.Disabled,
                cancellationToken: ct);
        }
    }

    private void SendCompletionPmSummaries(TournamentModel tournament, IDictionary<int, TournamentStandingEntry> standingsByPlayer, List<GameModel> games, CancellationToken ct)
    {
        // Games missing either hand are left out, because the lookups below read both hands
        // without checks.
        var resolvedGames = games
            .Where(g => g.PlayerHand1 is not null && g.PlayerHand2 is not null)
            .ToList();

        // The hands are made distinct by hand id, so each hand appears once in the lookups used
        // for names and short game lines.
        var allHands = resolvedGames
            .Select(g => g.PlayerHand1!)
            .Union(resolvedGames.Select(g => g.PlayerHand2!))
            .Distinct(new DataProviders.Models.Comparers.HandModelIdComparer())
            .ToList();

        foreach (var participant in tournament.Participants.Where(p => p.RemovedAt is null))
        {
            var playerGames = resolvedGames
                .Where(g => g.PlayerHand1!.PlayerId == participant.PlayerId ||
                            g.PlayerHand2!.PlayerId == participant.PlayerId)
                .ToList();
            if (playerGames.Count == 0) continue;

            // The first hand found for the player supplies the PM permission, Telegram user id and
            // culture, even when the player used more than one hand.
            var playerHand = allHands.FirstOrDefault(h => h.PlayerId == participant.PlayerId);
            if (playerHand == null || !playerHand.IsPMAllowed) continue;
            if (playerHand.TelegramUserId == null) continue;

            var culture = CultureInfoHelper.GetCultureInfo(playerHand, AldenoConfiguration.LanguageCode);
            var translation = Helper.GetTranslation(culture);
            var gameLines = string.Concat(playerGames.Select(g => _messageGenerator.NewConfirmedGameShort(g, culture, allHands)));

            // The place comes from the same standings as the pushes, with 0 for players without an
            // entry.
            var place = standingsByPlayer.TryGetValue(participant.PlayerId, out var s) ? s.Place : 0;
            var message = string.Format(translation.Tournament_Completed_PM,
                tournament.Name, TournamentPageUrl(tournament.Id), place, gameLines);

            // The summary is sent to the player's personal chat using the Telegram user id of the
            // chosen hand.
            _botClient.SafeRespondPersonalMessage(_logger, _database, playerHand.TelegramUserId.Value, message, ct);
        }
    }
}
