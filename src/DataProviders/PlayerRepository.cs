/*
 * Reads and writes player data: Telegram link tokens, push tokens, avatars, account removal
 * requests and rating history. Each call opens a fresh context from GetContext and disposes it at
 * the end. Reads use no-tracking queries and return detached entities. Writes either load a
 * tracked player and call SaveChangesAsync, or send a single ExecuteUpdate or ExecuteDelete
 * statement. Rating history comes from confirmed, undiscarded games, each adding its delta to the
 * player's start rating, and the dashboard variant cuts it to one point per day.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using ALDENO.API.Models;
using ALDENO.Configuration;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.PushNotifications;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.DataProviders;

/// <summary>
/// Players, their avatars, push tokens and rating history in the rating database.
/// </summary>
internal class PlayerRepository(ILoggerFactory loggerFactory, string connectionString, AldenoConfiguration aldenoConfiguration, TimeProvider timeProvider) :
    SqlServicesBase(loggerFactory, connectionString, timeProvider),
    IPlayerRepository
{
    public async Task AddTelegramTokenAsync(int playerId, Guid token)
    {
        await using var context = GetContext();
        // Stores the token with the current time. GetPlayerByTelegramTokenAsync later finds the
        // player by the token value alone.
        context.TelegramTokens.Add(new TelegramTokenModel { PlayerId = playerId, Token = token, CreatedAt = _now() });
        await context.SaveChangesAsync();
    }

    public async Task<PlayerModel?> GetPlayerAsync(int playerId, bool includeHands = false, bool includeChats = false,
        bool includeImages = false, CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();
        // Identity resolution keeps one instance per row across the included collections, while
        // the results stay detached from the context disposed on return.
        IQueryable<PlayerModel> query = context.Players.AsNoTrackingWithIdentityResolution();
        if (includeHands) query = query.Include(p => p.Hands);
        if (includeChats) query = query.Include(p => p.PlayersChats);
        if (includeImages) query = query.Include(p => p.Images);
        // Returns null when no player has this id.
        return await query.FirstOrDefaultAsync(p => p.Id == playerId, cancellationToken);
    }

    public async Task<PlayerModel?> GetPlayerByTelegramTokenAsync(Guid token, CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();
        // Returns the player through the navigation, or null for an unknown token. CreatedAt is
        // not checked here.
        return await context.TelegramTokens.AsNoTracking().Where(t => t.Token == token)
            .Select(t => t.Player).FirstOrDefaultAsync(cancellationToken);
    }

    public async Task<List<FcmToken>> GetFcmTokensAsync(PlayerModel player, CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();
        // Only active tokens are returned, so tokens switched off by SetInactiveFcmTokenAsync are
        // skipped.
        return await context.FcmTokens.AsNoTracking().Where(t => t.PlayerId == player.Id && t.IsActive)
            .Select(t => new FcmToken(t.Token, t.Platform)).ToListAsync(cancellationToken);
    }

    public async Task SetInactiveFcmTokenAsync(string token, CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();
        // Matches the token for any player in one UPDATE. An unknown token changes nothing.
        await context.FcmTokens.Where(t => t.Token == token)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.IsActive, false), cancellationToken);
    }

    /// <summary>
    /// Only the model's Id is used. The entity is reloaded in the overload below.
    /// </summary>
    public Task SetAvatarImageAsync(PlayerModel player, Guid imageName, string? telegramFileId = null, CancellationToken cancellationToken = default)
        => SetAvatarImageAsync(player.Id, imageName, telegramFileId, cancellationToken);

    public async Task SetAvatarImageAsync(int playerId, Guid imageName, string? telegramFileId = null, CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();
        // FirstAsync throws when the player is missing. Images are loaded so the old avatar rows
        // can be removed in the same save.
        var player = await context.Players.Include(p => p.Images).FirstAsync(p => p.Id == playerId, cancellationToken);
        player.AvatarImage = imageName;
        player.AvatarTelegramFileId = telegramFileId;
        player.LastAvatarUpdateCheck = _now();
        // Old avatar rows are deleted and one new row is added, all in one SaveChangesAsync.
        context.Images.RemoveRange(player.Images.Where(i => i.Type == ImageType.Avatar));
        player.Images.Add(new ImageModel { Type = ImageType.Avatar, Name = imageName, TelegramFileId = telegramFileId, CreatedAt = _now() });
        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task<bool> ShouldUpdateAvatarAsync(int playerId, string? telegramFileId, CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();
        var player = await context.Players.AsNoTracking().FirstOrDefaultAsync(p => p.Id == playerId, cancellationToken);
        // Returns false when there is no player or no avatar yet.
        if (player?.AvatarImage == null)
        {
            return false;
        }

        // With a stored Telegram file id, an update is due when the incoming id differs, for
        // example stored A and incoming B. Without one, it is due when there was never a check, or
        // when more than AvatarUpdateInterval has passed. For example, an interval of 1 day and a
        // last check 30 hours ago gives true.
        return player.AvatarTelegramFileId != null
            ? player.AvatarTelegramFileId != telegramFileId
            : player.LastAvatarUpdateCheck == null || _now() - player.LastAvatarUpdateCheck > aldenoConfiguration.AvatarUpdateInterval;
    }

    public async Task UpdateLastAvatarCheckAsync(int playerId, CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();
        var now = _now();
        // Runs as a single UPDATE without loading the player. An unknown id changes nothing.
        await context.Players.Where(p => p.Id == playerId)
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.LastAvatarUpdateCheck, now), cancellationToken);
    }

    public async Task<PlayerModel> UpdatePlayerLocationAsync(int playerId, Point location, CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();
        // FirstAsync throws when the player is missing. The returned entity is detached once the
        // context is disposed.
        var player = await context.Players.FirstAsync(p => p.Id == playerId, cancellationToken);
        player.Location = location;
        await context.SaveChangesAsync(cancellationToken);
        return player;
    }

    public async Task<IList<RatingPoint>> GetRatingHistoryAsync(int playerId, HandType handType, CancellationToken cancellationToken = default)
    {
        // A game counts only when both sides confirmed it, nobody discarded it and it has a
        // confirm date. Sorting by date and then Id keeps ties stable. The player's side is chosen
        // by matching both player and hand type. For example, a start rating of 1200 with a delta
        // of +15 gives a point of 1215.
        await using var context = GetContext();
        // Each confirmed game gives the rating after it.
        var games = await context.Games.AsNoTracking().IgnoreAutoIncludes()
            .Where(g => g.IsConfirmed1 && g.IsConfirmed2 && g.DiscardedById == null && g.ConfirmDate != null)
            .Where(g => (g.PlayerHand1.PlayerId == playerId && g.PlayerHand1.HandType == handType) ||
                        (g.PlayerHand2.PlayerId == playerId && g.PlayerHand2.HandType == handType))
            .OrderBy(g => g.ConfirmDate).ThenBy(g => g.Id)
            .Select(g => new
            {
                Date = g.ConfirmDate!.Value,
                Rating = g.PlayerHand1.PlayerId == playerId && g.PlayerHand1.HandType == handType
                    ? g.StartRatingPlayer1 + g.RatingDelta1
                    : g.StartRatingPlayer2 + g.RatingDelta2,
            })
            .ToListAsync(cancellationToken);
        // Mapped in memory. The list is empty when there are no games.
        return games.Select(g => new RatingPoint(g.Date, g.Rating)).ToList();
    }

    public async Task<IList<RatingPoint>> GetDashboardRatingHistoryAsync(int playerId, HandType handType, CancellationToken cancellationToken = default)
    {
        // The chart shows the last rating of each day.
        var history = await GetRatingHistoryAsync(playerId, handType, cancellationToken);
        // GroupBy keeps source order, so Last is the day's final game and the days stay in
        // ascending order. For example, 1200, 1215 and 1208 on one day give a single point of
        // 1208, dated at that day's midnight.
        return history.GroupBy(p => p.Date.Date).Select(d => new RatingPoint(d.Key, d.Last().Rating)).ToList();
    }

    public async Task<bool> AddFcmTokenAsync(int playerId, string token, FcmPlatform platform, CancellationToken cancellationToken)
    {
        await using var context = GetContext();
        // The lookup is by token across all players and tracked, so a device token can move to
        // another player.
        var existing = await context.FcmTokens.FirstOrDefaultAsync(t => t.Token == token, cancellationToken);
        // Returns false only when the token already belongs to this player and is active. The
        // platform is not compared here.
        if (existing != null && existing.PlayerId == playerId && existing.IsActive)
        {
            return false;
        }

        if (existing == null)
        {
            context.FcmTokens.Add(new FcmTokenModel { PlayerId = playerId, Token = token, Platform = platform, CreatedAt = _now() });
        }
        else
        {
            // Reuses the existing row, with a new owner, platform and active flag, instead of
            // adding a second row for the same token.
            existing.PlayerId = playerId;
            existing.Platform = platform;
            existing.IsActive = true;
        }

        await context.SaveChangesAsync(cancellationToken);
        return true;
    }

    public async Task RemoveFcmTokenAsync(int playerId, string token, CancellationToken cancellationToken)
    {
        await using var context = GetContext();
        // Deletes only when the token belongs to this player, in one DELETE statement.
        await context.FcmTokens.Where(t => t.PlayerId == playerId && t.Token == token).ExecuteDeleteAsync(cancellationToken);
    }

    public async Task<PlayerModel> UpdateVersionInformationAsync(int playerId, Version version, CancellationToken cancellationToken)
    {
        await using var context = GetContext();
        var player = await context.Players.FirstAsync(p => p.Id == playerId, cancellationToken);
        // Version.ToString writes only the parts that were set. For example, new Version(2, 5, 1)
        // gives 2.5.1.
        player.ClientVersion = version.ToString();
        await context.SaveChangesAsync(cancellationToken);
        return player;
    }

    public async Task<AccountRemovalStatus> RequestRemoval(string email, string reason, CancellationToken cancellationToken)
    {
        await using var context = GetContext();
        // An e-mail that matches no player gives AccountNotFound.
        var player = await context.Players.FirstOrDefaultAsync(p => p.Email == email, cancellationToken);
        if (player == null)
        {
            return AccountRemovalStatus.AccountNotFound;
        }

        // Allows one request per player. A repeat returns AlreadyRegistered without saving.
        if (await context.AccountRemovals.AnyAsync(r => r.PlayerId == player.Id, cancellationToken))
        {
            return AccountRemovalStatus.AlreadyRegistered;
        }

        context.AccountRemovals.Add(new AccountRemovalModel { PlayerId = player.Id, Email = email, Reason = reason, RequestDate = _now() });
        await context.SaveChangesAsync(cancellationToken);
        return AccountRemovalStatus.Registered;
    }

    public async Task<PlayerModel> SetPreferredLanguageAsync(int playerId, string languageCode, CancellationToken cancellationToken)
    {
        await using var context = GetContext();
        // FirstAsync throws when the player is missing. The code is stored as given.
        var player = await context.Players.FirstAsync(p => p.Id == playerId, cancellationToken);
        player.LanguageCode = languageCode;
        await context.SaveChangesAsync(cancellationToken);
        return player;
    }
}
