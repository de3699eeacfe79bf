using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ALDENO.DataProviders.Models;

namespace ALDENO.Tests;

/// <summary>
/// The program's services, as Program.ConfigureServices registers them, on a test database of
/// their own that is created anew once per run.
/// </summary>
public sealed class Database : IAsyncLifetime
{
    /// <summary>A database of this test run's own, so that runs side by side don't meet.</summary>
    public static readonly string ConnectionString = $"Server=127.0.0.1;Port=3306;Database=aldeno_tests_{Environment.ProcessId};User=aldeno;Password=aldeno";

    public ServiceProvider Services { get; private set; } = null!;

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:TTRatingDB"] = ConnectionString })
            .Build();
        var services = new ServiceCollection();
        services.AddLogging(l => l.SetMinimumLevel(LogLevel.Warning));
        Program.ConfigureServices(services, configuration);
        Services = services.BuildServiceProvider();

        await using var context = Get<TTRatingDB>();
        await context.Database.EnsureDeletedAsync();
        await Program.CreateDatabaseAsync(Services);
    }

    public async Task DisposeAsync()
    {
        await using (var context = Get<TTRatingDB>())
        {
            await context.Database.EnsureDeletedAsync();
        }

        await Services.DisposeAsync();
    }
}

[CollectionDefinition(nameof(Database))]
public class DatabaseCollection : ICollectionFixture<Database>;
