/*
 * Declares the ranking queries: the overall player top (TopFull), the top of players active over a
 * number of days (TopActive), and a paged list of chats for a player. Each player-top query comes
 * in two forms: one takes a Telegram chat id as a long, and one takes an int chat id. The chat key
 * is nullable in both forms, and every query takes paging information and a target player.
 */
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Implementation;
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.DataProviders.Abstractions;

public interface ITopRepository {
    /// <summary>
    /// Location and distance are separate optional filters that both default to null, and including
    /// newbies or images is off unless requested.
    /// </summary>
    Task<TopFull> GetTopAsync(long? telegramChatId,
                                 PageInfo pageInfo,
                                 PlayerModel targetPlayer,
                                 bool includeNewbies = false,
                                 bool includeImages = false,
                                 Point? location = null,
                                 double? distance = null,
                                 CancellationToken cancellationToken = default);

    Task<TopFull> GetTopWithChatIdAsync(int? chatId,
                                 PageInfo pageInfo,
                                 PlayerModel targetPlayer,
                                 bool includeNewbies = false,
                                 bool includeImages = false,
                                 Point? location = null,
                                 double? distance = null,
                                 CancellationToken cancellationToken = default);

    /// <summary>
    /// Days sets the activity window; the other options match GetTopAsync, except there is no
    /// location or distance filter.
    /// </summary>
    Task<TopActive> GetTopActiveAsync(long? telegramChatId,
                              int days,
                              PageInfo pageInfo,
                              PlayerModel targetPlayer,
                              bool includeNewbies = false,
                              bool includeImages = false,
                              CancellationToken cancellationToken = default);

    Task<TopActive> GetTopActiveWithChatIdAsync(int? chatId,
                              int days,
                              PageInfo pageInfo,
                              PlayerModel targetPlayer,
                              bool includeNewbies = false,
                              bool includeImages = false,
                              CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the chats and their PageInfo together in a tuple, and unlike the other queries it
    /// takes no cancellation token.
    /// </summary>
    Task<(List<TopChats> chats, PageInfo pageInfo)> GetTopChatsAsync(PlayerModel player, PageInfo pageInfo);
}
