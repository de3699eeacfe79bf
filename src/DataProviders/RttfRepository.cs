using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ALDENO.Configuration;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.DataProviders;

/// <summary>
/// Players' links to their RTTF profiles, and the players and hands that RTTF tournament imports
/// feed, in the rating database.
/// </summary>
internal class RttfRepository(ILoggerFactory loggerFactory, string connectionString, AldenoConfiguration aldenoConfiguration, TimeProvider timeProvider) :
    SqlServicesBase(loggerFactory, connectionString, timeProvider),
    IRttfRepository
{
    /// <summary>
    /// Keeps two imports in this process from creating the same external player twice.
    /// </summary>
    private static readonly SemaphoreSlim CreationLock = new(1, 1);

    private readonly ILogger<RttfRepository> _logger = loggerFactory.CreateLogger<RttfRepository>();

    /// <summary>
    /// Linking another RTTF profile than the one stored resets its confirmation. Throws
    /// <see cref="KeyNotFoundException"/> when there is no such player.
    /// </summary>
    public async Task<PlayerModel> UpdateRttfProfileAsync(int playerId, int? rttfUserId = null, string? rttfUserName = null, bool? useRttfName = null)
    {
        await using var context = GetContext();
        var player = await context.Players.FirstOrDefaultAsync(p => p.Id == playerId)
                     ?? throw new KeyNotFoundException($"Player {playerId} is not registered.");

        if (rttfUserId != null && rttfUserId != player.RttfUserId)
        {
            player.RttfUserId = rttfUserId;
            player.IsRttfProfileConfirmed = false;
        }

        if (rttfUserName != null)
        {
            player.RttfUsername = rttfUserName;
        }

        if (useRttfName != null)
        {
            player.UseRttfName = useRttfName.Value;
        }

        await context.SaveChangesAsync();
        return player;
    }

    /// <summary>
    /// Stores the hand's count of external tournaments when one is given; returns the stored hand with
    /// its player. The other values of <paramref name="hand"/> are not written.
    /// </summary>
    public async Task<HandModel> UpdateHandAsync(HandModel hand, int? externalTournamentsCount = null)
    {
        await using var context = GetContext();
        var stored = await context.Hands.Include(h => h.Player).FirstOrDefaultAsync(h => h.Id == hand.Id)
                     ?? throw new KeyNotFoundException($"Hand {hand.Id} is not registered.");

        if (externalTournamentsCount != null)
        {
            stored.ExternalTournamentsCount = externalTournamentsCount.Value;
        }

        await context.SaveChangesAsync();
        return stored;
    }

    /// <summary>
    /// <paramref name="confirmation"/> is the Telegram user id that the RTTF profile shows. The player
    /// with that Telegram id who linked the profile gets it confirmed; any other player who had it
    /// confirmed loses the confirmation. Throws <see cref="KeyNotFoundException"/> when no player
    /// with that Telegram id has linked the profile.
    /// </summary>
    public async Task<PlayerModel> ConfirmRttfProfileAsync(int rttfUserId, string confirmation, CancellationToken cancellationToken = default)
    {
        if (!long.TryParse(confirmation, NumberStyles.None, CultureInfo.InvariantCulture, out var telegramUserId))
        {
            throw new ArgumentException($"\"{confirmation}\" is not a Telegram user id.", nameof(confirmation));
        }

        await using var context = GetContext();
        var player = await context.Players
                         .FirstOrDefaultAsync(p => p.TelegramUserId == telegramUserId && p.RttfUserId == rttfUserId, cancellationToken)
                     ?? throw new KeyNotFoundException($"No player with Telegram id {telegramUserId} has linked RTTF profile {rttfUserId}.");

        var previous = await context.Players
            .Where(p => p.Id != player.Id && p.RttfUserId == rttfUserId && p.IsRttfProfileConfirmed)
            .ToListAsync(cancellationToken);
        foreach (var other in previous)
        {
            _logger.LogWarning("RTTF profile {RttfUserId} moves from player {Previous} to player {PlayerId}.", rttfUserId, other.Id, player.Id);
            other.IsRttfProfileConfirmed = false;
        }

        player.IsRttfProfileConfirmed = true;
        await context.SaveChangesAsync(cancellationToken);
        return player;
    }

    /// <summary>
    /// The RTTF user is, in this order: the chat player who confirmed that RTTF profile, the external
    /// player made for that RTTF id by an earlier import, or a new external player (no Telegram
    /// account, the RTTF id and name). The player gets a hand of the type at the start rating when it
    /// has none. An external player's name follows the RTTF name. Returns the hand with its player;
    /// never <see langword="null"/>.
    /// </summary>
    public async Task<HandModel?> GetOrCreateRttfPlayerHandAsync(int rttfUserId, HandType handType, string name, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rttfUserId);

        await CreationLock.WaitAsync(cancellationToken);
        try
        {
            await using var context = GetContext();
            var player = await context.Players
                             .Where(p => p.RttfUserId == rttfUserId && !p.IsExternal && p.IsRttfProfileConfirmed)
                             .OrderBy(p => p.Id)
                             .FirstOrDefaultAsync(cancellationToken)
                         ?? await context.Players
                             .Where(p => p.RttfUserId == rttfUserId && p.IsExternal)
                             .OrderBy(p => p.Id)
                             .FirstOrDefaultAsync(cancellationToken);

            if (player == null)
            {
                player = new PlayerModel
                {
                    Name = name,
                    IsExternal = true,
                    RttfUserId = rttfUserId,
                    RttfUsername = name,
                    UseRttfName = true,
                    CreatedAt = _now(),
                };
                context.Players.Add(player);
                _logger.LogInformation("New external player for RTTF user {RttfUserId}: {Name}.", rttfUserId, name);
            }
            else if (player.IsExternal && !string.IsNullOrWhiteSpace(name) && player.Name != name)
            {
                player.Name = name;
                player.RttfUsername = name;
            }

            var hand = player.Id == 0
                ? null
                : await context.Hands.FirstOrDefaultAsync(h => h.PlayerId == player.Id && h.HandType == handType, cancellationToken);
            if (hand == null)
            {
                hand = new HandModel { Player = player, HandType = handType, Rating = aldenoConfiguration.StartRatingElo };
                context.Hands.Add(hand);
            }

            await context.SaveChangesAsync(cancellationToken);

            return await context.Hands.AsNoTracking().Include(h => h.Player)
                .FirstAsync(h => h.Id == hand.Id, cancellationToken);
        }
        finally
        {
            CreationLock.Release();
        }
    }
}
