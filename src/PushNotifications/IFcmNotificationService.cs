using ALDENO.DataProviders.Models;

namespace ALDENO.PushNotifications;

/// <summary>
/// Sends FCM pushes. Per-token methods return a string result from the send.
/// </summary>
public interface IFcmNotificationService {
    /// <summary>
    /// A visible notification. extraData adds string key/value pairs to the data payload alongside
    /// the push type.
    /// </summary>
    Task<string> SendNotificationAsync(string targetToken,
                                       string title,
                                       string text,
                                       PushType pushType = PushType.Information,
                                       FcmPlatform platform = FcmPlatform.Unknown,
                                       CancellationToken cancellationToken = default,
                                       IReadOnlyDictionary<string, string>? extraData = null);

    /// <summary>
    /// Data-only FCM envelope — no title/body/notification, only the PushType marker
    /// and any arbitrary string→string payload. Used by the tournament-live streams:
    /// open web tabs in the player's browser handle these silently via the service
    /// worker's 'message' event and re-fetch the affected screen, without spamming a
    /// visible push. See <see cref="TournamentLiveBroadcaster"/>.
    /// </summary>
    Task<string> SendDataOnlyAsync(string targetToken,
                                   PushType pushType,
                                   IReadOnlyDictionary<string, string>? extraData = null,
                                   CancellationToken cancellationToken = default);

    /// <summary>
    /// The game-related sends below target every registered token of the player, with
    /// caller-localised title and text.
    /// </summary>
    Task SendNewGameNotificationAsync(PlayerModel player, GameModel game,
                                string title, string text, CancellationToken cancellationToken = default);

    Task SendConfirmedGameNotificationAsync(PlayerModel player, GameModel game,
                                            string title, string text, CancellationToken cancellationToken);

    Task SendDiscardedGameNotificationAsync(PlayerModel player, GameModel game,
                                            string title, string text, CancellationToken cancellationToken);

    Task SendRevertGameNotificationAsync(PlayerModel player, GameModel game,
                                            string title, string text, CancellationToken cancellationToken);

    Task SendQualificationPassedNotificationAsync(PlayerModel player,
                                                  string title, string text, CancellationToken cancellationToken);

    Task SendConfirmReminderAsync(PlayerModel player, GameModel game,
                                  string title, string text, CancellationToken cancellationToken);

    /// <summary>
    /// Sent to warn a player about inactivity, or to report that the player has been disabled.
    /// </summary>
    Task SendInactiveNotificationAsync(PlayerModel player, string title, string text, CancellationToken cancellationToken = default);

    /// <summary>
    /// A null title or text means the sender picks its own content for the message.
    /// </summary>
    Task SendNewMessageNotificationAsync(PrivateMessagesModel message,
                                  string? title=null, string? text=null, CancellationToken cancellationToken = default);

    // ---------- Tournament notifications & alerts ----------

    Task SendMatchCallNotificationAsync(
        int playerId,
        int tournamentId,
        int matchId,
        string tournamentName,
        int tableNumber,
        string opponentName,
        bool opponentPlaysWeakHand,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sent on the Called to InProgress transition of a match.
    /// </summary>
    Task SendMatchStartedNotificationAsync(
        int playerId,
        int tournamentId,
        string tournamentName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// score is preformatted text, passed through as it is.
    /// </summary>
    Task SendMatchCompletedNotificationAsync(
        int playerId,
        int tournamentId,
        string tournamentName,
        string score,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sent to the organizer only, when a confirmed participant never reached a table.
    /// </summary>
    Task SendNoShowAlertAsync(
        int organizerId,
        int tournamentId,
        string tournamentName,
        string matchDescription,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// ratingDelta may be negative. It is the change from this tournament's matches.
    /// </summary>
    Task SendTournamentFinishedNotificationAsync(
        int playerId,
        int tournamentId,
        string tournamentName,
        int place,
        int ratingDelta,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Tells the player the confirmation was cleared after a gating edit and must be given again.
    /// </summary>
    Task SendParticipationResetNotificationAsync(
        int playerId,
        int tournamentId,
        string tournamentName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sent to each participant when the organizer cancels the tournament.
    /// </summary>
    Task SendTournamentCancelledNotificationAsync(
        int playerId,
        int tournamentId,
        string tournamentName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Push side of the invite flow. The email side goes through IEmailService.
    /// </summary>
    Task SendTournamentInvitedNotificationAsync(
        int playerId,
        int tournamentId,
        string tournamentName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Notifies that a player registered for the tournament.
    /// </summary>
    Task SendTournamentRegisteredNotificationAsync(
        int playerId,
        int tournamentId,
        string tournamentName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sent to the organizer only, when a table becomes free.
    /// </summary>
    Task SendTableFreeAlertAsync(
        int organizerId,
        int tournamentId,
        string tournamentName,
        int tableNumber,
        CancellationToken cancellationToken = default);

    // ---------- Tournament live data refresh (data-only push) ----------

    /// <summary>
    /// Silent data-only push: the service worker (or in-tab 'message' subscriber) re-fetches
    /// any screen currently showing <paramref name="tournamentId"/>. No system tray notification,
    /// no sound, no title/body in the OS.
    ///
    /// PER-PUSH STRIP: the JSON <c>data</c> object is capped at ~4KB by FCM, and our payload has
    /// grown past it on populated standings (web debug build reported 4540 bytes). When the full
    /// payload is too big, drop optional advisory fields and resend; recipients already know to
    /// refresh whatever they're showing, so the minimum is just <c>pushType</c> + <c>tournamentId</c>
    /// + <c>version</c> (~120 bytes). See <c>FirebaseRequests.SendAsync</c>.
    /// </summary>
    Task SendTournamentDataChangedAsync(
        IEnumerable<int> playerIds,
        int tournamentId,
        TournamentChange change,
        long version,
        CancellationToken cancellationToken = default);
}
