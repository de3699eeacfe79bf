// Stand-in for the external table-tennis rating site (RTTF) whose tournament and player pages ALDENO
// imports, used for running and testing ALDENO on this machine. It serves the pages in the marked-HTML
// form ALDENO's providers read (data in the attributes of elements with rttf-* classes), built from data
// a tester posts. Fields are camelCase (snake_case accepted).
//   GET  /rttf/tournaments/{id}   -> the tournament page; 404 when not posted
//   GET  /rttf/players/{id}       -> the player page; 404 when not posted
//   POST /test/rttf/tournaments   {id, name, date? (ISO 8601, default now), status? (completed | not-finished, default completed),
//                                  hand? (strong | weak, default strong), players: [{id, name, rating, tournaments?}],
//                                  games: [{player1, player2, score1?, score2?}]}   (posting an id again replaces it)
//   POST /test/rttf/players       {id, name, about?, ratings: [{hand, rating, tournaments}]}
//   POST /test/rttf/down          {down}: while down every page answers 503
//   POST /test/rttf/reset         forgets the posted pages and ends the outage
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TelegramBotApi;

public static class RttfSiteStub
{
    sealed class Site
    {
        public readonly object Sync = new();
        public readonly Dictionary<long, string> Tournaments = new();
        public readonly Dictionary<long, string> Players = new();
        public bool Down;
    }

    public static void Map(WebApplication app)
    {
        var site = new Site();
        app.MapGet("/rttf/tournaments/{id}", (HttpContext ctx, string id) => Page(ctx, site, site.Tournaments, id));
        app.MapGet("/rttf/players/{id}", (HttpContext ctx, string id) => Page(ctx, site, site.Players, id));
        app.MapPost("/test/rttf/tournaments", (HttpContext ctx) => Tester(ctx, site, o =>
        {
            var id = Id(o);
            site.Tournaments[id] = TournamentPage(o, id);
            return new JsonObject { ["id"] = id, ["page"] = $"/rttf/tournaments/{id}" };
        }));
        app.MapPost("/test/rttf/players", (HttpContext ctx) => Tester(ctx, site, o =>
        {
            var id = Id(o);
            site.Players[id] = PlayerPage(o, id);
            return new JsonObject { ["id"] = id, ["page"] = $"/rttf/players/{id}" };
        }));
        app.MapPost("/test/rttf/down", (HttpContext ctx) => Tester(ctx, site, o =>
        {
            site.Down = (bool?)Field(o, "down") ?? true;
            return new JsonObject { ["down"] = site.Down };
        }));
        app.MapPost("/test/rttf/reset", (HttpContext ctx) => Tester(ctx, site, _ =>
        {
            site.Tournaments.Clear();
            site.Players.Clear();
            site.Down = false;
            return new JsonObject { ["ok"] = true };
        }));
    }

    static async Task Page(HttpContext ctx, Site site, Dictionary<long, string> pages, string id)
    {
        string? html;
        bool down;
        lock (site.Sync)
        {
            down = site.Down;
            html = long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var key) && pages.TryGetValue(key, out var page) ? page : null;
        }

