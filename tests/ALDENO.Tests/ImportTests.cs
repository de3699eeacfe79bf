/*
 * Drives the bot end to end. Each test builds Telegram updates (messages, replies and button
 * presses), waits for the bot's recorded outgoing API calls that match a predicate, and then reads
 * the database through a fresh TTRatingDB context to check what was stored. All tests share one
 * BotApp through the xUnit collection, so each test creates its own users, chats and random site
 * ids, and rows left by other tests cannot match its lookups. Tournaments and profiles are first
 * published to the app's test endpoints, then imported with /import, by the dialog or by
 * TournamentsTimer. The last three theories call the parsing helpers directly, without the bot.
 */
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using ALDENO.Commands.Models;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Helpers;
using ALDENO.Timers;
using ALDENO.Translations;

namespace ALDENO.Tests;

/// <summary>
/// Tournament import (/import, its dialog, TournamentsTimer) and the profile settings (/settings and
/// its buttons), through the stand-ins as a user would.
/// </summary>
[Collection(nameof(BotApp))]
public class ImportTests(BotApp app)
{
    /// <summary>
    /// Random.Next excludes its upper bound, so ids fall in [1,000,000, int.MaxValue). Fresh ids
    /// keep tournaments and profiles from different tests apart in the shared app.
    /// </summary>
    private static int NewRttfId() => Random.Shared.Next(1_000_000, int.MaxValue);

    private static bool Method(JsonObject s, string method) => (string?)s["method"] == method;

    /// <summary>
    /// A record without "ok" still counts; only an explicit false is rejected. A missing text is
    /// read as empty, so Contains does not throw on calls such as media messages.
    /// </summary>
    private static bool Says(JsonObject s, long chatId, string text) =>
        Method(s, "sendMessage") && (bool?)s["ok"] != false && (long?)s["chatId"] == chatId && ((string?)s["text"] ?? "").Contains(text);

    /// <summary>
    /// ImportAsync matches stored imports against this exact string, so every lookup uses this
    /// canonical form even when the user typed another.
    /// </summary>
    private static string Link(int id) => $"https://rttf.ru/tournaments/{id}";

    /// <summary>A group the bot was added to, and two players who wrote there and to the bot in private.</summary>
    private async Task<(long chat, long ann, long bob)> GroupAsync()
    {
        // users[0] and users[1] play Ann and Bob in every tournament test.
        var (chat, users) = await app.GroupAsync(2, privately: true);
        return (chat, users[0], users[1]);
    }

    private async Task<PlayerModel?> PlayerAsync(long userId)
    {
        // Each helper opens and disposes its own context, so every read sees what the bot has
        // committed by then rather than entities cached from an earlier read.
        await using var context = app.Get<TTRatingDB>();
        return await context.Players.AsNoTrackingWithIdentityResolution().Include(p => p.Hands).FirstOrDefaultAsync(p => p.TelegramUserId == userId);
    }

    private async Task<ExternalTournamentModel?> ImportAsync(int rttfId)
    {
        await using var context = app.Get<TTRatingDB>();
        // Returns null when nothing has been imported for the link; the refused-group test relies
        // on that.
        return await context.ExternalTournaments.AsNoTracking().Include(t => t.Chat).FirstOrDefaultAsync(t => t.Link == Link(rttfId));
    }

    private async Task<List<GameModel>> GamesAsync(int externalTournamentId)
    {
        await using var context = app.Get<TTRatingDB>();
        // Games come back ordered by Id, with the first hand and its player loaded.
        return await context.Games.AsNoTracking().Include(g => g.PlayerHand1).ThenInclude(h => h.Player)
            .Where(g => g.ExternalTournamentId == externalTournamentId).OrderBy(g => g.Id).ToListAsync();
    }

