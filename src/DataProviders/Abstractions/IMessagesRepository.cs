/*
 * Private messaging store: lists a recipient's conversations, loads the messages between a
 * recipient and a sender, and adds a message with an optional location.
 */
using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.DataProviders.Abstractions;

public interface IMessagesRepository
{
    Task<List<ConversationInfo>> GetConversationsAsync(int recipientId, CancellationToken cancellationToken = default);
    
    Task<List<PrivateMessagesModel>> GetMessagesAsync(int recipientId, int senderId, CancellationToken cancellationToken = default);

    Task<PrivateMessagesModel> AddMessageAsync(int senderId, int recipientId, string content, Point? location = null,
        CancellationToken cancellationToken = default);
}
