using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ALDENO.Timers.Core;

/// <summary>
/// Periodic job. Each run gets a new service scope; a failing run is logged and the next run goes on.
/// </summary>
public abstract class TimersBase(IServiceScopeFactory serviceScopeFactory, ILogger logger) : BackgroundService
{
    /// <summary>
    /// Minutes between runs, one by default; null means no periodic run.
    /// </summary>
    public virtual int? IntervalInMinutes => 1;

    /// <summary>
    /// Runs once when the program starts.
    /// </summary>
    public virtual bool RunOnStart => false;

    /// <summary>
    /// Runs again at the start of each polling session.
    /// </summary>
    public virtual bool RunOnSessionStart => false;

    internal abstract Task InvokeInternalAsync(IServiceProvider serviceProvider, CancellationToken cancellationToken);

    /// <summary>
    /// Runs the job once in a new scope.
    /// </summary>
    public async Task InvokeAsync(CancellationToken cancellationToken)
    {
        try
        {
            await using var scope = serviceScopeFactory.CreateAsyncScope();
            await InvokeInternalAsync(scope.ServiceProvider, cancellationToken);
            logger.LogInformation("Timer {Timer} has run.", GetType().Name);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            logger.LogError(ex, "Timer {Timer} failed.", GetType().Name);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (RunOnStart)
        {
            await InvokeAsync(stoppingToken);
        }

        // The setting Timers:{name}:IntervalInMinutes overrides the interval, e.g. for a try.
        var interval = IntervalInMinutes;
        using (var scope = serviceScopeFactory.CreateScope())
        {
            if (int.TryParse(scope.ServiceProvider.GetService<IConfiguration>()?[$"Timers:{GetType().Name}:IntervalInMinutes"], out var minutes))
            {
                interval = minutes;
            }
        }

        if (interval is not { } period)
        {
            return;
        }

        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(period));
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                await InvokeAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
