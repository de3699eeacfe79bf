/*
 * Runs an inactivity pass in two steps, demotion first and warnings second. First, players past
 * the configured InactiveQualificationDays get the InactiveQualificationPoints value passed to
 * UpdateQualificationPointsAsync, and every registered notification service is told of the
 * demotion. Then players past InactiveQualificationWarningDays who come back from the
 * no-notification query are warned and marked with SetInactiveNotification. Both steps are
 * internal static methods that take their dependencies as arguments, so they can be called without
 * the timer.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Notifications;
using ALDENO.Timers.Core;

namespace ALDENO.Timers;

public class InactivePlayersTimer(IServiceScopeFactory serviceScopeFactory, ILogger<InactivePlayersTimer> logger) : TimersBase(serviceScopeFactory, logger)
{
    public override int? IntervalInMinutes => 1440; // 24 hours in minutes

    internal override async Task InvokeInternalAsync(IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        var logger = serviceProvider.GetRequiredService<ILogger<InactivePlayersTimer>>();
        var database = serviceProvider.GetRequiredService<IDbService>();
        // Resolving IEnumerable of a service from Microsoft DI yields an empty sequence when none
        // are registered. In that case Task.WhenAll below completes at once and no one is
        // notified.
        var notificationServices = serviceProvider.GetRequiredService<IEnumerable<INotificationService>>();
        var botSettings = serviceProvider.GetRequiredService<BotSettings>();

        await DeactivateInactivePlayersAsync(logger, database, notificationServices, botSettings, cancellationToken);

        await SendInactiveWarningsAsync(database, notificationServices, botSettings, cancellationToken);
    }

    internal static async Task DeactivateInactivePlayersAsync(
        ILogger<InactivePlayersTimer> logger,
        IDbService database,
        IEnumerable<INotificationService> notificationServices,
        BotSettings botSettings,
        CancellationToken cancellationToken)
    {
        var inactivePlayers = await database.GetInactivePlayersAsync(botSettings.Configuration.InactiveQualificationDays, cancellationToken);

        foreach (var player in inactivePlayers) {
            logger.LogInformation("Inactive player detected: {Player}.", player);
            await database.UpdateQualificationPointsAsync(player.Id, botSettings.Configuration.InactiveQualificationPoints);
            // isWarning is false for an applied demotion; warnings pass true.
            await Task.WhenAll(notificationServices.Select(service => service.NotifyInactivePlayerAsync(player, false, cancellationToken)));
        }
    }

    internal static async Task SendInactiveWarningsAsync(
        IDbService database,
        IEnumerable<INotificationService> notificationServices,
        BotSettings botSettings,
        CancellationToken cancellationToken)
    {
        var playersWithoutNotifications = await database.GetInactivePlayersWithoutNotificationsAsync(botSettings.Configuration.InactiveQualificationWarningDays, cancellationToken);

        foreach (var player in playersWithoutNotifications) {
            await Task.WhenAll(notificationServices.Select(service => service.NotifyInactivePlayerAsync(player, true, cancellationToken)));
            // The flag is written only after every service has finished. A notification that
            // throws leaves the player unmarked and skips the remaining players.
            await database.SetInactiveNotification(player.Id);
        }
    }
}