    /// <summary>The player's RTTF profile is linked and confirmed.</summary>
    private async Task LinkRttfAsync(long userId, int rttfId, string name)
    {
        // The player row must already exist, which GroupAsync ensures by having the users write,
        // hence the null-forgiving operator. The profile is then confirmed with the Telegram user
        // id as text.
        var player = (await PlayerAsync(userId))!;
        var rttf = app.Get<IRttfRepository>();
        await rttf.UpdateRttfProfileAsync(player.Id, rttfId, name);
        await rttf.ConfirmRttfProfileAsync(rttfId, userId.ToString());
    }

    /// <summary>
    /// A tournament of Ann, Bob and two players the bot doesn't know: three games with a club player,
    /// a game between the two strangers and one won without play.
    /// </summary>
    private async Task<int> PostTournamentAsync(long ann, long bob, string status = "completed", bool linkPlayers = true)
    {
        // Five fresh ids: the tournament, Ann, Bob, and the two players the bot doesn't know, Cid
        // and Dan.
        int id = NewRttfId(), annRttf = NewRttfId(), bobRttf = NewRttfId(), cid = NewRttfId(), dan = NewRttfId();
        if (linkPlayers)
        {
            await LinkRttfAsync(ann, annRttf, "Ann R");
            await LinkRttfAsync(bob, bobRttf, "Bob R");
        }

        // Worked counts: of the five games, Cid–Dan has no known player and Ann–Dan has no scores,
        // so three count. Ann and Bob are the only linked players, two of four. The name holds <
        // and & to check that it is shown unescaped.
        await app.PostTestAsync("/test/rttf/tournaments", new
        {
            id, name = "Club <Cup> & Co", status,
            players = new object[]
            {
                new { id = annRttf, name = "Ann R", rating = 520, tournaments = 12 },
                new { id = bobRttf, name = "Bob R", rating = 480, tournaments = 9 },
                new { id = cid, name = "Cid", rating = 1000, tournaments = 20 },
                new { id = dan, name = "Dan", rating = 900, tournaments = 7 },
            },
            games = new object[]
            {
                new { player1 = annRttf, player2 = bobRttf, score1 = 3, score2 = 1 },
                new { player1 = annRttf, player2 = cid, score1 = 3, score2 = 2 },
                new { player1 = bobRttf, player2 = cid, score1 = 1, score2 = 3 },
                new { player1 = cid, player2 = dan, score1 = 3, score2 = 0 },
                new { player1 = annRttf, player2 = dan },
            },
        });
        return id;
    }

    /// <summary>
    /// The reply_to_message with the question's id and chat is what lets the bot tie the text to
    /// the stored dialog.
    /// </summary>
    private Task<JsonObject> ReplyAsync(long chat, long user, JsonObject question, string text) =>
        app.SendAsync(chat, user, text, extra: new { reply_to_message = new { message_id = (long)question["messageId"]!, chat = new { id = chat } } });

    /// <summary>
    /// A callback_query update: from.id is the presser, message_id names the bot message whose
    /// button was pressed, and data is the callback string the bot parses.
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

    /// <summary>Waits until the bot has stored the dialog at its question.</summary>
    private async Task DialogAtAsync(long chat, JsonObject question) =>
        await BotApp.UntilAsync(async () =>
        {
            await using var context = app.Get<TTRatingDB>();
            // Replying before this row exists could reach the bot before the dialog is saved. The
            // message id is read as long and then cast to int, the column's type.
            return await context.Dialogs.AnyAsync(d => d.TelegramChatId == chat && !d.IsCompleted && d.TelegramMessageId == (int)(long)question["messageId"]!);
        });

