/*
 * Plays whole tournaments through a group chat: organizer commands, registration and confirm
 * buttons sent as callback queries, replies to the bot's questions, and tournament timers invoked
 * directly. CreateAsync parses the tournament id from the TournamentRegister_ button,
 * RegisteredAsync presses that button for each player, and later tests build on both. SayAsync,
 * AnswerAsync and PressForAnswerAsync each take a sequence number before acting, so they only
 * match the bot's answer to that action. Results are read back from the tournament rows, the bot's
 * messages and edits, and FCM pushes filtered by token and push type.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.PushNotifications;
using ALDENO.Timers;
using ALDENO.Types;

namespace ALDENO.Tests;

/// <summary>
/// Tournaments run from a group: commands and buttons posted to the Bot API stand-in, what the bot
/// answered read back there, the rows in MariaDB, and the tournament timers run as the program
/// joins them.
/// </summary>
[Collection(nameof(BotApp))]
public class TournamentChatTests(BotApp app)
{
    /// <summary>
    /// The date three days from now followed by a literal " 18:00", in the dd.MM.yyyy format the
    /// create command accepts; one test compares the stored StartDate with this text.
    /// </summary>
    private static readonly string Future = DateTime.UtcNow.AddDays(3).ToString("dd.MM.yyyy' 18:00'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns a group chat and its users; the tests use users[0] as the organizer.
    /// </summary>
    private Task<(long Chat, long[] Users)> GroupAsync(int players) => app.GroupAsync(players);

    /// <summary>
    /// Returns null when no player row exists yet for the Telegram user.
    /// </summary>
    private async Task<int?> PlayerIdAsync(long userId)
    {
        await using var context = app.Get<TTRatingDB>();
        return await context.Players.Where(p => p.TelegramUserId == userId).Select(p => (int?)p.Id).FirstOrDefaultAsync();
    }

    /// <summary>
    /// Loads the tournament with participants, their players and matches, untracked, so every call
    /// sees current rows.
    /// </summary>
    private async Task<TournamentModel> TournamentAsync(int id)
    {
        await using var context = app.Get<TTRatingDB>();
        return await context.Tournaments.AsNoTracking().Include(t => t.Participants).ThenInclude(p => p.Player)
            .Include(t => t.Matches).SingleAsync(t => t.Id == id);
    }

    /// <summary>
    /// Posts a callback_query: data is the button's callback string, and message_id names the bot
    /// message that carries the button.
    /// </summary>
    private Task<JsonObject> PressAsync(long chat, long user, int messageId, string data) =>
        app.PostAsync(new
        {
            callback_query = new
            {
                from = new { id = user, is_bot = false, first_name = $"User{user % 1000}", username = $"user{user}", language_code = "en" },
                message = new { message_id = messageId, chat = new { id = chat } },
                chat_instance = "1",
                data,
            },
        });

    /// <summary>The bot's next message in the chat after the sequence number, with the text in it or its buttons.</summary>
    private Task<JsonObject> ReplyAsync(long chat, long after, string? containing = null) =>
        app.WaitForAsync(s => (string?)s["method"] == "sendMessage" && (long?)s["chatId"] == chat &&
                              (containing == null || ((string)s["text"]!).Contains(containing) || s["replyMarkup"]?.ToJsonString().Contains(containing) == true), after);

    /// <summary>Sends the text and returns the bot's reply in the chat.</summary>
    private async Task<JsonObject> SayAsync(long chat, long user, string text, string? containing = null)
    {
        // Taken before sending, so the reply found is the one to this text.
        var after = await app.LastSeqAsync();
        await app.SendAsync(chat, user, text);
        return await ReplyAsync(chat, after, containing);
    }

    /// <summary>Answers the bot's question once its dialog is stored; returns the bot's next message.</summary>
    private async Task<JsonObject> AnswerAsync(long chat, long user, JsonObject question, string text, string? containing = null)
    {
        // The question's message id; the answer is sent as a reply to it.
        var questionId = (int)(long)question["messageId"]!;
        // The reply is sent only once the bot has stored an open dialog for the question, so it
        // cannot arrive before that dialog exists.
        await BotApp.UntilAsync(async () =>
        {
            await using var context = app.Get<TTRatingDB>();
            return await context.Dialogs.AnyAsync(d => d.TelegramChatId == chat && d.TelegramMessageId == questionId && !d.IsCompleted);
        });
        var after = await app.LastSeqAsync();
        // reply_to_message ties the text to the question's dialog.
        await app.SendAsync(chat, user, text, extra: new { reply_to_message = new { message_id = questionId, chat = new { id = chat } } });
        return await ReplyAsync(chat, after, containing);
    }

    /// <summary>Presses the button and returns the answer to the press.</summary>
    private async Task<JsonObject> PressForAnswerAsync(long chat, long user, int messageId, string data)
    {
        var after = await app.LastSeqAsync();
        await PressAsync(chat, user, messageId, data);
        // Matches the answerCallbackQuery in this chat that follows the press.
        return await app.WaitForAsync(s => (string?)s["method"] == "answerCallbackQuery" && (long?)s["chatId"] == chat, after);
    }

    /// <summary>The organizer creates a tournament; returns its id and the announcement's message id.</summary>
    private async Task<(int Id, int Announcement)> CreateAsync(long chat, long organizer, string name = "Spring Cup")
    {
        // Waits for the message whose text or buttons contain "TournamentRegister_", which is the
        // announcement.
        var announcement = await SayAsync(chat, organizer, $"/createtournament {name} {Future}", "TournamentRegister_");
        // The regex captures the id from the button data, e.g. "TournamentRegister_57" gives 57.
        var id = int.Parse(Regex.Match(announcement["replyMarkup"]!.ToJsonString(), @"TournamentRegister_(\d+)").Groups[1].Value);
        return (id, (int)(long)announcement["messageId"]!);
    }

    /// <summary>A created tournament with the players registered through the button.</summary>
    private async Task<int> RegisteredAsync(long chat, long[] users, int players)
    {
        // users[0] creates the tournament; Skip(1).Take(players) registers the next players users,
        // so the organizer is never a participant.
        var (id, announcement) = await CreateAsync(chat, users[0]);
        foreach (var user in users.Skip(1).Take(players))
        {
            var answer = await PressForAnswerAsync(chat, user, announcement, $"TournamentRegister_{id}");
            Assert.Contains("You are registered", (string)answer["text"]!);
        }

        return id;
    }

    /// <summary>
    /// Stores an Android token for the user's player, looked up by Telegram id.
    /// </summary>
    private async Task<string> TokenAsync(long userId)
    {
        var token = $"token-{app.NewId()}";
        Assert.True(await app.Get<IPlayerRepository>().AddFcmTokenAsync((await PlayerIdAsync(userId))!.Value, token, FcmPlatform.Android, CancellationToken.None));
        return token;
    }

    private async Task<List<JsonObject>> PushesAsync(string token, string pushType) =>
        (await app.Api.GetFromJsonAsync<List<JsonObject>>("/test/fcm"))!
            .Where(p => (string?)p["token"] == token && (string?)p["body"]!["message"]!["data"]!["pushType"] == pushType).ToList();

    [Fact]
    public async Task OrganizerCreatesPlayersRegisterAndASecondPressIsRefused()
    {
        var (chat, users) = await GroupAsync(3);
        var after = await app.LastSeqAsync();
        var (id, announcement) = await CreateAsync(chat, users[0]);

        var created = await TournamentAsync(id);
        // Name, status and announcement message id are compared at once as a tuple.
        Assert.Equal(("Spring Cup", TournamentStatus.Registration, (int?)announcement), (created.Name, created.Status, created.AnnouncementMessageId));
        Assert.Equal(await PlayerIdAsync(users[0]), (int?)created.OrganizerId);
        // The stored start, formatted like Future, must match it exactly.
        Assert.Equal(Future, created.StartDate!.Value.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture));

        foreach (var user in users[1..])
        {
            Assert.Contains("You are registered for «Spring Cup»", (string)(await PressForAnswerAsync(chat, user, announcement, $"TournamentRegister_{id}"))["text"]!);
        }

        // A second press by a registered user is refused with an alert rather than a toast.
        var again = await PressForAnswerAsync(chat, users[1], announcement, $"TournamentRegister_{id}");
        Assert.Contains("already registered", (string)again["text"]!);
        Assert.Equal(true, (bool?)again["parameters"]!["show_alert"]);

        // The announcement is edited to show the count of two participants.
        await app.WaitForAsync(s => (string?)s["method"] == "editMessageText" && (int?)(long?)s["messageId"] == announcement && ((string)s["text"]!).Contains("Participants: 2"), after);
        // Usernames come from the user{id} that PressAsync sends, so they identify exactly the two
        // registered users.
        Assert.Equal(users[1..].Select(u => $"user{u}").Order(), (await TournamentAsync(id)).Participants.Select(p => p.Player!.TelegramUsername!).Order());
        // /tournament without an id in the chat must find this tournament and list its
        // participants.
        var shown = await SayAsync(chat, users[2], "/tournament", "Spring Cup");
        Assert.Contains("Participants (2)", (string)shown["text"]!);
        Assert.Contains($"User{users[1] % 1000}", (string)shown["text"]!);
    }

    [Fact]
    public async Task OrganizerStartsAPlayerSubmitsTheOpponentConfirmsAndTheTournamentIsShown()
    {
        var (chat, users) = await GroupAsync(3);
        var id = await RegisteredAsync(chat, users, 2);
        var (bob, carol) = (users[1], users[2]);

        // "1 roundrobin" asks for one table and round robin; two participants give one match.
        var schedule = await SayAsync(chat, users[0], "/starttournament 1 roundrobin", "has started");
        Assert.Contains("1 matches on 1 tables", (string)schedule["text"]!);
        Assert.Contains($"User{bob % 1000}", (string)schedule["text"]!);

        // The match timer calls the match to the free table; then it can be scored.
        await app.Get<TournamentMatchTimer>().InvokeAsync(default);
        // After the timer, the only match is Called to table 1.
        Assert.Equal((TournamentMatchStatus.Called, (byte?)1), ((await TournamentAsync(id)).Matches.Single().Status, (await TournamentAsync(id)).Matches.Single().TableNumber));
        // Bob submits a 3:1 score, which yields a card asking the opponent to confirm.
        var submitted = await SayAsync(chat, bob, "/score 3:1", "please confirm");
        // The confirm button's data has the form TournamentConfirm_<number>_<number>.
        var button = Regex.Match(submitted["replyMarkup"]!.ToJsonString(), @"TournamentConfirm_\d+_\d+").Value;
        Assert.Equal(TournamentMatchStatus.InProgress, (await TournamentAsync(id)).Matches.Single().Status);

        var after = await app.LastSeqAsync();
        // Carol, the opponent, presses confirm on Bob's card.
        await PressAsync(chat, carol, (int)(long)submitted["messageId"]!, button);
        var confirmed = await app.WaitForAsync(s => (string?)s["method"] == "editMessageText" && (long?)s["chatId"] == chat, after);
        Assert.Contains("Score confirmed", (string)confirmed["text"]!);

        var tournament = await TournamentAsync(id);
        var match = tournament.Matches.Single();
        // The match does not fix which side Bob is on, so bobFirst decides whether Score1 holds 3
        // or 1.
        var bobFirst = tournament.Participants.Single(p => p.Id == match.Participant1Id).Player!.TelegramUserId == bob;
        Assert.Equal((TournamentMatchStatus.Completed, bobFirst ? 3m : 1m, bobFirst ? 1m : 3m), (match.Status, match.Score1, match.Score2));
        // Every match is over: the match timer's next run tells the organizer, once, and that the
        // table is free, once.
        var token = await TokenAsync(users[0]);
        await app.Get<TournamentMatchTimer>().InvokeAsync(default);
        Assert.NotNull((await TournamentAsync(id)).AllCompletedNotifiedAt);
        // A second run must not repeat the all-completed notice or the table-free push.
        await app.Get<TournamentMatchTimer>().InvokeAsync(default);
        Assert.Single(await PushesAsync(token, "TournamentTableFree"));
        var shown = (string)(await SayAsync(chat, carol, $"/tournament #{id}", "Spring Cup"))["text"]!;
        Assert.Contains("Running", shown);
        Assert.Contains("✅", shown);
        // Bob leads the standings with one win and no losses.
        Assert.Contains($"1. User{bob % 1000} (1-0)", shown);
    }

    [Fact]
    public async Task OrganizerFinishesTheTournamentWithTheButtonOnceNoMatchIsOpen()
    {
        var (chat, users) = await GroupAsync(3);
        var id = await RegisteredAsync(chat, users, 2);
        var (bob, carol) = (users[1], users[2]);
        await SayAsync(chat, users[0], "/starttournament 1 roundrobin", "has started");
        // Only the organizer's card carries the finish button, and its message id is where presses
        // go.
        var shown = await SayAsync(chat, users[0], $"/tournament #{id}", $"TournamentFinish_{id}");
        var (card, finish) = ((int)(long)shown["messageId"]!, $"TournamentFinish_{id}");
        // The same command from a participant shows the card without buttons.
        Assert.Null((await SayAsync(chat, bob, $"/tournament #{id}"))["replyMarkup"]);

        // Pressing finish while a match is still open is refused.
        Assert.Contains("not over yet", (string)(await PressForAnswerAsync(chat, users[0], card, finish))["text"]!);
        await app.Get<TournamentMatchTimer>().InvokeAsync(default);
        var submitted = await SayAsync(chat, bob, "/score 3:1", "please confirm");
        await PressAsync(chat, carol, (int)(long)submitted["messageId"]!, Regex.Match(submitted["replyMarkup"]!.ToJsonString(), @"TournamentConfirm_\d+_\d+").Value);
        // Polls until the confirmation is stored, since the press is handled in the background.
        await BotApp.UntilAsync(async () => (await TournamentAsync(id)).Matches.Single().Status == TournamentMatchStatus.Completed);
        // A participant's press is refused, and the tournament stays Active.
        Assert.Contains("Only the organizer", (string)(await PressForAnswerAsync(chat, bob, card, finish))["text"]!);
        Assert.Equal(TournamentStatus.Active, (await TournamentAsync(id)).Status);

        var after = await app.LastSeqAsync();
        await PressAsync(chat, users[0], card, finish);
        // The organizer's press yields a message saying the tournament is over.
        await ReplyAsync(chat, after, "is over");
        Assert.Equal(TournamentStatus.Finished, (await TournamentAsync(id)).Status);
        // Once finished, Bob's hand must show one game and a rating above 1000, which the test
        // polls for because it is written in the background.
        await BotApp.UntilAsync(async () =>
        {
            await using var context = app.Get<TTRatingDB>();
            return await context.Hands.AnyAsync(h => h.Player.TelegramUserId == bob && h.Games == 1 && h.Rating > 1000);
        });
    }

    [Fact]
    public async Task MatchTimerCallsTheNextMatchToAFreeTableAndAlertsTheOrganizerOfANoShow()
    {
        var (chat, users) = await GroupAsync(4);
        // Four users: the organizer plus three registered players.
        var id = await RegisteredAsync(chat, users, 3);
        var tokens = new Dictionary<long, string>();
        // Tokens for every user, including the organizer, who gets the no-show alert.
        foreach (var user in users)
        {
            tokens[user] = await TokenAsync(user);
        }

        // One table and no type given.
        await SayAsync(chat, users[0], "/starttournament 1", "has started");
        await app.Get<TournamentMatchTimer>().InvokeAsync(default);

        // One table: one match is called to it, and both its players are told.
        var called = Assert.Single((await TournamentAsync(id)).Matches, m => m.Status == TournamentMatchStatus.Called);
        // The one table is number 1.
        Assert.Equal((byte?)1, called.TableNumber);
        var tournament = await TournamentAsync(id);
        foreach (var participantId in new[] { called.Participant1Id, called.Participant2Id })
        {
            // Maps each participant of the called match to the token of its Telegram user.
            var token = tokens[tournament.Participants.Single(p => p.Id == participantId).Player!.TelegramUserId!.Value];
            await BotApp.UntilAsync(async () => (await PushesAsync(token, "TournamentMatchCall")).Count == 1);
        }

        // Nobody came within the no-show timeout: the organizer is alerted once.
        await using (var context = app.Get<TTRatingDB>())
        {
            // Backdates CalledAt by 11 minutes, which the test takes to be past the no-show
            // timeout.
            var longAgo = DateTime.UtcNow.AddMinutes(-11);
            await context.TournamentMatches.Where(m => m.Id == called.Id).ExecuteUpdateAsync(s => s.SetProperty(m => m.CalledAt, longAgo));
        }

        // Two runs, yet the check below expects exactly one no-show alert.
        await app.Get<TournamentMatchTimer>().InvokeAsync(default);
        await app.Get<TournamentMatchTimer>().InvokeAsync(default);
        await BotApp.UntilAsync(async () => (await PushesAsync(tokens[users[0]], "TournamentNoShow")).Count == 1);
        var alert = (await PushesAsync(tokens[users[0]], "TournamentNoShow")).Single().ToJsonString();
        // The alert names the first participant of the called match.
        Assert.Contains($"User{tournament.Participants.Single(p => p.Id == called.Participant1Id).Player!.TelegramUserId % 1000}", alert);
        // The alert does not change the match: it is still the only one Called.
        Assert.Single((await TournamentAsync(id)).Matches, m => m.Status == TournamentMatchStatus.Called);
    }

    [Fact]
    public async Task RegistrationTimerCancelsATournamentTwelveHoursPastItsStartAndTellsItsParticipants()
    {
        var (chat, users) = await GroupAsync(3);
        var id = await RegisteredAsync(chat, users, 2);
        var tokens = new List<string>();
        foreach (var user in users[1..])
        {
            tokens.Add(await TokenAsync(user));
        }

        // Eleven hours past the start it stays open; thirteen hours past it is cancelled.
        await using (var context = app.Get<TTRatingDB>())
        {
            // Eleven hours past the start, which must be too soon to cancel.
            var start = DateTime.UtcNow.AddHours(-11);
            await context.Tournaments.Where(t => t.Id == id).ExecuteUpdateAsync(s => s.SetProperty(t => t.StartDate, start));
        }

        await app.Get<TournamentRegistrationTimer>().InvokeAsync(default);
        Assert.Equal(TournamentStatus.Registration, (await TournamentAsync(id)).Status);

        await using (var context = app.Get<TTRatingDB>())
        {
            // Thirteen hours past the start, which must be late enough to cancel.
            var start = DateTime.UtcNow.AddHours(-13);
            await context.Tournaments.Where(t => t.Id == id).ExecuteUpdateAsync(s => s.SetProperty(t => t.StartDate, start));
        }

        var after = await app.LastSeqAsync();
        await app.Get<TournamentRegistrationTimer>().InvokeAsync(default);

        Assert.Equal(TournamentStatus.Cancelled, (await TournamentAsync(id)).Status);
        // Each registered participant gets exactly one cancellation push.
        foreach (var token in tokens)
        {
            await BotApp.UntilAsync(async () => (await PushesAsync(token, "TournamentCancelled")).Count == 1);
        }

        // The announcement in the chat is edited to say the tournament was cancelled.
        var edit = await app.WaitForAsync(s => (string?)s["method"] == "editMessageText" && (long?)s["chatId"] == chat, after);
        Assert.Contains("has been cancelled", (string)edit["text"]!);
    }

    [Fact]
    public async Task OnlyTheOrganizerStartsAndNotWithTooFewParticipants()
    {
        var (chat, users) = await GroupAsync(3);
        // Only one participant is registered.
        var id = await RegisteredAsync(chat, users, 1);

        // users[1] is a participant but not the organizer; "#id" names the tournament explicitly.
        Assert.Contains("Only the organizer", (string)(await SayAsync(chat, users[1], $"/starttournament #{id} 1"))["text"]!);
        // One participant where at least two are needed, so the organizer is refused, and no
        // matches are created.
        Assert.Contains("Not enough participants: 1, at least 2", (string)(await SayAsync(chat, users[0], "/starttournament 1"))["text"]!);
        var tournament = await TournamentAsync(id);
        Assert.Equal(TournamentStatus.Registration, tournament.Status);
        Assert.Empty(tournament.Matches);
    }

    [Fact]
    public async Task ADrawTheSubmittersOwnPressAndAnOverwrittenCardAreRefused()
    {
        var (chat, users) = await GroupAsync(3);
        var id = await RegisteredAsync(chat, users, 2);
        var bob = users[1];
        // Before the start Bob has no match to score.
        Assert.Contains("no tournament match", (string)(await SayAsync(chat, bob, "/score 3:1"))["text"]!);
        await SayAsync(chat, users[0], "/starttournament 1", "has started");
        await app.Get<TournamentMatchTimer>().InvokeAsync(default);

        // Without a score the bot asks for it; a draw is refused.
        var question = await SayAsync(chat, bob, "/score", "what is the score");
        // Answering with a draw is refused, and the match stays Called.
        Assert.Contains("draw", (string)(await AnswerAsync(chat, bob, question, "2:2"))["text"]!);
        Assert.Equal(TournamentMatchStatus.Called, (await TournamentAsync(id)).Matches.Single().Status);

        var submitted = await SayAsync(chat, bob, "/score 3:0", "please confirm");
        var button = Regex.Match(submitted["replyMarkup"]!.ToJsonString(), @"TournamentConfirm_\d+_\d+").Value;
        // The submitter cannot confirm his own score, and the match stays InProgress.
        var refused = await PressForAnswerAsync(chat, bob, (int)(long)submitted["messageId"]!, button);
        Assert.Equal(true, (bool?)refused["parameters"]!["show_alert"]);
        Assert.Contains("Only the organizer or the player concerned", (string)refused["text"]!);
        Assert.Equal(TournamentMatchStatus.InProgress, (await TournamentAsync(id)).Matches.Single().Status);

        // A score submitted over: the older card no longer confirms, the newer one does.
        await Task.Delay(TimeSpan.FromSeconds(4));
        var corrected = await SayAsync(chat, bob, "/score 3:1", "please confirm");
        // The old card's button string equals the new card's, so the bot tells them apart by
        // message: the old one no longer confirms.
        var stale = await PressForAnswerAsync(chat, users[2], (int)(long)submitted["messageId"]!, button);
        Assert.Contains("not waiting for confirmation", (string)stale["text"]!);
        Assert.Equal(TournamentMatchStatus.InProgress, (await TournamentAsync(id)).Matches.Single().Status);
        await PressForAnswerAsync(chat, users[2], (int)(long)corrected["messageId"]!, button);
        var match = (await TournamentAsync(id)).Matches.Single();
        // Scores summing to 4 show the corrected 3:1 was stored rather than 3:0, whichever side
        // Bob is on.
        Assert.Equal((TournamentMatchStatus.Completed, 4m), (match.Status, match.Score1 + match.Score2));
    }

    [Fact]
    public async Task CreateAndStartAskForWhatTheCommandsLack()
    {
        var (chat, users) = await GroupAsync(3);
        var ann = users[0];

        // With no arguments, the bot asks for the name first.
        var askName = await SayAsync(chat, ann, "/createtournament", "what is the tournament called");
        var askStart = await AnswerAsync(chat, ann, askName, "Autumn Cup", "when does «Autumn Cup» start");
        // A start in the past is refused, and the bot asks again.
        var again = await AnswerAsync(chat, ann, askStart, "01.01.2020 10:00", "start is in the past");
        // The answer to the repeated question is accepted and yields the announcement with its
        // register button.
        var announcement = await AnswerAsync(chat, ann, again, Future, "TournamentRegister_");
        Assert.Contains("Autumn Cup", (string)announcement["text"]!);
        var id = int.Parse(Regex.Match(announcement["replyMarkup"]!.ToJsonString(), @"TournamentRegister_(\d+)").Groups[1].Value);

        foreach (var user in users[1..])
        {
            await PressForAnswerAsync(chat, user, (int)(long)announcement["messageId"]!, $"TournamentRegister_{id}");
        }

        // The type is given but the table count is missing, so the bot asks for it.
        var askTables = await SayAsync(chat, ann, "/starttournament singleelimination", "how many tables");
        await AnswerAsync(chat, ann, askTables, "2", "has started");
        var tournament = await TournamentAsync(id);
        // The answer 2 is stored as the table count, and the tournament is active as single
        // elimination.
        Assert.Equal((TournamentStatus.Active, TournamentType.SingleElimination, (byte?)2), (tournament.Status, tournament.TournamentType, tournament.TablesCount));
    }
}
