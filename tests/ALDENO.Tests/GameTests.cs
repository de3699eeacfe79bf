/*
 * Runs the bot end to end through the BotApp fixture. Each test posts Telegram updates (messages,
 * button presses and member changes), then waits for the Bot API calls the bot records and polls
 * the database until the expected rows appear. Every wait takes a sequence number read before the
 * action, so only calls made after it count. Before pressing a button of a prompt or replying to
 * it, tests wait for its dialog row. The tests cover results read from mentions, confirming,
 * discarding, reverting and force-confirming games, admin-only commands and command lists, rating
 * import, and the Elo formula itself.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Configuration;
using ALDENO.RatingSystems;
using ALDENO.Types;

namespace ALDENO.Tests;

/// <summary>
/// The tests of one collection run one after another but share the bot and its database, so each
/// test works with fresh ids from NewId and filters calls and rows by its own chat.
/// </summary>
[Collection(nameof(BotApp))]
public class GameTests(BotApp app)
{
    /// <summary>A group the bot is in, and two players who have written there.</summary>
    private async Task<(long chat, long ann, long bob)> GroupAsync()
    {
        var (chat, users) = await app.GroupAsync(2);
        return (chat, users[0], users[1]);
    }

    private async Task<PlayerModel?> HandsAsync(long userId)
    {
        await using var context = app.Get<TTRatingDB>();
        // Loads the player with its hands, untracked; the result is null when the bot has never
        // seen the user.
        return await context.Players.AsNoTrackingWithIdentityResolution().Include(p => p.Hands).FirstOrDefaultAsync(p => p.TelegramUserId == userId);
    }

    private async Task<List<GameModel>> GamesAsync(long chat)
    {
        await using var context = app.Get<TTRatingDB>();
        // Ordered by Id, so index 0 is the first game registered in the chat; the tests below
        // index into this list.
        return await context.Games.AsNoTracking().Where(g => g.Chat!.TelegramChatId == chat).OrderBy(g => g.Id).ToListAsync();
    }

    /// <summary>A message whose @names are mentions.</summary>
    private Task<JsonObject> PostResultAsync(long chat, long from, string text)
    {
        // Each @name becomes a mention entity with its offset and length in the text, in the form
        // Telegram sends them.
        var entities = Regex.Matches(text, @"@\w+").Select(m => new { type = "mention", offset = m.Index, length = m.Length }).ToArray();
        return app.SendAsync(chat, from, text, extra: new { entities });
    }

    /// <summary>
    /// A button press on the message with the given id. The username follows the user{id} form that
    /// result messages mention, and data carries the button's payload.
    /// </summary>
    private Task<JsonObject> PressAsync(long chat, long user, int messageId, string data) =>
        app.PostAsync(new
        {
            callback_query = new
            {
                from = new { id = user, is_bot = false, first_name = "U", username = $"user{user}" },
                message = new { message_id = messageId, chat = new { id = chat } },
                chat_instance = "1",
                data,
            },
        });

    /// <summary>
    /// Recorded calls carry the Bot API method name under "method".
    /// </summary>
    private static bool Method(JsonObject s, string method) => (string?)s["method"] == method;

    [Fact]
    public async Task ResultMessagesRegisterGamesAndPostCardsOrSayWhyNot()
    {
        var (chat, ann, bob) = await GroupAsync();
        var carol = app.NewId();
        // Carol writes once so the bot has seen her before she is mentioned.
        await app.SendAsync(chat, carol, "hello");
        var after = await app.LastSeqAsync();

        await PostResultAsync(chat, ann, $"@user{bob} 3:1");
        var card = await app.WaitForAsync(s => Method(s, "sendMessage") && (long?)s["chatId"] == chat, after);
        // A single result gets a card whose button confirms that one game.
        Assert.Contains("MatchConfirmed", card["replyMarkup"]!.ToJsonString());

        after = await app.LastSeqAsync();
        await PostResultAsync(chat, ann, $"@user{bob} 2:3\n@user{carol} 3:0");
        var batch = await app.WaitForAsync(s => Method(s, "sendMessage") && (long?)s["chatId"] == chat, after);
        // Two result lines give one card for both games, with a confirm-all button.
        Assert.Contains("MatchConfirmedAll", batch["replyMarkup"]!.ToJsonString());

        // Waits until both games of the batch are stored under the batch card's message id before
        // reading the table.
        await BotApp.UntilAsync(async () => (await GamesAsync(chat)).Count(g => g.TelegramMessageId == (int)(long)batch["messageId"]!) == 2);
        var games = await GamesAsync(chat);
        Assert.Equal(3, games.Count);
        // The poster's side counts as confirmed at once; no opponent has confirmed yet.
        Assert.All(games, g => Assert.True(g.IsConfirmed1 && !g.IsConfirmed2));
        Assert.Equal((int?)(long)card["messageId"]!, games[0].TelegramMessageId);
        // The two games of the batch share the batch card's message id.
        Assert.Equal(games[1].TelegramMessageId, games[2].TelegramMessageId);

        after = await app.LastSeqAsync();
        // A mention without a score draws a question. Mentioning oneself is refused and adds no
        // game, so the count stays at 3.
        await PostResultAsync(chat, ann, $"@user{bob} good game");
        var question = await app.WaitForAsync(s => Method(s, "sendMessage") && (long?)s["chatId"] == chat, after);
        Assert.Contains("score", (string)question["text"]!);
        await PostResultAsync(chat, ann, $"@user{ann} 3:0");
        await app.WaitForAsync(s => Method(s, "sendMessage") && ((string)s["text"]!).Contains("yourself"), after);
        Assert.Equal(3, (await GamesAsync(chat)).Count);

        // The answer to the question completes the result.
        await BotApp.UntilAsync(async () =>
        {
            await using var context = app.Get<TTRatingDB>();
            return await context.Dialogs.AnyAsync(d => d.TelegramChatId == chat && d.TelegramMessageId == (int)(long)question["messageId"]!);
        });
        // Replying to the question with a score completes the result as a fourth game, with the
        // poster's 3 as Score1.
        await app.SendAsync(chat, ann, "3:2", extra: new { reply_to_message = new { message_id = (long)question["messageId"]!, chat = new { id = chat } } });
        await BotApp.UntilAsync(async () => (await GamesAsync(chat)).Count == 4);
        Assert.Equal(3m, (await GamesAsync(chat))[3].Score1);
    }

    [Fact]
    public async Task OpponentConfirmsAndBothRatingsChangeByElo()
    {
        var (chat, ann, bob) = await GroupAsync();
        var bobPlayer = (await HandsAsync(bob))!;
        // Bob has a push token, so confirming the game also sends him a push, which the last wait
        // finds among the app's recorded pushes.
        await app.Get<IPlayerRepository>().AddFcmTokenAsync(bobPlayer.Id, "bob-token", PushNotifications.FcmPlatform.Android, default);
        var after = await app.LastSeqAsync();
        await PostResultAsync(chat, ann, $"@user{bob} 3:1");
        var card = await app.WaitForAsync(s => Method(s, "sendMessage") && (long?)s["chatId"] == chat, after);
        var cardId = (int)(long)card["messageId"]!;

        after = await app.LastSeqAsync();
        // A user who is not in the game gets an alert, and the game stays unconfirmed.
        await PressAsync(chat, app.NewId(), cardId, "MatchConfirmed");
        var refused = await app.WaitForAsync(s => Method(s, "answerCallbackQuery"), after);
        Assert.Contains("show_alert", refused["parameters"]!.ToJsonString());
        Assert.False((await GamesAsync(chat))[0].IsConfirmed2);

        after = await app.LastSeqAsync();
        await PressAsync(chat, bob, cardId, "MatchConfirmed");
        // The game turns valuable only once Bob's press is handled, so the ratings are read after
        // that.
        await BotApp.UntilAsync(async () => (await GamesAsync(chat))[0].IsValuable);
        var annHand = (await HandsAsync(ann))!.Hands.Single();
        var bobHand = (await HandsAsync(bob))!.Hands.Single();
        // 3:1 between equal ratings: a 0.75 share against an expected 0.5, over four games, with
        // the qualification multiplier for new players.
        var expected = (int)Math.Round(32.0 / 2 * 4 * 0.25 * AldenoConfiguration.EloQualificationCoefficient / 100, MidpointRounding.AwayFromZero);
        // The change is zero-sum: Bob loses exactly what Ann gains.
        Assert.Equal(1000 + expected, annHand.Rating);
        Assert.Equal(1000 - expected, bobHand.Rating);
        // Each player also gets a private message with the score.
        await app.WaitForAsync(s => Method(s, "sendMessage") && (long?)s["chatId"] == ann && ((string)s["text"]!).Contains("3:1"), after);
        await app.WaitForAsync(s => Method(s, "sendMessage") && (long?)s["chatId"] == bob && ((string)s["text"]!).Contains("3:1"), after);
        await BotApp.UntilAsync(async () => (await app.Api.GetStringAsync("/test/fcm")).Contains("bob-token"));
    }

    [Fact]
    public async Task ConfirmAllConfirmsThePressersGamesAndAnExpiredGameIsRefused()
    {
        var (chat, ann, bob) = await GroupAsync();
        var carol = app.NewId();
        await app.SendAsync(chat, carol, "hello");
        var after = await app.LastSeqAsync();
        // Two games against Bob and one against Carol, all on one card.
        await PostResultAsync(chat, ann, $"@user{bob} 3:1\n@user{bob} 0:3\n@user{carol} 3:2");
        var card = await app.WaitForAsync(s => Method(s, "sendMessage") && (long?)s["chatId"] == chat, after);

        // Bob's confirm-all confirms only the two games he is in; Carol's game, index 2, stays
        // open.
        await PressAsync(chat, bob, (int)(long)card["messageId"]!, "MatchConfirmedAll");
        await BotApp.UntilAsync(async () => (await GamesAsync(chat)).Count(g => g.IsValuable) == 2);
        Assert.False((await GamesAsync(chat))[2].IsConfirmed2);
        // New players are in qualification: the card of the games read back says so.
        await app.WaitForAsync(s => Method(s, "editMessageText") && (long?)s["chatId"] == chat && ((string)s["text"]!).Contains("qualifying game"), after);

        after = await app.LastSeqAsync();
        await PostResultAsync(chat, ann, $"@user{bob} 1:3");
        card = await app.WaitForAsync(s => Method(s, "sendMessage") && (long?)s["chatId"] == chat, after);
        await using (var context = app.Get<TTRatingDB>())
        {
            // Moving the submit date four days back puts the game outside the time allowed to
            // confirm. Bob's press below is answered with that reason and changes nothing.
            var old = DateTime.UtcNow.AddDays(-4);
            await context.Games.Where(g => g.Chat!.TelegramChatId == chat && g.TelegramMessageId == (int)(long)card["messageId"]!).ExecuteUpdateAsync(s => s.SetProperty(g => g.SubmitDate, old));
        }

        after = await app.LastSeqAsync();
        await PressAsync(chat, bob, (int)(long)card["messageId"]!, "MatchConfirmed");
        var answer = await app.WaitForAsync(s => Method(s, "answerCallbackQuery"), after);
        Assert.Contains("time to confirm", answer["parameters"]!.ToJsonString());
        Assert.False((await GamesAsync(chat))[3].IsConfirmed2);
    }

    [Fact]
    public async Task PlayerReachingQualificationIsCongratulated()
    {
        var (chat, ann, bob) = await GroupAsync();
        var after = await app.LastSeqAsync();
        await PostResultAsync(chat, ann, $"@user{bob} 3:1");
        var card = await app.WaitForAsync(s => Method(s, "sendMessage") && (long?)s["chatId"] == chat, after);
        await using (var context = app.Get<TTRatingDB>())
        {
            // One point short of the threshold, so the game confirmed below carries Ann over it.
            var points = AldenoConfiguration.EloQualificationPoints - 1;
            await context.Hands.Where(h => h.Player.TelegramUserId == ann).ExecuteUpdateAsync(s => s.SetProperty(h => h.QualificationPoints, points));
        }

        await PressAsync(chat, bob, (int)(long)card["messageId"]!, "MatchConfirmed");

        await app.WaitForAsync(s => Method(s, "sendMessage") && (long?)s["chatId"] == chat && ((string)s["text"]!).Contains("Congratulations"), after);
    }

    [Fact]
    public async Task BatchConfirmedOnAPersonalCardCongratulatesAndTagsInTheGroup()
    {
        var (chat, ann, bob) = await GroupAsync();
        // The bot may set member tags once the chat's next member change clears its cached rights.
        await PromoteAsync(chat, BotApp.BotId);
        // The member list now reports the bot as an administrator allowed to manage tags.
        await app.PostTestAsync("/test/members", new { chatId = chat, userId = BotApp.BotId, status = "administrator", canManageTags = true });
        var after = await app.LastSeqAsync();
        await app.SendAsync(bob, bob, "hi");
        // The bot's answer in private stands for Bob's personal card of the batch.
        var personal = (int)(long)(await app.WaitForAsync(s => Method(s, "sendMessage") && (long?)s["chatId"] == bob, after))["messageId"]!;
        // A batch of two wins for Ann over Bob.
        await CardAsync(chat, ann, $"@user{bob} 3:1\n@user{bob} 3:2");
        await using (var context = app.Get<TTRatingDB>())
        {
            var points = AldenoConfiguration.EloQualificationPoints - 1;
            await context.Hands.Where(h => h.Player.TelegramUserId == ann).ExecuteUpdateAsync(s => s.SetProperty(h => h.QualificationPoints, points));
            // Every game in the chat gets that private message as Bob's card, so the press there
            // finds the batch.
            await context.Games.Where(g => g.Chat!.TelegramChatId == chat).ExecuteUpdateAsync(s => s.SetProperty(g => g.Player2MessageId, personal));
        }

        after = await app.LastSeqAsync();
        // The press comes from Bob's private chat, whose id is his user id.
        await PressAsync(bob, bob, personal, "MatchConfirmedAll");

        await app.WaitForAsync(s => Method(s, "sendMessage") && (long?)s["chatId"] == chat && ((string)s["text"]!).Contains("Congratulations"), after);
        // Ann's new qualification also updates her member tag in the group, which the bot may now
        // set.
        await app.WaitForAsync(s => Method(s, "setChatMemberTag") && (long?)s["chatId"] == chat && (long?)s["parameters"]!["user_id"] == ann, after);
    }

    /// <summary>Posts results and returns the card the bot answered with.</summary>
    private async Task<int> CardAsync(long chat, long from, string text)
    {
        var after = await app.LastSeqAsync();
        await PostResultAsync(chat, from, text);
        // Matching "Match" in the buttons skips other messages the bot sends to the chat.
        var card = await app.WaitForAsync(s => Method(s, "sendMessage") && (long?)s["chatId"] == chat && s["replyMarkup"]?.ToJsonString().Contains("Match") == true, after);
        // Returns only once a game is stored under the card's id, so a press that follows finds
        // it.
        await BotApp.UntilAsync(async () => (await GamesAsync(chat)).Any(g => g.TelegramMessageId == (int)(long)card["messageId"]!));
        return (int)(long)card["messageId"]!;
    }

    /// <summary>Waits for the selection the bot sent the user in private and returns its message id and buttons.</summary>
    private async Task<(int messageId, string keyboard)> SelectionAsync(long user, long after)
    {
        var selection = await app.WaitForAsync(s => Method(s, "sendMessage") && (long?)s["chatId"] == user && s["replyMarkup"] != null, after);
        var messageId = (int)(long)selection["messageId"]!;
        // Waits for the selection's dialog row before the caller presses its buttons.
        await BotApp.UntilAsync(async () =>
        {
            await using var context = app.Get<TTRatingDB>();
            return await context.Dialogs.AnyAsync(d => d.TelegramChatId == user && d.TelegramMessageId == messageId);
        });
        return (messageId, selection["replyMarkup"]!.ToJsonString());
    }

    [Fact]
    public async Task OpponentDiscardsSelectedGamesThenTheRest()
    {
        var (chat, ann, bob) = await GroupAsync();
        var card = await CardAsync(chat, ann, $"@user{bob} 3:1\n@user{bob} 3:2\n@user{bob} 0:3");
        var games = await GamesAsync(chat);
        var after = await app.LastSeqAsync();
        // Discard-all from Bob opens a private selection listing each game of the batch.
        await PressAsync(chat, bob, card, "MatchDiscardedAll");
        var (selection, keyboard) = await SelectionAsync(bob, after);
        Assert.Contains($"SelectGameDiscard_{games[0].Id}", keyboard);

        after = await app.LastSeqAsync();
        // Someone else pressing in Bob's selection gets an alert.
        await PressAsync(bob, app.NewId(), selection, $"SelectGameDiscard_{games[0].Id}");
        await app.WaitForAsync(s => Method(s, "answerCallbackQuery") && s["parameters"]!.ToJsonString().Contains("show_alert"), after);
        // Bob's press marks the first game, and the selection is redrawn.
        await PressAsync(bob, bob, selection, $"SelectGameDiscard_{games[0].Id}");
        await app.WaitForAsync(s => Method(s, "editMessageText") && (long?)s["chatId"] == bob, after);
        // Confirming discards only the marked game and redraws the group card; the second game
        // stays.
        await PressAsync(bob, bob, selection, "ConfirmDiscard");
        await BotApp.UntilAsync(async () => (await GamesAsync(chat))[0].DiscardedById != null);
        await app.WaitForAsync(s => Method(s, "editMessageText") && (long?)s["chatId"] == chat && (long?)s["messageId"] == card, after);
        Assert.Null((await GamesAsync(chat))[1].DiscardedById);

        after = await app.LastSeqAsync();
        await PressAsync(chat, bob, card, "MatchDiscardedAll");
        (selection, _) = await SelectionAsync(bob, after);
        // In the second round, ConfirmAll discards every game left.
        await PressAsync(bob, bob, selection, "ConfirmAll");
        await BotApp.UntilAsync(async () => (await GamesAsync(chat)).All(g => g.DiscardedById != null));
    }

    [Fact]
    public async Task AdminRevertsAConfirmedGameAndAMemberIsRefused()
    {
        var (chat, ann, bob) = await GroupAsync();
        // The bot may set member tags once the chat's next member change clears its cached rights.
        await app.PostTestAsync("/test/members", new { chatId = chat, userId = BotApp.BotId, status = "administrator", canManageTags = true });
        var database = app.Get<IDbService>();
        // Bob starts from an imported 1100, so the revert must restore two different ratings, and
        // the tag check can look for 1100.
        await database.ImportRatingAsync((await database.GetOrCreatePlayerHandAsync(bob, $"user{bob}", "Bob", chat, "en", HandType.Strong)).Id, 1100, 5, "Elo", 0, "");
        var card = await CardAsync(chat, ann, $"@user{bob} 3:1");
        await PressAsync(chat, bob, card, "MatchConfirmed");
        await BotApp.UntilAsync(async () => (await GamesAsync(chat))[0].IsValuable);
        var replyToCard = new { reply_to_message = new { message_id = card, chat = new { id = chat } } };

        var after = await app.LastSeqAsync();
        // Bob is only a member and is refused.
        await app.SendAsync(chat, bob, "/revert", extra: replyToCard);
        await app.WaitForAsync(s => Method(s, "sendMessage") && ((string)s["text"]!).Contains("not allowed"), after);

        // Ann is promoted; the chat tells the bot.
        await app.PostAsync(new
        {
            chat_member = new
            {
                chat = new { id = chat, type = "supergroup", title = "Club" },
                from = new { id = BotApp.SuperAdmin, is_bot = false, first_name = "Owner" },
                old_chat_member = new { user = new { id = ann, is_bot = false, first_name = "Ann" }, status = "member" },
                new_chat_member = new { user = new { id = ann, is_bot = false, first_name = "Ann" }, status = "administrator", can_be_edited = false,
                    is_anonymous = false, can_manage_chat = true, can_delete_messages = true, can_manage_video_chats = false, can_restrict_members = false,
                    can_promote_members = false, can_change_info = false, can_invite_users = true, can_post_stories = false, can_edit_stories = false,
                    can_delete_stories = false },
            },
        });
        // Gives the bot time to take in the member change before Ann's command.
        await Task.Delay(500);
        after = await app.LastSeqAsync();
        await app.SendAsync(chat, ann, "/revert", extra: replyToCard);
        var (selection, _) = await SelectionAsync(ann, after);
        var game = (await GamesAsync(chat))[0];
        await PressAsync(ann, ann, selection, $"SelectGameRevert_{game.Id}");
        await app.WaitForAsync(s => Method(s, "editMessageText") && (long?)s["chatId"] == ann, after);
        // After Ann marks the game, RevertConfirmed reverts it.
        await PressAsync(ann, ann, selection, "RevertConfirmed");

        await BotApp.UntilAsync(async () => (await GamesAsync(chat))[0].DiscardedById != null);
        // Reverting restores 1000 for Ann and the imported 1100 for Bob.
        Assert.Equal(new[] { 1000, 1100 }, new[] { ann, bob }.Select(user => HandsAsync(user).Result!.Hands.Single().Rating));
        // The group's member tags follow the reverted ratings.
        await app.WaitForAsync(s => Method(s, "setChatMemberTag") && (long?)s["chatId"] == chat
            && (long?)s["parameters"]!["user_id"] == bob && s["parameters"]!.ToJsonString().Contains("1100"), after);
        // Bob is also told in private that the game was reverted.
        await app.WaitForAsync(s => Method(s, "sendMessage") && (long?)s["chatId"] == bob && ((string)s["text"]!).Contains("reverted"), after);
    }

    [Fact]
    public async Task SuperAdminForceConfirmsABatchAndOthersCannot()
    {
        var (chat, ann, bob) = await GroupAsync();
        var card = await CardAsync(chat, ann, $"@user{bob} 3:1\n@user{bob} 1:3");
        var replyToCard = new { reply_to_message = new { message_id = card, chat = new { id = chat } } };

        var after = await app.LastSeqAsync();
        // Ann is not the super admin, so she is refused and gets no force-confirm button.
        await app.SendAsync(chat, ann, "/forceconfirm", extra: replyToCard);
        await app.WaitForAsync(s => Method(s, "sendMessage") && ((string)s["text"]!).Contains("not allowed"), after);
        Assert.DoesNotContain(await app.SentAsync(after), s => s["replyMarkup"]?.ToJsonString().Contains("ForceConfirmed") == true);

        await app.SendAsync(chat, BotApp.SuperAdmin, "/forceconfirm", extra: replyToCard);
        // The super admin's command is answered with a prompt holding the force-confirm button.
        var prompt = await app.WaitForAsync(s => s["replyMarkup"]?.ToJsonString().Contains("ForceConfirmed") == true, after);
        await BotApp.UntilAsync(async () =>
        {
            await using var context = app.Get<TTRatingDB>();
            return await context.Dialogs.AnyAsync(d => d.TelegramChatId == chat && d.TelegramMessageId == (int)(long)prompt["messageId"]!);
        });
        await PressAsync(chat, BotApp.SuperAdmin, (int)(long)prompt["messageId"]!, "ForceConfirmed");
        await BotApp.UntilAsync(async () => (await GamesAsync(chat)).All(g => g.IsValuable));
        // The rating changes cancel, so the two ratings still sum to 2000.
        Assert.Equal(1000, (await HandsAsync(ann))!.Hands.Single().Rating + (await HandsAsync(bob))!.Hands.Single().Rating - 1000);

        var other = await CardAsync(chat, ann, $"@user{bob} 2:3");
        after = await app.LastSeqAsync();
        await app.SendAsync(chat, BotApp.SuperAdmin, "/forceconfirm", extra: new { reply_to_message = new { message_id = other, chat = new { id = chat } } });
        prompt = await app.WaitForAsync(s => s["replyMarkup"]?.ToJsonString().Contains("ForceDiscarded") == true, after);
        await Task.Delay(500);
        // Pressing the prompt's discard button deletes the prompt and leaves the game unconfirmed.
        await PressAsync(chat, BotApp.SuperAdmin, (int)(long)prompt["messageId"]!, "ForceDiscarded");
        await app.WaitForAsync(s => Method(s, "deleteMessage") && (long?)s["messageId"] == (long)prompt["messageId"]!, after);
        Assert.False((await GamesAsync(chat)).Last().IsConfirmed2);
    }

    /// <summary>
    /// Makes the user an admin of the chat, or with <paramref name="demote"/> a plain member again,
    /// which the chat tells the bot.
    /// </summary>
    private async Task PromoteAsync(long chat, long user, bool demote = false)
    {
        // The status the bot will read is set on the test endpoint first; the update below only
        // tells the bot that the chat's members changed.
        await app.PostTestAsync("/test/members", new { chatId = chat, userId = user, status = demote ? "member" : "administrator" });
        // On promotion, the update reports an unrelated fresh user going from left to member. On
        // demotion, it reports the user going from administrator to member.
        object member = new { user = new { id = demote ? user : app.NewId(), is_bot = false, first_name = "U" }, status = "member" };
        await app.PostAsync(new
        {
            chat_member = new
            {
                chat = new { id = chat, type = "supergroup", title = "Club" },
                from = new { id = BotApp.SuperAdmin, is_bot = false, first_name = "Owner" },
                old_chat_member = demote
                    ? new { user = new { id = user, is_bot = false, first_name = "U" }, status = "administrator", can_be_edited = false,
                        is_anonymous = false, can_manage_chat = true, can_delete_messages = true, can_manage_video_chats = false, can_restrict_members = false,
                        can_promote_members = false, can_change_info = false, can_invite_users = true, can_post_stories = false, can_edit_stories = false,
                        can_delete_stories = false }
                    : (object)new { user = new { id = app.NewId(), is_bot = false, first_name = "U" }, status = "left" },
                new_chat_member = member,
            },
        });
        // Gives the bot time to handle the update before the caller goes on.
        await Task.Delay(300);
    }

    [Fact]
    public async Task RecalculationGivesTheRatingsTheGamesGaveAndIsForAdminsOnly()
    {
        var (chat, ann, bob) = await GroupAsync();
        foreach (var result in new[] { "3:1", "0:3", "3:2" })
        {
            var card = await CardAsync(chat, ann, $"@user{bob} {result}");
            await PressAsync(chat, bob, card, "MatchConfirmed");
            // Waits until each game counts before the next result is posted.
            await BotApp.UntilAsync(async () => (await GamesAsync(chat)).All(g => g.IsValuable));
        }

        // The ratings after the three games, which recalculating must reproduce.
        var ratings = new[] { (await HandsAsync(ann))!.Hands.Single().Rating, (await HandsAsync(bob))!.Hands.Single().Rating };
        var after = await app.LastSeqAsync();
        // Bob is a plain member and is refused.
        await app.SendAsync(chat, bob, "/recalculaterating");
        await app.WaitForAsync(s => Method(s, "sendMessage") && ((string)s["text"]!).Contains("not allowed"), after);

        await PromoteAsync(chat, ann);
        await app.SendAsync(chat, ann, "/recalculaterating");
        await app.WaitForAsync(s => Method(s, "sendMessage") && ((string)s["text"]!).Contains("recalculated"), after);
        Assert.Equal(ratings, new[] { (await HandsAsync(ann))!.Hands.Single().Rating, (await HandsAsync(bob))!.Hands.Single().Rating });
        // Bob's hand counts the three games again after recalculation.
        Assert.Equal(3, (await HandsAsync(bob))!.Hands.Single().Games);
    }

    [Fact]
    public async Task ServiceCommandsAnswerAndCommandListsFollowAdminStatus()
    {
        var (chat, ann, bob) = await GroupAsync();
        await PromoteAsync(chat, ann);
        await using (var context = app.Get<TTRatingDB>())
        {
            // Bob's language is set to Russian, so his command list comes back in Russian.
            await context.Players.Where(p => p.TelegramUserId == bob).ExecuteUpdateAsync(s => s.SetProperty(p => p.LanguageCode, "ru"));
        }

        var after = await app.LastSeqAsync();
        await app.SendAsync(chat, ann, "/refreshcommands");
        await app.SendAsync(chat, bob, "/refreshcommands");
        await BotApp.UntilAsync(async () => (await app.SentAsync(after)).Count(s => Method(s, "setMyCommands")) == 2);
        // Keyed by the user id of each list's scope, so each user's list can be checked on its
        // own.
        var lists = (await app.SentAsync(after)).Where(s => Method(s, "setMyCommands")).ToDictionary(
            s => (long)s["parameters"]!["scope"]!["user_id"]!, s => s["parameters"]!["commands"]!.ToJsonString());
        // Only the admin's list has the recalculation command.
        Assert.Contains("recalculaterating", lists[ann]);
        Assert.DoesNotContain("recalculaterating", lists[bob]);
        Assert.Contains("faq", lists[bob]);
        // Each in the user's language.
        Assert.Contains("Help on using the bot", lists[ann]);
        // The serialized JSON escapes non-ASCII characters, so the list is unescaped before the
        // Russian text is matched.
        Assert.Contains("Помощь по использованию бота", Regex.Unescape(lists[bob]));

        await app.SendAsync(chat, ann, "/removekeyboard");
        await app.WaitForAsync(s => s["replyMarkup"]?.ToJsonString().Contains("remove_keyboard") == true, after);
        await app.SendAsync(chat, ann, "/status");
        var status = await app.WaitForAsync(s => Method(s, "sendMessage") && ((string)s["text"]!).Contains("Players:"), after);
        // At least one player is counted, so the count starts with a nonzero digit.
        Assert.Matches(@"Players: [1-9]", (string)status["text"]!);
        // /addchat is the super admin's only.
        await app.SendAsync(chat, ann, "/addchat");
        await app.WaitForAsync(s => Method(s, "sendMessage") && ((string)s["text"]!).Contains("not allowed"), after);

        await PostResultAsync(chat, bob, $"@user{ann} well played");
        // Bob's mention without a score draws a question that offers /cancel.
        var question = await app.WaitForAsync(s => Method(s, "sendMessage") && ((string)s["text"]!).Contains("/cancel"), after);
        await BotApp.UntilAsync(async () =>
        {
            await using var context = app.Get<TTRatingDB>();
            return await context.Dialogs.AnyAsync(d => d.TelegramChatId == chat && d.TelegramMessageId == (int)(long)question["messageId"]! && !d.IsCompleted);
        });
        await app.SendAsync(chat, bob, "/cancel");
        // /cancel removes the open question from the chat.
        await app.WaitForAsync(s => Method(s, "deleteMessage") && (long?)s["messageId"] == (long)question["messageId"]!, after);

        // Ann is made a plain member again: the admin commands are no longer hers.
        await PromoteAsync(chat, ann, demote: true);
        after = await app.LastSeqAsync();
        await app.SendAsync(chat, ann, "/status");
        // Once demoted, Ann is refused the admin-only /status.
        await app.WaitForAsync(s => Method(s, "sendMessage") && ((string)s["text"]!).Contains("not allowed"), after);
    }

    [Fact]
    public async Task RatingImportSetsTheHandsRatingAndGames()
    {
        var (chat, ann, _) = await GroupAsync();
        // The arguments are the mentioned player, the rating, the game count and the hand type.
        await app.SendAsync(chat, BotApp.SuperAdmin, $"/importrating @user{ann} 1350 40 weak");

        // The weak hand ends up holding the imported rating and game count.
        await BotApp.UntilAsync(async () => (await HandsAsync(ann))!.Hands.Any(h => h.HandType == HandType.Weak && h.Rating == 1350 && h.Games == 40));
    }

    [Fact]
    public async Task JoinMessageIsRemovedWhenTheBotIsAdded()
    {
        // A negative fresh id, as for a Telegram group the bot has not been in.
        var chat = -app.NewId();
        var after = await app.LastSeqAsync();
        var join = await app.PostAsync(new
        {
            message = new
            {
                chat = new { id = chat, type = "supergroup", title = "Club" },
                from = new { id = BotApp.SuperAdmin, is_bot = false, first_name = "Owner" },
                new_chat_members = new[] { new { id = BotApp.BotId, is_bot = true, first_name = "Bot", username = "aldeno_bot" } },
            },
        });

        // The bot deletes the service message announcing its own arrival, found by the message id
        // the posted update carries.
        await app.WaitForAsync(s => Method(s, "deleteMessage") && (long?)s["messageId"] == (long)join["message"]!["message_id"]!, after);
    }

    /// <summary>
    /// The columns are the two ratings, the score, 1 for a qualified player and the expected change
    /// for the first player; the second player moves by the opposite amount. The fourth row shows
    /// the 3:1 change of 16 growing to 27 when the player is not yet qualified.
    /// </summary>
    [Theory]
    [InlineData(1000, 1000, 3, 1, 1, 16)]     // the winner of more games gains
    [InlineData(1400, 1000, 3, 2, 1, -25)]   // a narrow win over a much weaker player costs rating
    [InlineData(1000, 1000, 2, 2, 1, 0)]     // the expected share changes nothing
    [InlineData(1000, 1000, 3, 1, 0, 27)]    // qualification multiplies the change
    public void EloMovesRatingsByTheShareOfGamesAgainstTheExpectation(int rating1, int rating2, int score1, int score2, int qualified, int delta1)
    {
        var elo = new EloRatingSystem(new AldenoConfiguration());
        elo.CalculateNewRating(new HandModel { Rating = rating1 }, new HandModel { Rating = rating2 }, score1, score2,
            out var new1, out var new2, qualified == 1);

        Assert.Equal(rating1 + delta1, new1);
        Assert.Equal(rating2 - delta1, new2);
    }

    [Fact]
    public void HigherRatedPlayerFourHundredAboveGainsNothingWhenBlocked()
    {
        var elo = new EloRatingSystem(new AldenoConfiguration());
        // The ratings are 500 apart and the last flag is false; a 3:0 win leaves both ratings
        // unchanged.
        elo.CalculateNewRating(new HandModel { Rating = 1500 }, new HandModel { Rating = 1000 }, 3, 0, out var new1, out var new2, true, false);

        Assert.Equal((1500, 1000), (new1, new2));
    }
}
