namespace ALDENO.Exceptions;

/// <summary>
/// The polling loop must build a new scope and client before it goes on.
/// </summary>
public class ScopeRecreationRequiredException(string message, Exception innerException) : Exception(message, innerException)
{
}