    [Fact]
    public async Task ImportOfFinishedTournamentRegistersRatesPostsAndTellsPlayers()
    {
        var (chat, ann, bob) = await GroupAsync();
        var id = await PostTournamentAsync(ann, bob);
        // Taking the mark before the command keeps messages from GroupAsync or other tests from
        // satisfying the waits below.
        var after = await app.LastSeqAsync();

        await app.SendAsync(chat, ann, $"/import {Link(id)}");

        var header = await app.WaitForAsync(s => Says(s, chat, "Tournament imported"), after);
        Assert.Contains("Games imported: 3 of 5", (string)header["text"]!);
        Assert.Contains("Players imported: 2 of 4", (string)header["text"]!);
        // The site's name is shown as written there.
        Assert.Contains("Club <Cup> & Co", (string)header["text"]!);
        // The next sendMessage to the group after the header is the post that lists the games. The
        // import keeps the header's id, while each game points at this post.
        var page = await app.WaitForAsync(s => Method(s, "sendMessage") && (long?)s["chatId"] == chat && (long)s["seq"]! > (long)header["seq"]!, after);
        await app.WaitForAsync(s => Says(s, ann, "Your games of the tournament"), after);
        await app.WaitForAsync(s => Says(s, bob, "Your games of the tournament"), after);

        var import = (await ImportAsync(id))!;
        Assert.True(import.IsFinished);
        Assert.Equal((int)(long)header["messageId"]!, import.TelegramMessageId);
        var games = await GamesAsync(import.Id);
        Assert.Equal(3, games.Count);
        // Imported games are confirmed by both sides and rated at once, with no confirmation step
        // by the players.
        Assert.All(games, g => Assert.True(g.IsConfirmed1 && g.IsConfirmed2 && g.IsValuable));
        Assert.All(games, g => Assert.Equal((int)(long)page["messageId"]!, g.TelegramMessageId));
        // Ann won both her games, Bob lost both.
        Assert.True((await PlayerAsync(ann))!.Hands.Single().Rating > 1000);
        Assert.True((await PlayerAsync(bob))!.Hands.Single().Rating < 1000);
    }

    [Fact]
    public async Task SuperAdminRevertsAnImportedTournamentAsAWhole()
    {
        var (chat, ann, bob) = await GroupAsync();
        var id = await PostTournamentAsync(ann, bob);
        var after = await app.LastSeqAsync();
        await app.SendAsync(chat, ann, $"/import {Link(id)}");
        var header = await app.WaitForAsync(s => Says(s, chat, "Tournament imported"), after);
        // Waits until every imported game is valuable, so the revert undoes a fully rated
        // tournament instead of racing the import.
        await BotApp.UntilAsync(async () => (await GamesAsync((await ImportAsync(id))!.Id)).All(g => g.IsValuable));

        after = await app.LastSeqAsync();
        // The superadmin answers the header post with /revert. The confirmation prompt goes to the
        // superadmin's private chat, so the dialog wait and the press use that id as chat.
        await ReplyAsync(chat, BotApp.SuperAdmin, header, "/revert");
        var prompt = await app.WaitForAsync(s => s["replyMarkup"]?.ToJsonString().Contains("RevertTournament") == true, after);
        await DialogAtAsync(BotApp.SuperAdmin, prompt);
        await PressAsync(BotApp.SuperAdmin, BotApp.SuperAdmin, (int)(long)prompt["messageId"]!, "RevertTournament");

        // Revert marks the import with RevertedById and each game with DiscardedById. The games
        // stay in the table, and both hands go back to 1000.
        await BotApp.UntilAsync(async () => (await ImportAsync(id))!.RevertedById != null);
        Assert.All(await GamesAsync((await ImportAsync(id))!.Id), g => Assert.NotNull(g.DiscardedById));
        Assert.All(new[] { ann, bob }, user => Assert.Equal(1000, PlayerAsync(user).Result!.Hands.Single().Rating));
    }

