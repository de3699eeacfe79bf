/*
 * Private messaging between players: a recipient's conversations, the messages from one sender,
 * and sending with an optional Point location.
 */
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Implementation;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Services.Abstractions;

public interface IMessagesService {
    Task<List<ConversationInfo>> GetConversationsAsync(int recipientId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The recipient id comes before the sender id here, which is the reverse of SendMessageAsync.
    /// </summary>
    Task<List<PrivateMessagesModel>> GetMessagesAsync(int recipientId, int senderId, CancellationToken cancellationToken = default);
    Task<PrivateMessagesModel> SendMessageAsync(int senderId, int recipientId, string content, Point? location = null, CancellationToken cancellationToken = default);

}
