using ALDENO.Actions;
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations;

/// <summary>
/// Runs one member of an action, then awaits what the action deferred.
/// </summary>
public class ActionCommand(IAldenoAction action, Func<CancellationToken, Task> execute, bool logChatLastMessage = false) : AbstractCommand
{
    public override bool LogChatLastMessage => logChatLastMessage;

    public override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await execute(cancellationToken);
        if (action is ActionsBase actionsBase)
        {
            await actionsBase.WhenDeferredAsync();
        }
    }
}