    [Fact]
    public async Task SameLinkAgainIsRefusedWithThePostOfTheImport()
    {
        var (chat, ann, bob) = await GroupAsync();
        var id = await PostTournamentAsync(ann, bob);
        var after = await app.LastSeqAsync();
        await app.SendAsync(chat, ann, $"/import {Link(id)}");
        await app.WaitForAsync(s => Says(s, bob, "Your games of the tournament"), after);
        var import = (await ImportAsync(id))!;
        var gamesBefore = (await GamesAsync(import.Id)).Count;

        after = await app.LastSeqAsync();
        // Another form of the same link.
        await app.SendAsync(chat, bob, $"/import http://www.rttf.ru/tournaments/{id}/");

        var refusal = await app.WaitForAsync(s => Says(s, chat, "has already been imported"), after);
        // The refusal carries the post link of the first import, and no games were added.
        Assert.Contains(import.TelegramPostLink, refusal["parameters"]!.ToJsonString());
        Assert.Equal(gamesBefore, (await GamesAsync(import.Id)).Count);
    }

    [Fact]
    public async Task NotTournamentLinkIsAnsweredAndTheLinkIsAskedAgainInTheDialog()
    {
        var (chat, ann, bob) = await GroupAsync();
        var id = await PostTournamentAsync(ann, bob);
        var after = await app.LastSeqAsync();

        // The path looks like a tournament path, but the host is not the rating site.
        await app.SendAsync(chat, ann, "/import https://example.com/tournaments/5");
        var answer = await app.WaitForAsync(s => Says(s, chat, "is not a link to a tournament"), after);
        // force_reply makes the client open a reply to the answer, which continues the dialog.
        Assert.Contains("force_reply", answer["replyMarkup"]!.ToJsonString());

        // A text with markup in it is shown as it was written.
        await DialogAtAsync(chat, answer);
        after = await app.LastSeqAsync();
        // Text with markup is echoed inside «» as typed, so the wait matches the raw "<b>cup".
        await ReplyAsync(chat, ann, answer, "<b>cup");
        answer = await app.WaitForAsync(s => Says(s, chat, "«<b>cup» is not a link"), after);

        // Each failed answer posts a new question, so the dialog moves to the new message id and
        // must be awaited again before replying.
        await DialogAtAsync(chat, answer);
        after = await app.LastSeqAsync();
        await ReplyAsync(chat, ann, answer, Link(id));
        await app.WaitForAsync(s => Says(s, chat, "Tournament imported"), after);
        Assert.True((await ImportAsync(id))!.IsFinished);
    }

    [Fact]
    public async Task ImportWithoutLinkAsksForItAndTheReplyImports()
    {
        var (chat, ann, bob) = await GroupAsync();
        var id = await PostTournamentAsync(ann, bob);
        var after = await app.LastSeqAsync();

        await app.SendAsync(chat, ann, "/import");
        var question = await app.WaitForAsync(s => Says(s, chat, "please reply to this message with the link"), after);
        await DialogAtAsync(chat, question);

        // Only the player who asked continues the dialog.
        await ReplyAsync(chat, bob, question, Link(id));
        await ReplyAsync(chat, ann, question, Link(id));
        await app.WaitForAsync(s => Says(s, chat, "Tournament imported"), after);
        var import = (await ImportAsync(id))!;
        Assert.Equal((await PlayerAsync(ann))!.Id, import.ImportedById);
        Assert.Equal(3, (await GamesAsync(import.Id)).Count);
    }

    [Fact]
    public async Task ImportInPrivateIsRefused()
    {
        var user = app.NewId();
        var after = await app.LastSeqAsync();

        // A private chat's id equals the user id.
        await app.SendAsync(user, user, $"/import {Link(NewRttfId())}");

        await app.WaitForAsync(s => Says(s, user, "can only be imported in a group chat"), after);
    }

