/*
 * Exercises the data services and the EF Core context against the database that the Database
 * fixture builds once per run and every test in the collection shares. Players and hands are made
 * on first sight and found again. Games are registered, confirmed, discarded and reverted, and the
 * tests check the effect on ratings and qualification points. An external tournament is registered
 * once per link, and a chat location round-trips as a geometry point. Telegram ids are drawn at
 * random, so rows left by earlier tests in the same run rarely collide with new ones.
 */
using Microsoft.EntityFrameworkCore;
using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Types;

namespace ALDENO.Tests;

[Collection(nameof(Database))]
public class DataLayerTests(Database db)
{
    /// <summary>
    /// Draws from 1,000,000 up to, but not including, 9,000,000,000.
    /// </summary>
    private static long NewTelegramId() => Random.Shared.NextInt64(1_000_000, 9_000_000_000);

    /// <summary>
    /// Inserts a chat row straight through the context, so the game and tournament tests have a
    /// chat to point at. The saved entity comes back with its generated Id set.
    /// </summary>
    private async Task<ChatModel> AddChatAsync(Point? location = null)
    {
        await using var context = db.Get<TTRatingDB>();
        // The id is negated because Telegram gives group chats negative ids.
        var chat = new ChatModel { TelegramChatId = -NewTelegramId(), Name = "Club", Location = location };
        context.Chats.Add(chat);
        await context.SaveChangesAsync();
        return chat;
    }

    [Fact]
    public async Task PlayerSeenFirstGetsRecordAndHandAndIsFoundAgain()
    {
        var dbService = db.Get<IDbService>();
        var telegramId = NewTelegramId();

        // The user's own id doubles as the chat id, as in a private chat. The second, identical
        // call must return the same hand rather than add one.
        var hand = await dbService.GetOrCreatePlayerHandAsync(telegramId, "ann", "Ann", telegramId, "en", HandType.Weak);
        var again = await dbService.GetOrCreatePlayerHandAsync(telegramId, "ann", "Ann", telegramId, "en", HandType.Weak);
        var player = await dbService.GetOrCreateUserByTelegramIdAsync(telegramId, "ann", "Ann", null, "en");

        Assert.Equal(HandType.Weak, hand.HandType);
        Assert.Equal(1000, hand.Rating);
        Assert.Equal(hand.Id, again.Id);
        // The hand call also created the player row, which the lookup by Telegram id finds through
        // PlayerId.
        Assert.Equal(hand.PlayerId, player.Id);
        Assert.Equal(telegramId, player.TelegramUserId);
    }

    [Fact]
    public async Task GameConfirmedByBothChangesRatingsAndDiscardedGameIsNotValuable()
    {
        var dbService = db.Get<IDbService>();
        var games = db.Get<IGameRepository>();
        var chat = await AddChatAsync();
        var hand1 = await dbService.GetOrCreatePlayerHandAsync(NewTelegramId(), "p1", "P1", chat.TelegramChatId, "en", HandType.Strong);
        var hand2 = await dbService.GetOrCreatePlayerHandAsync(NewTelegramId(), "p2", "P2", chat.TelegramChatId, "en", HandType.Strong);

        var game = await games.RegisterNewUnconfirmedGameAsync(hand1, hand2, 3, 1, true, false, new TelegramIds(chat.TelegramChatId, 10));
        // The second player confirms, passing the current ratings and the changes +12 and -12. The
        // changes are applied as given: 1000 + 12 = 1012 and 1000 - 12 = 988.
        var confirmed = await games.ConfirmAndUpdateRatingAsync(game.Id, hand2.PlayerId, hand1.Rating, hand2.Rating, 12, -12, false);

        Assert.True(confirmed.IsConfirmed1 && confirmed.IsConfirmed2);
        Assert.Equal(1012, (await dbService.GetHandAsync(hand1.Id)).Rating);
        Assert.Equal(988, (await dbService.GetHandAsync(hand2.Id)).Rating);
        Assert.Equal(1, (await dbService.GetHandAsync(hand2.Id)).Games);
        Assert.True((await games.GetGameAsync(game.Id))!.IsValuable);
        await Assert.ThrowsAsync<GameAlreadyConfirmedException>(() =>
            games.ConfirmAndUpdateRatingAsync(game.Id, hand2.PlayerId, 0, 0, 1, -1, false));

        var other = await games.RegisterNewUnconfirmedGameAsync(hand1, hand2, 0, 3, true, false, new TelegramIds(chat.TelegramChatId, 11));
        // A game the opponent discards stays in the table but is not valuable, and confirming it
        // later throws.
        await games.DiscardGameAsync(other.Id, hand2.PlayerId);
        Assert.False((await games.GetGameAsync(other.Id))!.IsValuable);
        await Assert.ThrowsAsync<GameDiscardedException>(() =>
            games.ConfirmAndUpdateRatingAsync(other.Id, hand2.PlayerId, 0, 0, 1, -1, false));
    }

