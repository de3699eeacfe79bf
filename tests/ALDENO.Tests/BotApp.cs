extern alias stub;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ALDENO.DataProviders.Models;

namespace ALDENO.Tests;

/// <summary>
/// The program as it starts, with the Bot API stand-in in the same process and a database of its
/// own; updates go in through the stand-in and the tests read what the bot did there.
/// </summary>
public sealed class BotApp : IAsyncLifetime
{
    public const long BotId = 1000001;
    public const long SuperAdmin = 1000;
    private long _nextId = Random.Shared.NextInt64(1_000_000, 2_000_000_000);

    private WebApplication _stub = null!;
    public IHost Host { get; private set; } = null!;
    public HttpClient Api { get; private set; } = null!;
    /// <summary>What the program logged.</summary>
    public System.Collections.Concurrent.ConcurrentQueue<string> Logs { get; } = new();

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    /// <summary>A user or chat id no other test uses.</summary>
    public long NewId() => Interlocked.Increment(ref _nextId);

    public async Task InitializeAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        _stub = stub::TelegramBotApi.BotApiStub.Build(["--urls", url]);
        await _stub.StartAsync();
        Api = new HttpClient { BaseAddress = new Uri(url) };

        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        builder.Configuration
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ConnectionStrings:TTRatingDB"] = Database.ConnectionString.Replace("aldeno_tests_", "aldeno_tests_bot_"),
                ["BotSettings:Token"] = $"{BotId}:test-token",
                ["BotSettings:BaseUrl"] = url,
                ["BotSettings:RequestTimeoutSeconds"] = "3",
                ["AldenoConfiguration:SuperAdmin"] = SuperAdmin.ToString(),
                ["Fcm:BaseUrl"] = url + "/fcm",
                ["Rttf:BaseUrl"] = url + "/rttf",
                // The tournament timers act on every running tournament of the database: the tests
                // run them themselves, so that no periodic run calls matches in the middle of one.
                ["Timers:TournamentMatchTimer:IntervalInMinutes"] = "10000",
                ["Timers:TournamentRegistrationTimer:IntervalInMinutes"] = "10000",
            });
        builder.Logging.SetMinimumLevel(LogLevel.Information).AddProvider(new LogCapture(Logs));
        Program.ConfigureServices(builder.Services, builder.Configuration);
        Host = builder.Build();

        await using (var context = Get<TTRatingDB>())
        {
            await context.Database.EnsureDeletedAsync();
        }

        await Program.CreateDatabaseAsync(Host.Services);
        await Host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await Host.StopAsync();
        await using (var context = Get<TTRatingDB>())
        {
            await context.Database.EnsureDeletedAsync();
        }

        Host.Dispose();
        await _stub.StopAsync();
        await _stub.DisposeAsync();
    }

    /// <summary>
    /// Posts an update as a user would send it; returns it with the ids the stand-in gave.
    /// </summary>
    public async Task<JsonObject> PostAsync(object update)
    {
        var response = await Api.PostAsJsonAsync("/test/updates", update);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    /// <summary>
    /// A group the bot was added to, and players who have written there and, with
    /// <paramref name="privately"/>, to the bot in private.
    /// </summary>
    public async Task<(long Chat, long[] Users)> GroupAsync(int players, bool privately = false)
    {
        var chat = -NewId();
        await PostAsync(new
        {
            my_chat_member = new
            {
                chat = new { id = chat, type = "supergroup", title = "Club" },
                from = new { id = SuperAdmin, is_bot = false, first_name = "Admin" },
                old_chat_member = new { user = new { id = BotId, is_bot = true, first_name = "Bot" }, status = "left" },
                new_chat_member = new { user = new { id = BotId, is_bot = true, first_name = "Bot" }, status = "member" },
            },
        });
        var users = Enumerable.Range(0, players).Select(_ => NewId()).ToArray();
        foreach (var user in users)
        {
            await SendAsync(chat, user, "hi");
            if (privately)
            {
                await SendAsync(user, user, "hi");
            }
        }

        var ids = users.ToList();
        await UntilAsync(async () =>
        {
            await using var context = Get<TTRatingDB>();
            return await context.Players.CountAsync(p => p.TelegramUserId != null && ids.Contains(p.TelegramUserId.Value) && (!privately || p.IsPMAllowed)) == players;
        });
        return (chat, users);
    }

    /// <summary>
    /// A text message from the user in the chat; a text that starts with / is a command.
    /// </summary>
    public Task<JsonObject> SendAsync(long chatId, long userId, string text, string? chatType = null, object? extra = null)
    {
        var message = new JsonObject
        {
            ["chat"] = new JsonObject { ["id"] = chatId, ["type"] = chatType ?? (chatId > 0 ? "private" : "supergroup"), ["title"] = chatId > 0 ? null : "Club" },
            ["from"] = new JsonObject { ["id"] = userId, ["is_bot"] = false, ["first_name"] = $"User{userId % 1000}", ["username"] = $"user{userId}", ["language_code"] = "en" },
            ["text"] = text,
        };
        if (extra != null)
        {
            foreach (var (key, value) in JsonSerializerNode(extra))
            {
                message[key] = value?.DeepClone();
            }
        }

        return PostAsync(new { message });
    }

    private static JsonObject JsonSerializerNode(object value) => System.Text.Json.JsonSerializer.SerializeToNode(value)!.AsObject();

    public Task PostTestAsync(string path, object body) => Api.PostAsJsonAsync(path, body).ContinueWith(t => t.Result.EnsureSuccessStatusCode());

    /// <summary>
    /// What the bot did after the sequence number.
    /// </summary>
    public async Task<List<JsonObject>> SentAsync(long after = 0) =>
        (await Api.GetFromJsonAsync<List<JsonObject>>($"/test/sent?after={after}"))!;

    public async Task<long> LastSeqAsync() => (await SentAsync()).Select(s => (long)s["seq"]!).DefaultIfEmpty(0).Max();

    /// <summary>
    /// Waits until the bot has done something that matches; fails after the timeout.
    /// </summary>
    public async Task<JsonObject> WaitForAsync(Func<JsonObject, bool> match, long after = 0, int seconds = 15)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            if ((await SentAsync(after)).FirstOrDefault(match) is { } found)
            {
                return found;
            }

            await Task.Delay(100);
        }

        throw new TimeoutException("The bot did not do what was awaited.");
    }

    /// <summary>
    /// Waits until the condition holds, e.g. a row written by the bot.
    /// </summary>
    public static async Task UntilAsync(Func<Task<bool>> condition, int seconds = 15)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > until)
            {
                throw new TimeoutException("The condition did not come true.");
            }

            await Task.Delay(100);
        }
    }
}

/// <summary>
/// Keeps the program's log lines for the tests to read.
/// </summary>
internal sealed class LogCapture(System.Collections.Concurrent.ConcurrentQueue<string> lines) : ILoggerProvider, ILogger
{
    public ILogger CreateLogger(string categoryName) => this;
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
        lines.Enqueue(formatter(state, exception) + (exception == null ? "" : " :: " + exception));
    public void Dispose() { }
}

[CollectionDefinition(nameof(BotApp))]
public class BotAppCollection : ICollectionFixture<BotApp>;