    [Fact]
    public async Task ImportInGroupTheBotDoesNotServeIsRefused()
    {
        var (_, ann, bob) = await GroupAsync();
        var id = await PostTournamentAsync(ann, bob);
        // Negative ids are group chats in Telegram's numbering; this group was never set up with
        // the bot.
        var other = -app.NewId();
        var after = await app.LastSeqAsync();

        await app.SendAsync(other, ann, $"/import {Link(id)}");

        await app.WaitForAsync(s => Says(s, ann, "not allowed to use this command"), after);
        // The refusal has arrived, but any wrongly started import gets time to appear before
        // absence is asserted. Nothing may be sent to that group.
        await Task.Delay(500);
        Assert.Null(await ImportAsync(id));
        Assert.DoesNotContain(await app.SentAsync(after), s => Method(s, "sendMessage") && (long?)s["chatId"] == other);
    }

    [Fact]
    public async Task UnfinishedImportIsRegisteredByTheTimerOnceTheSiteShowsItCompleted()
    {
        var (chat, ann, bob) = await GroupAsync();
        var id = await PostTournamentAsync(ann, bob, "not-finished");
        var after = await app.LastSeqAsync();

        await app.SendAsync(chat, ann, $"/import {Link(id)}");
        // An unfinished tournament gets an announcement instead of the header. The import row is
        // stored unfinished, with no games and the announcement's message id.
        var announcement = await app.WaitForAsync(s => Says(s, chat, "is not finished yet"), after);
        await BotApp.UntilAsync(async () => (await ImportAsync(id))?.TelegramMessageId == (int)(long)announcement["messageId"]!);
        var import = (await ImportAsync(id))!;
        Assert.False(import.IsFinished);
        Assert.Empty(await GamesAsync(import.Id));

        after = await app.LastSeqAsync();
        // A second /import of an unfinished tournament is answered and creates no new row.
        await app.SendAsync(chat, bob, $"/import {Link(id)}");
        await app.WaitForAsync(s => Says(s, chat, "already been added and is not finished yet"), after);

        // While the site still shows it unfinished, the timer leaves it alone.
        var timer = app.Get<TournamentsTimer>();
        // Runs one timer pass directly instead of waiting for its schedule.
        await timer.InvokeAsync(default);
        Assert.False((await ImportAsync(id))!.IsFinished);
        Assert.Empty(await GamesAsync(import.Id));

        // Reads the page the app serves for this tournament and republishes it as completed with
        // the same players and games, so the status is the only change. ReadPlayers HTML-decodes
        // names so "Club <Cup> & Co" players keep their text.
        var page = await app.Api.GetStringAsync($"/rttf/tournaments/{id}");
        await app.PostTestAsync("/test/rttf/tournaments", new
        {
            id, name = "Club <Cup> & Co", status = "completed",
            players = ReadPlayers(page),
            games = ReadGames(page),
        });
        after = await app.LastSeqAsync();
        // This pass sees the completed status and registers the import as /import would: header,
        // three games and private notes.
        await timer.InvokeAsync(default);

        await app.WaitForAsync(s => Says(s, chat, "Tournament imported"), after);
        Assert.True((await ImportAsync(id))!.IsFinished);
        Assert.Equal(3, (await GamesAsync(import.Id)).Count);
        await app.WaitForAsync(s => Says(s, ann, "Your games of the tournament"), after);
    }

    /// <summary>The players of a stand-in tournament page, to post it again.</summary>
    private static object[] ReadPlayers(string page) =>
        System.Text.RegularExpressions.Regex.Matches(page, "class=\"rttf-player\" data-id=\"(\\d+)\" data-name=\"([^\"]*)\" data-rating=\"(\\d+)\"")
            .Select(m => (object)new { id = int.Parse(m.Groups[1].Value), name = System.Net.WebUtility.HtmlDecode(m.Groups[2].Value), rating = int.Parse(m.Groups[3].Value) })
            .ToArray();