    [Fact]
    public async Task RevertedDrawTakesBackNoQualificationPointsItDidNotGive()
    {
        var dbService = db.Get<IDbService>();
        var games = db.Get<IGameRepository>();
        var chat = await AddChatAsync();
        var hand1 = await dbService.GetOrCreatePlayerHandAsync(NewTelegramId(), "p1", "P1", chat.TelegramChatId, "en", HandType.Strong);
        var hand2 = await dbService.GetOrCreatePlayerHandAsync(NewTelegramId(), "p2", "P2", chat.TelegramChatId, "en", HandType.Strong);
        var win = await games.RegisterNewUnconfirmedGameAsync(hand1, hand2, 1, 3, true, false, new TelegramIds(chat.TelegramChatId, 20));
        // The first player loses 1:3 and drops from 1000 to 995, while the second rises to 1005.
        // These are the ratings passed to the draw's confirmation below.
        await games.ConfirmAndUpdateRatingAsync(win.Id, hand2.PlayerId, 1000, 1000, -5, 5, false);
        // The first player's points after that game are the baseline that must be unchanged after
        // the draw is confirmed and reverted.
        var points = (await dbService.GetHandAsync(hand1.Id)).QualificationPoints;

        // After that win of the second player, the draw gives no points, and its revert takes none.
        var draw = await games.RegisterNewUnconfirmedGameAsync(hand1, hand2, 2, 2, true, false, new TelegramIds(chat.TelegramChatId, 21));
        await games.ConfirmAndUpdateRatingAsync(draw.Id, hand2.PlayerId, 995, 1005, 1, -1, false);
        await games.RevertGameAsync(draw.Id, hand2.PlayerId);

        // Checks that the first game gave points, so the equality below is not a trivial zero
        // against zero.
        Assert.True(points > 0);
        Assert.Equal(points, (await dbService.GetHandAsync(hand1.Id)).QualificationPoints);
    }

    [Fact]
    public async Task ExternalTournamentIsFoundByLinkAndRefusedTwice()
    {
        var tournaments = db.Get<IExternalTournamentRepository>();
        var chat = await AddChatAsync();
        var owner = await db.Get<IDbService>().GetOrCreateUserByTelegramIdAsync(NewTelegramId(), "org", "Org", null, "en");
        // A random number in the link keeps each run's tournament new to the shared database.
        var link = $"https://rating.example/tournaments/{NewTelegramId()}";

        var stored = await tournaments.RegisterNewExternalTournamentAsync(link, "Cup", DateTime.UtcNow.AddDays(-1), owner, true, new TelegramIds(chat.TelegramChatId, 5));

        Assert.Equal(stored.Id, (await tournaments.GetExternalTournamentByLinkAsync(link))!.Id);
        // The same link is refused even with another date and message id, so uniqueness goes by
        // link alone.
        await Assert.ThrowsAsync<TournamentAlreadyRegisteredException>(() =>
            tournaments.RegisterNewExternalTournamentAsync(link, "Cup", DateTime.UtcNow, owner, true, new TelegramIds(chat.TelegramChatId, 6)));
        // A digit is appended so the link is new; the thirty-day-old date then trips the expiry
        // check, where the one-day-old date above passed.
        await Assert.ThrowsAsync<TournamentExpiredException>(() =>
            tournaments.RegisterNewExternalTournamentAsync(link + "0", "Old", DateTime.UtcNow.AddDays(-30), owner, true, new TelegramIds(chat.TelegramChatId, 7)));
    }

    [Fact]
    public async Task ChatLocationIsStoredAsPointAndReadBack()
    {
        // NetTopologySuite takes X before Y; SRID 4326 is the WGS 84 coordinate system.
        var chat = await AddChatAsync(new Point(37.6173, 55.7558) { SRID = 4326 });

        await using var context = db.Get<TTRatingDB>();
        // An untracked query in a fresh context reads the values back from the database, not from
        // the entity that was saved.
        var stored = await context.Chats.AsNoTracking().SingleAsync(c => c.Id == chat.Id);

        Assert.Equal(37.6173, stored.Location!.X);
        Assert.Equal(55.7558, stored.Location.Y);
        Assert.Equal(4326, stored.Location.SRID);
    }
}
