/*
 * Tests for the tournament rules, in two parts. The in-memory part builds rated participants with
 * Players and finished matches with Played. It then checks the round-robin and bracket schedulers,
 * the group split, the schema validator and estimate, the standings, and the refresh debouncer.
 * The debouncer gets its services from Fake proxies inside a small service provider. The database
 * part shares one Database collection fixture and registers random players through IDbService. It
 * then drives a tournament in the same order the service does: create, add participants, generate
 * the schedule, update matches, and read the stored results back.
 */
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.PushNotifications;
using ALDENO.Tournaments;
using ALDENO.Tournaments.Schedulers;
using ALDENO.Types;

namespace ALDENO.Tests;

/// <summary>
/// Rules of the tournament engine that need no database: schedules, brackets, splits, standings,
/// and the refresh debouncer.
/// </summary>
public class TournamentEngineTests
{
    /// <summary>Participants 1..n, rated so that participant 1 is the top seed.</summary>
    internal static List<TournamentParticipantModel> Players(int n) =>
        [.. Enumerable.Range(1, n).Select(i => new TournamentParticipantModel
        {
            Id = i, TournamentId = 1, PlayerId = i, HandType = HandType.Strong,
            Player = new PlayerModel { Id = i, Name = $"P{i}", Hands = [new HandModel { HandType = HandType.Strong, Rating = 2000 - i }] },
        })];

    /// <summary>
    /// Score1 belongs to p1 and Score2 to p2; the bracket defaults to None, as in group or
    /// round-robin play.
    /// </summary>
    private static TournamentMatchModel Played(int round, int p1, int p2, int s1, int s2, BracketKind bracket = BracketKind.None) =>
        new() { Round = round, Participant1Id = p1, Participant2Id = p2, Score1 = s1, Score2 = s2, Bracket = bracket, Status = TournamentMatchStatus.Completed };

    [Fact]
    public void RoundRobinPairsEveryTwoPlayersOnceAndNobodyTwiceInARound()
    {
        // Five is an odd count, so the schedule has to cope with a side left over in every round.
        var matches = new RoundRobinScheduler().GenerateMatches(Players(5));

        // Each pair is stored as (smaller id, larger id), so 1–2 and 2–1 count as one pair. The
        // distinct count checks coverage, and comparing it with the raw count checks that no pair
        // repeats.
        var pairs = matches.Select(m => (Math.Min(m.Participant1Id!.Value, m.Participant2Id!.Value), Math.Max(m.Participant1Id!.Value, m.Participant2Id!.Value))).ToList();
        Assert.Equal(SchemaGeometry.C2(5), pairs.Distinct().Count());
        Assert.Equal(pairs.Count, pairs.Distinct().Count());
        Assert.Equal(SchemaGeometry.RrRounds(5), matches.Max(m => m.Round));
        Assert.All(matches.GroupBy(m => m.Round), round =>
        {
            // Both sides of every match in the round go into one list, so a participant scheduled
            // twice shows up as a duplicate.
            var sides = round.SelectMany(m => new[] { m.Participant1Id, m.Participant2Id }).ToList();
            Assert.Equal(sides.Count, sides.Distinct().Count());
        });
    }

    /// <summary>
    /// Each row is the player count, the split mode, the requested count, the requested size and
    /// the expected group sizes. For example, 10 players in three groups gives 4, 3, 3, with larger
    /// groups first. Five players asked for four groups get two groups, 3 and 2, so every group
    /// keeps at least two players.
    /// </summary>
    [Theory]
    [InlineData(10, "count", 3, null, new[] { 4, 3, 3 })]
    [InlineData(10, "size", null, 4, new[] { 4, 3, 3 })]
    [InlineData(12, null, null, null, new[] { 4, 4, 4 })]
    [InlineData(5, "count", 4, null, new[] { 3, 2 })]
    public void GroupSplitGivesEvenGroupsOfAtLeastTwo(int n, string? groupBy, int? count, int? size, int[] expected)
    {
        Assert.Equal(expected, SchemaGeometry.GroupSplit(n, groupBy, count, size));
    }

