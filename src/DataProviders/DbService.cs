using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using ALDENO.Configuration;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Types;

namespace ALDENO.DataProviders;

/// <summary>
/// Players, hands and logs in the rating database.
/// </summary>
internal class DbService(ILoggerFactory loggerFactory, string connectionString, AldenoConfiguration aldenoConfiguration, TimeProvider timeProvider) :
    SqlServicesBase(loggerFactory, connectionString, timeProvider),
    IDbService
{
    private readonly ILogger<DbService> _logger = loggerFactory.CreateLogger<DbService>();

    public async Task UpdateReminderAttemptsAsync(int gameId, short reminderAttempts)
    {
        await using var context = GetContext();
        await context.Games.Where(g => g.Id == gameId)
            .ExecuteUpdateAsync(s => s.SetProperty(g => g.ReminderAttempts, reminderAttempts));
    }

    public async Task<bool> ImportRatingAsync(int handId, int newRating, int newGames, string ratingSystem, int externalRating,
        string profileLink, PlayerModel? updatedBy = null)
    {
        await using var context = GetContext();
        var hand = await context.Hands.FirstOrDefaultAsync(h => h.Id == handId);
        if (hand == null)
        {
            return false;
        }

        hand.Rating = newRating;
        hand.Games = newGames;
        hand.RatingSystem = ratingSystem;
        hand.ExternalRating = externalRating;
        hand.ProfileLink = profileLink;
        context.Imports.Add(new ImportModel
        {
            HandId = handId,
            Date = _now(),
            Rating = newRating,
            Games = newGames,
            RatingSystem = ratingSystem,
            ExternalRating = externalRating,
            ProfileLink = profileLink,
            UpdatedById = updatedBy?.Id,
        });
        await context.SaveChangesAsync();
        return true;
    }

    public async Task UpdateRatingCommentAsync(int handId, string comment)
    {
        await using var context = GetContext();
        await context.Hands.Where(h => h.Id == handId)
            .ExecuteUpdateAsync(s => s.SetProperty(h => h.RatingComment, comment));
    }

    public async Task<PlayerModel> UpdateTelegramUserIdAsync(string telegramUsername, long? telegramUserId, string name, string languageCode)
    {
        await using var context = GetContext();
        var player = await context.Players.FirstOrDefaultAsync(p => p.TelegramUsername == telegramUsername && !p.IsExternal)
            ?? throw new KeyNotFoundException($"Player {telegramUsername} was not found.");
        player.TelegramUserId = telegramUserId;
        player.Name = name;
        player.TelegramLanguageCode = languageCode;
        await context.SaveChangesAsync();
        return player;
    }

    public async Task UpdatePMAllowedStatusAsync(long telegramUserId, bool isPMAllowed)
    {
        await using var context = GetContext();
        await context.Players.Where(p => p.TelegramUserId == telegramUserId)
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.IsPMAllowed, isPMAllowed));
    }

    public async Task<HandModel> GetHandAsync(int handId, bool includeHands = false)
    {
        await using var context = GetContext();
        IQueryable<HandModel> query = context.Hands.AsNoTrackingWithIdentityResolution();
        if (includeHands)
        {
            query = query.Include(h => h.Player).ThenInclude(p => p.Hands);
        }

        return (await query.FirstOrDefaultAsync(h => h.Id == handId))!;
    }

    public async Task<PlayerModel> GetOrCreateUserByTelegramUsernameAsync(string telegramUsername)
    {
        await using var context = GetContext();
        var player = await context.Players.FirstOrDefaultAsync(p => p.TelegramUsername == telegramUsername && !p.IsExternal);
        if (player == null)
        {
            player = new PlayerModel { TelegramUsername = telegramUsername, Name = telegramUsername, CreatedAt = _now() };
            context.Players.Add(player);
            await context.SaveChangesAsync();
        }

        return player;
    }

    public async Task<PlayerModel> GetOrCreateUserByTelegramIdAsync(long telegramId, string telegramUsername, string name,
        long? telegramChatId, string languageCode, CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();
        var player = await GetOrCreatePlayerAsync(context, telegramId, telegramUsername, name, telegramChatId, languageCode, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
        return player;
    }

    /// <summary>
    /// Finds the player by Telegram id, else by the username of a player not linked yet, else
    /// creates one; keeps the username, name and language up to date and records the chat
    /// membership.
    /// </summary>
    private async Task<PlayerModel> GetOrCreatePlayerAsync(TTRatingDB context, long telegramId, string? telegramUsername, string name,
        long? telegramChatId, string? languageCode, CancellationToken cancellationToken)
    {
        var player = await context.Players.Include(p => p.PlayersChats).Include(p => p.Hands)
                         .FirstOrDefaultAsync(p => p.TelegramUserId == telegramId, cancellationToken)
                     ?? (telegramUsername == null
                         ? null
                         : await context.Players.Include(p => p.PlayersChats).Include(p => p.Hands)
                             .FirstOrDefaultAsync(p => p.TelegramUserId == null && !p.IsExternal && p.TelegramUsername == telegramUsername, cancellationToken));
        if (player == null)
        {
            player = new PlayerModel { CreatedAt = _now() };
            context.Players.Add(player);
        }

        player.TelegramUserId = telegramId;
        player.TelegramUsername = telegramUsername;
        player.Name = name;
        player.TelegramLanguageCode = languageCode;
        if (telegramChatId == telegramId)
        {
            // The user writes to the bot in private, so the bot may write there too.
            player.IsPMAllowed = true;
        }

        if (telegramChatId is { } chatId && chatId != telegramId)
        {
            var chat = await context.Chats.FirstOrDefaultAsync(c => c.TelegramChatId == chatId, cancellationToken);
            if (chat != null && player.PlayersChats.All(pc => pc.ChatsId != chat.Id))
            {
                player.PlayersChats.Add(new PlayersChatsModel { Player = player, Chat = chat, LastMessageDate = _now() });
            }
        }

        return player;
    }

    public async Task<HandModel> GetOrCreatePlayerHandAsync(int playerId, HandType handType, CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();
        var player = await context.Players.FirstAsync(p => p.Id == playerId, cancellationToken);
        return await GetOrCreateHandAsync(context, player, handType, cancellationToken);
    }

    public async Task<HandModel> GetOrCreatePlayerHandAsync(string telegramUsername, HandType handType, CancellationToken cancellationToken = default)
    {
        var player = await GetOrCreateUserByTelegramUsernameAsync(telegramUsername);
        return await GetOrCreatePlayerHandAsync(player.Id, handType, cancellationToken);
    }

    public async Task<HandModel> GetOrCreatePlayerHandAsync(long telegramId, string? telegramUsername, string name, long telegramChatId,
        string? languageCode, HandType handType, CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();
        var player = await GetOrCreatePlayerAsync(context, telegramId, telegramUsername, name, telegramChatId, languageCode, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
        return await GetOrCreateHandAsync(context, player, handType, cancellationToken);
    }

    /// <summary>
    /// The hand of the type, created with the start rating when missing; returned with its player.
    /// </summary>
    private async Task<HandModel> GetOrCreateHandAsync(TTRatingDB context, PlayerModel player, HandType handType, CancellationToken cancellationToken)
    {
        var hand = await context.Hands.FirstOrDefaultAsync(h => h.PlayerId == player.Id && h.HandType == handType, cancellationToken);
        if (hand == null)
        {
            hand = new HandModel { Player = player, HandType = handType, Rating = aldenoConfiguration.StartRatingElo };
            context.Hands.Add(hand);
            await context.SaveChangesAsync(cancellationToken);
        }

        return hand;
    }

    public async Task<(List<SearchPlayerResults> results, PageInfo pageInfo)> SearchByName(string pattern, PageInfo pageInfo,
        bool includeChats = false, bool includeImages = false, bool includeEmptyPlayers = false,
        Point? searchFrom = null, IEnumerable<int>? excludedPlayerIds = null, CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();
        var excluded = excludedPlayerIds?.ToList() ?? [];
        IQueryable<PlayerModel> query = context.Players.AsNoTrackingWithIdentityResolution()
            .Include(p => p.Hands)
            .Where(p => !excluded.Contains(p.Id))
            .Where(p => p.Name.Contains(pattern) || (p.CustomName != null && p.CustomName.Contains(pattern)) ||
                        (p.TelegramUsername != null && p.TelegramUsername.Contains(pattern)));
        if (!includeEmptyPlayers)
        {
            query = query.Where(p => p.Hands.Any(h => h.Games > 0));
        }

        if (includeChats)
        {
            query = query.Include(p => p.PlayersChats);
        }

        if (includeImages)
        {
            query = query.Include(p => p.Images);
        }

        var players = await query.ToListAsync(cancellationToken);
        var results = players
            .Select(p => new SearchPlayerResults(p, searchFrom == null ? null : (p.LastGameLocation ?? p.Location)?.Distance(searchFrom)))
            .OrderBy(r => r.Distance ?? double.MaxValue)
            .ThenByDescending(r => r.Player.Hands.Sum(h => h.Games))
            .ThenBy(r => r.Player.Name)
            .ToList();

        pageInfo.TotalItems = results.Count;
        return (results.Skip(pageInfo.StartIndex).Take(pageInfo.PageSize).ToList(), pageInfo);
    }

    public async Task<List<HandModel>> GetInactivePlayersAsync(int inactiveDays, CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();
        return await QueryInactiveHands(context, inactiveDays).ToListAsync(cancellationToken);
    }

    public async Task<List<HandModel>> GetInactivePlayersWithoutNotificationsAsync(int inactiveNotificationsDays,
        CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();
        return await QueryInactiveHands(context, inactiveNotificationsDays)
            .Where(h => !h.IsInactiveNotificationSent)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Hands above the inactive qualification points with no confirmed game within the last days.
    /// </summary>
    private IQueryable<HandModel> QueryInactiveHands(TTRatingDB context, int inactiveDays)
    {
        var since = _now().AddDays(-inactiveDays);
        return context.Hands
            .Where(h => h.QualificationPoints > aldenoConfiguration.InactiveQualificationPoints && !h.Player.IsExternal)
            .Where(h => !context.Games.Any(g => (g.PlayerHand1Id == h.Id || g.PlayerHand2Id == h.Id) &&
                                                g.IsConfirmed1 && g.IsConfirmed2 && g.DiscardedById == null &&
                                                g.ConfirmDate > since))
            .AsNoTracking();
    }

    public async Task UpdateQualificationPointsAsync(int handId, int qualificationPoints)
    {
        await using var context = GetContext();
        await context.Hands.Where(h => h.Id == handId)
            .ExecuteUpdateAsync(s => s.SetProperty(h => h.QualificationPoints, qualificationPoints));
    }

    public async Task SetInactiveNotification(int handId)
    {
        await using var context = GetContext();
        await context.Hands.Where(h => h.Id == handId)
            .ExecuteUpdateAsync(s => s.SetProperty(h => h.IsInactiveNotificationSent, true));
    }

    public async Task MergePlayersAsync(int sourcePlayerId, int destinationPlayerId, bool mergeFields = false,
        IReadOnlyDictionary<string, bool>? fieldOverrides = null,
        CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        var source = await context.Players.Include(p => p.Hands).Include(p => p.Images).Include(p => p.PlayersChats)
            .FirstAsync(p => p.Id == sourcePlayerId, cancellationToken);
        var destination = await context.Players.Include(p => p.Hands).Include(p => p.PlayersChats)
            .FirstAsync(p => p.Id == destinationPlayerId, cancellationToken);

        // A hand type the destination lacks moves over whole; otherwise the games move to the
        // destination hand and the source hand goes.
        foreach (var hand in source.Hands.ToList())
        {
            var target = destination.Hands.FirstOrDefault(h => h.HandType == hand.HandType);
            if (target == null)
            {
                hand.PlayerId = destinationPlayerId;
                continue;
            }

            await context.Games.Where(g => g.PlayerHand1Id == hand.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(g => g.PlayerHand1Id, target.Id), cancellationToken);
            await context.Games.Where(g => g.PlayerHand2Id == hand.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(g => g.PlayerHand2Id, target.Id), cancellationToken);
            await context.Imports.Where(i => i.HandId == hand.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(i => i.HandId, target.Id), cancellationToken);
            target.Games += hand.Games;
            target.QualificationPoints = Math.Max(target.QualificationPoints, hand.QualificationPoints);
            target.IsRated |= hand.IsRated;
            context.Hands.Remove(hand);
        }

        foreach (var image in source.Images)
        {
            image.PlayerId = destinationPlayerId;
        }

        foreach (var membership in source.PlayersChats.ToList())
        {
            context.Remove(membership);
            if (destination.PlayersChats.All(pc => pc.ChatsId != membership.ChatsId))
            {
                context.Add(new PlayersChatsModel { PlayersId = destinationPlayerId, ChatsId = membership.ChatsId, LastMessageDate = membership.LastMessageDate });
            }
        }

        await context.TournamentParticipants.Where(p => p.PlayerId == sourcePlayerId)
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.PlayerId, destinationPlayerId), cancellationToken);

        if (mergeFields)
        {
            // A field is taken from the source when its override says so, or when the destination
            // has none.
            bool Take(string field, object? destinationValue) =>
                fieldOverrides?.TryGetValue(field, out var fromSource) == true ? fromSource : destinationValue == null;

            if (Take(nameof(PlayerModel.TelegramUserId), destination.TelegramUserId))
            {
                var telegramUserId = source.TelegramUserId;
                source.TelegramUserId = null;
                destination.TelegramUserId = telegramUserId;
            }
            if (Take(nameof(PlayerModel.TelegramUsername), destination.TelegramUsername)) destination.TelegramUsername = source.TelegramUsername;
            if (Take(nameof(PlayerModel.CustomName), destination.CustomName)) destination.CustomName = source.CustomName;
            if (Take(nameof(PlayerModel.RttfUserId), destination.RttfUserId)) destination.RttfUserId = source.RttfUserId;
            if (Take(nameof(PlayerModel.Email), destination.Email)) destination.Email = source.Email;
        }

        await context.SaveChangesAsync(cancellationToken);
        context.Players.Remove(source);
        context.SecurityAuditLogs.Add(new SecurityAuditLogModel
        {
            PlayerId = destinationPlayerId,
            Event = SecurityAuditEvent.PlayersMerged,
            OldValue = sourcePlayerId.ToString(),
            NewValue = destinationPlayerId.ToString(),
            Date = _now(),
        });
        await context.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        _logger.LogInformation("Player {Source} merged into {Destination}.", sourcePlayerId, destinationPlayerId);
    }

    public async Task SaveExceptionLogAsync(ExceptionLogModel log, CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();
        if (log.Date == default)
        {
            log.Date = _now();
        }

        context.ExceptionLogs.Add(log);
        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task WriteSecurityAuditAsync(int playerId, SecurityAuditEvent auditEvent,
        string oldValue, string newValue,
        string ipAddress, string userAgent, CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();
        context.SecurityAuditLogs.Add(new SecurityAuditLogModel
        {
            PlayerId = playerId,
            Event = auditEvent,
            OldValue = oldValue,
            NewValue = newValue,
            IpAddress = ipAddress,
            UserAgent = userAgent,
            Date = _now(),
        });
        await context.SaveChangesAsync(cancellationToken);
    }
}
