/*
 * Forwards the notification events to the FCM push service. Tournament events first look up the
 * tournament's name. Inactivity texts are built here in the player's own translation, while the
 * other texts are left to the FCM service. Every send goes through the FCM service, which logs its
 * own failures; a player or tournament lookup here can still throw to the caller.
 */
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.PushNotifications;

namespace ALDENO.Notifications;

/// <summary>
/// Notifies players by a push to their devices.
/// </summary>
public class PushNotificationService(IFcmNotificationService fcm, IPlayerRepository playerRepository, ITournamentRepository tournamentRepository,
    BotSettings botSettings)
    : INotificationService
{
    /// <summary>
    /// An empty name when the tournament is not found. It is not HTML-encoded, because it goes into
    /// plain push text and not into a chat message.
    /// </summary>
    private async Task<string> TournamentNameAsync(int tournamentId, CancellationToken cancellationToken) =>
        (await tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: cancellationToken))?.Name ?? string.Empty;

    /// <summary>
    /// No title or text is passed, so the FCM service builds them from the sender's name and the
    /// start of the message.
    /// </summary>
    public Task NotifySendMessage(PrivateMessagesModel message, CancellationToken cancellationToken) =>
        fcm.SendNewMessageNotificationAsync(message, cancellationToken: cancellationToken);

    public async Task NotifyInactivePlayerAsync(HandModel hand, bool isWarning, CancellationToken cancellationToken)
    {
        // Uses the player loaded with the hand and reads the repository only when that player is
        // absent.
        var player = hand.Player ?? await playerRepository.GetPlayerAsync(hand.PlayerId, cancellationToken: cancellationToken);
        // A hand whose player cannot be found gets no push at all.
        if (player == null)
        {
            return;
        }

        var t = player.GetTranslation();
        var configuration = botSettings.Configuration;
        // A warning counts InactiveQualificationWarningDays and a demotion counts
        // InactiveQualificationDays; both texts quote the same point threshold.
        var text = isWarning
            ? string.Format(t.Inactive_warning, player.GetDisplayName(), configuration.InactiveQualificationWarningDays, configuration.InactiveQualificationPoints)
            : string.Format(t.Inactive_demoted, player.GetDisplayName(), configuration.InactiveQualificationDays, configuration.InactiveQualificationPoints);
        // The player's display name is the push title, and the translated text is the body.
        await fcm.SendInactiveNotificationAsync(player, player.GetDisplayName(), text, cancellationToken);
    }

    public async Task NotifyTournamentInvitedAsync(int tournamentId, int participantId, int playerId, CancellationToken cancellationToken) =>
        await fcm.SendTournamentInvitedNotificationAsync(playerId, tournamentId, await TournamentNameAsync(tournamentId, cancellationToken), cancellationToken);

    public async Task NotifyTournamentRegisteredAsync(int tournamentId, int participantId, int playerId, CancellationToken cancellationToken) =>
        await fcm.SendTournamentRegisteredNotificationAsync(playerId, tournamentId, await TournamentNameAsync(tournamentId, cancellationToken), cancellationToken);

    public async Task NotifyMatchCalledAsync(int tournamentId, int matchId, int playerId, byte tableNumber, string opponentName,
        bool opponentPlaysWeakHand, CancellationToken cancellationToken) =>
        await fcm.SendMatchCallNotificationAsync(playerId, tournamentId, matchId, await TournamentNameAsync(tournamentId, cancellationToken),
            tableNumber, opponentName, opponentPlaysWeakHand, cancellationToken);
}