    [Fact]
    public void SingleEliminationOfSixGivesTheTopSeedsByesAndLinksEveryMatchOnward()
    {
        var schema = new TournamentSchema { Type = TournamentFormatCatalog.SingleElimination, Placement = PlacementMode.None };
        // Six players fill a bracket of eight: four round-1 matches (byes included), two in round
        // 2 and the final, 7 in all.
        var matches = new SchemaBracketScheduler(schema).GenerateMatches(Players(6));

        Assert.Equal(7, matches.Count);
        var round1 = matches.Where(m => m.Round == 1).ToList();
        var round2 = matches.Where(m => m.Round == 2).ToList();
        var final = Assert.Single(matches, m => m.Round == 3);
        Assert.Equal(BracketKind.Final, final.Bracket);

        // A bye is a round-1 match with Walkover status and a set winner. Players gives the
        // highest ratings to ids 1 and 2, so they take the byes.
        var byes = round1.Where(m => m.Status == TournamentMatchStatus.Walkover).ToList();
        Assert.Equal(new int?[] { 1, 2 }, byes.Select(m => m.WalkoverWinnerId).Order());
        // Each bye winner already waits in round 2, and the two top seeds are in different halves.
        Assert.Equal(new int?[] { 1, 2 }, round2.Select(m => m.Participant1Id).Order());
        // Round-1 matches i and i+1 feed round2[i / 2], the even one into slot 1 and the odd one
        // into slot 2. For example, i = 3 goes to round2[1], slot 2. This relies on the generated
        // list keeping bracket order.
        for (int i = 0; i < round1.Count; i++)
        {
            Assert.Same(round2[i / 2], round1[i].NextMatch);
            Assert.Equal((byte)(i % 2 + 1), round1[i].NextMatchSlot);
        }
        // Both round-2 matches lead into the single final.
        Assert.All(round2, m => Assert.Same(final, m.NextMatch));
    }

    [Fact]
    public void ValidatorFitsTheSchemaToThePlayersAndTheEstimateCountsEveryStage()
    {
        // The unknown type "Ladder" is expected to come back as round robin, with GroupCount
        // cleared and Sets 9 lowered to 5.
        var unknown = TournamentSchemaValidator.Validate(new TournamentSchema { Type = "Ladder", GroupCount = 2, Sets = 9 }, 6, true, false).Schema;
        // Five groups asked for six players are expected to shrink to three, Advance 4 to drop to
        // 1, and ForN to record the player count 6.
        var groups = TournamentSchemaValidator.Validate(
            new TournamentSchema { Type = "groupsbracket", GroupBy = "count", GroupCount = 5, Advance = 4 }, 6, true, true).Schema;
        var estimate = new TournamentCalculator().EstimateBySchema(12, 3, 180,
            new TournamentSchema { Type = TournamentFormatCatalog.GroupsBracket, GroupBy = "count", GroupCount = 3, Advance = 2 });

        Assert.Equal((TournamentFormatCatalog.RoundRobin, (int?)null, (byte)5), (unknown.Type, unknown.GroupCount, unknown.Sets));
        Assert.Equal((TournamentFormatCatalog.GroupsBracket, (int?)3, (byte)1, (int?)6), (groups.Type, groups.GroupCount, groups.Advance, groups.ForN));
        // Three groups of four (18 matches), then a knockout of the six advancers (5).
        Assert.Equal(23, estimate.MatchCount);
        // The stages are listed in play order, groups before bracket.
        Assert.Equal(["groups", "bracket"], estimate.Stages.Select(s => s.Key));
    }

