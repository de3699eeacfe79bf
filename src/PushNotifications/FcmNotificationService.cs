/*
 * Turns the bot's events into FCM pushes. The public methods build an English title, a body and
 * string data, then pass them down one chain. SendToPlayerIdAsync loads the player by id.
 * SendToPlayerAsync reads the player's tokens and sends to each one in turn. SendAsync posts one
 * message built by BuildMessage, reads FCM's answer, and marks a token inactive when FCM reports
 * it unregistered. Each layer catches and logs its own exceptions, so a failure stops at the
 * nearest layer and the callers get no exception. The only shared state is read-only: the
 * settings, the serializer options and the repository. Each send takes a fresh client from the
 * HTTP client factory.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;

namespace ALDENO.PushNotifications;

/// <summary>
/// <see cref="IFcmNotificationService"/> over the Firebase Cloud Messaging HTTP v1 API: each push is one
/// <c>POST {Fcm:BaseUrl}/v1/projects/{Fcm:ProjectId}/messages:send</c> carrying
/// <c>{"message":{"token","notification":{"title","body"},"data":{...}}}</c>. The data always holds
/// <c>pushType</c> (the <see cref="PushType"/> name) and the ids the push is about (gameId,
/// tournamentId, matchId, ...), all as strings, as FCM requires.
/// <para>
/// The player-level sends go to every active token of the player, one message per token. A token
/// that FCM answers as unregistered (404 NOT_FOUND / UNREGISTERED) is marked inactive, so later
/// sends skip it; the other tokens still get their message. No send throws to its caller: the callers
/// fire and forget, so every failure is logged here, and the per-token sends return an empty string
/// instead of a message name.
/// </para>
/// </summary>
public sealed class FcmNotificationService : IFcmNotificationService
{
    /// <summary>Name of the HttpClient registered for FCM.</summary>
    public const string HttpClientName = "Fcm";

    /// <summary>
    /// A longer message is cut to this many characters plus "…". For example, a 200-character text
    /// becomes 150 characters and the ellipsis.
    /// </summary>
    private const int MaxMessagePreviewLength = 150;

    /// <summary>
    /// The serializer options for PostAsJsonAsync. The body is a JsonObject, so its keys are
    /// written exactly as they are set in BuildMessage.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IPlayerRepository _playerRepository;
    private readonly FcmSettings _settings;
    private readonly ILogger<FcmNotificationService> _logger;

    /// <summary>
    /// Takes only its dependencies and does no work.
    /// </summary>
    public FcmNotificationService(IHttpClientFactory httpClientFactory, IPlayerRepository playerRepository,
        FcmSettings settings, ILogger<FcmNotificationService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _playerRepository = playerRepository;
        _settings = settings;
        _logger = logger;
    }

    // ---------- Single-token sends ----------

    public Task<string> SendNotificationAsync(string targetToken, string title, string text,
        PushType pushType = PushType.Information, FcmPlatform platform = FcmPlatform.Unknown,
        CancellationToken cancellationToken = default, IReadOnlyDictionary<string, string>? extraData = null) =>
        SendAsync(targetToken, platform, pushType, title, text, extraData, cancellationToken);

    /// <summary>
    /// Passing a null title and a null text is what makes BuildMessage leave out the notification.
    /// With an Unknown platform, no android or apns block is added.
    /// </summary>
    public Task<string> SendDataOnlyAsync(string targetToken, PushType pushType,
        IReadOnlyDictionary<string, string>? extraData = null, CancellationToken cancellationToken = default) =>
        SendAsync(targetToken, FcmPlatform.Unknown, pushType, null, null, extraData, cancellationToken);

    // ---------- Game pushes: every token of the player ----------

    public Task SendNewGameNotificationAsync(PlayerModel player, GameModel game, string title, string text,
        CancellationToken cancellationToken = default) =>
        SendToPlayerAsync(player, PushType.NewGame, title, text, GameData(game), cancellationToken);

    /// <summary>
    /// GameData carries gameId, and tournamentId too when the game belongs to a tournament.
    /// </summary>
    public Task SendConfirmedGameNotificationAsync(PlayerModel player, GameModel game, string title, string text,
        CancellationToken cancellationToken) =>
        SendToPlayerAsync(player, PushType.GameConfirmed, title, text, GameData(game), cancellationToken);

    public Task SendDiscardedGameNotificationAsync(PlayerModel player, GameModel game, string title, string text,
        CancellationToken cancellationToken) =>
        SendToPlayerAsync(player, PushType.GameDiscarded, title, text, GameData(game), cancellationToken);

    public Task SendRevertGameNotificationAsync(PlayerModel player, GameModel game, string title, string text,
        CancellationToken cancellationToken) =>
        SendToPlayerAsync(player, PushType.GameReverted, title, text, GameData(game), cancellationToken);

    /// <summary>
    /// There is no extra data, so the message carries only pushType.
    /// </summary>
    public Task SendQualificationPassedNotificationAsync(PlayerModel player, string title, string text,
        CancellationToken cancellationToken) =>
        SendToPlayerAsync(player, PushType.QualificationPassed, title, text, null, cancellationToken);

    public Task SendConfirmReminderAsync(PlayerModel player, GameModel game, string title, string text,
        CancellationToken cancellationToken) =>
        SendToPlayerAsync(player, PushType.ConfirmReminder, title, text, GameData(game), cancellationToken);

    /// <summary>
    /// Also used by the push notification service, with the player's display name as the title and
    /// the translated text as the body.
    /// </summary>
    public Task SendInactiveNotificationAsync(PlayerModel player, string title, string text,
        CancellationToken cancellationToken = default) =>
        SendToPlayerAsync(player, PushType.Inactive, title, text, null, cancellationToken);

    /// <summary>
    /// Goes to the recipient of the message. Without a title the sender's name is used
    /// ("Message from ..."); without a text, the start of the message itself.
    /// </summary>
    public async Task SendNewMessageNotificationAsync(PrivateMessagesModel message, string? title = null,
        string? text = null, CancellationToken cancellationToken = default)
    {
        // The sender lookup happens before any send and can throw, so this method has its own
        // catch.
        try
        {
            // Only a null title is replaced. An empty string given by the caller is sent as it is.
            if (title is null)
            {
                var sender = await _playerRepository.GetPlayerAsync(message.SenderId, cancellationToken: cancellationToken);
                // A sender that is no longer stored falls back to the generic "New message" title.
                title = sender is null ? "New message" : $"Message from {sender.GetDisplayName()}";
            }

            // Only a null text is replaced by the preview. A message of exactly 150 characters is
            // sent whole and without the ellipsis.
            text ??= message.Text.Length <= MaxMessagePreviewLength
                ? message.Text
                : message.Text[..MaxMessagePreviewLength] + "…";

            // The ids let the client open the conversation; the recipient is known from the token
            // itself.
            var data = new Dictionary<string, string>
            {
                ["messageId"] = Invariant(message.Id),
                ["senderId"] = Invariant(message.SenderId),
            };
            // The push goes to the recipient, who is looked up by id.
            await SendToPlayerIdAsync(message.RecipientId, PushType.NewMessage, title, text, data, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Push {PushType} for message {MessageId} failed", PushType.NewMessage, message.Id);
        }
    }

    // ---------- Tournament pushes: the player by id ----------

    public Task SendMatchCallNotificationAsync(int playerId, int tournamentId, int matchId, string tournamentName,
        int tableNumber, string opponentName, bool opponentPlaysWeakHand, CancellationToken cancellationToken = default)
    {
        // A blank name becomes "your opponent". For example, table 3 with an empty name and a weak
        // hand gives "Your match against your opponent (weak hand) is called to table 3."
        var opponent = string.IsNullOrWhiteSpace(opponentName) ? "your opponent" : opponentName;
        var hand = opponentPlaysWeakHand ? " (weak hand)" : string.Empty;
        var data = TournamentData(tournamentId);
        data["matchId"] = Invariant(matchId);
        // The table number is in the data as well as the text, so the client can use it without
        // parsing the body.
        data["tableNumber"] = Invariant(tableNumber);
        return SendToPlayerIdAsync(playerId, PushType.TournamentMatchCall,
            $"{tournamentName}: table {tableNumber}",
            $"Your match against {opponent}{hand} is called to table {tableNumber}.",
            data, cancellationToken);
    }

    public Task SendMatchStartedNotificationAsync(int playerId, int tournamentId, string tournamentName,
        CancellationToken cancellationToken = default) =>
        SendToPlayerIdAsync(playerId, PushType.TournamentMatchStarted, tournamentName,
            "Your match has started.", TournamentData(tournamentId), cancellationToken);

    public Task SendMatchCompletedNotificationAsync(int playerId, int tournamentId, string tournamentName, string score,
        CancellationToken cancellationToken = default) =>
        SendToPlayerIdAsync(playerId, PushType.TournamentMatchCompleted, tournamentName,
            $"Your match is over: {score}.", TournamentData(tournamentId), cancellationToken);

    /// <summary>
    /// The text is the caller's description as it is; the timer also uses this alert to tell the
    /// organizer that every match is over, so the title stays neutral.
    /// </summary>
    public Task SendNoShowAlertAsync(int organizerId, int tournamentId, string tournamentName, string matchDescription,
        CancellationToken cancellationToken = default) =>
        SendToPlayerIdAsync(organizerId, PushType.TournamentNoShow, $"{tournamentName}: organizer alert",
            matchDescription, TournamentData(tournamentId), cancellationToken);

    public Task SendTournamentFinishedNotificationAsync(int playerId, int tournamentId, string tournamentName, int place,
        int ratingDelta, CancellationToken cancellationToken = default)
    {
        // A fixed sign, whatever the culture: 12 gives "+12", -5 gives "-5" and 0 gives "0".
        var delta = ratingDelta.ToString("+0;-0;0", CultureInfo.InvariantCulture);
        // A place of 0 or less leaves the place out of the text. It is still written into the data
        // below.
        var text = place > 0
            ? $"The tournament is over. Your place: {place}. Rating change: {delta}."
            : $"The tournament is over. Rating change: {delta}.";
        var data = TournamentData(tournamentId);
        data["place"] = Invariant(place);
        data["ratingDelta"] = Invariant(ratingDelta);
        return SendToPlayerIdAsync(playerId, PushType.TournamentFinished, tournamentName, text, data, cancellationToken);
    }

    public Task SendParticipationResetNotificationAsync(int playerId, int tournamentId, string tournamentName,
        CancellationToken cancellationToken = default) =>
        SendToPlayerIdAsync(playerId, PushType.TournamentParticipationReset, tournamentName,
            "The tournament details have changed. Please confirm your participation again.",
            TournamentData(tournamentId), cancellationToken);

    public Task SendTournamentCancelledNotificationAsync(int playerId, int tournamentId, string tournamentName,
        CancellationToken cancellationToken = default) =>
        SendToPlayerIdAsync(playerId, PushType.TournamentCancelled, tournamentName,
            "The tournament has been cancelled.", TournamentData(tournamentId), cancellationToken);

    public Task SendTournamentInvitedNotificationAsync(int playerId, int tournamentId, string tournamentName,
        CancellationToken cancellationToken = default) =>
        SendToPlayerIdAsync(playerId, PushType.TournamentInvited, tournamentName,
            "You have been invited to this tournament.", TournamentData(tournamentId), cancellationToken);

    public Task SendTournamentRegisteredNotificationAsync(int playerId, int tournamentId, string tournamentName,
        CancellationToken cancellationToken = default) =>
        SendToPlayerIdAsync(playerId, PushType.TournamentRegistered, tournamentName,
            "A registration for this tournament has been recorded.", TournamentData(tournamentId), cancellationToken);

    public Task SendTableFreeAlertAsync(int organizerId, int tournamentId, string tournamentName, int tableNumber,
        CancellationToken cancellationToken = default)
    {
        var data = TournamentData(tournamentId);
        // tableNumber is in the data so the organizer's client knows which table is free.
        data["tableNumber"] = Invariant(tableNumber);
        return SendToPlayerIdAsync(organizerId, PushType.TournamentTableFree, $"{tournamentName}: table {tableNumber} is free",
            $"Table {tableNumber} is free and no match is waiting for it.", data, cancellationToken);
    }

    /// <summary>
    /// One data-only message per active token of each player: pushType, tournamentId, change and
    /// version, well under FCM's 4 KB data limit, so nothing has to be stripped.
    /// </summary>
    public async Task SendTournamentDataChangedAsync(IEnumerable<int> playerIds, int tournamentId, TournamentChange change,
        long version, CancellationToken cancellationToken = default)
    {
        // SendToPlayerIdAsync catches its own failures, so this catch takes whatever escapes
        // outside it, such as an exception while the ids are enumerated.
        try
        {
            // One dictionary serves every player. BuildMessage copies it into a new JsonObject per
            // token and never changes it.
            var data = TournamentData(tournamentId);
            data["change"] = change.ToString();
            data["version"] = Invariant(version);
            // Distinct stops a player who appears twice from getting the refresh twice. Players
            // are sent to one after another, not in parallel.
            foreach (var playerId in playerIds.Distinct())
            {
                await SendToPlayerIdAsync(playerId, PushType.TournamentDataChanged, null, null, data, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Refresh push for tournament {TournamentId} ({Change}) failed", tournamentId, change);
        }
    }

    // ---------- Sending ----------

    private async Task SendToPlayerIdAsync(int playerId, PushType pushType, string? title, string? text,
        IReadOnlyDictionary<string, string>? data, CancellationToken cancellationToken)
    {
        try
        {
            // The player is reloaded here even when the caller already has it, because only the id
            // is passed in.
            var player = await _playerRepository.GetPlayerAsync(playerId, cancellationToken: cancellationToken);
            // An unknown id is logged and skipped, and the method returns without an error.
            if (player is null)
            {
                _logger.LogWarning("Push {PushType} skipped: player {PlayerId} not found", pushType, playerId);
                return;
            }

            await SendToPlayerAsync(player, pushType, title, text, data, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Push {PushType} to player {PlayerId} failed", pushType, playerId);
        }
    }

    /// <summary>
    /// One message to each active token of the player; a token that fails does not stop the others.
    /// </summary>
    private async Task SendToPlayerAsync(PlayerModel? player, PushType pushType, string? title, string? text,
        IReadOnlyDictionary<string, string>? data, CancellationToken cancellationToken)
    {
        // A null player, such as a hand whose player was not loaded, is logged and skipped.
        if (player is null)
        {
            _logger.LogWarning("Push {PushType} skipped: no player given", pushType);
            return;
        }

        try
        {
            var tokens = await _playerRepository.GetFcmTokensAsync(player, cancellationToken);
            // A player with no token is logged only at debug level.
            if (tokens.Count == 0)
            {
                _logger.LogDebug("Push {PushType} skipped: player {PlayerId} has no active push token", pushType, player.Id);
                return;
            }

            // SendAsync catches everything, so each token is tried in turn whatever happened to
            // the token before it.
            foreach (var token in tokens)
            {
                await SendAsync(token.Token, token.Platform, pushType, title, text, data, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Push {PushType} to player {PlayerId} failed", pushType, player.Id);
        }
    }

    /// <summary>
    /// Posts one message. Returns the message name FCM answers, or an empty string when the send
    /// failed (logged). An unregistered token is marked inactive.
    /// </summary>
    private async Task<string> SendAsync(string token, FcmPlatform platform, PushType pushType, string? title, string? text,
        IReadOnlyDictionary<string, string>? extraData, CancellationToken cancellationToken)
    {
        try
        {
            // A null SendUri is treated as missing Fcm:BaseUrl or Fcm:ProjectId. Nothing is
            // posted, and the empty name is returned as for any failed send.
            var uri = _settings.SendUri;
            if (uri is null)
            {
                _logger.LogWarning("Push {PushType} not sent: Fcm:BaseUrl or Fcm:ProjectId is not set", pushType);
                return string.Empty;
            }

            // A blank token is refused before any request is made.
            if (string.IsNullOrWhiteSpace(token))
            {
                _logger.LogWarning("Push {PushType} not sent: empty token", pushType);
                return string.Empty;
            }

            // The v1 API expects the message wrapped under the "message" key.
            var body = new JsonObject { ["message"] = BuildMessage(token, platform, pushType, title, text, extraData) };
            // The named client carries the timeout set where it is registered.
            var client = _httpClientFactory.CreateClient(HttpClientName);
            // The response is disposed when the method returns.
            using var response = await client.PostAsJsonAsync(uri, body, JsonOptions, cancellationToken);
            // The body is read on success and on error alike. Empty or invalid JSON gives null,
            // which the code below treats as having no name and no error details.
            var answer = await ReadJsonAsync(response, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                // A success whose body has no string name still counts as sent and returns an
                // empty string.
                var name = AsString(answer?["name"]) ?? string.Empty;
                _logger.LogDebug("Push {PushType} sent to token {Token} as {MessageName}", pushType, Mask(token), name);
                return name;
            }

            var (status, errorCode, message) = ReadError(answer);
            // Either sign is enough: HTTP 404 whatever the details say, or the UNREGISTERED error
            // code with any status.
            if (IsUnregistered(response.StatusCode, errorCode))
            {
                _logger.LogInformation("Push {PushType}: token {Token} is unregistered ({Status} {ErrorCode}); marking it inactive",
                    pushType, Mask(token), status, errorCode);
                // If marking the token fails, the exception goes to the general catch below and is
                // logged as a failed send.
                await _playerRepository.SetInactiveFcmTokenAsync(token, cancellationToken);
            }
            else
            {
                // Any other failure leaves the token as it is and logs the HTTP status and FCM's
                // status, code and message.
                _logger.LogWarning("Push {PushType} to token {Token} failed: HTTP {HttpStatus} {Status} {ErrorCode} {ErrorMessage}",
                    pushType, Mask(token), (int)response.StatusCode, status, errorCode, message);
            }

            return string.Empty;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _logger.LogInformation("Push {PushType} to token {Token} cancelled", pushType, Mask(token));
            return string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Push {PushType} to token {Token} failed", pushType, Mask(token));
            return string.Empty;
        }
    }

    /// <summary>
    /// The FCM v1 message: token, the notification (unless data-only), the data with the push type,
    /// and the platform's delivery hints when the platform is known.
    /// </summary>
    private static JsonObject BuildMessage(string token, FcmPlatform platform, PushType pushType, string? title, string? text,
        IReadOnlyDictionary<string, string>? extraData)
    {
        // The caller's data is copied, so the caller's dictionary is never changed.
        var data = new JsonObject();
        if (extraData is not null)
        {
            foreach (var (key, value) in extraData)
            {
                data[key] = value;
            }
        }

        // Set last, so extra data cannot replace the marker clients match on.
        data["pushType"] = pushType.ToString();

        // The message is data-only only when both title and text are null. A title with a null
        // text still sends a notification, with an empty body.
        var dataOnly = title is null && text is null;
        var message = new JsonObject { ["token"] = token };
        if (!dataOnly)
        {
            // Null parts of the notification are sent as empty strings.
            message["notification"] = new JsonObject { ["title"] = title ?? string.Empty, ["body"] = text ?? string.Empty };
        }

        // Data goes in every message, including those that have a notification.
        message["data"] = data;

        // An Unknown platform gets no platform block, and FCM's defaults apply.
        switch (platform)
        {
            case FcmPlatform.Android:
                // High priority asks Android to deliver the message at once.
                message["android"] = new JsonObject { ["priority"] = "HIGH" };
                break;
            // This guarded case has to come before the plain iOS case. A silent iOS push carries
            // the background push type, priority 5 and content-available, so the app is woken
            // without an alert.
            case FcmPlatform.iOS when dataOnly:
                message["apns"] = new JsonObject
                {
                    ["headers"] = new JsonObject { ["apns-push-type"] = "background", ["apns-priority"] = "5" },
                    ["payload"] = new JsonObject { ["aps"] = new JsonObject { ["content-available"] = 1 } },
                };
                break;
            case FcmPlatform.iOS:
                // A visible iOS push plays the default sound.
                message["apns"] = new JsonObject { ["payload"] = new JsonObject { ["aps"] = new JsonObject { ["sound"] = "default" } } };
                break;
        }

        return message;
    }

    /// <summary>
    /// Returns null for an empty body and for a body that is not JSON, so a failed response never
    /// throws here while it is read.
    /// </summary>
    private static async Task<JsonNode?> ReadJsonAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        try
        {
            return JsonNode.Parse(content);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// FCM's error JSON: <c>{"error":{"code","message","status","details":[{"errorCode"}]}}</c>.
    /// </summary>
    private static (string? Status, string? ErrorCode, string? Message) ReadError(JsonNode? answer)
    {
        // No error object, or an error that is not a JSON object, gives three nulls, and the
        // failure is logged with the HTTP status alone.
        if (answer?["error"] is not JsonObject error)
        {
            return (null, null, null);
        }

        string? errorCode = null;
        if (error["details"] is JsonArray details)
        {
            // The first string errorCode among the detail entries. Entries without one are
            // skipped.
            errorCode = details.OfType<JsonObject>()
                .Select(d => d["errorCode"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
                .FirstOrDefault(s => s is not null);
        }

        // Status and message are read as strings only; a missing or non-string value becomes null.
        return (AsString(error["status"]), errorCode, AsString(error["message"]));
    }

    /// <summary>
    /// Only a JSON string gives a value; numbers, objects and missing nodes give null.
    /// </summary>
    private static string? AsString(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// A 404 counts as unregistered on its own. The error code counts with any status.
    /// </summary>
    private static bool IsUnregistered(HttpStatusCode statusCode, string? errorCode) =>
        statusCode == HttpStatusCode.NotFound || string.Equals(errorCode, "UNREGISTERED", StringComparison.Ordinal);

    /// <summary>
    /// gameId is always set. tournamentId is added only for a game that belongs to a tournament.
    /// </summary>
    private static Dictionary<string, string> GameData(GameModel game)
    {
        var data = new Dictionary<string, string> { ["gameId"] = Invariant(game.Id) };
        if (game.TournamentId is { } tournamentId)
        {
            data["tournamentId"] = Invariant(tournamentId);
        }

        return data;
    }

    /// <summary>
    /// A new dictionary on each call, so the callers can add matchId, place and other keys without
    /// affecting each other.
    /// </summary>
    private static Dictionary<string, string> TournamentData(int tournamentId) =>
        new() { ["tournamentId"] = Invariant(tournamentId) };

    /// <summary>
    /// Also takes int and byte values, widened to long. Invariant culture keeps the plain "-" sign
    /// whatever the thread's culture, since FCM data values must be strings.
    /// </summary>
    private static string Invariant(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Push tokens are credentials of a device: only their end goes into the log.
    /// </summary>
    private static string Mask(string token) =>
        token.Length <= 8 ? "…" : "…" + token[^8..];
}
