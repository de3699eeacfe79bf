/*
 * Runs each background timer once by resolving it from the host and calling InvokeAsync directly,
 * so the test decides when it fires. It then checks the database rows and Bot API calls the timer
 * leaves. The helpers write chats, hands and games straight into TTRatingDB and backdate game
 * dates so the timers' age rules apply. The tests cover expired dialogs, a chat's default topic,
 * demoting and warning inactive hands, and rating tournament games stored without a rating.
 */
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Timers;
using ALDENO.Types;

namespace ALDENO.Tests;

[Collection(nameof(BotApp))]
public class TimerTests(BotApp app)
{
    /// <summary>
    /// Stores a chat row directly with a unique negative Telegram id; no update goes through the
    /// bot.
    /// </summary>
    private async Task<ChatModel> ChatAsync()
    {
        await using var context = app.Get<TTRatingDB>();
        var chat = new ChatModel { TelegramChatId = -app.NewId(), Name = "Club" };
        context.Chats.Add(chat);
        await context.SaveChangesAsync();
        return chat;
    }

    /// <summary>
    /// Creates a player hand and sets its qualification points; the default of 0 suits an opponent
    /// whose points are never checked.
    /// </summary>
    private async Task<HandModel> HandAsync(long chatId, int qualificationPoints = 0)
    {
        var userId = app.NewId();
        var hand = await app.Get<IDbService>().GetOrCreatePlayerHandAsync(userId, $"user{userId}", "Player", chatId, "en", HandType.Strong);
        await app.Get<IDbService>().UpdateQualificationPointsAsync(hand.Id, qualificationPoints);
        return hand;
    }

    /// <summary>A game between the hands, confirmed the given days ago.</summary>
    private async Task<GameModel> GameAsync(ChatModel chat, HandModel hand1, HandModel hand2, int daysAgo, bool confirmed = true, int? topic = null)
    {
        // Each game is written in its own context, so the returned entity is not tracked
        // afterwards.
        await using var context = app.Get<TTRatingDB>();
        // daysAgo 2 dates submission and confirmation two days before now, which is how tests put
        // a hand's last game past a threshold.
        var date = DateTime.UtcNow.AddDays(-daysAgo);
        // The score is always 3:1. Unconfirmed games leave ConfirmDate null and IsConfirmed2
        // false, while IsConfirmed1 stays true.
        var game = new GameModel
        {
            ChatId = chat.Id, PlayerHand1Id = hand1.Id, PlayerHand2Id = hand2.Id, Score1 = 3, Score2 = 1, SubmitDate = date,
            ConfirmDate = confirmed ? date : null, IsConfirmed1 = true, IsConfirmed2 = confirmed, TelegramTopicId = topic,
        };
        context.Games.Add(game);
        await context.SaveChangesAsync();
        return game;
    }

    [Fact]
    public async Task DialogsTimerRemovesExpiredDialogsOnly()
    {
        var chatId = -app.NewId();
        var hand = await HandAsync(chatId);
        var messages = new List<int>();
        for (var i = 0; i < 2; i++)
        {
            // Posts two messages as the bot itself to get real message ids in the chat; the
            // returned JSON carries each message_id.
            var sent = await app.PostAsync(new { message = new { chat = new { id = chatId, type = "supergroup", title = "Club" }, from = new { id = BotApp.BotId, is_bot = true, first_name = "Bot" }, text = "question" } });
            messages.Add((int)sent["message"]!["message_id"]!);
        }

        await using (var context = app.Get<TTRatingDB>())
        {
            // The first dialog expired one minute ago, the second expires in ten minutes.
            context.Dialogs.AddRange(messages.Select((id, i) => new DialogModel
            {
                TelegramChatId = chatId, TelegramMessageId = id, PlayerId = hand.PlayerId, CommandType = "x", CommandObject = "{}",
                Expires = DateTime.UtcNow.AddMinutes(i == 0 ? -1 : 10),
            }));
            await context.SaveChangesAsync();
        }

        var after = await app.LastSeqAsync();
        // default is an uncancelled CancellationToken.
        await app.Get<DialogsTimer>().InvokeAsync(default);

        var deleted = (await app.SentAsync(after)).Where(s => (string?)s["method"] == "deleteMessage").ToList();
        // Exactly one deleteMessage, for the expired dialog's message; the JSON number is read as
        // long and then narrowed to int.
        Assert.Equal(messages[0], (int)(long)deleted.Single()["messageId"]!);
        await using var check = app.Get<TTRatingDB>();
        var dialogs = await check.Dialogs.Where(d => d.TelegramChatId == chatId).OrderBy(d => d.TelegramMessageId).ToListAsync();
        // Ordered by message id, the expired dialog comes first and must be completed, while the
        // live one stays open.
        Assert.Equal([true, false], dialogs.Select(d => d.IsCompleted));
    }