    [Fact]
    public void RoundRobinStandingsRankByWinsThenSetDifferenceAndSkipUnplayedMatches()
    {
        // The round-4 match carries a score of 3:0 but is only Scheduled. P4 would gain a win if
        // it counted, so P4 ending with no wins shows it is skipped.
        var tournament = new TournamentModel
        {
            TournamentType = TournamentType.RoundRobin,
            Schema = new TournamentSchema { Type = TournamentFormatCatalog.RoundRobin },
            Participants = Players(4),
            Matches =
            [
                Played(1, 1, 2, 3, 0), Played(2, 2, 3, 3, 1), Played(3, 3, 1, 3, 2),
                Played(1, 4, 1, 0, 3), Played(2, 4, 2, 1, 3), Played(3, 3, 4, 3, 0),
                new() { Round = 4, Participant1Id = 4, Participant2Id = 3, Status = TournamentMatchStatus.Scheduled, Score1 = 3, Score2 = 0 },
            ],
        };
        // P1: 2 wins, sets 8:3. P2 and P3: 2 wins each, sets 6:5 and 7:5. P4: no wins.
        var standings = new TournamentStandingsCalculator().Calculate(tournament);

        // P2 and P3 are tied on wins. P3's set difference of +2 beats P2's +1, so P3 takes second
        // place.
        Assert.Equal(new[] { 1, 3, 2, 4 }, standings.Select(s => s.PlayerId));
        Assert.Equal(new[] { 1, 2, 3, 4 }, standings.Select(s => s.Place));
        Assert.Equal(new[] { 2, 2, 2, 0 }, standings.Select(s => s.Wins));
    }

    [Fact]
    public void SingleEliminationStandingsWithoutSchemaPutTheChampionFirst()
    {
        // No Schema is set, so the ranking has to come from TournamentType and the Final bracket
        // mark alone.
        var tournament = new TournamentModel
        {
            TournamentType = TournamentType.SingleElimination,
            Participants = Players(4),
            Matches = [Played(1, 1, 4, 3, 0), Played(1, 2, 3, 3, 1), Played(2, 1, 2, 3, 2, BracketKind.Final)],
        };

        var standings = new TournamentStandingsCalculator().Calculate(tournament);

        // With no third-place match, both semifinal losers share place 3.
        Assert.Equal(new[] { (1, 1), (2, 2), (3, 3), (4, 3) },
            standings.Select(s => (s.PlayerId, s.Place)).OrderBy(x => x.PlayerId));
        // Before any match is drawn, the players share the first place.
        tournament.Matches = [];
        Assert.All(new TournamentStandingsCalculator().Calculate(tournament), s => Assert.Equal(1, s.Place));
    }

    [Fact]
    public async Task RefreshDebouncerPushesTheFirstSignalAtOnceAndMergesTheRestIntoOnePush()
    {
        // The list is locked because the fake may be called off the test thread by the debouncer.
        var pushes = new List<(int[] Recipients, TournamentChange Change, long Version)>();
        var services = new ServiceCollection()
            .AddSingleton(Fake.Of<IFcmNotificationService>((method, args) =>
            {
                // args[0] holds the recipients, args[2] the change and args[3] the version. The
                // recipients are sorted so the check does not depend on their order.
                if (method.Name == nameof(IFcmNotificationService.SendTournamentDataChangedAsync))
                    lock (pushes) pushes.Add((((IEnumerable<int>)args[0]!).Order().ToArray(), (TournamentChange)args[2]!, (long)args[3]!));
                return Task.CompletedTask;
            }))
            .AddSingleton(Fake.Of<ITournamentRepository>((_, _) => Task.FromResult<TournamentModel?>(new TournamentModel { Version = 7 })))
            .BuildServiceProvider();
        // The window setting is read from configuration. The 1500 ms wait below is meant to
        // outlast it.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { [TournamentRefreshDebouncer.WindowSetting] = "300" }).Build();
        using var debouncer = new TournamentRefreshDebouncer(services.GetRequiredService<IServiceScopeFactory>(), configuration,
            TimeProvider.System, NullLogger<TournamentRefreshDebouncer>.Instance);

        // The first signal is expected to go out at once to recipient 1 alone. The next two fall
        // inside the window and merge into one push to 2 and 3, with the repeated 2 collapsed.
        debouncer.Signal(5, [1], TournamentChange.Score);
        debouncer.Signal(5, [2], TournamentChange.Score);
        debouncer.Signal(5, [3, 2], TournamentChange.Score);
        // The real system clock is used, so the test waits in real time for the window to close.
        await Task.Delay(1500);

        Assert.Equal(2, pushes.Count);
        Assert.Equal([1], pushes[0].Recipients);
        Assert.Equal([2, 3], pushes[1].Recipients);
        Assert.All(pushes, p => Assert.Equal((TournamentChange.Score, 7L), (p.Change, p.Version)));
    }