        ctx.Response.ContentType = "text/html; charset=utf-8";
        ctx.Response.StatusCode = down ? 503 : html == null ? 404 : 200;
        await ctx.Response.WriteAsync(down ? Document("Service unavailable", "<h1>Service unavailable</h1>")
            : html ?? Document("Not found", "<h1>Page not found</h1>"));
    }

    static async Task Tester(HttpContext ctx, Site site, Func<JsonObject, JsonNode> action)
    {
        ctx.Response.ContentType = "application/json";
        try
        {
            using var reader = new StreamReader(ctx.Request.Body);
            var text = await reader.ReadToEndAsync();
            var body = string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject
                ?? throw new ArgumentException("a JSON object body is required");
            JsonNode result;
            lock (site.Sync) result = action(body);
            await ctx.Response.WriteAsync(result.ToJsonString());
        }
        catch (Exception e) when (e is ArgumentException or JsonException or InvalidOperationException or FormatException)
        {
            ctx.Response.StatusCode = 400;
            await ctx.Response.WriteAsync(new JsonObject { ["error"] = e.Message }.ToJsonString());
        }
    }

    static string TournamentPage(JsonObject o, long id)
    {
        var name = Required(o, "name");
        var date = Field(o, "date") is { } d ? DateTimeOffset.Parse((string)d!, CultureInfo.InvariantCulture) : DateTimeOffset.UtcNow;
        var status = Choice(o, "status", "completed", "completed", "not-finished");
        var hand = Choice(o, "hand", "strong", "strong", "weak");

        var body = new StringBuilder();
        body.Append($"<main class=\"rttf-tournament\" data-id=\"{id}\" data-name=\"{A(name)}\" data-date=\"{date.UtcDateTime:yyyy-MM-ddTHH:mm:ssZ}\" data-status=\"{status}\" data-hand=\"{hand}\">\n");
        body.Append($"<h1>{H(name)}</h1>\n<p>{date.UtcDateTime:yyyy-MM-dd}, {(status == "completed" ? "completed" : "not finished")}, {hand} hand</p>\n");

        var names = new Dictionary<long, string>();
        body.Append("<table class=\"players\">\n<tr><th>Player</th><th>Rating</th><th>Tournaments</th></tr>\n");
        foreach (var p in Items(o, "players"))
        {
            var playerId = Id(p);
            var playerName = Required(p, "name");
            if (!names.TryAdd(playerId, playerName)) throw new ArgumentException($"player {playerId} is listed twice");
            var rating = Int(p, "rating") ?? throw new ArgumentException($"player {playerId} has no rating");
            var tournaments = Int(p, "tournaments");
            body.Append($"<tr class=\"rttf-player\" data-id=\"{playerId}\" data-name=\"{A(playerName)}\" data-rating=\"{rating}\"")
                .Append(tournaments is { } t ? $" data-tournaments=\"{t}\"" : "")
                .Append($"><td><a href=\"/rttf/players/{playerId}\">{H(playerName)}</a></td><td>{rating}</td><td>{tournaments}</td></tr>\n");
        }

        body.Append("</table>\n<table class=\"games\">\n<tr><th>Player 1</th><th>Score</th><th>Player 2</th></tr>\n");
        foreach (var g in Items(o, "games"))
        {
            var player1 = Long(g, "player1") ?? throw new ArgumentException("a game has no player1");
            var player2 = Long(g, "player2") ?? throw new ArgumentException("a game has no player2");
            if (!names.ContainsKey(player1) || !names.ContainsKey(player2))
                throw new ArgumentException($"the game {player1} - {player2} names a player not in players");
            var score1 = Field(g, "score1")?.GetValue<decimal>();
            var score2 = Field(g, "score2")?.GetValue<decimal>();
            if (score1.HasValue != score2.HasValue) throw new ArgumentException($"the game {player1} - {player2} has only one score");
            var scores = score1 is { } s1 && score2 is { } s2
                ? $" data-score1=\"{s1.ToString(CultureInfo.InvariantCulture)}\" data-score2=\"{s2.ToString(CultureInfo.InvariantCulture)}\""
                : "";
            var shown = score1 is null ? "w/o" : $"{score1.Value.ToString(CultureInfo.InvariantCulture)}:{score2!.Value.ToString(CultureInfo.InvariantCulture)}";
            body.Append($"<tr class=\"rttf-game\" data-player1=\"{player1}\" data-player2=\"{player2}\"{scores}>")
                .Append($"<td>{H(names[player1])}</td><td>{shown}</td><td>{H(names[player2])}</td></tr>\n");
        }

        body.Append("</table>\n</main>");
        return Document(name, body.ToString());
    }

    static string PlayerPage(JsonObject o, long id)
    {
        var name = Required(o, "name");
        var about = (string?)Field(o, "about") ?? "";
        var body = new StringBuilder();
        body.Append($"<main class=\"rttf-profile\" data-id=\"{id}\" data-name=\"{A(name)}\" data-about=\"{A(about)}\">\n");
        body.Append($"<h1>{H(name)}</h1>\n<p class=\"about\">{H(about)}</p>\n");
        body.Append("<table class=\"ratings\">\n<tr><th>Hand</th><th>Rating</th><th>Tournaments</th></tr>\n");
        foreach (var r in Items(o, "ratings"))
        {
            var hand = Choice(r, "hand", null, "strong", "weak");
            var rating = Int(r, "rating") ?? throw new ArgumentException("a rating has no rating");
            var tournaments = Int(r, "tournaments") ?? throw new ArgumentException("a rating has no tournaments");
            body.Append($"<tr class=\"rttf-rating\" data-hand=\"{hand}\" data-rating=\"{rating}\" data-tournaments=\"{tournaments}\">")
                .Append($"<td>{hand}</td><td>{rating}</td><td>{tournaments}</td></tr>\n");
        }

        body.Append("</table>\n</main>");
        return Document(name, body.ToString());
    }

    static string Document(string title, string body) =>
        $"<!DOCTYPE html>\n<html>\n<head><meta charset=\"utf-8\"><title>{H(title)}</title></head>\n<body>\n{body}\n</body>\n</html>\n";

    static string H(string text) => WebUtility.HtmlEncode(text);
    static string A(string text) => WebUtility.HtmlEncode(text); // encodes " too, so the value stays inside its quotes

    static JsonNode? Field(JsonObject o, string camel) => o[camel] ?? o[Regex.Replace(camel, "([a-z0-9])([A-Z])", "$1_$2").ToLowerInvariant()];
    static long? Long(JsonObject o, string name) => Field(o, name)?.GetValue<long>();
    static int? Int(JsonObject o, string name) => Field(o, name)?.GetValue<int>();
    static long Id(JsonObject o) => Long(o, "id") is { } id and > 0 ? id : throw new ArgumentException("id (a positive number) is required");
    static string Required(JsonObject o, string name) =>
        (string?)Field(o, name) is { Length: > 0 } value ? value : throw new ArgumentException($"{name} is required");

    static string Choice(JsonObject o, string name, string? fallback, params string[] allowed)
    {
        var value = ((string?)Field(o, name))?.ToLowerInvariant() ?? fallback ?? throw new ArgumentException($"{name} is required");
        return allowed.Contains(value) ? value : throw new ArgumentException($"{name} must be one of {string.Join(", ", allowed)}");
    }

    static IEnumerable<JsonObject> Items(JsonObject o, string name) =>
        (Field(o, name) as JsonArray ?? []).Select(n => n as JsonObject ?? throw new ArgumentException($"{name} must hold objects"));
}
