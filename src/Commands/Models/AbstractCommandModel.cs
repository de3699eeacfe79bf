namespace ALDENO.Commands.Models;

/// <summary>
/// Data of a command that a dialog carries between the messages of a conversation.
/// </summary>
public abstract class AbstractCommandModel
{
}