    /// <summary>
    /// Attributes must appear in exactly this order. The score pair is optional, so a game without
    /// scores is re-posted without score fields and stays a game won without play.
    /// </summary>
    private static object[] ReadGames(string page) =>
        System.Text.RegularExpressions.Regex.Matches(page, "class=\"rttf-game\" data-player1=\"(\\d+)\" data-player2=\"(\\d+)\"(?: data-score1=\"(\\d+)\" data-score2=\"(\\d+)\")?")
            .Select(m => m.Groups[3].Success
                ? (object)new { player1 = int.Parse(m.Groups[1].Value), player2 = int.Parse(m.Groups[2].Value), score1 = int.Parse(m.Groups[3].Value), score2 = int.Parse(m.Groups[4].Value) }
                : new { player1 = int.Parse(m.Groups[1].Value), player2 = int.Parse(m.Groups[2].Value) })
            .ToArray();

    [Fact]
    public async Task SettingsShowTheProfileAndAReplyWithAProfileLinkStoresIt()
    {
        var user = app.NewId();
        int rttfId = NewRttfId(), unknown = NewRttfId();
        // Only one rating hand is posted. The unknown id is never posted, so the site has no such
        // player.
        await app.PostTestAsync("/test/rttf/players", new { id = rttfId, name = "Eve R", ratings = new[] { new { hand = "strong", rating = 500, tournaments = 3 } } });
        var after = await app.LastSeqAsync();

        await app.SendAsync(user, user, "/settings");
        var settings = await app.WaitForAsync(s => Says(s, user, "Settings"), after);
        Assert.Contains("RTTF profile: not linked", (string)settings["text"]!);
        var player = (await PlayerAsync(user))!;
        Assert.Contains($"LinkRTTF_{player.Id}", settings["replyMarkup"]!.ToJsonString());

        after = await app.LastSeqAsync();
        // The callback data carries the player's database id, not the Telegram id.
        await PressAsync(user, user, (int)(long)settings["messageId"]!, $"LinkRTTF_{player.Id}");
        var question = await app.WaitForAsync(s => Says(s, user, "link to your RTTF profile"), after);
        await DialogAtAsync(user, question);

        // A player the site does not have is refused, and the link is asked again.
        after = await app.LastSeqAsync();
        // An unknown player is refused and the question is sent again as a new message, which
        // needs a new dialog wait.
        await ReplyAsync(user, user, question, $"https://rttf.ru/players/{unknown}");
        await app.WaitForAsync(s => Says(s, user, "No RTTF player profile was found"), after);
        question = await app.WaitForAsync(s => Says(s, user, "link to your RTTF profile"), after);
        await DialogAtAsync(user, question);

        after = await app.LastSeqAsync();
        await ReplyAsync(user, user, question, $"https://rttf.ru/players/{rttfId}");
        // Linking stores the name from the site page and leaves the profile unconfirmed. The reply
        // shows the user's Telegram id and a CheckRTTFProfile button.
        var linked = await app.WaitForAsync(s => Says(s, user, "not confirmed"), after);
        Assert.Contains(user.ToString(), (string)linked["text"]!);
        Assert.Contains($"CheckRTTFProfile_{player.Id}", linked["replyMarkup"]!.ToJsonString());
        player = (await PlayerAsync(user))!;
        Assert.Equal((rttfId, "Eve R", false), (player.RttfUserId, player.RttfUsername, player.IsRttfProfileConfirmed));
    }

