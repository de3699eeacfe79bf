using ALDENO.DataProviders.Models;

namespace ALDENO.Notifications;

/// <summary>
/// Fans tournament, message and inactivity events out to the player's enabled channels.
/// </summary>
public interface INotificationService {
    /// <summary>
    /// Notifies the recipient of a newly persisted private message.
    /// </summary>
    Task NotifySendMessage(PrivateMessagesModel message, CancellationToken cancellationToken);

    /// <summary>
    /// Отправить уведомление о неактивности игрока
    /// </summary>
    /// <param name="hand">Рука игрока</param>
    /// <param name="isWarning">Отправленное предупреждение или уведомление об отключении</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Задача, завершающаяся отправкой уведомления</returns>
    Task NotifyInactivePlayerAsync(HandModel hand, bool isWarning, CancellationToken cancellationToken);

    /// <summary>
    /// Notify web + Telegram that a player was invited into the tournament's draft pool
    /// (awaiting confirmation). Called from <c>TournamentService.InviteAsync</c> after
    /// participant is persisted.
    /// </summary>
    Task NotifyTournamentInvitedAsync(int tournamentId, int participantId, int playerId, CancellationToken cancellationToken);

    /// <summary>
    /// A player confirmed participation. Sent to the organizer (both channels) for
    /// registration-stage tournaments so they know who's showing. For the final
    /// stage we don't notify — the confirmation itself is about schedule sanity.
    /// </summary>
    Task NotifyTournamentRegisteredAsync(int tournamentId, int participantId, int playerId, CancellationToken cancellationToken);

    /// <summary>
    /// Officiant has called a match; deliver to whichever channels the player
    /// has enabled for <see cref="PushType.TournamentMatchCall"/>.
    /// </summary>
    Task NotifyMatchCalledAsync(
        int tournamentId,
        int matchId,
        int playerId,
        byte tableNumber,
        string opponentName,
        bool opponentPlaysWeakHand,
        CancellationToken cancellationToken);
}