    /// <summary>An interface implemented by one handler for all its methods.</summary>
    public class Fake : DispatchProxy
    {
        /// <summary>
        /// It is set by Of right after the proxy is created and stays null until then.
        /// </summary>
        private Func<MethodInfo, object?[], object?> _handler = null!;

        public static T Of<T>(Func<MethodInfo, object?[], object?> handler) where T : class
        {
            // DispatchProxy.Create builds a type that derives from Fake and implements T. The cast
            // goes through object because T and Fake have no static relation.
            var proxy = Create<T, Fake>();
            ((Fake)(object)proxy)._handler = handler;
            return proxy;
        }

        /// <summary>
        /// Every call on the interface lands here. The handler's return value becomes the method's
        /// result, so methods that return Task must be given a Task.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => _handler(targetMethod!, args ?? []);
    }
}

/// <summary>
/// The tournament repository against MariaDB, through the runs the service makes.
/// </summary>
[Collection(nameof(Database))]
public class TournamentRepositoryTests(Database db)
{
    /// <summary>
    /// The repository is resolved from the fixture on each access.
    /// </summary>
    private ITournamentRepository Repository => db.Get<ITournamentRepository>();

    /// <summary>
    /// Each player gets a random id in 1,000,000 to 9,000,000,000, so runs against the shared
    /// database are unlikely to collide. The first player also becomes the organizer.
    /// </summary>
    private async Task<(ITournamentRepository Repo, TournamentModel Tournament)> TournamentWithPlayersAsync(int players, TournamentType type)
    {
        var dbService = db.Get<IDbService>();
        var repo = Repository;
        var hands = new List<HandModel>();
        for (int i = 0; i < players; i++)
        {
            long telegramId = Random.Shared.NextInt64(1_000_000, 9_000_000_000);
            hands.Add(await dbService.GetOrCreatePlayerHandAsync(telegramId, null, $"T{i}", telegramId, "en", HandType.Strong));
        }
        var tournament = await repo.CreateTournamentAsync(new TournamentModel
        {
            Name = "Cup", OrganizerId = hands[0].PlayerId, Status = TournamentStatus.Registration, TournamentType = type,
        });
        foreach (var hand in hands)
            await repo.AddParticipantAsync(tournament.Id, hand.PlayerId, HandType.Strong, true);
        return (repo, tournament);
    }

    /// <summary>
    /// The match is stored as won 3:1 by participant 1.
    /// </summary>
    private static async Task CompleteAsync(ITournamentRepository repo, TournamentMatchModel match)
    {
        match.Score1 = 3;
        match.Score2 = 1;
        match.Status = TournamentMatchStatus.Completed;
        await repo.UpdateMatchAsync(match);
    }