    [Fact]
    public async Task DbMaintenanceTimerSetsEachChatsDefaultTopicFromItsGames()
    {
        var chat = await ChatAsync();
        var (hand1, hand2) = (await HandAsync(chat.TelegramChatId), await HandAsync(chat.TelegramChatId));
        // Topic 7 is used once and topic 9 twice; 9 is both the topic of most games and the topic
        // of the last game inserted.
        await GameAsync(chat, hand1, hand2, 1, topic: 7);
        await GameAsync(chat, hand1, hand2, 1, topic: 9);
        await GameAsync(chat, hand1, hand2, 2, topic: 9);

        await app.Get<DbMaintenanceTimer>().InvokeAsync(default);

        Assert.Equal(9, (await app.Get<IChatService>().GetChatInfoAsync(chat.TelegramChatId)).DefaultTopicId);
    }

    /// <summary>
    /// Four hands with 10 qualification points each, except the opponent; each of the first three
    /// has a last game dated against a different threshold.
    /// </summary>
    [Fact]
    public async Task InactivePlayersTimerDemotesAndWarnsOnceAndLeavesActiveHandsAlone()
    {
        var configuration = app.Get<ALDENO.Configuration.AldenoConfiguration>();
        var chat = await ChatAsync();
        var demoted = await HandAsync(chat.TelegramChatId, 10);
        var warned = await HandAsync(chat.TelegramChatId, 10);
        var active = await HandAsync(chat.TelegramChatId, 10);
        var opponent = await HandAsync(chat.TelegramChatId);
        // One day past InactiveQualificationDays, so this hand should lose its points.
        await GameAsync(chat, demoted, opponent, configuration.InactiveQualificationDays + 1);
        // One day past the warning threshold, so this hand should only be warned and keep its 10
        // points.
        await GameAsync(chat, warned, opponent, configuration.InactiveQualificationWarningDays + 1);
        await GameAsync(chat, active, opponent, 1);
        var after = await app.LastSeqAsync();

        // Running the timer twice checks that demotion and warning each happen only once.
        await app.Get<InactivePlayersTimer>().InvokeAsync(default);
        await app.Get<InactivePlayersTimer>().InvokeAsync(default);

        var db = app.Get<IDbService>();
        Assert.Equal(configuration.InactiveQualificationPoints, (await db.GetHandAsync(demoted.Id)).QualificationPoints);
        Assert.Equal(10, (await db.GetHandAsync(warned.Id)).QualificationPoints);
        Assert.Equal(10, (await db.GetHandAsync(active.Id)).QualificationPoints);
        var messages = (await app.SentAsync(after)).Where(s => (string?)s["method"] == "sendMessage").ToList();
        // The demoted player gets exactly one private message, and it mentions "reduced".
        Assert.Single(messages, s => (long?)s["chatId"] == demoted.Player.TelegramUserId && ((string)s["text"]!).Contains("reduced"));
        // The warned player gets exactly one private message over both runs.
        Assert.Single(messages, s => (long?)s["chatId"] == warned.Player.TelegramUserId);
        Assert.DoesNotContain(messages, s => (long?)s["chatId"] == active.Player.TelegramUserId);
    }

    [Fact]
    public async Task TournamentRatingRecoveryTimerRatesTournamentGamesStoredWithoutRating()
    {
        var chat = await ChatAsync();
        // Both hands have 10 qualification points.
        var (hand1, hand2) = (await HandAsync(chat.TelegramChatId, 10), await HandAsync(chat.TelegramChatId, 10));
        int gameId;
        await using (var context = app.Get<TTRatingDB>())
        {
            var tournament = new TournamentModel { Name = "Cup", OrganizerId = hand1.PlayerId, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
            context.Tournaments.Add(tournament);
            await context.SaveChangesAsync();
            // The game is stored unconfirmed and without rating, then linked to the tournament;
            // being detached, it is attached by Update, which marks every column modified.
            var game = await GameAsync(chat, hand1, hand2, 0, confirmed: false);
            game.TournamentId = tournament.Id;
            context.Games.Update(game);
            await context.SaveChangesAsync();
            gameId = game.Id;
        }

        // A single run must find the tournament game that has no rating and rate it.
        await app.Get<TournamentRatingRecoveryTimer>().InvokeAsync(default);

        var rated = (await app.Get<IGameRepository>().GetGameAsync(gameId))!;
        Assert.True(rated.IsValuable);
        Assert.True(rated.RatingDelta1 > 0);
        // Hand 1's rating must be 1000 plus its delta, e.g. delta 16 gives 1016, so the test
        // relies on a new hand starting at 1000.
        Assert.Equal(1000 + rated.RatingDelta1, (await app.Get<IDbService>().GetHandAsync(hand1.Id)).Rating);
    }
}
