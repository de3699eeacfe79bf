namespace ALDENO.Commands.Abstractions;

/// <summary>
/// A command recognised in an update, ready to run.
/// </summary>
public abstract class AbstractCommand
{
    /// <summary>
    /// Whether the command's message counts as the chat's last message.
    /// </summary>
    public virtual bool LogChatLastMessage => false;

    public abstract Task ExecuteAsync(CancellationToken cancellationToken);
}