    [Fact]
    public async Task GeneratedRoundRobinIsStoredAndItsFirstMatchCanBeCalled()
    {
        var (repo, tournament) = await TournamentWithPlayersAsync(4, TournamentType.RoundRobin);

        // Generating the schedule is expected to move the tournament to Active, which the filtered
        // listing below depends on.
        await repo.GenerateScheduleAsync(tournament.Id, 2, TournamentType.RoundRobin, new TournamentSchema { Type = TournamentFormatCatalog.RoundRobin });
        var matches = await repo.GetMatchesAsync(tournament.Id);
        var stored = await repo.GetTournamentAsync(tournament.Id);
        var listed = await repo.GetTournamentsAsync(new TournamentFilter { Statuses = [TournamentStatus.Active], OrganizerId = tournament.OrganizerId }, new());

        // Four players give six pairs.
        Assert.Equal(6, matches.Count);
        // The matches are expected back in round order.
        Assert.Equal(matches.Select(m => m.Round).Order(), matches.Select(m => m.Round));
        Assert.All(matches, m => Assert.Equal((byte?)3, m.SetsToWin));
        Assert.Equal(TournamentStatus.Active, stored!.Status);
        Assert.Equal(tournament.Id, Assert.Single(listed.tournaments).Id);
        // The first match to call must still be Scheduled.
        var next = await repo.GetNextMatchToCallAsync(tournament.Id);
        Assert.NotNull(next);
        Assert.Equal(TournamentMatchStatus.Scheduled, next.Status);

        // Once called to a table, its players are busy: the next call pairs the other two.
        next.Status = TournamentMatchStatus.Called;
        await repo.UpdateMatchAsync(next);
        var second = await repo.GetNextMatchToCallAsync(tournament.Id);
        // The second call must share no participant with the match already at a table.
        Assert.Empty(new[] { next.Participant1Id, next.Participant2Id }.Intersect([second!.Participant1Id, second.Participant2Id]));
    }

    [Fact]
    public async Task CompletedGroupStageBuildsTheBracketOfTheAdvancers()
    {
        // Two groups of three give three matches each, six in all. Two advance from each group, so
        // four players meet in two semifinals and a final, with no third-place match under
        // Placement None.
        var (repo, tournament) = await TournamentWithPlayersAsync(6, TournamentType.Mixed);
        var schema = new TournamentSchema { Type = TournamentFormatCatalog.GroupsBracket, GroupBy = "count", GroupCount = 2, Advance = 2, Placement = PlacementMode.None, SetsBracket = 2 };

        var groupMatches = await repo.GenerateScheduleAsync(tournament.Id, 2, TournamentType.Mixed, schema);
        // Every group match is completed before the second stage is built.
        foreach (var match in await repo.GetMatchesAsync(tournament.Id))
            await CompleteAsync(repo, match);
        var bracket = await repo.BuildSecondStageAsync(tournament.Id);

        Assert.Equal(6, groupMatches.Count);
        Assert.Equal(3, bracket.Count);
        Assert.All(bracket, m => Assert.Equal((byte?)2, m.SetsToWin));
        // The six group matches and the three bracket matches are all stored.
        Assert.Equal(9, (await repo.GetMatchesAsync(tournament.Id)).Count);
    }

    [Fact]
    public async Task ChangedStageSetsLeaveCompletedAndCalledMatchesAsPlayed()
    {
        var (repo, tournament) = await TournamentWithPlayersAsync(4, TournamentType.RoundRobin);
        await repo.GenerateScheduleAsync(tournament.Id, 2, TournamentType.RoundRobin, new TournamentSchema { Type = TournamentFormatCatalog.RoundRobin });
        var matches = await repo.GetMatchesAsync(tournament.Id);
        await CompleteAsync(repo, matches[0]);
        matches[1].Status = TournamentMatchStatus.Called;
        await repo.UpdateMatchAsync(matches[1]);

        // Only matches not yet Completed or Called should take the new value of 2. The completed
        // match and the called match keep 3.
        var updated = await repo.SetStageSetsAsync(tournament.Id, TournamentStage.Single, 2);
        // The sets are keyed by match id so each match can be checked on its own.
        var sets = (await repo.GetMatchesAsync(tournament.Id)).ToDictionary(m => m.Id, m => m.SetsToWin);

        Assert.Equal((byte)2, updated!.Schema!.Sets);
        Assert.Equal((byte?)3, sets[matches[0].Id]);
        Assert.Equal((byte?)3, sets[matches[1].Id]);
        Assert.All(matches.Skip(2), m => Assert.Equal((byte?)2, sets[m.Id]));
    }
}