    [Fact]
    public async Task ConfirmButtonConfirmsAProfileShowingTheTelegramIdAndTheNameCanBeSwitched()
    {
        var user = app.NewId();
        var rttfId = NewRttfId();
        // Any message creates the player row; the test waits for it before using its id.
        await app.SendAsync(user, user, "hi");
        await BotApp.UntilAsync(async () => await PlayerAsync(user) != null);
        var player = (await PlayerAsync(user))!;
        // The profile's about text doesn't contain the Telegram id yet.
        await app.PostTestAsync("/test/rttf/players", new { id = rttfId, name = "Fay R", about = "plays on Sundays", ratings = Array.Empty<object>() });
        await app.Get<IRttfRepository>().UpdateRttfProfileAsync(player.Id, rttfId, "Fay R");
        var after = await app.LastSeqAsync();
        await app.SendAsync(user, user, "/settings");
        var settings = await app.WaitForAsync(s => Says(s, user, "not confirmed"), after);

        // The page does not show the Telegram id yet.
        after = await app.LastSeqAsync();
        await PressAsync(user, user, (int)(long)settings["messageId"]!, $"CheckRTTFProfile_{player.Id}");
        // The failed check answers with an answerCallbackQuery alert and leaves the profile
        // unconfirmed.
        var alert = await app.WaitForAsync(s => Method(s, "answerCallbackQuery"), after);
        Assert.Contains("not confirmed yet", alert["parameters"]!.ToJsonString());
        Assert.False((await PlayerAsync(user))!.IsRttfProfileConfirmed);

        // Once the about text holds "Telegram: " and the user id, the next press confirms and
        // sends the settings again as a new message.
        await app.PostTestAsync("/test/rttf/players", new { id = rttfId, name = "Fay R", about = $"Telegram: {user}", ratings = Array.Empty<object>() });
        after = await app.LastSeqAsync();
        await PressAsync(user, user, (int)(long)settings["messageId"]!, $"CheckRTTFProfile_{player.Id}");
        var confirmed = await app.WaitForAsync(s => Says(s, user, "Settings"), after);
        Assert.True((await PlayerAsync(user))!.IsRttfProfileConfirmed);
        Assert.Contains($"UseRTTFName_{player.Id}_True", confirmed["replyMarkup"]!.ToJsonString());

        after = await app.LastSeqAsync();
        // The message is edited in place with the site name, and the button now carries False to
        // switch back.
        await PressAsync(user, user, (int)(long)confirmed["messageId"]!, $"UseRTTFName_{player.Id}_True");
        var edited = await app.WaitForAsync(s => Method(s, "editMessageText") && (long?)s["chatId"] == user, after);
        Assert.Contains("Fay R", (string)edited["text"]!);
        Assert.Contains($"UseRTTFName_{player.Id}_False", edited["replyMarkup"]!.ToJsonString());
        Assert.True((await PlayerAsync(user))!.UseRttfName);
    }

    [Fact]
    public async Task ChoosingALanguageStoresItAndRedrawsTheList()
    {
        var user = app.NewId();
        var after = await app.LastSeqAsync();
        await app.SendAsync(user, user, "/settings");
        var settings = await app.WaitForAsync(s => Says(s, user, "Settings"), after);
        var player = (await PlayerAsync(user))!;
        var messageId = (int)(long)settings["messageId"]!;

        after = await app.LastSeqAsync();
        // The settings message is edited into the language list, so one messageId serves every
        // press in this test.
        await PressAsync(user, user, messageId, $"ShowProfileLanguage_{player.Id}");
        var list = await app.WaitForAsync(s => Method(s, "editMessageText") && (long?)s["chatId"] == user, after);
        Assert.Contains($"SelectProfileLanguage_{player.Id}_ru", list["replyMarkup"]!.ToJsonString());
        // Each language in its own name; the press is answered.
        Assert.Contains(Strings(list["replyMarkup"]), t => t.Contains("Русский (ru)"));
        Assert.Contains(Strings(list["replyMarkup"]), t => t.Contains("Polski (pl)"));
        await app.WaitForAsync(s => Method(s, "answerCallbackQuery"), after);

        after = await app.LastSeqAsync();
        await PressAsync(user, user, messageId, $"SelectProfileLanguage_{player.Id}_ru");
        // The choice is stored before the redraw is checked, and the selected language is marked
        // with ✅.
        await BotApp.UntilAsync(async () => (await PlayerAsync(user))!.LanguageCode == "ru");
        list = await app.WaitForAsync(s => Method(s, "editMessageText") && (long?)s["chatId"] == user, after);
        Assert.Contains(Strings(list["replyMarkup"]), t => t.StartsWith("✅") && t.Contains("(ru)"));

        after = await app.LastSeqAsync();
        // Back in settings the text is in the new language, and /help answers in it too.
        await PressAsync(user, user, messageId, $"ShowProfileSettings_{player.Id}");
        var back = await app.WaitForAsync(s => Method(s, "editMessageText") && (long?)s["chatId"] == user, after);
        Assert.Contains($"LinkRTTF_{player.Id}", back["replyMarkup"]!.ToJsonString());
        // The bot now speaks Russian to the player.
        Assert.Contains("Настройки", (string)back["text"]!);
        after = await app.LastSeqAsync();
        await app.SendAsync(user, user, "/help");
        await app.WaitForAsync(s => Says(s, user, "Как записать игру"), after);
    }

