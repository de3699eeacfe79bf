/*
 * A scheduled job that, on each invocation from the base timer, resolves the chat service from the
 * provider it is handed and asks it to recalculate the default topics of chats.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Timers.Core;

namespace ALDENO.Timers;

public class DbMaintenanceTimer(IServiceScopeFactory serviceScopeFactory, ILogger<DbMaintenanceTimer> logger) : TimersBase(serviceScopeFactory, logger)
{
    public override int? IntervalInMinutes => 1380; // 23 hours
    public override bool RunOnStart => true;

    internal override async Task InvokeInternalAsync(IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        // Resolved from the provider passed to this invocation, not taken through the constructor.
        var chatService = serviceProvider.GetRequiredService<IChatService>();

        await chatService.RecalculateChatDefaultTopicsAsync(cancellationToken);
    }
}
