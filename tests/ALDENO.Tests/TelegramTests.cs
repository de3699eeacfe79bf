/*
 * Drives the bot end to end by posting Telegram updates (messages, my_chat_member, chat_member and
 * inline_query) to the app, then reading back the Bot API calls it made. Each action first records
 * the last sequence number, so waits and checks only see calls made after it. A group chat comes
 * from a my_chat_member update that adds the bot; once the chat row exists, the test API is told
 * the bot is an administrator that may manage tags and pin. Database state is read through fresh
 * TTRatingDB contexts without tracking. The tests cover private hints, member tags and avatars,
 * chat accessibility, the permissions cache, help texts and screens, inline search, and polling
 * recovery.
 */
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Tests;

/// <summary>
/// Tests in one xUnit collection share the BotApp fixture and do not run in parallel with each
/// other.
/// </summary>
[Collection(nameof(BotApp))]
public class TelegramTests(BotApp app)
{
    /// <summary>
    /// Builds a ChatMember object for an update; is_bot is true only for the bot's own id.
    /// </summary>
    private static object Member(long userId, string status) =>
        new { user = new { id = userId, is_bot = userId == BotApp.BotId, first_name = "Member" }, status, date = 0 };

    /// <summary>
    /// Adds the bot to a new supergroup with a negative chat id, as Telegram uses for groups, and
    /// returns that id once the chat is stored.
    /// </summary>
    private async Task<long> AddBotToGroupAsync(long adder)
    {
        var chatId = -app.NewId();
        await app.PostAsync(new
        {
            my_chat_member = new
            {
                chat = new { id = chatId, type = "supergroup", title = "Club" },
                from = new { id = adder, is_bot = false, first_name = "Admin" },
                old_chat_member = Member(BotApp.BotId, "left"),
                new_chat_member = Member(BotApp.BotId, "member"),
            },
        });
        // The update is handled in the background, so the test waits for the chat row before
        // touching the chat.
        await BotApp.UntilAsync(async () => await ChatAsync(chatId) != null);
        // Gives the bot administrator rights with tag and pin permissions in this chat; tests that
        // expect setChatMemberTag rely on this.
        await app.PostTestAsync("/test/members", new { chatId, userId = BotApp.BotId, status = "administrator", canManageTags = true, canPinMessages = true });
        return chatId;
    }

    /// <summary>
    /// AsNoTracking makes each poll read current column values instead of a cached entity.
    /// </summary>
    private async Task<ChatModel?> ChatAsync(long chatId)
    {
        await using var context = app.Get<TTRatingDB>();
        return await context.Chats.AsNoTracking().FirstOrDefaultAsync(c => c.TelegramChatId == chatId);
    }

    private async Task<PlayerModel?> PlayerAsync(long userId)
    {
        await using var context = app.Get<TTRatingDB>();
        // Images and Hands are included, and identity resolution keeps shared entities single
        // while tracking stays off.
        return await context.Players.AsNoTrackingWithIdentityResolution().Include(p => p.Images).Include(p => p.Hands).FirstOrDefaultAsync(p => p.TelegramUserId == userId);
    }

    [Fact]
    public async Task PlainTextInPrivateGetsTheHintAndStoresThePlayer()
    {
        var userId = app.NewId();
        // Taking the sequence number before sending limits the wait to replies caused by this
        // message.
        var after = await app.LastSeqAsync();

        // Chat id equal to user id makes this a private chat.
        await app.SendAsync(userId, userId, "hello");

        var hint = await app.WaitForAsync(s => (string?)s["method"] == "sendMessage" && (long?)s["chatId"] == userId, after);
        Assert.Contains("command", (string)hint["text"]!, StringComparison.OrdinalIgnoreCase);
        // The stored name must be "User" plus userId % 1000, e.g. id 4567 gives "User567".
        Assert.Equal("User" + userId % 1000, (await PlayerAsync(userId))!.Name);
    }

