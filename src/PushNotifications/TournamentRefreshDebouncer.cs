using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ALDENO.DataProviders.Abstractions;

namespace ALDENO.PushNotifications;

/// <summary>
/// <see cref="ITournamentRefreshDebouncer"/> with one window per tournament. The first signal of
/// a quiet tournament is pushed at once (leading edge) and opens a window of
/// <c>Tournaments:LiveBroadcastDebounceMs</c> (1000 ms by default). Signals inside the window are
/// merged and pushed once when it closes (trailing edge), which opens the next window; a window
/// that closes with nothing merged ends the burst. Every push reads the tournament's version at
/// send time. Signals of different kinds in one window give one send per kind, each to the
/// recipients signalled with it.
/// </summary>
public sealed class TournamentRefreshDebouncer : ITournamentRefreshDebouncer, IDisposable
{
    public const string WindowSetting = "Tournaments:LiveBroadcastDebounceMs";
    private const int DefaultWindowMs = 1000;

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<TournamentRefreshDebouncer> _logger;
    private readonly TimeSpan _window;
    private readonly object _lock = new();
    private readonly Dictionary<int, Burst> _bursts = [];

    /// <summary>
    /// IFcmNotificationService and ITournamentRepository are resolved from a new scope for each
    /// push, so the debouncer itself can be a singleton.
    /// </summary>
    public TournamentRefreshDebouncer(IServiceScopeFactory scopeFactory, IConfiguration configuration,
        TimeProvider timeProvider, ILogger<TournamentRefreshDebouncer> logger)
    {
        _scopeFactory = scopeFactory;
        _timeProvider = timeProvider;
        _logger = logger;
        _window = TimeSpan.FromMilliseconds(Math.Max(0, configuration.GetValue(WindowSetting, DefaultWindowMs)));
    }

    public void Signal(int tournamentId, IReadOnlyCollection<int> recipients, TournamentChange change)
    {
        Dictionary<TournamentChange, HashSet<int>>? leading = null;
        lock (_lock)
        {
            if (_bursts.TryGetValue(tournamentId, out var burst))
            {
                Add(burst.Pending, change, recipients);
            }
            else
            {
                burst = new Burst();
                _bursts[tournamentId] = burst;
                leading = [];
                Add(leading, change, recipients);
                burst.Timer = _timeProvider.CreateTimer(_ => OnWindowClosed(tournamentId), null, _window, Timeout.InfiniteTimeSpan);
            }
        }

        if (leading is not null)
            _ = PushAsync(tournamentId, leading);
    }

    private void OnWindowClosed(int tournamentId)
    {
        Dictionary<TournamentChange, HashSet<int>> trailing;
        lock (_lock)
        {
            if (!_bursts.TryGetValue(tournamentId, out var burst))
                return;
            if (burst.Pending.Count == 0)
            {
                burst.Timer?.Dispose();
                _bursts.Remove(tournamentId);
                return;
            }
            trailing = burst.Pending;
            burst.Pending = [];
            burst.Timer?.Change(_window, Timeout.InfiniteTimeSpan);
        }

        _ = PushAsync(tournamentId, trailing);
    }

    private async Task PushAsync(int tournamentId, Dictionary<TournamentChange, HashSet<int>> batch)
    {
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var repository = scope.ServiceProvider.GetRequiredService<ITournamentRepository>();
            var push = scope.ServiceProvider.GetRequiredService<IFcmNotificationService>();

            var tournament = await repository.GetTournamentAsync(tournamentId);
            if (tournament is null)
            {
                _logger.LogWarning("Refresh push skipped: tournament {TournamentId} not found", tournamentId);
                return;
            }

            long version = tournament.Version ?? 0;
            foreach (var (change, recipients) in batch)
                await push.SendTournamentDataChangedAsync(recipients, tournamentId, change, version);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Refresh push failed for tournament {TournamentId}", tournamentId);
        }
    }

    private static void Add(Dictionary<TournamentChange, HashSet<int>> batch, TournamentChange change, IReadOnlyCollection<int> recipients)
    {
        if (!batch.TryGetValue(change, out var set))
            batch[change] = set = [];
        set.UnionWith(recipients);
    }

    public void Dispose()
    {
        lock (_lock)
        {
            foreach (var burst in _bursts.Values)
                burst.Timer?.Dispose();
            _bursts.Clear();
        }
    }

    private sealed class Burst
    {
        public Dictionary<TournamentChange, HashSet<int>> Pending = [];
        public ITimer? Timer;
    }
}
