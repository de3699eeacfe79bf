namespace ALDENO.Core;

/// <summary>
/// Receives bot updates until the token is cancelled.
/// </summary>
public interface IReceiverService
{
	/// <summary>
	/// Start receiver.
	/// </summary>
	Task ReceiveAsync(CancellationToken cancellationToken);
}