    [Fact]
    public async Task GroupMessageRecordsLastMessageSetsTagAndStoresAvatarOnce()
    {
        var userId = app.NewId();
        var chatId = await AddBotToGroupAsync(userId);
        // Gives the user a profile photo at the test API, so the bot has an avatar to store.
        await app.PostTestAsync("/test/members", new { userId, hasAvatar = true });
        var hand = await app.Get<ALDENO.DataProviders.Abstractions.IDbService>()
            .GetOrCreatePlayerHandAsync(userId, $"user{userId}", "Ann", chatId, "en", HandType.Strong);
        // A rating of 1234 gives the member tag a value the test can find in the tag call's
        // parameters.
        await app.Get<ALDENO.DataProviders.Abstractions.IDbService>().ImportRatingAsync(hand.Id, 1234, 5, "Elo", 0, "");
        var after = await app.LastSeqAsync();

        await app.SendAsync(chatId, userId, "good game everyone");
        var tag = await app.WaitForAsync(s => (string?)s["method"] == "setChatMemberTag", after);
        // The avatar is saved separately from the tag, so the test polls for it.
        await BotApp.UntilAsync(async () => (await PlayerAsync(userId))!.AvatarImage != null);
        var firstMessageDate = (await ChatAsync(chatId))!.LastMessageDate;
        // Waits over a second so the second message can get a LastMessageDate strictly later than
        // the first one's.
        await Task.Delay(1100);
        await app.SendAsync(chatId, userId, "another one");
        // A later LastMessageDate shows the second message was recorded.
        await BotApp.UntilAsync(async () => (await ChatAsync(chatId))!.LastMessageDate > firstMessageDate);
        // Leaves time for any further work on the second message, such as a second avatar save,
        // before the checks.
        await Task.Delay(500);

        Assert.Contains("1234", tag["parameters"]!.ToJsonString());
        var player = (await PlayerAsync(userId))!;
        Assert.NotNull(player.AvatarImage);
        // A single image after two messages shows the avatar was stored only once.
        Assert.Single(player.Images);
        // Plain text in a group must not make the bot send a message into that chat.
        Assert.DoesNotContain(await app.SentAsync(after), s => (string?)s["chatId"]?.ToString() == chatId.ToString() && (string?)s["method"] == "sendMessage");
    }

    [Fact]
    public async Task BotAddedRegistersChatRemovedMarksItAndAMessageReactivatesIt()
    {
        var userId = app.NewId();
        var chatId = await AddBotToGroupAsync(userId);
        Assert.False((await ChatAsync(chatId))!.IsInaccessible);

        // The bot's status changes from member to kicked, so the chat must be marked inaccessible.
        await app.PostAsync(new
        {
            my_chat_member = new
            {
                chat = new { id = chatId, type = "supergroup", title = "Club" },
                from = new { id = userId, is_bot = false, first_name = "Admin" },
                old_chat_member = Member(BotApp.BotId, "member"),
                new_chat_member = Member(BotApp.BotId, "kicked"),
            },
        });
        await BotApp.UntilAsync(async () => (await ChatAsync(chatId))!.IsInaccessible);

        // Any message from the chat afterwards must clear the inaccessible flag.
        await app.SendAsync(chatId, userId, "are you back?");
        await BotApp.UntilAsync(async () => !(await ChatAsync(chatId))!.IsInaccessible);
    }

    [Fact]
    public async Task ChatMemberChangeResetsThePermissionsCache()
    {
        var userId = app.NewId();
        var chatId = await AddBotToGroupAsync(userId);
        var db = app.Get<ALDENO.DataProviders.Abstractions.IDbService>();
        var hand = await db.GetOrCreatePlayerHandAsync(userId, $"user{userId}", "Bob", chatId, "en", HandType.Strong);
        await db.ImportRatingAsync(hand.Id, 1100, 5, "Elo", 0, "");
        var after = await app.LastSeqAsync();
        await app.SendAsync(chatId, userId, "first");
        // The first message yields a tag call, so at this point the bot holds its administrator
        // rights in its cache.
        await app.WaitForAsync(s => (string?)s["method"] == "setChatMemberTag", after);

        // The bot loses its rights; the cached permission is dropped only by a member change.
        await app.PostTestAsync("/test/members", new { chatId, userId = BotApp.BotId, status = "member" });
        // A chat_member update for two unrelated new ids; any member change in the chat is what is
        // expected to drop the cached permissions.
        await app.PostAsync(new
        {
            chat_member = new
            {
                chat = new { id = chatId, type = "supergroup", title = "Club" },
                from = new { id = userId, is_bot = false, first_name = "Admin" },
                old_chat_member = Member(app.NewId(), "left"),
                new_chat_member = Member(app.NewId(), "member"),
            },
        });
        // No visible signal marks the end of handling this update, so the test waits a fixed
        // second.
        await Task.Delay(1000);
        // A new rating gives the bot a reason to update the tag, so a tag call would follow if it
        // still trusted the old cached rights.
        await db.ImportRatingAsync(hand.Id, 1200, 6, "Elo", 0, "");
        after = await app.LastSeqAsync();
        await app.SendAsync(chatId, userId, "second");
        await BotApp.UntilAsync(async () => (await ChatAsync(chatId))!.LastMessageDate != null);
        // Gives the second message time to be fully handled before asserting that no tag call
        // followed.
        await Task.Delay(1000);

        // No setChatMemberTag after the rights were taken away shows the bot re-read its
        // permissions instead of using the cache.
        Assert.DoesNotContain(await app.SentAsync(after), s => (string?)s["method"] == "setChatMemberTag");
    }

