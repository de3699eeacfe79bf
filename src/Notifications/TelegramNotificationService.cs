/*
 * Sends the same notification events as private Telegram messages. SendAsync is the one path out:
 * it skips players without a Telegram user id and builds the text only after it knows the reader,
 * from that player's translation. Tournament names, message texts and opponent names are
 * HTML-encoded before they go into the translated formats. Players are read from the repository by
 * id, except for inactivity, which uses the player already loaded on the hand.
 */
using System.Net;
using Telegram.Bot;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;

namespace ALDENO.Notifications;

/// <summary>
/// Notifies players by a private message from the bot, in each player's language.
/// </summary>
public class TelegramNotificationService(
    ITelegramBotClient botClient,
    IDbService database,
    IPlayerRepository playerRepository,
    ITournamentRepository tournamentRepository,
    BotSettings botSettings,
    ILogger<TelegramNotificationService> logger) : INotificationService
{
    /// <summary>
    /// The text is a function of the translation rather than a string, so each recipient's own
    /// language picks the format and no text is built for a player who cannot be reached.
    /// </summary>
    private async Task SendAsync(PlayerModel? player, Func<TranslationBase, string> text, CancellationToken cancellationToken)
    {
        // A null player, or one with no Telegram user id, is skipped without a log entry.
        if (player?.TelegramUserId is { } userId)
        {
            await botClient.SafeRespondPersonalMessage(logger, database, userId, text(player.GetTranslation()), cancellationToken);
        }
    }

    /// <summary>
    /// A missing tournament gives an empty name. The name is HTML-encoded, like every user-written
    /// value in this class, before it goes into a format.
    /// </summary>
    private async Task<string> TournamentNameAsync(int tournamentId, CancellationToken cancellationToken) =>
        WebUtility.HtmlEncode((await tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: cancellationToken))?.Name ?? string.Empty);

    public async Task NotifySendMessage(PrivateMessagesModel message, CancellationToken cancellationToken)
    {
        // The sender is looked up on its own. If it is missing, ToUserLink is called on null and
        // string.Format writes null as an empty string.
        var sender = await playerRepository.GetPlayerAsync(message.SenderId, cancellationToken: cancellationToken);
        // If the recipient is missing, SendAsync does nothing.
        await SendAsync(await playerRepository.GetPlayerAsync(message.RecipientId, cancellationToken: cancellationToken),
            t => string.Format(t.Notification_private_message, sender?.ToUserLink(), WebUtility.HtmlEncode(message.Text)), cancellationToken);
    }

    public Task NotifyInactivePlayerAsync(HandModel hand, bool isWarning, CancellationToken cancellationToken)
    {
        var configuration = botSettings.Configuration;
        // Unlike the push service, there is no repository fallback when hand.Player is null. The
        // lambda calls hand.Player.ToUserLink only after SendAsync has checked that player.
        return SendAsync(hand.Player, t => isWarning
            ? string.Format(t.Inactive_warning, hand.Player.ToUserLink(), configuration.InactiveQualificationWarningDays, configuration.InactiveQualificationPoints)
            : string.Format(t.Inactive_demoted, hand.Player.ToUserLink(), configuration.InactiveQualificationDays, configuration.InactiveQualificationPoints),
            cancellationToken);
    }

    public async Task NotifyTournamentInvitedAsync(int tournamentId, int participantId, int playerId, CancellationToken cancellationToken)
    {
        // The name is read before the player, so a missing tournament still sends the text with an
        // empty name.
        var name = await TournamentNameAsync(tournamentId, cancellationToken);
        await SendAsync(await playerRepository.GetPlayerAsync(playerId, cancellationToken: cancellationToken),
            t => string.Format(t.Notification_tournament_invited, name), cancellationToken);
    }

    public async Task NotifyTournamentRegisteredAsync(int tournamentId, int participantId, int playerId, CancellationToken cancellationToken)
    {
        var name = await TournamentNameAsync(tournamentId, cancellationToken);
        await SendAsync(await playerRepository.GetPlayerAsync(playerId, cancellationToken: cancellationToken),
            t => string.Format(t.Notification_tournament_registered, name), cancellationToken);
    }

    public async Task NotifyMatchCalledAsync(int tournamentId, int matchId, int playerId, byte tableNumber, string opponentName,
        bool opponentPlaysWeakHand, CancellationToken cancellationToken)
    {
        var name = await TournamentNameAsync(tournamentId, cancellationToken);
        // When the opponent plays a weak hand, the translated note is added on a new line after
        // the call text.
        await SendAsync(await playerRepository.GetPlayerAsync(playerId, cancellationToken: cancellationToken),
            t => string.Format(t.Notification_match_called, name, tableNumber, WebUtility.HtmlEncode(opponentName))
                 + (opponentPlaysWeakHand ? "\n" + t.Weak_hand_Note : string.Empty),
            cancellationToken);
    }
}
