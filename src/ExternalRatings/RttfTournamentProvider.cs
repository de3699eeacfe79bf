using Microsoft.Extensions.Logging;
using ALDENO.ExternalRatings.Abstractions;
using ALDENO.ExternalRatings.Models;
using ALDENO.Types;

namespace ALDENO.ExternalRatings;

/// <summary>
/// Loads tournament protocols from the RTTF rating site.
/// </summary>
/// <remarks>
/// The tournament page marks its data so (see <see cref="RttfPage"/>):
/// <list type="bullet">
/// <item><c>rttf-tournament</c>, once: data-id, data-name, data-date (ISO 8601, UTC when no offset),
/// data-status (completed | not-finished), data-hand (strong | weak, the hand the tournament is
/// played with; strong when missing).</item>
/// <item><c>rttf-player</c>, per player: data-id, data-name, data-rating and, when the page shows
/// it, data-tournaments (the player's count of rated tournaments).</item>
/// <item><c>rttf-game</c>, per game: data-player1, data-player2 (player ids), data-score1 and
/// data-score2 (sets won; both missing for a game won or lost without play).</item>
/// </list>
/// </remarks>
internal sealed class RttfTournamentProvider(RttfSite site, ILogger<RttfTournamentProvider> logger) : IExternalTournamentProvider
{
    /// <summary>
    /// Fetches and reads the tournament page. Throws <see cref="ArgumentException"/> for a link that
    /// is not a tournament of the site, <see cref="HttpRequestException"/> when the page can't be
    /// fetched (StatusCode NotFound: no such tournament) and <see cref="FormatException"/> when the
    /// page can't be read.
    /// </summary>
    public async Task<ExternalTournament> LoadAsync(Uri uri, CancellationToken cancellationToken)
    {
        var id = GetId(uri);
        var html = await site.GetTournamentPageAsync(id, cancellationToken);
        var tournament = Read(RttfPage.Parse(html), id, site.TournamentLink(id));
        logger.LogInformation("Loaded RTTF tournament {Uri} \"{Name}\": {Status}, {Players} players, {Games} games.",
            tournament.Uri, tournament.Name, tournament.Status, tournament.PlayersCount, tournament.GamesCount);
        return tournament;
    }

    /// <summary>
    /// The canonical link (https://rttf.ru/tournaments/{id} on the configured public address) of a
    /// tournament link in any accepted form: http or https, with or without "www.", with a trailing
    /// slash, a query or a fragment, or on the address the pages are fetched from.
    /// </summary>
    public Uri GetNormalizedUri(Uri uri) => site.TournamentLink(GetId(uri));

    private int GetId(Uri uri) => site.TryGetTournamentId(uri, out var id)
        ? id
        : throw new ArgumentException($"{uri} is not a link to an RTTF tournament.", nameof(uri));

    private static ExternalTournament Read(RttfPage page, int id, Uri link)
    {
        var header = page.Single("rttf-tournament");
        if (header.Int("data-id") != id)
        {
            throw new FormatException($"The page of tournament {id} shows tournament {header.Int("data-id")}.");
        }

        var hand = header.Hand("data-hand", HandType.Strong);

        var names = new Dictionary<int, string>();
        var ratings = new Dictionary<int, int>();
        var tournaments = new Dictionary<int, int>();
        foreach (var player in page.All("rttf-player"))
        {
            var playerId = player.Int("data-id");
            if (!names.TryAdd(playerId, player.Required("data-name")))
            {
                throw new FormatException($"Player {playerId} is listed twice.");
            }

            ratings[playerId] = player.Int("data-rating");
            if (player.OptionalInt("data-tournaments") is { } count)
            {
                tournaments[playerId] = count;
            }
        }

        var games = new List<ExternalGame>();
        foreach (var game in page.All("rttf-game"))
        {
            var player1 = game.Int("data-player1");
            var player2 = game.Int("data-player2");
            var score1 = game.OptionalDecimal("data-score1");
            var score2 = game.OptionalDecimal("data-score2");
            if (!names.ContainsKey(player1) || !names.ContainsKey(player2))
            {
                throw new FormatException($"A game between {player1} and {player2} names a player the page does not list.");
            }

            if (score1.HasValue != score2.HasValue)
            {
                throw new FormatException($"The game between {player1} and {player2} has only one score.");
            }

            games.Add(new ExternalGame
            {
                Player1RttfId = player1,
                Player1HandType = hand,
                Player1Name = names[player1],
                Player2RttfId = player2,
                Player2HandType = hand,
                Player2Name = names[player2],
                Score1 = score1,
                Score2 = score2,
            });
        }

        return new ExternalTournament
        {
            Name = header.Required("data-name"),
            Uri = link,
            Date = header.Date("data-date"),
            Status = header.Enum<Models.TournamentStatus>("data-status"),
            Games = games,
            GamesCount = games.Count,
            PlayersCount = names.Count,
            PlayerRatings = ratings,
            PlayerTournamentsCount = tournaments,
        };
    }
}
