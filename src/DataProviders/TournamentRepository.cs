/*
 * Stores and reads tournaments, their participants and their matches through Entity Framework
 * Core. Each public method opens its own context with GetContext, does its work and disposes the
 * context before returning, so the only state kept between calls is what the base class holds.
 * Reads mostly run without tracking. Writes take one of three forms: they load tracked rows and
 * call SaveChanges, they attach stubs with only the chosen columns marked, or they issue a direct
 * ExecuteUpdate. Schedule building passes the ordered active participants to a scheduler picked by
 * SelectScheduler, and BuildSecondStageAsync adds the knockout stage only after every group match
 * is decided.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Pagination;
using ALDENO.Tournaments;
using ALDENO.Tournaments.Schedulers;
using ALDENO.Types;

namespace ALDENO.DataProviders;

/// <summary>
/// The logger factory, connection string and time provider are all passed to SqlServicesBase. The
/// _now() timestamps and the GetContext contexts used below come from that base class.
/// </summary>
internal class TournamentRepository(
    ILoggerFactory loggerFactory,
    string connectionString,
    TimeProvider timeProvider)
    : SqlServicesBase(loggerFactory, connectionString, timeProvider),
        ITournamentRepository
{
    public async Task<TournamentModel> CreateTournamentAsync(TournamentModel model, CancellationToken cancellationToken = default)
    {
        // The context is disposed when the method returns, so the model that is returned is no
        // longer tracked by anything.
        using var context = GetContext();
        model.CreatedAt = _now();
        model.UpdatedAt = _now();
        context.Tournaments.Add(model);
        // EF Core writes store-generated values back onto model during SaveChanges, so the caller
        // receives the same saved instance.
        await context.SaveChangesAsync(cancellationToken);
        return model;
    }

    public async Task<TournamentModel?> GetTournamentAsync(
        int tournamentId,
        bool includeParticipants = false,
        bool includeMatches = false,
        bool includeRounds = false,
        NetTopologySuite.Geometries.Point? searchFrom = null,
        CancellationToken cancellationToken = default)
    {
        using var context = GetContext();

        // Organizer and Chat are always loaded, whatever the flags say. They also supply the
        // location used when searchFrom is given.
        IQueryable<TournamentModel> query = context.Tournaments
            .Include(t => t.Organizer)
            .Include(t => t.Chat);

        if (includeParticipants)
        {
            // Hands and Images branch off the same Player, and each branch needs its own
            // Include/ThenInclude chain. That is why Participants is included twice.
            query = query
                .Include(t => t.Participants)
                    .ThenInclude(p => p.Player)
                    .ThenInclude(pl => pl!.Hands)
                .Include(t => t.Participants)
                    .ThenInclude(p => p.Player)
                    .ThenInclude(pl => pl!.Images);
        }

        if (includeMatches)
        {
            // Both sides of each match are loaded down to the player images. Participant1 and
            // Participant2 are separate navigations, so each needs its own chain.
            query = query
                .Include(t => t.Matches)
                    .ThenInclude(m => m.Participant1)
                    .ThenInclude(p => p!.Player)
                    .ThenInclude(pl => pl!.Images)
                .Include(t => t.Matches)
                    .ThenInclude(m => m.Participant2)
                    .ThenInclude(p => p!.Player)
                    .ThenInclude(pl => pl!.Images);
        }

        if (includeRounds)
        {
            query = query.Include(t => t.Rounds);
        }

        // With identity resolution, a player reached through both a participant and a match
        // becomes a single object per key, even though nothing is tracked.
        query = query
            .Where(t => t.Id == tournamentId)
            .AsNoTrackingWithIdentityResolution();

        // The query filters on the key, so it yields at most one row. FirstOrDefault returns null
        // when the id does not exist.
        return (await MaterializeWithDistanceAsync(query, searchFrom, cancellationToken)).FirstOrDefault();
    }

    public async Task<(List<TournamentModel> tournaments, PageInfo pageInfo)> GetTournamentsAsync(
        TournamentFilter filter,
        PageInfo pageInfo,
        NetTopologySuite.Geometries.Point? searchFrom = null,
        CancellationToken cancellationToken = default)
    {
        using var context = GetContext();

        // Participants are always included here so the list can show them. Matches are added
        // further down only when the filter asks for them.
        IQueryable<TournamentModel> query = context.Tournaments
            .Include(t => t.Organizer)
            .Include(t => t.Chat)
            .Include(t => t.Participants);

        bool hasStatus = filter.Status is not null;
        bool hasStatuses = filter.Statuses is { Count: > 0 };
        // A single Status and a Statuses list are combined with OR. For example, Status = Active
        // with Statuses = {Draft} returns both active and draft tournaments.
        if (hasStatus || hasStatuses)
        {
            // When Statuses is null, the set is empty and hasStatuses is false, so that branch of
            // the predicate can never match.
            var statusSet = filter.Statuses?.ToHashSet() ?? [];
            query = query.Where(t =>
                (hasStatus && t.Status == filter.Status!.Value) ||
                (hasStatuses && statusSet.Contains(t.Status)));
        }

        if (filter.TournamentType is not null)
        {
            query = query.Where(t => t.TournamentType == filter.TournamentType);
        }

        if (filter.ChatId is not null)
        {
            query = query.Where(t => t.ChatId == filter.ChatId);
        }

        if (filter.OrganizerId is not null)
        {
            query = query.Where(t => t.OrganizerId == filter.OrganizerId);
        }

        if (filter.ParticipantOrOrganizerId is not null)
        {
            // The value is copied into a local int so that the expression tree captures a plain
            // parameter.
            int meId = filter.ParticipantOrOrganizerId.Value;
            // A tournament matches when the player organizes it or is registered in it and not
            // removed. Soft-removed registrations do not count.
            query = query.Where(t =>
                t.OrganizerId == meId ||
                t.Participants.Any(p => p.PlayerId == meId && p.RemovedAt == null));
        }

        if (filter.ExcludeDraftsNotOwnedBy is not null)
        {
            // Drafts stay visible only to the given organizer id. Every non-draft tournament
            // passes this filter.
            query = query.Where(t => t.Status != TournamentStatus.Draft
                                     || t.OrganizerId == filter.ExcludeDraftsNotOwnedBy.Value);
        }

        if (filter.HideExpiredRegistrations)
        {
            // The comparison uses the start of today rather than the current instant. For example,
            // at 15:00 a Registration tournament starting at 09:00 the same day is still listed,
            // while one that started yesterday is hidden. A null StartDate is always kept.
            DateTime today = _now().Date;
            query = query.Where(t =>
                t.Status != TournamentStatus.Registration ||
                t.StartDate == null ||
                t.StartDate >= today);
        }

        if (filter.HideEmptyCancelled)
        {
            // A cancelled tournament is listed only when at least one participant has not been
            // removed.
            query = query.Where(t =>
                t.Status != TournamentStatus.Cancelled ||
                t.Participants.Any(p => p.RemovedAt == null));
        }

        // The total is counted after every filter but before the includes and paging. The page
        // metadata therefore reflects every matching tournament, and the same pageInfo instance is
        // returned to the caller.
        pageInfo.TotalItems = await query.CountAsync(cancellationToken);

        // Matches are included after the count, because including them does not change the count.
        if (filter.IncludeMatchesForActive)
        {
            query = query
                .Include(t => t.Matches)
                    .ThenInclude(m => m.Participant1)
                        .ThenInclude(p => p!.Player)
                            .ThenInclude(pl => pl!.Images)
                .Include(t => t.Matches)
                    .ThenInclude(m => m.Participant2)
                        .ThenInclude(p => p!.Player)
                            .ThenInclude(pl => pl!.Images);
        }

        // Tournaments are ordered by StartDate, or by CreatedAt when there is no start date,
        // newest first. Id breaks ties so that Skip/Take pages stay stable between requests.
        List<TournamentModel> tournaments = await MaterializeWithDistanceAsync(
            query.AsNoTracking()
                .OrderByDescending(t => t.StartDate ?? t.CreatedAt)
                .ThenByDescending(t => t.Id)
                .Skip(pageInfo.StartIndex)
                .Take(pageInfo.PageSize),
            searchFrom,
            cancellationToken);
        return (tournaments, pageInfo);
    }

    /// <summary>
    /// Materializes tournaments, and — when a <paramref name="searchFrom"/> point is given — attaches
    /// each one's distance to that point, computed server-side. The location is the chat's venue
    /// when the chat has one, otherwise the organizer's location or last game location. With no origin
    /// the projection is skipped and <see cref="TournamentModel.DistanceMeters"/> stays null. Existing
    /// filters and ordering are untouched — the distance is just one extra column on the same query.
    /// </summary>
    private static async Task<List<TournamentModel>> MaterializeWithDistanceAsync(
        IQueryable<TournamentModel> query,
        NetTopologySuite.Geometries.Point? searchFrom,
        CancellationToken cancellationToken)
    {
        // With no origin, the query is materialized exactly as built, and DistanceMeters keeps
        // whatever value the entity was created with.
        if (searchFrom is null)
        {
            return await query.ToListAsync(cancellationToken);
        }

        // The first projection picks one location per tournament. The second turns that location
        // into a distance from searchFrom, or null when neither the chat nor the organizer has any
        // location.
        var rows = await query
            .Select(t => new
            {
                Tournament = t,
                Location = t.Chat != null && t.Chat.Location != null
                    ? t.Chat.Location
                    : t.Organizer.Location
                      ?? t.Organizer.LastGameLocation,
            })
            .Select(x => new
            {
                x.Tournament,
                Distance = x.Location != null ? searchFrom.Distance(x.Location) : (double?)null,
            })
            .ToListAsync(cancellationToken);

        // The computed distance is copied onto each tournament after materialization, and the list
        // keeps the query's own order.
        return rows.Select(x =>
        {
            x.Tournament.DistanceMeters = x.Distance;
            return x.Tournament;
        }).ToList();
    }

    public async Task<TournamentModel?> GetNearestRegistrationTournamentAsync(
        DateTime now,
        CancellationToken cancellationToken = default)
    {
        // The caller supplies the reference time. Unlike HideExpiredRegistrations, this compares
        // the full timestamp, so a tournament that started earlier today is excluded.
        using var context = GetContext();
        // Order by StartDate (nearest first), Id as tie-breaker for deterministic ordering.
        return await context.Tournaments
            .Include(t => t.Organizer)
            .Include(t => t.Chat)
            .Include(t => t.Participants)
            .Where(t => t.Status == TournamentStatus.Registration
                        && t.StartDate != null
                        && t.StartDate >= now)
            .OrderBy(t => t.StartDate)
            .ThenBy(t => t.Id)
            .AsNoTracking()
            .FirstOrDefaultAsync(cancellationToken);
    }

    public async Task<TournamentModel> UpdateTournamentAsync(TournamentModel model, CancellationToken cancellationToken = default)
    {
        // Update attaches model and marks it modified, so every tournament column is written.
        // Related entities reachable from model are attached as well.
        using var context = GetContext();
        model.UpdatedAt = _now();
        context.Tournaments.Update(model);
        await context.SaveChangesAsync(cancellationToken);
        return model;
    }

    public async Task SetAnnouncementAsync(
        int tournamentId,
        int? announcementMessageId,
        long? announcementChatId,
        CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // Only the two announcement columns are marked modified on the stub, so other tournament
        // columns are untouched and no read is needed. They are marked explicitly, because a null
        // (clearing them) equals the stub's own value and would not be detected as a change.
        var stub = new TournamentModel { Id = tournamentId };
        // Attach puts the stub in the Unchanged state, so SaveChanges sends an UPDATE for the
        // flagged columns only. EF Core expects exactly one affected row, and raises a concurrency
        // exception when no tournament has that Id.
        var entry = context.Tournaments.Attach(stub);
        stub.AnnouncementMessageId = announcementMessageId;
        stub.AnnouncementChatId = announcementChatId;
        entry.Property(t => t.AnnouncementMessageId).IsModified = true;
        entry.Property(t => t.AnnouncementChatId).IsModified = true;
        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task<long> BumpVersionAsync(int tournamentId, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // A single UPDATE statement runs in the database without loading the row. For example, a
        // null Version becomes 1 and a Version of 5 becomes 6. The call returns the number of rows
        // it changed.
        var rows = await context.Tournaments
            .Where(t => t.Id == tournamentId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(
                    t => t.Version,
                    t => t.Version == null ? 1L : t.Version.Value + 1L)
                .SetProperty(t => t.UpdatedAt, _ => _now()),
                cancellationToken);
        // Zero affected rows means no tournament has this Id.
        if (rows == 0)
        {
            throw new TournamentNotFoundException(tournamentId);
        }

        // The new Version is read back in a separate query. A null result is reported as 0.
        return await context.Tournaments
            .Where(t => t.Id == tournamentId)
            .Select(t => t.Version)
            .FirstOrDefaultAsync(cancellationToken) ?? 0;
    }

    public async Task<(TournamentModel tournament, List<int> clearedPlayerIds)> UpdateTournamentWithConfirmationResetAsync(
        TournamentModel model, bool resetConfirmations, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        model.UpdatedAt = _now();
        // The entity is attached and then set to Modified, so all tournament columns are written.
        // Only participants loaded below are tracked alongside it.
        context.Tournaments.Attach(model);
        context.Entry(model).State = EntityState.Modified;

        var resetPlayerIds = new List<int>();
        if (resetConfirmations)
        {
            // The participants are loaded tracked, so the Confirmed = false changes below are
            // saved by the same SaveChanges as the tournament. The organizer is never reset, and
            // neither are removed or already unconfirmed participants.
            var toReset = await context.TournamentParticipants
                .Where(p => p.TournamentId == model.Id
                            && p.RemovedAt == null
                            && p.PlayerId != model.OrganizerId
                            && p.Confirmed == true)
                .ToListAsync(cancellationToken);
            foreach (var p in toReset)
            {
                p.Confirmed = false;
            }
            // The ids of the players whose confirmation was cleared are returned. The list stays
            // empty when resetConfirmations is false or when nobody was confirmed.
            resetPlayerIds = toReset.Select(p => p.PlayerId).ToList();
        }

        await context.SaveChangesAsync(cancellationToken);
        return (model, resetPlayerIds);
    }

    public async Task<TournamentParticipantModel?> GetParticipantAsync(int tournamentId, int playerId, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // No RemovedAt filter is applied, so a soft-removed registration is still returned here.
        return await context.TournamentParticipants
            .Include(p => p.Player)
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.TournamentId == tournamentId && p.PlayerId == playerId, cancellationToken);
    }

    public async Task<TournamentParticipantModel?> GetParticipantByIdAsync(int participantId, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // The participant is looked up by its own row Id rather than by the tournament/player
        // pair. Removed rows are returned too.
        return await context.TournamentParticipants
            .Include(p => p.Player)
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == participantId, cancellationToken);
    }

    public async Task<TournamentParticipantModel> AddParticipantAsync(
        int tournamentId, int playerId, HandType handType, bool confirmed, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // The row is loaded tracked so it can be reused. A player who re-registers after a soft
        // removal keeps the same participant Id.
        var participant = await context.TournamentParticipants
            .FirstOrDefaultAsync(p => p.TournamentId == tournamentId && p.PlayerId == playerId, cancellationToken);

        if (participant == null)
        {
            participant = new TournamentParticipantModel
            {
                TournamentId = tournamentId,
                PlayerId = playerId,
            };
            context.TournamentParticipants.Add(participant);
        }

        // These fields are overwritten on both new and reused rows. Clearing RemovedAt revives a
        // soft-removed registration, and RegisteredAt becomes the time of this call.
        participant.HandType = handType;
        participant.Confirmed = confirmed;
        participant.RegisteredAt = _now();
        participant.RemovedAt = null;

        await context.SaveChangesAsync(cancellationToken);
        return participant;
    }

    public async Task RemoveParticipantAsync(int participantId, bool hardDelete, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // A missing participant throws instead of returning null, unlike
        // ConfirmParticipationAsync.
        var participant = await context.TournamentParticipants
            .FirstOrDefaultAsync(p => p.Id == participantId, cancellationToken)
            ?? throw new InvalidOperationException($"Participant {participantId} not found");

        // A hard delete removes the row. Otherwise the row is kept and only stamped with
        // RemovedAt, which all the RemovedAt == null filters in this class then skip. Removing a
        // row that is already removed again just moves the stamp.
        if (hardDelete)
        {
            context.TournamentParticipants.Remove(participant);
        }
        else
        {
            participant.RemovedAt = _now();
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task<TournamentParticipantModel?> ConfirmParticipationAsync(int participantId, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // Player and Tournament are included so the returned participant carries them. The entity
        // stays tracked until the context is disposed.
        var participant = await context.TournamentParticipants
            .Include(p => p.Player)
            .Include(p => p.Tournament)
            .FirstOrDefaultAsync(p => p.Id == participantId, cancellationToken);

        // A soft-removed participant is treated like a missing one, and null is returned without
        // saving.
        if (participant == null || participant.RemovedAt != null)
        {
            return null;
        }

        participant.Confirmed = true;
        await context.SaveChangesAsync(cancellationToken);
        return participant;
    }

    public async Task<TournamentParticipantModel?> UpdateParticipantHandTypeAsync(int participantId, HandType handType, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        var participant = await context.TournamentParticipants
            .Include(p => p.Player)
            .FirstOrDefaultAsync(p => p.Id == participantId, cancellationToken);

        // Removed or unknown participants yield null, and the hand type is left unchanged.
        if (participant == null || participant.RemovedAt != null)
        {
            return null;
        }

        participant.HandType = handType;
        await context.SaveChangesAsync(cancellationToken);
        return participant;
    }

    public async Task<List<int>> ResetConfirmationsAsync(int tournamentId, int exceptPlayerId, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // Read confirmed-true participants and flip them to false in one SaveChanges.
        // The player given by exceptPlayerId is left untouched.
        var participants = await context.TournamentParticipants
            .Where(p => p.TournamentId == tournamentId
                        && p.RemovedAt == null
                        && p.PlayerId != exceptPlayerId
                        && p.Confirmed == true)
            .ToListAsync(cancellationToken);

        // When nobody is confirmed, the method returns immediately and skips the database write.
        if (participants.Count == 0)
        {
            return [];
        }

        foreach (var p in participants)
        {
            p.Confirmed = false;
        }

        await context.SaveChangesAsync(cancellationToken);
        return participants.Select(p => p.PlayerId).ToList();
    }

    public async Task<List<TournamentMatchModel>> GetMatchesAsync(int tournamentId, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        var matches = await context.TournamentMatches
            .Where(m => m.TournamentId == tournamentId)
            .Include(m => m.Participant1).ThenInclude(p => p!.Player).ThenInclude(pl => pl!.Images)
            .Include(m => m.Participant2).ThenInclude(p => p!.Player).ThenInclude(pl => pl!.Images)
            .AsNoTracking()
            .ToListAsync(cancellationToken);
        // The schedule order is applied in memory by TournamentScheduleOrder, not by the SQL
        // query.
        return TournamentScheduleOrder.OrderForSchedule(matches).ToList();
    }

    public async Task<TournamentMatchModel?> GetMatchAsync(int matchId, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // The parent Tournament is also loaded so that match-level callers can read tournament
        // settings without a second query.
        return await context.TournamentMatches
            .Include(m => m.Participant1).ThenInclude(p => p!.Player).ThenInclude(pl => pl!.Images)
            .Include(m => m.Participant2).ThenInclude(p => p!.Player).ThenInclude(pl => pl!.Images)
            .Include(m => m.Tournament)
            .AsNoTracking()
            .FirstOrDefaultAsync(m => m.Id == matchId, cancellationToken);
    }

    public async Task<TournamentMatchModel> UpdateMatchAsync(TournamentMatchModel model, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // Setting the state to Modified attaches the detached model and writes every match column,
        // so every value on model replaces what is stored.
        context.Entry(model).State = EntityState.Modified;
        await context.SaveChangesAsync(cancellationToken);
        return model;
    }

    public async Task<TournamentModel> SetTablesCountAsync(
        int tournamentId, byte tablesCount, IReadOnlyList<(int matchId, byte tableNumber)> moves,
        CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // Stub-attach only the columns we own on each affected match. The general
        // UpdateMatchAsync path (EntityState.Modified) would push every property,
        // including stale score and status reads. Property-level modification limits
        // the match UPDATE to TableNumber, so concurrent score writes on the same row
        // are not overwritten.
        var stub = new TournamentModel { Id = tournamentId };
        // Values assigned after Attach are picked up by change detection at SaveChanges. The
        // tournament UPDATE therefore covers only the properties that differ from the stub's
        // initial values, and the returned stub carries just Id, TablesCount and UpdatedAt.
        context.Tournaments.Attach(stub);
        stub.TablesCount = tablesCount;
        stub.UpdatedAt = _now();

        // Each move becomes a separate match stub with only TableNumber flagged. An empty list
        // updates only the tournament.
        foreach (var (matchId, tableNumber) in moves)
        {
            var matchStub = new TournamentMatchModel { Id = matchId };
            context.TournamentMatches.Attach(matchStub);
            matchStub.TableNumber = tableNumber;
            context.Entry(matchStub).Property(m => m.TableNumber).IsModified = true;
        }

        await context.SaveChangesAsync(cancellationToken);
        return stub;
    }

    public async Task<TournamentModel?> SetStageSetsAsync(
        int tournamentId, ALDENO.Types.TournamentStage stage, byte setsToWin,
        CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // The tournament and its matches are loaded tracked, so the schema and SetsToWin changes
        // below are saved together. An unknown id returns null.
        var tournament = await context.Tournaments
            .Include(t => t.Matches)
            .FirstOrDefaultAsync(t => t.Id == tournamentId, cancellationToken);
        if (tournament == null)
        {
            return null;
        }

        // 1) Persist onto the schema copy so the standings calculator and the scorer resolve
        //    the same value (the JSON schema carries the per-stage set count).
        var schema = tournament.Schema;
        if (schema is not null)
        {
            // The schema is a record, so `with` builds a new copy that is assigned back to the
            // property. Groups sets SetsGroups, Bracket sets SetsBracket, and any other stage sets
            // the general Sets value.
            tournament.Schema = stage switch
            {
                ALDENO.Types.TournamentStage.Groups => schema with { SetsGroups = setsToWin },
                ALDENO.Types.TournamentStage.Bracket => schema with { SetsBracket = setsToWin },
                _ => schema with { Sets = setsToWin },
            };
        }

        // 2) Push it onto the still-unplayed matches of the selected stage.
        //    Live / ended matches keep their recorded value.
        bool wantGroups = stage == ALDENO.Types.TournamentStage.Groups;
        foreach (var match in tournament.Matches)
        {
            // A match belongs to the chosen stage when its group-round coding agrees with
            // wantGroups. For example, with stage Bracket, group-round matches are skipped and
            // every non-group match is a candidate.
            if (ALDENO.Tournaments.Schedulers.GroupRoundCoding.IsGroupRound(match.Round) != wantGroups)
            {
                continue;
            }

            // Live, completed and walkover matches keep the set count they were played with.
            if (TableQueuePlanner.IsLive(match.Status)
                || match.Status is TournamentMatchStatus.Completed or TournamentMatchStatus.Walkover)
            {
                continue;
            }

            match.SetsToWin = setsToWin;
        }

        tournament.UpdatedAt = _now();
        await context.SaveChangesAsync(cancellationToken);
        return tournament;
    }


    public async Task<List<TournamentMatchModel>> GenerateScheduleAsync(
        int tournamentId, byte tablesCount, TournamentType tournamentType,
        TournamentSchema? schema, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // The tournament is loaded tracked with participants, players and hands. An unknown id
        // throws TournamentNotFoundException instead of returning null.
        var tournament = await context.Tournaments
            .Include(t => t.Participants).ThenInclude(p => p.Player).ThenInclude(pl => pl!.Hands)
            .FirstOrDefaultAsync(t => t.Id == tournamentId, cancellationToken)
            ?? throw new TournamentNotFoundException(tournamentId);

        // AllowSelfScheduledScores derives from the resolved type.
        tournament.TournamentType = tournamentType;
        tournament.Schema = schema;
        tournament.AllowSelfScheduledScores = TournamentTypePolicy.AllowsSelfScheduledScores(tournamentType);
        // Only ConsolationMixed keeps LongRounds, and its value is raised to at least 1: null and
        // 0 become 1, while 3 stays 3. Every other type clears the value.
        tournament.LongRounds = tournamentType == TournamentType.ConsolationMixed
            ? Math.Max((byte)1, tournament.LongRounds ?? (byte)1) : null;

        // Seeded participants come first in seed order and unseeded ones follow, because
        // int.MaxValue sorts them last. Id keeps the order fixed between calls.
        var activeParticipants = tournament.Participants
            .Where(p => p.RemovedAt == null)
            .OrderBy(p => p.SeedNumber ?? int.MaxValue)
            .ThenBy(p => p.Id)
            .ToList();

        // The bracket depth comes from the active participant count, clamped to at least one so
        // that an empty field still gives a defined value for SelectScheduler.
        int upperRounds = BracketBuilder.Log2(BracketBuilder.NextPowerOfTwo(Math.Max(activeParticipants.Count, 1)));
        var scheduler = SelectScheduler(tournamentType, schema, tournament.LongRounds, upperRounds);
        var matches = scheduler.GenerateMatches(activeParticipants);

        var now = _now();
        // Every generated match gets the same ScheduledAt. Its set target is the stage value from
        // the schema when there is a schema, and SetsInMatch otherwise.
        foreach (var match in matches)
        {
            match.TournamentId = tournamentId;
            match.ScheduledAt = now;
            // Per-match set target: the stage's set count (schema) or the single in-match count.
            match.SetsToWin = schema is not null
                ? StageSets.ForMatch(schema, GroupRoundCoding.IsGroupRound(match.Round))
                : tournament.SetsInMatch;
            // The navigations are cleared so that AddRange adds only the match rows. The
            // participant link is left to the foreign-key values set by the scheduler.
            match.Participant1 = null;
            match.Participant2 = null;
        }

        context.TournamentMatches.AddRange(matches);

        // The matches are inserted and the tournament switches to Active in a single SaveChanges.
        tournament.TablesCount = tablesCount;
        tournament.Status = TournamentStatus.Active;
        tournament.UpdatedAt = _now();

        await context.SaveChangesAsync(cancellationToken);
        return matches;
    }

    /// <summary>
    /// Picks the scheduler by the persisted schema's format flags, falling back to the legacy
    /// fields when there is no schema (pre-schema rows). <paramref name="upperRounds"/> bounds
    /// the long-round count of the consolation formats.
    /// </summary>
    private static ITournamentScheduler SelectScheduler(
        TournamentType tournamentType,
        TournamentSchema? schema,
        byte? longRounds,
        int upperRounds)
    {
        // The format flags are looked up only when the schema names a type. A null schema or a
        // null Type leaves flags null and goes straight to the type switch.
        FormatFlags? flags = schema?.Type is { } typeKey
            ? TournamentFormatCatalog.GetFlags(typeKey) : null;
        if (flags is { } f)
        {
            // Groups is checked before Bracket, so a format flagged for both gets the group
            // scheduler.
            if (schema is not null && f.Groups)
            {
                return new SchemaGroupScheduler(schema);
            }

            if (schema is not null && f.Bracket)
            {
                return new SchemaBracketScheduler(schema);
            }
        }

        // This switch is reached when there are no flags, or when the flags have neither Groups
        // nor Bracket. SingleElimination and Mixed still use the schema when one exists. Unlisted
        // types fall back to round robin.
        return tournamentType switch
        {
            TournamentType.RoundRobin => new RoundRobinScheduler(),
            // Pre-schema fallbacks: bracket / mixed play the type's default schema (three sets).
            TournamentType.SingleElimination => new SchemaBracketScheduler(
                schema ?? SchemaCalculator.DefaultSchemaFor(tournamentType, 3)),
            TournamentType.Mixed => new SchemaGroupScheduler(
                schema ?? SchemaCalculator.DefaultSchemaFor(tournamentType, 3)),
            TournamentType.League => new LeagueScheduler(),
            TournamentType.DoubleRoundRobin => new DoubleRoundRobinScheduler(),
            TournamentType.ConsolationShort => new ConsolationScheduler(0),
            TournamentType.ConsolationLong => new ConsolationScheduler(Math.Max(1, upperRounds - 1)),
            TournamentType.ConsolationMixed => new ConsolationScheduler(Math.Clamp(
                longRounds ?? 1, 1, Math.Max(1, upperRounds - 1))),
            _ => new RoundRobinScheduler(),
        };
    }

    public async Task<List<TournamentMatchModel>> BuildSecondStageAsync(int tournamentId, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        var tournament = await context.Tournaments
            .Include(t => t.Participants).ThenInclude(p => p.Player).ThenInclude(pl => pl!.Hands)
            .Include(t => t.Matches)
            .FirstOrDefaultAsync(t => t.Id == tournamentId, cancellationToken);
        // The second stage is built only when several conditions all hold. The format must have a
        // groups stage, there must be at least one group match, no non-group match may exist yet,
        // and every group match must be completed or a walkover. Because of the third condition, a
        // repeated call returns an empty list instead of adding the stage twice.
        if (tournament?.Schema is { } schema
            && TournamentFormatCatalog.GetFlags(schema.Type ?? string.Empty) is { Groups: true }
            && tournament.Matches.Where(m => GroupRoundCoding.IsGroupRound(m.Round)).ToList() is { Count: > 0 } groupMatches
            && !tournament.Matches.Any(m => !GroupRoundCoding.IsGroupRound(m.Round))
            && groupMatches.All(m => m.Status is TournamentMatchStatus.Completed or TournamentMatchStatus.Walkover))
        {
            List<TournamentParticipantModel> active =
                [.. tournament.Participants.Where(p => p.RemovedAt == null)];
            // SecondStageBuilder works from the active participants and the decided group matches,
            // with WalkoverScore passed along. An empty result means nothing is saved.
            List<TournamentMatchModel> secondStageMatches = SecondStageBuilder.Build(
                schema, tournamentId, active, groupMatches, tournament.WalkoverScore);
            if (secondStageMatches.Count > 0)
            {
                DateTime assignedAt = _now();
                // Every second-stage match gets the schema's non-group set count.
                byte secondStageSets = StageSets.ForMatch(schema, isGroupMatch: false);
                foreach (TournamentMatchModel match in secondStageMatches)
                {
                    match.TournamentId = tournamentId;
                    match.ScheduledAt = assignedAt;
                    match.SetsToWin = secondStageSets;
                    // As in GenerateScheduleAsync, the navigations are cleared so that only the
                    // new match rows are inserted.
                    match.Participant1 = null;
                    match.Participant2 = null;
                }

                context.TournamentMatches.AddRange(secondStageMatches);
                tournament.UpdatedAt = _now();
                await context.SaveChangesAsync(cancellationToken);
                return secondStageMatches;
            }
        }

        // Any unmet condition, or an empty build, returns an empty list without writing anything.
        return [];
    }

    public async Task<List<TournamentParticipantModel>> GetActiveParticipantsAsync(int tournamentId, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // With identity resolution, each player is materialized once even though Hands and Images
        // are included through two chains.
        return await context.TournamentParticipants
            .Where(p => p.TournamentId == tournamentId && p.RemovedAt == null)
            .Include(p => p.Player).ThenInclude(pl => pl!.Hands)
            .Include(p => p.Player).ThenInclude(pl => pl!.Images)
            .AsNoTrackingWithIdentityResolution()
            .ToListAsync(cancellationToken);
    }

    public async Task<TournamentMatchModel?> GetNextMatchToCallAsync(int tournamentId, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();

        // Lightweight view of every match of the tournament, used as the planner's signal.
        var signalMatches = await context.TournamentMatches
            .Where(m => m.TournamentId == tournamentId)
            .Select(m => new TournamentMatchModel
            {
                Id = m.Id,
                Participant1Id = m.Participant1Id,
                Participant2Id = m.Participant2Id,
                Status = m.Status,
                Round = m.Round,
                EndedAt = m.EndedAt,
                // Needed by the fairness context to classify a match chain.
                Bracket = m.Bracket,
            })
            .ToListAsync(cancellationToken);

        // Participants already engaged on a game — one of their matches is live — so they are
        // unavailable until that table frees.
        var occupiedParticipantIds = signalMatches
            .Where(m => TableQueuePlanner.IsLive(m.Status))
            .SelectMany(m => new[] { m.Participant1Id, m.Participant2Id })
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .ToHashSet();

        // Eligible = scheduled, both participants known and neither of them currently playing.
        var eligibleMatches = await context.TournamentMatches
            .Where(m => m.TournamentId == tournamentId
                        && m.Status == TournamentMatchStatus.Scheduled
                        && m.Participant1Id != null && m.Participant2Id != null
                        && !occupiedParticipantIds.Contains(m.Participant1Id.Value)
                        && !occupiedParticipantIds.Contains(m.Participant2Id.Value))
            .Include(m => m.Participant1).ThenInclude(p => p!.Player)
            .Include(m => m.Participant2).ThenInclude(p => p!.Player)
            .AsNoTracking()
            .ToListAsync(cancellationToken);

        // Null means no scheduled match has two known, free participants right now.
        if (eligibleMatches.Count == 0)
        {
            return null; // all matches played or in progress
        }

        // Rank by the table queue planner; the head of the queue is called next.
        var fairnessContext = TableQueuePlanner.FairnessContext.Build(signalMatches, _now());
        eligibleMatches.Sort((a, b) => TableQueuePlanner.Compare(a, b, fairnessContext));

        return eligibleMatches[0];
    }

    public async Task<List<TournamentStandingEntry>> CalculateStandingsAsync(int tournamentId, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // The whole tournament is loaded without tracking. The standings are computed in memory,
        // and nothing is written back.
        var tournament = await context.Tournaments
            .Include(t => t.Participants).ThenInclude(p => p.Player)
            .Include(t => t.Matches)
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == tournamentId, cancellationToken)
            ?? throw new TournamentNotFoundException(tournamentId);

        var calculator = new TournamentStandingsCalculator();
        return calculator.Calculate(tournament);
    }

    public async Task<TournamentModel> FinishTournamentAsync(int tournamentId, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // The status is set to Finished whatever the current status is. An unknown id throws
        // TournamentNotFoundException.
        var tournament = await context.Tournaments
            .FirstOrDefaultAsync(t => t.Id == tournamentId, cancellationToken)
            ?? throw new TournamentNotFoundException(tournamentId);
        tournament.Status = TournamentStatus.Finished;
        tournament.UpdatedAt = _now();
        await context.SaveChangesAsync(cancellationToken);
        return tournament;
    }

    public async Task<List<TournamentModel>> GetActiveTournamentsAsync(CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // Every match of every active tournament is loaded, together with the organizer.
        return await context.Tournaments
            .Include(t => t.Organizer)
            .Include(t => t.Matches)
            .Where(t => t.Status == TournamentStatus.Active)
            .AsNoTracking()
            .ToListAsync(cancellationToken);
    }

    public async Task<List<TournamentModel>> GetExpiredRegistrationTournamentsAsync(
        DateTime startedBefore, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // Only participants that were not removed are loaded.
        return await context.Tournaments
            .Include(t => t.Participants.Where(p => p.RemovedAt == null))
            .Where(t => t.Status == TournamentStatus.Registration
                        && t.StartDate != null
                        && t.StartDate < startedBefore)
            .AsNoTracking()
            .ToListAsync(cancellationToken);
    }
}
