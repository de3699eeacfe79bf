/*
 * Tests the push notification service through the running host. Each test stores players, hands
 * and FCM tokens through the repositories, then calls the service from a DI scope. It then reads
 * back every push the test FCM endpoint at /test/fcm recorded, keeping only those for one token.
 * Every token is built from app.NewId, so filtering by token keeps one test's pushes apart from
 * those of other tests sharing the BotApp collection. The checks cover the message's notification
 * and data fields, a token that answered 404 being set inactive and skipped, and a failed send
 * that returns an empty name and is logged.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.PushNotifications;
using ALDENO.Types;

namespace ALDENO.Tests;

/// <summary>
/// FcmNotificationService as Program.ConfigureServices registers it, posting to the stand-in's FCM endpoint.
/// </summary>
[Collection(nameof(BotApp))]
public class PushNotificationTests(BotApp app)
{
    /// <summary>A stored player with a hand in a fresh chat.</summary>
    private async Task<HandModel> HandAsync(long chatId)
    {
        // The one id serves as the Telegram user id and as the suffix of the username and name,
        // e.g. id 123456 gives "user123456" and "P456".
        var telegramId = app.NewId();
        return await app.Get<IDbService>().GetOrCreatePlayerHandAsync(telegramId, $"user{telegramId}", $"P{telegramId % 1000}", chatId, "en", HandType.Strong);
    }

    /// <summary>
    /// Registers a fresh Web token for the player; Assert.True fails the test at once if the
    /// repository reports the token was not added.
    /// </summary>
    private async Task<string> TokenAsync(int playerId)
    {
        var token = $"token-{app.NewId()}";
        Assert.True(await app.Get<IPlayerRepository>().AddFcmTokenAsync(playerId, token, FcmPlatform.Web, CancellationToken.None));
        return token;
    }

    /// <summary>What the stand-in received for the token, in order.</summary>
    private async Task<List<JsonObject>> PushesAsync(string token) =>
        (await app.Api.GetFromJsonAsync<List<JsonObject>>("/test/fcm"))!.Where(p => (string?)p["token"] == token).ToList();

    /// <summary>
    /// Reads the IsActive flag from the database; SingleAsync throws unless exactly one row holds
    /// the token.
    /// </summary>
    private async Task<bool> IsActiveAsync(string token)
    {
        // A new context per call, so the read sees what the service's own scope committed rather
        // than a cached entity.
        await using var context = app.Get<TTRatingDB>();
        return await context.FcmTokens.Where(t => t.Token == token).Select(t => t.IsActive).SingleAsync();
    }

    /// <summary>
    /// Two hands in one chat give a game between two players. Two tokens for the same player check
    /// that the push fans out to each token.
    /// </summary>
    [Fact]
    public async Task ConfirmedGamePushGoesToEachTokenOfThePlayerWithTitleTextAndGameId()
    {
        var chatId = -app.NewId();
        var hand1 = await HandAsync(chatId);
        var hand2 = await HandAsync(chatId);
        var game = await app.Get<IGameRepository>().RegisterNewUnconfirmedGameAsync(hand1, hand2, 3, 1, true, false);
        var player = (await app.Get<IPlayerRepository>().GetPlayerAsync(hand1.PlayerId))!;
        string[] tokens = [await TokenAsync(player.Id), await TokenAsync(player.Id)];

        // The service is resolved from its own async scope, which is disposed before the checks.
        await using (var scope = app.Host.Services.CreateAsyncScope())
        {
            await scope.ServiceProvider.GetRequiredService<IFcmNotificationService>()
                .SendConfirmedGameNotificationAsync(player, game, "Game confirmed", "Your rating changed.", CancellationToken.None);
        }

        // Assert.Single per token proves one send per token, not one per player, and status 200
        // shows the endpoint accepted it.
        foreach (var token in tokens)
        {
            var push = Assert.Single(await PushesAsync(token));
            Assert.Equal(200, (int)push["status"]!);
            var message = push["body"]!["message"]!;
            Assert.Equal("Game confirmed", (string?)message["notification"]!["title"]);
            Assert.Equal("Your rating changed.", (string?)message["notification"]!["body"]);
            // FCM data values are strings, so the game id travels as its decimal text.
            Assert.Equal(game.Id.ToString(), (string?)message["data"]!["gameId"]);
            Assert.Equal("GameConfirmed", (string?)message["data"]!["pushType"]);
        }
    }

    /// <summary>
    /// The stale token is marked invalid at the test endpoint, so sends to it answer 404, while the
    /// good token keeps answering 200.
    /// </summary>
    [Fact]
    public async Task UnregisteredTokenIsSetInactiveAndSkippedOnTheNextPush()
    {
        var hand = await HandAsync(-app.NewId());
        var player = (await app.Get<IPlayerRepository>().GetPlayerAsync(hand.PlayerId))!;
        var stale = await TokenAsync(player.Id);
        var good = await TokenAsync(player.Id);
        await app.PostTestAsync("/test/fcm/invalid", new { token = stale });
        using var scope = app.Host.Services.CreateScope();
        var push = scope.ServiceProvider.GetRequiredService<IFcmNotificationService>();

        // Two identical sends: the first meets the stale token, the second must leave it out.
        await push.SendInactiveNotificationAsync(player, "Inactive", "Play a game to keep your rating.");
        await push.SendInactiveNotificationAsync(player, "Inactive", "Play a game to keep your rating.");

        // Exactly one 404 push for the stale token means the second send skipped it once it had
        // been set inactive.
        Assert.Equal(404, (int)Assert.Single(await PushesAsync(stale))["status"]!);
        Assert.False(await IsActiveAsync(stale));
        // The good token must be hit by both sends and stay active.
        Assert.Equal(2, (await PushesAsync(good)).Count(p => (int)p["status"]! == 200));
        Assert.True(await IsActiveAsync(good));
    }

    [Fact]
    public async Task FailingSendIsLoggedReturnsNoNameAndThrowsNothing()
    {
        var token = $"token-{app.NewId()}";
        using var scope = app.Host.Services.CreateScope();
        var push = scope.ServiceProvider.GetRequiredService<IFcmNotificationService>();
        // Arms an HTTP 500 failure for the "fcm" method; the second send below is expected to
        // succeed, so the test relies on the failure being used up by one call.
        await app.PostTestAsync("/test/fail", new { method = "fcm", errorCode = 500, description = "Internal error" });

        var failed = await push.SendNotificationAsync(token, "Hello", "World");
        var sent = await push.SendNotificationAsync(token, "Hello", "World");

        // A failed send yields an empty string instead of an exception.
        Assert.Equal(string.Empty, failed);
        // A successful send returns the message name the endpoint recorded for the latest push to
        // that token.
        Assert.Equal((string?)(await PushesAsync(token)).Last()["name"], sent);
        Assert.Contains(app.Logs, line => line.Contains("failed: HTTP 500"));
    }

    /// <summary>
    /// The service is given only a player id, not a player model, so it must load the player and
    /// that player's tokens itself.
    /// </summary>
    [Fact]
    public async Task TournamentPushFindsThePlayerByIdAndCarriesTheIds()
    {
        var hand = await HandAsync(-app.NewId());
        var token = await TokenAsync(hand.PlayerId);
        using var scope = app.Host.Services.CreateScope();
        var push = scope.ServiceProvider.GetRequiredService<IFcmNotificationService>();

        // No tournament 41 or match 42 is stored; the push is built from the ids passed in, which
        // come back as strings in the data block.
        await push.SendMatchCallNotificationAsync(hand.PlayerId, 41, 42, "Spring Cup", 3, "Bob", true);

        var message = Assert.Single(await PushesAsync(token))["body"]!["message"]!;
        Assert.Equal("TournamentMatchCall", (string?)message["data"]!["pushType"]);
        Assert.Equal(("41", "42", "3"), ((string?)message["data"]!["tournamentId"], (string?)message["data"]!["matchId"], (string?)message["data"]!["tableNumber"]));
        Assert.Contains("Bob", (string?)message["notification"]!["body"]);
        Assert.Contains("Spring Cup", (string?)message["notification"]!["title"]);
    }

    /// <summary>
    /// Signal hands the change to the debouncer, and the push arrives later, so the test polls
    /// instead of reading at once.
    /// </summary>
    [Fact]
    public async Task DebouncerSignalReachesThePlayerAsADataOnlyPush()
    {
        var hand = await HandAsync(-app.NewId());
        var token = await TokenAsync(hand.PlayerId);
        var tournament = await app.Get<ITournamentRepository>().CreateTournamentAsync(new TournamentModel
        {
            Name = "Cup", OrganizerId = hand.PlayerId, Status = TournamentStatus.Registration,
        });

        app.Get<ITournamentRefreshDebouncer>().Signal(tournament.Id, [hand.PlayerId], TournamentChange.Participants);
        // Polls the recorded pushes until at least one reaches the token.
        await BotApp.UntilAsync(async () => (await PushesAsync(token)).Count > 0);

        // Assert.Single shows one signal led to exactly one push.
        var message = Assert.Single(await PushesAsync(token))["body"]!["message"]!;
        // A data-only push carries no notification block, only the data fields.
        Assert.Null(message["notification"]);
        Assert.Equal("TournamentDataChanged", (string?)message["data"]!["pushType"]);
        Assert.Equal(tournament.Id.ToString(), (string?)message["data"]!["tournamentId"]);
        Assert.Equal("Participants", (string?)message["data"]!["change"]);
    }
}
