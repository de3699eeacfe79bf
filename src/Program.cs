using Microsoft.EntityFrameworkCore;
using ALDENO.Configuration;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;

var builder = Host.CreateApplicationBuilder(args);
Program.ConfigureServices(builder.Services, builder.Configuration);

using var host = builder.Build();
await Program.CreateDatabaseAsync(host.Services);
await host.RunAsync();

/// <summary>
/// The start: registers the services and creates the schema.
/// </summary>
public partial class Program
{
    /// <summary>
    /// Every service of the program; the tests register through this method too.
    /// </summary>
    public static void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        var connectionString = configuration.GetConnectionString("TTRatingDB")
            ?? throw new InvalidOperationException("The connection string TTRatingDB is missing.");
        var aldenoConfiguration = configuration.GetSection(nameof(AldenoConfiguration)).Get<AldenoConfiguration>() ?? new();

        services.AddSingleton(TimeProvider.System);
        services.AddSingleton(aldenoConfiguration);
        services.AddTransient(sp => new TTRatingDB(sp.GetRequiredService<ILoggerFactory>(), connectionString));
        services.AddTransient<IDbService>(sp => new DbService(sp.GetRequiredService<ILoggerFactory>(), connectionString,
            aldenoConfiguration, sp.GetRequiredService<TimeProvider>()));
        services.AddTransient<IGameRepository>(sp => new GameRepository(sp.GetRequiredService<ILoggerFactory>(), connectionString,
            aldenoConfiguration, sp.GetRequiredService<TimeProvider>()));
        services.AddTransient<IExternalTournamentRepository>(sp => new ExternalTournamentRepository(sp.GetRequiredService<ILoggerFactory>(),
            connectionString, aldenoConfiguration, sp.GetRequiredService<TimeProvider>()));
    }

    /// <summary>
    /// Creates the tables from TTRatingDB when the database has none.
    /// </summary>
    public static async Task CreateDatabaseAsync(IServiceProvider services)
    {
        await using var context = services.GetRequiredService<TTRatingDB>();
        await context.Database.EnsureCreatedAsync();
    }
}