    /// <summary>Every string in the JSON, e.g. the texts of a keyboard's buttons.</summary>
    private static IEnumerable<string> Strings(JsonNode? node) => node switch
    {
        JsonObject o => o.SelectMany(p => Strings(p.Value)),
        JsonArray a => a.SelectMany(Strings),
        JsonValue v when v.TryGetValue<string>(out var text) => [text],
        _ => [],
    };

    /// <summary>
    /// The form is Prefix_id_value. The prefix must be a whole segment, so UseRTTFNameX is refused.
    /// The id must be an int, and the value must parse as T.
    /// </summary>
    [Theory]
    [InlineData("UseRTTFName_42_True", "UseRTTFName", true, 42, true)]
    [InlineData("UseRTTFName_42_False", "UseRTTFName", true, 42, false)]
    [InlineData("UseRTTFName_42_maybe", "UseRTTFName", false, 0, false)]
    [InlineData("UseRTTFName_x_True", "UseRTTFName", false, 0, false)]
    [InlineData("UseRTTFNameX_42_True", "UseRTTFName", false, 0, false)]
    [InlineData(null, "UseRTTFName", false, 0, false)]
    public void CallbackLinkIsReadOnlyInItsOwnForm(string? data, string prefix, bool ok, int id, bool value)
    {
        // On any failure, null included, both outs stay default, (0, false); "UseRTTFName_42_True"
        // gives (42, true).
        Assert.Equal(ok, Helper.TryParseCallbackLink<bool>(data, prefix, out var readId, out var readValue));
        Assert.Equal((id, value), (readId, readValue));
    }

    [Theory]
    [InlineData("SelectProfileLanguage_7_ru", true, LanguageCode.ru)]
    [InlineData("SelectProfileLanguage_7_1", false, default(LanguageCode))]
    [InlineData("SelectProfileLanguage_7_xx", false, default(LanguageCode))]
    public void CallbackLinkReadsLanguagesByName(string data, bool ok, LanguageCode code)
    {
        // Languages are read by name only: "ru" parses, while the number "1" and the unknown "xx"
        // are refused and leave the default.
        Assert.Equal(ok, Helper.TryParseCallbackLink<LanguageCode>(data, "SelectProfileLanguage", out _, out var read));
        Assert.Equal(code, read);
    }

    [Theory]
    [InlineData("https://rttf.ru/tournaments/5", "https://rttf.ru/tournaments/5")]
    [InlineData("  rttf.ru/tournaments/5 ", "https://rttf.ru/tournaments/5")]
    [InlineData("hello", null)]
    [InlineData("ftp://rttf.ru/tournaments/5", null)]
    [InlineData("https://rttf.ru/tournaments/5 please", null)]
    [InlineData("", null)]
    public void ImportTakesOnlyAWebLink(string text, string? uri)
    {
        var command = new ImportCommandData();
        // The text is trimmed, and a bare host path gets https. Other schemes, trailing words and
        // empty text are refused, and Uri stays null then.
        Assert.Equal(uri != null, command.TrySetUri(text));
        Assert.Equal(uri, command.Uri?.AbsoluteUri);
    }
}
