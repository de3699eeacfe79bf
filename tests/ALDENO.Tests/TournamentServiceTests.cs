/*
 * Drives the tournament service through the running host, from creating and announcing a
 * tournament through registration, start, table calls, scoring and standings to finishing or
 * cancelling. Each test resolves the service from its own async scope and then checks the outcome
 * three ways: rows read back through the repository or a database context, Bot API calls recorded
 * by the test API, and push payloads fetched from /test/fcm. The helpers build on one another.
 * ClubAsync makes a chat and hands, RegisteredAsync opens a tournament and registers every hand,
 * StartedAsync starts it and loads its matches, and PlayAsync and PlayedOutAsync drive matches to
 * completion. Posts are looked for after a sequence mark read just before the action under test.
 * Effects that may land after a call returns, such as pushes, ratings and announcement removal,
 * are polled with UntilAsync.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.PushNotifications;
using ALDENO.Tournaments;
using ALDENO.Types;

namespace ALDENO.Tests;

/// <summary>
/// ITournamentService as the started program resolves it, against MariaDB, with what the bot
/// posts read at the Bot API stand-in and the pushes at its FCM endpoint.
/// </summary>
[Collection(nameof(BotApp))]
public class TournamentServiceTests(BotApp app) : IAsyncLifetime
{
    /// <summary>
    /// One scope per test, opened in InitializeAsync and disposed in DisposeAsync. Service is
    /// resolved from it on every access, so a scoped registration yields the same instance
    /// throughout one test.
    /// </summary>
    private AsyncServiceScope _scope;
    private ITournamentService Service => _scope.ServiceProvider.GetRequiredService<ITournamentService>();
    /// <summary>
    /// The repository comes from app.Get rather than from _scope, so checks read stored state apart
    /// from the service's own scope.
    /// </summary>
    private ITournamentRepository Repository => app.Get<ITournamentRepository>();

    public Task InitializeAsync()
    {
        // xUnit creates a new class instance and runs InitializeAsync before each test, so no
        // scope outlives its test.
        _scope = app.Host.Services.CreateAsyncScope();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await _scope.DisposeAsync();

    /// <summary>A chat row for a group, and players with a hand each, the first one the organizer.</summary>
    private async Task<(ChatModel Chat, List<HandModel> Hands)> ClubAsync(int players)
    {
        // Telegram group and supergroup chat ids are negative, so the chat id is the negated value
        // of app.NewId().
        var chat = new ChatModel { TelegramChatId = -app.NewId(), Name = "Club", Type = "supergroup", LanguageCode = "en" };
        await using (var context = app.Get<TTRatingDB>())
        {
            context.Chats.Add(chat);
            // SaveChangesAsync fills chat.Id, which RegisteredAsync later puts into
            // TournamentModel.ChatId, so the row must be saved before the tuple is returned.
            await context.SaveChangesAsync();
        }

        var hands = new List<HandModel>();
        for (var i = 0; i < players; i++)
        {
            var telegramId = app.NewId();
            // Each player gets its own id, the username "user" plus that id, and a display name
            // Player1, Player2 and so on. All of them are in this chat with a Strong hand. Hands
            // made this way share a starting rating, and the rating tests compare against
            // hands[0].Rating.
            hands.Add(await app.Get<IDbService>().GetOrCreatePlayerHandAsync(telegramId, $"user{telegramId}", $"Player{i + 1}", chat.TelegramChatId, "en", HandType.Strong));
        }

        return (chat, hands);
    }

    /// <summary>A tournament open for registration in a new club, with every player registered.</summary>
    private async Task<(TournamentModel Tournament, List<HandModel> Hands, ChatModel Chat)> RegisteredAsync(int players, Action<TournamentModel>? set = null)
    {
        var (chat, hands) = await ClubAsync(players);
        // Registration status makes CreateTournamentAsync announce the tournament and lets
        // RegisterAsync accept entries. The first hand's player is the organizer.
        var model = new TournamentModel { Name = $"Cup {app.NewId()}", OrganizerId = hands[0].PlayerId, ChatId = chat.Id, Status = TournamentStatus.Registration, TournamentType = TournamentType.RoundRobin };
        // The callback runs after the defaults and before creation, so a test can override any
        // field, for example MinParticipants or IsOneDayFormat.
        set?.Invoke(model);
        var tournament = await Service.CreateTournamentAsync(model);
        foreach (var hand in hands)
        {
            // Every registration must succeed, so a setup such as a MaxParticipants below the
            // player count fails here rather than later in the test.
            Assert.Null((await Service.RegisterAsync(tournament.Id, hand.PlayerId, HandType.Strong)).Error);
        }

        return (tournament, hands, chat);
    }

    /// <summary>A started tournament; its matches in id order.</summary>
    private async Task<(TournamentModel Tournament, List<HandModel> Hands, List<TournamentMatchModel> Matches)> StartedAsync(
        int players, TournamentType type, TournamentSchema? schema = null, byte tables = 2, Action<TournamentModel>? set = null)
    {
        var (tournament, hands, _) = await RegisteredAsync(players, set);
        // The started tournament is returned instead of the earlier copy so that Status, Schema
        // and Chat reflect the start. tables defaults to 2, and schema stays null unless a test
        // passes one.
        var started = await Service.StartTournamentAsync(tournament.Id, tournament.OrganizerId, tables, type, schema);
        Assert.Null(started.Error);
        return (started.Tournament!, hands, await MatchesAsync(tournament.Id));
    }

    private async Task<List<TournamentMatchModel>> MatchesAsync(int tournamentId) =>
        [.. (await Repository.GetMatchesAsync(tournamentId)).OrderBy(m => m.Id)];

    private async Task<TournamentModel> StoredAsync(int tournamentId) => (await Repository.GetTournamentAsync(tournamentId, true, true))!;

    /// <summary>The match is called to table 1 unless it is there; the organizer's score completes it at once.</summary>
    private async Task<TournamentMatchModel> PlayAsync(TournamentModel tournament, TournamentMatchModel match, decimal score1 = 3, decimal score2 = 1)
    {
        // The status is read fresh from the repository because the passed match can be stale. A
        // match that auto-call or an earlier call already put on a table is not Scheduled, so it
        // goes straight to scoring.
        if ((await Repository.GetMatchAsync(match.Id))!.Status == TournamentMatchStatus.Scheduled)
        {
            Assert.Null((await Service.CallMatchAsync(tournament.Id, match.Id, tournament.OrganizerId, 1)).Error);
        }

        // The organizer's submission completes the match without a confirmation step, unlike a
        // player's submission. With the default 3:1, Participant1 wins.
        var played = await Service.SubmitScoreAsync(match.Id, tournament.Id, tournament.OrganizerId, score1, score2, isOrganizer: true);
        Assert.Null(played.Error);
        return played.Match!;
    }

    private async Task<string> TokenAsync(int playerId)
    {
        // A unique token per call lets PushesAsync pick this player's pushes out of the shared
        // list.
        var token = $"token-{app.NewId()}";
        Assert.True(await app.Get<IPlayerRepository>().AddFcmTokenAsync(playerId, token, FcmPlatform.Web, CancellationToken.None));
        return token;
    }

    private async Task<List<JsonObject>> PushesAsync(string token) =>
        (await app.Api.GetFromJsonAsync<List<JsonObject>>("/test/fcm"))!.Where(p => (string?)p["token"] == token).ToList();

    /// <summary>
    /// Matches a recorded Bot API call by its method name and target chat id.
    /// </summary>
    private static bool Sent(JsonObject s, string method, long chatId) => (string?)s["method"] == method && (long?)s["chatId"] == chatId;

    [Fact]
    public async Task TournamentCreatedInRegistrationIsAnnouncedWithTheRegisterButton()
    {
        var (chat, hands) = await ClubAsync(1);
        // The sequence mark is read before creation, and WaitForAsync is given it so the
        // announcement is looked for only after this point.
        var after = await app.LastSeqAsync();

        var tournament = await Service.CreateTournamentAsync(new TournamentModel
        {
            Name = "Spring Cup", OrganizerId = hands[0].PlayerId, ChatId = chat.Id, Status = TournamentStatus.Registration,
            TournamentType = TournamentType.RoundRobin, MaxParticipants = 8,
        });

        // Creation in Registration status posts to the club chat. The text carries the name and
        // the count registered over the maximum (0/8), and the keyboard carries the register
        // callback with the tournament id.
        var post = await app.WaitForAsync(s => Sent(s, "sendMessage", chat.TelegramChatId), after);
        Assert.Contains("Spring Cup", (string)post["text"]!);
        Assert.Contains("0/8", (string)post["text"]!);
        Assert.Contains($"TournamentRegister_{tournament.Id}", post["replyMarkup"]!.ToJsonString());
        var stored = await StoredAsync(tournament.Id);
        // The message id the post got and the chat it went to are stored on the tournament. Later
        // tests see that same announcement edited or deleted.
        Assert.Equal((int)(long)post["messageId"]!, stored.AnnouncementMessageId);
        Assert.Equal(chat.TelegramChatId, stored.AnnouncementChatId);
    }

    [Fact]
    public async Task DraftIsNotAnnouncedAndTakesNoRegistrations()
    {
        var (chat, hands) = await ClubAsync(1);
        var after = await app.LastSeqAsync();
        var tournament = await Service.CreateTournamentAsync(new TournamentModel
        {
            Name = "Draft Cup", OrganizerId = hands[0].PlayerId, ChatId = chat.Id, Status = TournamentStatus.Draft,
        });
        // A Draft gets no announcement reference, sends nothing to the chat, and refuses
        // registration even from its organizer.
        Assert.Null((await StoredAsync(tournament.Id)).AnnouncementMessageId);
        Assert.DoesNotContain(await app.SentAsync(after), s => Sent(s, "sendMessage", chat.TelegramChatId));
        Assert.Equal(TournamentServiceError.RegistrationClosed, (await Service.RegisterAsync(tournament.Id, hands[0].PlayerId, HandType.Strong)).Error);
    }

    [Fact]
    public async Task RegistrationKeepsToTheRatingBandAndTheLimit()
    {
        var (chat, hands) = await ClubAsync(4);
        await using (var context = app.Get<TTRatingDB>())
        {
            // The fourth hand's rating is written directly, so the test expects 1500 to fall
            // outside the ±100 band around hands[0]'s starting rating.
            await context.Hands.Where(h => h.Id == hands[3].Id).ExecuteUpdateAsync(s => s.SetProperty(h => h.Rating, 1500));
        }

        // With rating r, the band runs from r−100 to r+100. The other hands start at r and fall
        // inside it.
        var rating = hands[0].Rating;
        var tournament = await Service.CreateTournamentAsync(new TournamentModel
        {
            Name = "Band Cup", OrganizerId = hands[0].PlayerId, ChatId = chat.Id, Status = TournamentStatus.Registration,
            OnlyRated = true, MinRating = rating - 100, MaxRating = rating + 100, MaxParticipants = 2,
        });

        // The out-of-band refusal comes before any registration, so the limit of two plays no part
        // in it.
        Assert.Equal(TournamentServiceError.ParticipantRatingNotEligible, (await Service.RegisterAsync(tournament.Id, hands[3].PlayerId, HandType.Strong)).Error);
        var first = await Service.RegisterAsync(tournament.Id, hands[0].PlayerId, HandType.Strong);
        Assert.Null(first.Error);
        // A player who registers themselves is confirmed at once, unlike one the organizer adds.
        Assert.True(first.Participant!.Confirmed);
        Assert.Equal(TournamentServiceError.AlreadyRegistered, (await Service.RegisterAsync(tournament.Id, hands[0].PlayerId, HandType.Strong)).Error);
        // The mark is taken before the second registration, so the edit awaited further down is
        // the one that brings the count to 2/2.
        var after = await app.LastSeqAsync();
        Assert.Null((await Service.RegisterAsync(tournament.Id, hands[1].PlayerId, HandType.Strong)).Error);
        // Two active entries already meet MaxParticipants = 2, so the third player is refused.
        Assert.Equal(TournamentServiceError.TournamentFull, (await Service.RegisterAsync(tournament.Id, hands[2].PlayerId, HandType.Strong)).Error);

        await app.WaitForAsync(s => Sent(s, "editMessageText", chat.TelegramChatId) && ((string)s["text"]!).Contains("2/2"), after);

        // Only active participants count against the limit: a withdrawal frees the place.
        Assert.Null(await Service.CancelRegistrationAsync(tournament.Id, hands[1].PlayerId));
        Assert.Null((await Service.RegisterAsync(tournament.Id, hands[2].PlayerId, HandType.Strong)).Error);
        Assert.Equal([hands[0].PlayerId, hands[2].PlayerId], (await Repository.GetActiveParticipantsAsync(tournament.Id)).Select(p => p.PlayerId).Order());
    }

    [Fact]
    public async Task OrganizerAddsConfirmsAndRemovesParticipants()
    {
        var (chat, hands) = await ClubAsync(4);
        var organizer = hands[0].PlayerId;
        var tournament = await Service.CreateTournamentAsync(new TournamentModel
        {
            Name = "Invite Cup", OrganizerId = organizer, ChatId = chat.Id, Status = TournamentStatus.Registration,
        });

        // The fourth argument is the acting player. hands[2] is not the organizer, so adding is
        // refused.
        Assert.Equal(TournamentServiceError.Forbidden, (await Service.AddParticipantAsync(tournament.Id, hands[1].PlayerId, HandType.Strong, hands[2].PlayerId, false)).Error);
        var added = await Service.AddParticipantAsync(tournament.Id, hands[1].PlayerId, HandType.Strong, organizer, false);
        var invited = await Service.AddParticipantAsync(tournament.Id, hands[2].PlayerId, HandType.Weak, organizer, false);
        // Participants the organizer adds start unconfirmed and need a confirmation step.
        Assert.False(added.Participant!.Confirmed);
        Assert.Equal(TournamentServiceError.AlreadyRegistered, (await Service.AddParticipantAsync(tournament.Id, hands[1].PlayerId, HandType.Strong, organizer, false)).Error);

        // The organizer confirms one invite; the other player confirms theirs by registering.
        Assert.Equal(TournamentServiceError.Forbidden, (await Service.ConfirmParticipationAsync(tournament.Id, added.Participant.Id, hands[3].PlayerId, false)).Error);
        var confirmed = await Service.ConfirmParticipationAsync(tournament.Id, added.Participant.Id, organizer, true);
        Assert.True(confirmed.Participant!.Confirmed);
        Assert.Equal(TournamentServiceError.AlreadyConfirmed, (await Service.ConfirmParticipationAsync(tournament.Id, added.Participant.Id, organizer, true)).Error);
        var registered = await Service.RegisterAsync(tournament.Id, hands[2].PlayerId, HandType.Strong);
        // Registering as an invited player reuses the invited row, keeping the same participant
        // id, and marks it confirmed instead of creating a second entry.
        Assert.Equal(invited.Participant!.Id, registered.Participant!.Id);
        Assert.True(registered.Participant.Confirmed);

        // A removal by the organizer keeps the row and bars the player from registering again.
        Assert.Equal(TournamentServiceError.Forbidden, await Service.RemoveParticipantAsync(tournament.Id, added.Participant.Id, hands[3].PlayerId, false));
        Assert.Null(await Service.RemoveParticipantAsync(tournament.Id, added.Participant.Id, organizer, false));
        // Removal stamps RemovedAt and keeps the row, which is what RegisterAsync checks to answer
        // RemovedByOrganizer.
        Assert.NotNull((await Repository.GetParticipantByIdAsync(added.Participant.Id))!.RemovedAt);
        Assert.Equal(TournamentServiceError.RemovedByOrganizer, (await Service.RegisterAsync(tournament.Id, hands[1].PlayerId, HandType.Strong)).Error);
        // Only hands[2] is active: hands[1] was removed, hands[3] was never added, and the
        // organizer never registered.
        Assert.Equal([hands[2].PlayerId], (await Repository.GetActiveParticipantsAsync(tournament.Id)).Select(p => p.PlayerId));
    }

    [Fact]
    public async Task PlayerWhoWithdrawsMayRegisterAgain()
    {
        var (tournament, hands, _) = await RegisteredAsync(2);

        // Withdrawal by the player deletes the participant row, unlike removal by the organizer.
        // So a second cancel answers NotRegistered, and registering again succeeds.
        Assert.Null(await Service.CancelRegistrationAsync(tournament.Id, hands[1].PlayerId));
        Assert.Null(await Repository.GetParticipantAsync(tournament.Id, hands[1].PlayerId));
        Assert.Equal(TournamentServiceError.NotRegistered, await Service.CancelRegistrationAsync(tournament.Id, hands[1].PlayerId));
        Assert.Null((await Service.RegisterAsync(tournament.Id, hands[1].PlayerId, HandType.Strong)).Error);
        Assert.Equal(2, (await Repository.GetActiveParticipantsAsync(tournament.Id)).Count);
    }

    /// <summary>
    /// Each row holds the player count, the type, the schema type the start is expected to record,
    /// and the number of matches generated at start. Round robin of four gives 4·3/2 = 6 pairings.
    /// </summary>
    public static TheoryData<int, TournamentType, string, int> Formats => new()
    {
        { 4, TournamentType.RoundRobin, TournamentFormatCatalog.RoundRobin, 6 },
        // Two groups of three: three matches in each; the bracket follows the groups.
        { 6, TournamentType.Mixed, TournamentFormatCatalog.GroupsBracket, 6 },
        // Eight slots for six players: two byes, four first-round matches, two semi-finals, the final.
        { 6, TournamentType.SingleElimination, TournamentFormatCatalog.SingleElimination, 7 },
    };

    [Theory]
    [MemberData(nameof(Formats))]
    public async Task StartGeneratesTheFullSchedule(int players, TournamentType type, string format, int matches)
    {
        // Only the groups format gets an explicit schema: groups made by count, two groups, two
        // advancing from each, no placement matches. The other formats pass null, and the test
        // expects the service to record the schema type matching the tournament type.
        var schema = format == TournamentFormatCatalog.GroupsBracket
            ? new TournamentSchema { Type = format, GroupBy = "count", GroupCount = 2, Advance = 2, Placement = PlacementMode.None }
            : null;
        var after = await app.LastSeqAsync();
        var (tournament, _, stored) = await StartedAsync(players, type, schema);

        Assert.Equal(TournamentStatus.Active, tournament.Status);
        // Starting edits the announcement in the club chat to say the tournament has started.
        await app.WaitForAsync(s => Sent(s, "editMessageText", tournament.Chat!.TelegramChatId) && ((string)s["text"]!).Contains("has started"), after);
        Assert.Equal(format, tournament.Schema!.Type);
        Assert.Equal(matches, stored.Count);
        // Every first-round match that is not a walkover must have both players. Byes show up as
        // walkovers and are exempt.
        Assert.All(stored.Where(m => m.Round == 1 && m.Status != TournamentMatchStatus.Walkover), m => Assert.True(m.Participant1Id != null && m.Participant2Id != null));
    }

    [Fact]
    public async Task StartWithTooFewParticipantsIsRefusedWithTheShortfall()
    {
        // MinParticipants is raised to 3 after the defaults, with only two players registered.
        var (tournament, _, _) = await RegisteredAsync(2, t => t.MinParticipants = 3);

        var refused = await Service.StartTournamentAsync(tournament.Id, tournament.OrganizerId, 1, TournamentType.RoundRobin, null);

        Assert.Equal((TournamentServiceError?)TournamentServiceError.NotEnoughParticipants, refused.Error);
        Assert.Equal((2, 3), (refused.ShortfallCount, refused.MinParticipants));
        // A refused start leaves no partial state: the status is still Registration and no matches
        // exist.
        Assert.Equal(TournamentStatus.Registration, (await StoredAsync(tournament.Id)).Status);
        Assert.Empty(await MatchesAsync(tournament.Id));
    }

    [Fact]
    public async Task ConfirmedScoreCompletesTheMatchAndRatesItsGame()
    {
        var (tournament, hands, matches) = await StartedAsync(2, TournamentType.RoundRobin);
        // Two players in a round robin make exactly one match.
        var match = Assert.Single(matches);
        var (p1, p2) = (match.Participant1!.PlayerId, match.Participant2!.PlayerId);

        // A score for a match that has not been called to a table is refused.
        Assert.Equal(TournamentServiceError.MatchNotStarted, (await Service.SubmitScoreAsync(match.Id, tournament.Id, p1, 3, 1, false)).Error);
        await Service.CallMatchAsync(tournament.Id, match.Id, tournament.OrganizerId, 1);
        // A player's own submission leaves the match InProgress until the other side confirms.
        var submitted = await Service.SubmitScoreAsync(match.Id, tournament.Id, p1, 3, 1, isOrganizer: false);
        Assert.Equal(TournamentMatchStatus.InProgress, submitted.Match!.Status);
        // A player from a separate club who is not in the match cannot confirm.
        Assert.Equal(TournamentServiceError.Forbidden, (await Service.ConfirmScoreAsync(match.Id, tournament.Id, (await ClubAsync(1)).Hands[0].PlayerId, false)).Error);
        // The one who submitted the score does not confirm it.
        Assert.Equal(TournamentServiceError.Forbidden, (await Service.ConfirmScoreAsync(match.Id, tournament.Id, p1, false)).Error);
        var confirmed = await Service.ConfirmScoreAsync(match.Id, tournament.Id, p2, isOrganizer: false);

        Assert.Equal(TournamentMatchStatus.Completed, confirmed.Match!.Status);
        // Completion creates a rated game, linked by GameId, with the submitted scores and
        // Participant1's player as PlayerHand1.
        Assert.NotNull(confirmed.Match.GameId);
        await using var context = app.Get<TTRatingDB>();
        var game = await context.Games.AsNoTracking().Include(g => g.PlayerHand1).Include(g => g.PlayerHand2).SingleAsync(g => g.Id == confirmed.Match.GameId);
        Assert.Equal((3m, 1m), (game.Score1, game.Score2));
        Assert.Equal(p1, game.PlayerHand1!.PlayerId);
        // Both hands started at hands[0]'s rating, so the winner's rating must now be above it and
        // the loser's below it.
        Assert.True(game.PlayerHand1.Rating > hands[0].Rating);
        Assert.True(game.PlayerHand2!.Rating < hands[0].Rating);
        // A completed match takes no further score, even from the organizer.
        Assert.Equal(TournamentServiceError.MatchAlreadyCompleted, (await Service.SubmitScoreAsync(match.Id, tournament.Id, p1, 3, 0, true)).Error);
        // A rated score is locked.
        Assert.Equal(TournamentServiceError.MatchScoreLocked, (await Service.EditMatchScoreAsync(tournament.Id, match.Id, tournament.OrganizerId, true, 1, 3)).Error);
    }

    [Fact]
    public async Task BracketWinnerAdvancesAndAnEditedScoreRerunsTheChain()
    {
        // One-day format: the games are rated at the finish, so a completed score stays editable.
        var (tournament, _, matches) = await StartedAsync(4, TournamentType.SingleElimination, set: t => t.IsOneDayFormat = true);
        // Four players in single elimination give two first-round semi-finals feeding one final.
        var semi = matches.First(m => m.Round == 1);
        var final = matches.Single(m => m.Bracket == BracketKind.Final);

        await PlayAsync(tournament, semi, 3, 1);
        // The 3:1 winner, Participant1, is written into the final at the slot the semi-final names
        // in NextMatchSlot.
        Assert.Equal(semi.Participant1Id, SlotOf(await MatchesAsync(tournament.Id), final.Id, semi.NextMatchSlot));

        // Reversing the result to 1:3 re-runs the knockout chain: Participant2 replaces the former
        // winner in the same final slot.
        var edited = await Service.EditMatchScoreAsync(tournament.Id, semi.Id, tournament.OrganizerId, true, 1, 3);
        Assert.Equal(ScoreEditImpact.KnockoutChainUpdated, edited.Impact);
        Assert.Equal(semi.Participant2Id, SlotOf(await MatchesAsync(tournament.Id), final.Id, semi.NextMatchSlot));
        // A drawn score is refused for a knockout match.
        Assert.Equal(TournamentServiceError.MatchScoreTieNotAllowed, (await Service.EditMatchScoreAsync(tournament.Id, semi.Id, tournament.OrganizerId, true, 2, 2)).Error);
    }

    private static int? SlotOf(List<TournamentMatchModel> matches, int matchId, byte? slot)
    {
        var match = matches.Single(m => m.Id == matchId);
        // Slot 1 reads Participant1Id, and any other value, null included, reads Participant2Id.
        return slot == 1 ? match.Participant1Id : match.Participant2Id;
    }

    [Fact]
    public async Task WalkoverAdvancesItsWinnerAndResolvesTheByeAfterIt()
    {
        // Consolation of six: the two losers of the first round meet for fifth place; the winner of
        // that match is carried through the one-player walkover that awards fifth place.
        var (tournament, _, matches) = await StartedAsync(6, TournamentType.ConsolationShort, set: t => t.IsOneDayFormat = true);
        // With six players there are two byes, so only two first-round main-bracket matches are
        // still Scheduled and need playing.
        var firstRound = matches.Where(m => m.Round == 1 && m.Bracket != BracketKind.Lower && m.Status == TournamentMatchStatus.Scheduled).ToList();
        Assert.Equal(2, firstRound.Count);

        // The third argument is the player the walkover is awarded to. Here it is Participant2, so
        // Participant1 is the loser.
        var walkover = await Service.RecordWalkoverAsync(tournament.Id, firstRound[0].Id, firstRound[0].Participant2Id!.Value, tournament.OrganizerId);
        Assert.Equal(TournamentMatchStatus.Walkover, walkover.Match!.Status);
        // A walkover winner moves into the next match's slot just as a played winner would.
        Assert.Equal(firstRound[0].Participant2Id, SlotOf(await MatchesAsync(tournament.Id), firstRound[0].NextMatchId!.Value, firstRound[0].NextMatchSlot));
        await PlayAsync(tournament, firstRound[1]);

        // Both losers, the one of the walkover too, meet for fifth place.
        var forFifth = (await MatchesAsync(tournament.Id)).Single(m => m.Id == firstRound[0].LoserNextMatchId);
        // The walkover's loser is Participant1, and the played match's loser is Participant2
        // because 3:1 favours Participant1. Both lists are sorted, so the fifth-place match may
        // seat them in either slot.
        Assert.Equal(new[] { firstRound[0].Participant1Id, firstRound[1].Participant2Id }.Order(), new[] { forFifth.Participant1Id, forFifth.Participant2Id }.Order());
        await PlayAsync(tournament, forFifth, 3, 0);
        var fifth = (await MatchesAsync(tournament.Id)).Single(m => m.Id == forFifth.NextMatchId);
        // Participant1 wins the 3:0 match and is carried through a one-player walkover that
        // records them as its winner and awards place 5.
        Assert.Equal((TournamentMatchStatus.Walkover, forFifth.Participant1Id, 5), (fifth.Status, fifth.WalkoverWinnerId, fifth.PlaceAwarded));
    }

    [Fact]
    public async Task FinishedGroupsBuildTheSecondStage()
    {
        var schema = new TournamentSchema { Type = TournamentFormatCatalog.GroupsBracket, GroupBy = "count", GroupCount = 2, Advance = 2, Placement = PlacementMode.None };
        var (tournament, _, matches) = await StartedAsync(6, TournamentType.Mixed, schema, set: t => t.IsOneDayFormat = true);

        foreach (var match in matches)
        {
            // Only the group matches that existed at start are played here. Finishing them is what
            // creates the bracket.
            await PlayAsync(tournament, match);
        }

        var all = await MatchesAsync(tournament.Id);
        // The bracket is every match not among the original group matches.
        var bracket = all.Where(m => !matches.Any(g => g.Id == m.Id)).ToList();
        Assert.Equal(3, bracket.Count);
        // Two groups with two advancing each give four players: two semi-finals with both slots
        // filled and a final still empty.
        Assert.Equal(4, bracket.SelectMany(m => new[] { m.Participant1Id, m.Participant2Id }).Count(id => id != null));
    }

    /// <summary>
    /// Plays every match once both its players are known, the first one winning, by 3:2 in the first
    /// round and 3:0 after it, so that an early loser has the better sets; the places by player.
    /// </summary>
    private async Task<(List<TournamentMatchModel> Matches, Func<int?, int> PlaceOf)> PlayedOutAsync(TournamentModel tournament)
    {
        // Matches are reloaded on every pass because each result can fill slots of later matches.
        // The loop ends when no Scheduled or Called match has both players.
        while ((await MatchesAsync(tournament.Id)).FirstOrDefault(m => m.Status is TournamentMatchStatus.Scheduled or TournamentMatchStatus.Called
                   && m.Participant1Id != null && m.Participant2Id != null) is { } match)
        {
            await PlayAsync(tournament, match, 3, match.Round == 1 ? 2 : 0);
        }

        var players = (await StoredAsync(tournament.Id)).Participants.ToDictionary(p => p.Id, p => p.PlayerId);
        var places = (await Repository.CalculateStandingsAsync(tournament.Id)).ToDictionary(s => s.PlayerId, s => s.Place);
        // Every participant must hold a place of their own, with no shared places.
        Assert.Equal(players.Count, places.Values.Distinct().Count());
        // PlaceOf maps participant id to player id to place. It throws on a null id because of
        // .Value.
        return (await MatchesAsync(tournament.Id), participantId => places[players[participantId!.Value]]);
    }

    [Fact]
    public async Task SingleEliminationStandingsFollowTheRoundsThePlayersWentOutIn()
    {
        // Five players fill an eight-slot bracket with three byes, which leaves one real
        // first-round match.
        var (tournament, _, _) = await StartedAsync(5, TournamentType.SingleElimination);
        var (matches, placeOf) = await PlayedOutAsync(tournament);

        var final = matches.Single(m => m.Bracket == BracketKind.Final);
        Assert.Equal((1, 2), (placeOf(final.Participant1Id), placeOf(final.Participant2Id)));
        // Participant1 always wins, so the semi-final losers are the Participant2 of each match in
        // the round before the final. They take places 3 and 4.
        Assert.Equal([3, 4], matches.Where(m => m.Round == final.Round - 1).Select(m => placeOf(m.Participant2Id)).Order());
        // The lone first-round loser took two sets yet still places 5th, below the semi-final
        // losers who took none. The round a player went out in outranks sets.
        Assert.Equal(5, placeOf(matches.Single(m => m.Round == 1 && m.Status == TournamentMatchStatus.Completed).Participant2Id));
    }

    [Fact]
    public async Task ConsolationStandingsAreThePlacesTheMatchesAward()
    {
        var (tournament, _, _) = await StartedAsync(6, TournamentType.ConsolationShort);
        var (matches, placeOf) = await PlayedOutAsync(tournament);

        var final = matches.Single(m => m.Bracket == BracketKind.Final);
        Assert.Equal((1, 2), (placeOf(final.Participant1Id), placeOf(final.Participant2Id)));
        // Matches that end a chain and award a place, other than the final, give that place to
        // their winner and the next place to the loser.
        foreach (var match in matches.Where(m => m.Bracket != BracketKind.Final && m.PlaceAwarded != null && m.NextMatchId == null))
        {
            // A one-player walkover has no Participant1, so its winner comes from
            // WalkoverWinnerId.
            Assert.Equal(match.PlaceAwarded, placeOf(match.Participant1Id ?? match.WalkoverWinnerId));
            if (match.Status == TournamentMatchStatus.Completed)
                Assert.Equal(match.PlaceAwarded + 1, placeOf(match.Participant2Id));
        }
    }

    [Fact]
    public async Task TablesCallMoveUnassignResizeAndTheFreedTableCallsTheNextMatch()
    {
        // Two tables with auto-call on. Auto-call is what puts the next match on the freed table
        // at the end of the test.
        var (tournament, _, matches) = await StartedAsync(4, TournamentType.RoundRobin, tables: 2,
            set: t => { t.IsOneDayFormat = true; t.AutoCallEnabled = true; });
        // clash shares its Participant1 with first. In a round robin of four there is also one
        // match, other, sharing no player with first.
        var (first, clash) = (matches[0], matches.First(m => m.Id != matches[0].Id && new[] { m.Participant1Id, m.Participant2Id }.Contains(matches[0].Participant1Id)));
        var other = matches.First(m => new[] { m.Participant1Id, m.Participant2Id }.Intersect([first.Participant1Id, first.Participant2Id]).Count() == 0);

        // A call without a table number is refused. Table 3 is out of range when the tournament
        // has two tables.
        Assert.Equal(TournamentServiceError.TableNumberRequired, (await Service.CallMatchAsync(tournament.Id, first.Id, tournament.OrganizerId, null)).Error);
        Assert.Equal(TournamentServiceError.TableNumberOutOfRange, (await Service.CallMatchAsync(tournament.Id, first.Id, tournament.OrganizerId, 3)).Error);
        var called = await Service.CallMatchAsync(tournament.Id, first.Id, tournament.OrganizerId, 1);
        Assert.Equal((TournamentMatchStatus.Called, (byte?)1), (called.Match!.Status, called.Match.TableNumber));
        // clash is refused because one of its players is already at table 1. other has free
        // players, but its table is taken.
        Assert.Equal(TournamentServiceError.ParticipantBusy, (await Service.CallMatchAsync(tournament.Id, clash.Id, tournament.OrganizerId, 2)).Error);
        Assert.Equal(TournamentServiceError.TableOccupied, (await Service.CallMatchAsync(tournament.Id, other.Id, tournament.OrganizerId, 1)).Error);

        Assert.Equal((byte?)2, (await Service.MoveMatchAsync(tournament.Id, first.Id, tournament.OrganizerId, 2)).Match!.TableNumber);
        var unassigned = await Service.UnassignMatchAsync(tournament.Id, first.Id, tournament.OrganizerId);
        // Unassigning returns the match to Scheduled and clears its table.
        Assert.Equal((TournamentMatchStatus.Scheduled, (byte?)null), (unassigned.Match!.Status, unassigned.Match.TableNumber));

        // Fewer tables: the match on table 2 moves to the free table 1.
        await Service.CallMatchAsync(tournament.Id, first.Id, tournament.OrganizerId, 2);
        // Going down to one table moves the match on table 2 to the free table 1.
        var resized = await Service.SetTablesCountAsync(tournament.Id, tournament.OrganizerId, true, 1);
        Assert.Equal((byte?)1, resized.Tournament!.TablesCount);
        Assert.Equal((byte?)1, (await MatchesAsync(tournament.Id)).Single(m => m.Id == first.Id).TableNumber);

        // Its score frees table 1, and the next match that can be played is called onto it.
        await PlayAsync(tournament, (await MatchesAsync(tournament.Id)).Single(m => m.Id == first.Id));
        // Single asserts that auto-call puts exactly one match on the freed table, not several.
        var next = (await MatchesAsync(tournament.Id)).Single(m => m.Status == TournamentMatchStatus.Called);
        Assert.Equal((byte?)1, next.TableNumber);
    }

    [Fact]
    public async Task FinishRanksTheWinnerFirstRatesTheGamesAndTellsThePlayers()
    {
        // Three players in a round robin make three matches. One-day format defers rating to the
        // finish.
        var (tournament, hands, matches) = await StartedAsync(3, TournamentType.RoundRobin, set: t => t.IsOneDayFormat = true);
        var tokens = new List<string>();
        foreach (var hand in hands)
        {
            tokens.Add(await TokenAsync(hand.PlayerId));
        }

        // Finishing is refused while any match is still open.
        Assert.Equal(TournamentServiceError.OpenMatches, (await Service.FinishTournamentAsync(tournament.Id, tournament.OrganizerId)).Error);
        // The first player (by participant id) wins every match.
        var first = matches.SelectMany(m => new[] { m.Participant1Id, m.Participant2Id }).Min();
        foreach (var match in matches)
        {
            // The chosen player scores 3 in either slot. If they are Participant2, the score is
            // 1:3.
            await PlayAsync(tournament, match, match.Participant1Id == first ? 3 : 1, match.Participant1Id == first ? 1 : 3);
        }

        var after = await app.LastSeqAsync();
        var finished = await Service.FinishTournamentAsync(tournament.Id, tournament.OrganizerId);

        Assert.Null(finished.Error);
        Assert.Equal(TournamentStatus.Finished, finished.Tournament!.Status);
        var standings = await Repository.CalculateStandingsAsync(tournament.Id);
        var winner = finished.Tournament.Participants.Single(p => p.Id == first).PlayerId;
        Assert.Equal(winner, standings.Single(s => s.Place == 1).PlayerId);

        var chatId = finished.Tournament.Chat!.TelegramChatId;
        var report = await app.WaitForAsync(s => Sent(s, "sendMessage", chatId) && ((string)s["text"]!).Contains("🥇"), after);
        Assert.Contains($"🥇 1. {standings.Single(s => s.Place == 1).PlayerName}", (string)report["text"]!);
        foreach (var token in tokens)
        {
            // Each registered player's token must receive a push whose data names
            // TournamentFinished.
            await BotApp.UntilAsync(async () => (await PushesAsync(token)).Any(p => (string?)p["body"]!["message"]!["data"]!["pushType"] == "TournamentFinished"));
        }

        // Games are polled for, since the one-day format rates them at the finish and they may
        // land after FinishTournamentAsync returns.
        await BotApp.UntilAsync(async () => (await MatchesAsync(tournament.Id)).All(m => m.GameId != null));
        await using var context = app.Get<TTRatingDB>();
        var winnerHand = await context.Hands.AsNoTracking().SingleAsync(h => h.PlayerId == winner && h.HandType == HandType.Strong);
        // The winner's Strong hand must end above the starting rating shared by all hands.
        Assert.True(winnerHand.Rating > hands[0].Rating);
        // The announcement was taken down, and its reference with it.
        await app.WaitForAsync(s => Sent(s, "deleteMessage", chatId), after);
        // Clearing the stored reference is polled for, since it may follow the deleteMessage call.
        await BotApp.UntilAsync(async () => (await StoredAsync(tournament.Id)).AnnouncementMessageId == null);
    }

    [Fact]
    public async Task CancelTellsEveryParticipantAndMarksTheAnnouncement()
    {
        var (tournament, hands, chat) = await RegisteredAsync(3);
        var tokens = new List<string>();
        foreach (var hand in hands)
        {
            tokens.Add(await TokenAsync(hand.PlayerId));
        }

        var after = await app.LastSeqAsync();
        // Cancelling returns null on success.
        Assert.Null(await Service.CancelTournamentAsync(tournament.Id, tournament.OrganizerId));

        // Cancelling works from Registration: the stored status becomes Cancelled without the
        // tournament ever having started.
        Assert.Equal(TournamentStatus.Cancelled, (await StoredAsync(tournament.Id)).Status);
        foreach (var token in tokens)
        {
            await BotApp.UntilAsync(async () => (await PushesAsync(token)).Any(p => (string?)p["body"]!["message"]!["data"]!["pushType"] == "TournamentCancelled"));
        }

        var edit = await app.WaitForAsync(s => Sent(s, "editMessageText", chat.TelegramChatId), after);
        Assert.Contains($"The tournament {tournament.Name} has been cancelled", (string)edit["text"]!);
        // The edited announcement keeps no keyboard, so registration can no longer be pressed.
        Assert.Null(edit["replyMarkup"]);
        // A second cancel of the same tournament is refused.
        Assert.Equal(TournamentServiceError.AlreadyFinishedOrCancelled, await Service.CancelTournamentAsync(tournament.Id, tournament.OrganizerId));
    }

    [Fact]
    public void CalculatorEstimatesASchema()
    {
        var calculator = app.Get<ITournamentCalculator>();

        var estimate = calculator.EstimateBySchema(6, 3, 180, new TournamentSchema { Type = TournamentFormatCatalog.RoundRobin });

        // Six players in a round robin give 6·5/2 = 15 matches, and each player is in exactly 5 of
        // them.
        Assert.Equal(15, estimate.MatchCount);
        Assert.Equal((5, 5), (estimate.PerPlayerMin, estimate.PerPlayerMax));
        Assert.Equal(3, estimate.CapMaxTables);
        Assert.True(estimate.TotalDurationMinutes > 0);
    }
}
