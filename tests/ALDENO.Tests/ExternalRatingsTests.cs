/*
 * Drives the RTTF tournament and profile providers from the bot app's service container. Each test
 * posts records to the app's test endpoints, which serve them back as RTTF pages, then loads them
 * through a provider and checks the parsed result. The tests also cover link normalization and the
 * errors for missing, foreign and unreachable profiles. They check the RTTF repository's rules for
 * tying Telegram players to RTTF ids on the bot's database. The site-down switch is shared by the
 * whole collection, so the test that sets it clears it in a finally block.
 */
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.ExternalRatings;
using ALDENO.ExternalRatings.Abstractions;
using ALDENO.ExternalRatings.Models;
using ALDENO.Types;

namespace ALDENO.Tests;

/// <summary>
/// The RTTF providers as the program joins them, reading pages that the stand-in builds from what
/// the tests post to it, and the RTTF repository on the bot's test database.
/// </summary>
[Collection(nameof(BotApp))]
public class ExternalRatingsTests(BotApp app)
{
    /// <summary>
    /// Random ids from 1,000,000 up to int.MaxValue keep posted players and tournaments apart from
    /// those of other tests on the shared app.
    /// </summary>
    private static int NewRttfId() => Random.Shared.Next(1_000_000, int.MaxValue);

    [Fact]
    public async Task TournamentProviderReadsPostedTournament()
    {
        int id = NewRttfId(), ann = NewRttfId(), bob = NewRttfId(), cid = NewRttfId();
        // The tournament name holds quotes and angle brackets, and Ann's name an ampersand, so the
        // asserts show the text comes back unescaped. Only Ann gets a tournament count, and the
        // third game has no score.
        await app.PostTestAsync("/test/rttf/tournaments", new
        {
            id, name = "Spring \"Cup\" <2>", date = "2025-04-05T10:00:00Z", status = "not-finished", hand = "weak",
            players = new object[]
            {
                new { id = ann, name = "Ann & Co", rating = 512, tournaments = 12 },
                new { id = bob, name = "Bob", rating = 430 },
                new { id = cid, name = "Cid", rating = 300 },
            },
            games = new object[]
            {
                new { player1 = ann, player2 = bob, score1 = 3, score2 = 1 },
                new { player1 = bob, player2 = cid, score1 = 2, score2 = 3 },
                new { player1 = ann, player2 = cid },
            },
        });

        // The link is given in its http form with www and a trailing slash; the Uri assert below
        // shows it normalized.
        var tournament = await app.Get<IExternalTournamentProvider>().LoadAsync(new Uri($"http://www.rttf.ru/tournaments/{id}/"), default);

        Assert.Equal("Spring \"Cup\" <2>", tournament.Name);
        Assert.Equal($"https://rttf.ru/tournaments/{id}", tournament.Uri.AbsoluteUri);
        Assert.Equal(new DateTime(2025, 4, 5, 10, 0, 0, DateTimeKind.Utc), tournament.Date);
        Assert.Equal(ExternalRatings.Models.TournamentStatus.NotFinished, tournament.Status);
        Assert.Equal((3, 3), (tournament.GamesCount, tournament.PlayersCount));
        // The whole first game is compared with one expected value, and both players take the
        // tournament's weak hand type.
        Assert.Equal(new ExternalGame
        {
            Player1RttfId = ann, Player1Name = "Ann & Co", Player1HandType = HandType.Weak,
            Player2RttfId = bob, Player2Name = "Bob", Player2HandType = HandType.Weak,
            Score1 = 3, Score2 = 1,
        }, tournament.Games[0]);
        Assert.Equal((2m, 3m), (tournament.Games[1].Score1, tournament.Games[1].Score2));
        // A game posted without scores reads back with null scores, not zero.
        Assert.Null(tournament.Games[2].Score1);
        Assert.Null(tournament.Games[2].Score2);
        Assert.Equal([512, 430, 300], new[] { ann, bob, cid }.Select(p => tournament.PlayerRatings[p]));
        // The count map holds only Ann, the one player posted with a count; Bob and Cid are absent
        // rather than zero.
        Assert.Equal(new Dictionary<int, int> { [ann] = 12 }, tournament.PlayerTournamentsCount);
    }

