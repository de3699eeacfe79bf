using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ALDENO.DataProviders.Models;

namespace ALDENO.DataProviders;

/// <summary>
/// Base of the repositories: each call opens its own context on the connection string.
/// </summary>
public abstract class SqlServicesBase(ILoggerFactory loggerFactory, string connectionString, TimeProvider timeProvider)
{
    protected readonly ILoggerFactory _loggerFactory = loggerFactory;
    protected readonly TimeProvider _timeProvider = timeProvider;

    /// <summary>
    /// A new context; the caller disposes it.
    /// </summary>
    protected TTRatingDB GetContext() => new(_loggerFactory, connectionString);

    /// <summary>
    /// The current UTC time of the injected clock.
    /// </summary>
    protected readonly Func<DateTime> _now = () => timeProvider.GetUtcNow().UtcDateTime;

    /// <summary>
    /// The chat with the Telegram id, tracked by the context; throws KeyNotFoundException when the
    /// chat is unknown.
    /// </summary>
    protected static async Task<ChatModel> GetChatByTelegramChatIdAsync(TTRatingDB context, long chatId, CancellationToken cancellationToken = default)
        => await context.Chats.FirstOrDefaultAsync(c => c.TelegramChatId == chatId, cancellationToken)
           ?? throw new KeyNotFoundException($"Chat {chatId} is not registered.");

    /// <summary>
    /// Confirmed, not discarded games between one of the hands and any hand of the player.
    /// </summary>
    protected static IQueryable<GameModel> QueryGamesForBoth(TTRatingDB context, PlayerModel player, IEnumerable<int> handIds)
    {
        var ids = handIds.ToList();
        return context.Games.Where(g => g.IsConfirmed1 && g.IsConfirmed2 && g.DiscardedById == null &&
            ((ids.Contains(g.PlayerHand1Id) && g.PlayerHand2.PlayerId == player.Id) ||
             (ids.Contains(g.PlayerHand2Id) && g.PlayerHand1.PlayerId == player.Id)));
    }
}