    [Theory]
    [InlineData("/start")]
    [InlineData("/help")]
    [InlineData("/commands")]
    [InlineData("/faq")]
    public async Task HelpCommandsAnswerWithTheirTexts(string command)
    {
        var userId = app.NewId();
        var after = await app.LastSeqAsync();

        await app.SendAsync(userId, userId, command);

        var answer = await app.WaitForAsync(s => (string?)s["method"] == "sendMessage" && (long?)s["chatId"] == userId, after);
        // More than 40 characters tells a real help text apart from a short error reply.
        Assert.True(((string)answer["text"]!).Length > 40);
        // Only commands the bot handles are named.
        Assert.DoesNotContain("/myinfo", (string)answer["text"]!);
        Assert.DoesNotContain("/location", (string)answer["text"]!);
    }

    [Fact]
    public async Task HelpScreenComesWithItsPictureAndPlainTextInGroupGetsNoAnswer()
    {
        var userId = app.NewId();
        var chatId = await AddBotToGroupAsync(userId);
        var after = await app.LastSeqAsync();

        // Plain group text comes first, and the check below that no sendMessage followed covers it
        // too.
        await app.SendAsync(chatId, userId, "just chatting");
        await app.SendAsync(chatId, userId, "/permissionsscreen");

        // The screen's picture goes to the user in private: its chatId is the user id, not the
        // group.
        var photo = await app.WaitForAsync(s => (string?)s["method"] == "sendPhoto", after);
        Assert.Equal(userId, (long)photo["chatId"]!);
        // The screen command sends only the photo, no text message, and the chat text draws no
        // reply.
        Assert.DoesNotContain(await app.SentAsync(after), s => (string?)s["method"] == "sendMessage");

        // A user the bot can't write to in private gets the picture in the group.
        await app.PostTestAsync($"/test/users/{userId}/blocked", new { blocked = true });
        after = await app.LastSeqAsync();
        await app.SendAsync(chatId, userId, "/customtitlesscreen");
        // ok == true means the fallback photo to the group must have succeeded at the test API.
        await app.WaitForAsync(s => (string?)s["method"] == "sendPhoto" && (long?)s["chatId"] == chatId && (bool?)s["ok"] == true, after);
    }

    [Fact]
    public async Task InlineQueryReturnsMatchingPlayersOnly()
    {
        var userId = app.NewId();
        var db = app.Get<ALDENO.DataProviders.Abstractions.IDbService>();
        // The username is null and the name has a unique suffix, so only this player can match the
        // first query.
        var hand = await db.GetOrCreatePlayerHandAsync(userId, null, $"Zebediah{userId}", userId, "en", HandType.Strong);
        await db.ImportRatingAsync(hand.Id, 1050, 3, "Elo", 0, "");
        var after = await app.LastSeqAsync();

        await app.PostAsync(new { inline_query = new { from = new { id = userId, is_bot = false, first_name = "Z" }, query = $"Zebediah{userId}" } });
        // A query that matches no player should still get an answer, with an empty result list.
        await app.PostAsync(new { inline_query = new { from = new { id = userId, is_bot = false, first_name = "Z" }, query = "nobody-matches-this" } });

        // Waits for both answers; their order is not fixed, so the checks below use Contains.
        await BotApp.UntilAsync(async () => (await app.SentAsync(after)).Count(s => (string?)s["method"] == "answerInlineQuery") == 2);
        var answers = (await app.SentAsync(after)).Where(s => (string?)s["method"] == "answerInlineQuery")
            .Select(s => s["parameters"]!["results"]!.AsArray()).ToList();
        // The matching query returns exactly one result, titled with the player's name.
        Assert.Contains(answers, r => r.Count == 1 && r[0]!["title"]!.ToString() == $"Zebediah{userId}");
        Assert.Contains(answers, r => r.Count == 0);
    }

    [Fact]
    public async Task ApiErrorIsReportedAndRepeatedTimeoutsRebuildThePolling()
    {
        var after = await app.LastSeqAsync();
        // One getUpdates call fails with HTTP 500 (count = 1), and the bot must report it to the
        // super admin with the code in the text.
        await app.PostTestAsync("/test/fail", new { method = "getUpdates", errorCode = 500, description = "Internal Server Error", count = 1 });
        var report = await app.WaitForAsync(s => (string?)s["method"] == "sendMessage" && (long?)s["chatId"] == BotApp.SuperAdmin, after);
        Assert.Contains("500", (string)report["text"]!);

        // A 60-second delay on getUpdates makes polling time out again and again.
        await app.PostTestAsync("/test/fail", new { method = "getUpdates", delayMs = 60_000 });
        // Waits up to 40 seconds for the log line showing polling was rebuilt in a new scope.
        await BotApp.UntilAsync(() => Task.FromResult(app.Logs.Any(l => l.Contains("building a new scope"))), seconds: 40);
        // Removes the delay so the rebuilt polling can get updates again.
        await app.PostTestAsync("/test/fail", new { method = "getUpdates", delayMs = 0 });

        var userId = app.NewId();
        after = await app.LastSeqAsync();
        await app.SendAsync(userId, userId, "still there?");
        // Any call to the new user's chat within 30 seconds proves updates flow again after the
        // rebuild.
        await app.WaitForAsync(s => (long?)s["chatId"] == userId, after, seconds: 30);
    }
}