    [Fact]
    public void GetNormalizedUriAcceptsLinkFormsAndRefusesForeignLinks()
    {
        var provider = app.Get<IExternalTournamentProvider>();
        // The configured base URL loses its trailing slash so the path joins with a single one.
        // Links on that base are accepted as the site's own.
        var baseUrl = app.Get<RttfSettings>().BaseUrl.TrimEnd('/');

        foreach (var link in new[]
                 {
                     "https://rttf.ru/tournaments/98275", "http://rttf.ru/tournaments/98275", "https://www.rttf.ru/tournaments/98275/",
                     "https://RTTF.ru/tournaments/98275?tab=games#top", $"{baseUrl}/tournaments/98275",
                 })
        {
            // Scheme, a www prefix, host case, query, fragment and trailing slash all fold into
            // one https form.
            Assert.Equal("https://rttf.ru/tournaments/98275", provider.GetNormalizedUri(new Uri(link)).AbsoluteUri);
        }

        foreach (var link in new[]
                 {
                     "https://example.com/tournaments/98275", "https://rttf.ru/players/98275", "https://rttf.ru/tournaments/abc",
                     "https://rttf.ru/tournaments/98275/games", "ftp://rttf.ru/tournaments/98275",
                 })
        {
            // A foreign host, a players path, a non-numeric id, an extra path segment and a
            // non-http scheme each throw ArgumentException.
            Assert.Throws<ArgumentException>(() => provider.GetNormalizedUri(new Uri(link)));
        }
    }

    [Fact]
    public async Task ProfileLoadsFromLinkOrId()
    {
        var id = NewRttfId();
        await app.PostTestAsync("/test/rttf/players", new
        {
            id, name = "Ann", about = "tg 42",
            ratings = new object[] { new { hand = "strong", rating = 512, tournaments = 12 }, new { hand = "weak", rating = 200, tournaments = 2 } },
        });
        var provider = app.Get<IExternalProfileProvider>();

        // A full link, a link without scheme but with a trailing slash, and a bare id padded with
        // spaces all load the same profile.
        foreach (var link in new[] { $"https://rttf.ru/players/{id}", $"rttf.ru/players/{id}/", $" {id} " })
        {
            var (profile, error) = await provider.TryLoadProfileAsync(link, default);
            Assert.Equal(LoadProfileError.None, error);
            Assert.Equal((id, "Ann", "tg 42"), (profile.Id, profile.Name, profile.About));
            Assert.Equal(new ExternalRatingInfo(512, 12), profile.RatingInfo[HandType.Strong]);
            Assert.Equal(2, profile.RatingInfo[HandType.Weak].Tournaments);
        }

        // The display name is HTML-escaped inside the anchor, so & becomes &amp;.
        Assert.Equal($"<a href=\"https://rttf.ru/players/{id}\">A&amp;B</a>", provider.CreateProfileLink(id, "A&B"));
    }

    [Fact]
    public async Task MissingProfileIsIncorrectIdForeignLinkIncorrectUriSiteDownUnavailableUri()
    {
        var provider = app.Get<IExternalProfileProvider>();
        var missing = NewRttfId();

        // An id with no profile behind it is IncorrectId, whether given as a number or as a link.
        // A foreign link or free text is IncorrectUri.
        Assert.Equal(LoadProfileError.IncorrectId, (await provider.TryLoadProfileAsync(missing, default)).loadError);
        Assert.Equal(LoadProfileError.IncorrectId, (await provider.TryLoadProfileAsync($"https://rttf.ru/players/{missing}", default)).loadError);
        Assert.Equal(LoadProfileError.IncorrectUri, (await provider.TryLoadProfileAsync("https://example.com/players/1", default)).loadError);
        Assert.Equal(LoadProfileError.IncorrectUri, (await provider.TryLoadProfileAsync("my profile", default)).loadError);

        // The switch affects every test in the collection, so the finally block turns it off even
        // when an assert fails.
        await app.PostTestAsync("/test/rttf/down", new { down = true });
        try
        {
            // With the site down, an id that would be IncorrectId gives UnavailableUri instead,
            // and no profile.
            var (profile, error) = await provider.TryLoadProfileAsync(missing, default);
            Assert.Equal(LoadProfileError.UnavailableUri, error);
            Assert.Null(profile);
        }
        finally
        {
            await app.PostTestAsync("/test/rttf/down", new { down = false });
        }
    }

    [Fact]
    public async Task CheckConfirmationConfirmsOnlyProfileShowingTelegramId()
    {
        var telegramId = app.NewId();
        var rttfId = NewRttfId();
        var player = await app.Get<IDbService>().GetOrCreateUserByTelegramIdAsync(telegramId, $"user{telegramId}", "Ann", null, "en");
        // The returned player replaces the earlier model, so the model passed to the check carries
        // the RTTF link.
        player = await app.Get<IRttfRepository>().UpdateRttfProfileAsync(player.Id, rttfId, "Ann Rttf");
        var provider = app.Get<IExternalProfileProvider>();

        // The about text holds the Telegram id with a digit appended, which must not count. The id
        // has to stand as a whole number, not as a prefix of a longer one.
        await app.PostTestAsync("/test/rttf/players", new { id = rttfId, name = "Ann Rttf", about = $"telegram {telegramId}1" });
        var unconfirmed = await provider.CheckConfirmationAsync(player, default);

        // Here the id stands alone between a space and a full stop, and the profile is confirmed.
        await app.PostTestAsync("/test/rttf/players", new { id = rttfId, name = "Ann Rttf", about = $"My Telegram id: {telegramId}." });
        var confirmed = await provider.CheckConfirmationAsync(player, default);

        Assert.False(unconfirmed.IsRttfProfileConfirmed);
        Assert.True(confirmed.IsRttfProfileConfirmed);
        await using var context = app.Get<TTRatingDB>();
        // The confirmation is saved on the player row, not only on the returned model.
        Assert.True((await context.Players.SingleAsync(p => p.Id == player.Id)).IsRttfProfileConfirmed);
    }

    [Fact]
    public async Task GetOrCreateRttfPlayerHandMakesOneExternalPlayerPerRttfId()
    {
        var repository = app.Get<IRttfRepository>();
        var rttfId = NewRttfId();

        // The same RTTF id and hand type twice give one hand. The weak hand is a second hand of
        // the same external player.
        var first = await repository.GetOrCreateRttfPlayerHandAsync(rttfId, HandType.Strong, "Bob");
        var again = await repository.GetOrCreateRttfPlayerHandAsync(rttfId, HandType.Strong, "Bob");
        var weak = await repository.GetOrCreateRttfPlayerHandAsync(rttfId, HandType.Weak, "Bob");

        Assert.Equal(first!.Id, again!.Id);
        Assert.NotEqual(first.Id, weak!.Id);
        Assert.Equal(first.PlayerId, weak.PlayerId);
        Assert.True(first.IsExternal);
        await using var context = app.Get<TTRatingDB>();
        var player = await context.Players.SingleAsync(p => p.RttfUserId == rttfId);
        // The player made for an RTTF id is external, has no Telegram id and takes the given name.
        Assert.Equal((true, null, "Bob"), (player.IsExternal, player.TelegramUserId, player.Name));
    }

    [Fact]
    public async Task GetOrCreateRttfPlayerHandPrefersPlayerWhoConfirmedTheProfile()
    {
        var repository = app.Get<IRttfRepository>();
        var rttfId = NewRttfId();
        var telegramId = app.NewId();
        var external = await repository.GetOrCreateRttfPlayerHandAsync(rttfId, HandType.Strong, "Cid");
        var player = await app.Get<IDbService>().GetOrCreateUserByTelegramIdAsync(telegramId, $"user{telegramId}", "Cid", null, "en");
        await repository.UpdateRttfProfileAsync(player.Id, rttfId, "Cid");

        // A Telegram player has linked the RTTF id but not confirmed it, so the lookup still
        // returns the external player's hand.
        var beforeConfirmation = await repository.GetOrCreateRttfPlayerHandAsync(rttfId, HandType.Strong, "Cid");
        await repository.ConfirmRttfProfileAsync(rttfId, telegramId.ToString());
        // Confirmation takes the RTTF id and the Telegram id as a string. After it, the lookup
        // returns a non-external hand of the Telegram player.
        var afterConfirmation = await repository.GetOrCreateRttfPlayerHandAsync(rttfId, HandType.Strong, "Cid");

        Assert.Equal(external!.Id, beforeConfirmation!.Id);
        Assert.Equal(player.Id, afterConfirmation!.PlayerId);
        Assert.False(afterConfirmation.IsExternal);
    }
}
