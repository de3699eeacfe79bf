/*
 * Builds the host, registers every service, creates the database schema and then runs the host.
 * ConfigureServices reads the connection string and the configuration sections once and passes the
 * same settings objects to the factories, so the singletons and the repositories share them.
 * Repositories and database contexts are transient and each one gets the connection string, so
 * none of them share a context. Tournament actions, notifications, the FCM sender and most
 * handlers are scoped to one update. Caches, the rating system, the tournament calculator, the
 * debouncer and the timers are singletons. The schema is created before RunAsync, so it already
 * exists when the hosted services start.
 */
using Microsoft.EntityFrameworkCore;
using Telegram.Bot;
using ALDENO.Actions;
using ALDENO.Actions.Abstractions;
using ALDENO.Cache;
using ALDENO.Commands;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Parsers;
using ALDENO.Configuration;
using ALDENO.Core;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Dialogs;
using ALDENO.ExternalRatings;
using ALDENO.ExternalRatings.Abstractions;
using ALDENO.Notifications;
using ALDENO.PushNotifications;
using ALDENO.RatingSystems;
using ALDENO.Services;
using ALDENO.Services.Abstractions;
using ALDENO.Timers;
using ALDENO.Timers.Core;
using ALDENO.Tournaments;

var builder = Host.CreateApplicationBuilder(args);
// Registration has to finish before Build, because the container is fixed once it is built.
Program.ConfigureServices(builder.Services, builder.Configuration);

using var host = builder.Build();
// Runs before RunAsync, so the timers and polling, which start with the host, find the tables
// already created.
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
        // A missing connection string stops the program at start-up instead of failing at the
        // first query.
        var connectionString = configuration.GetConnectionString("TTRatingDB")
            ?? throw new InvalidOperationException("The connection string TTRatingDB is missing.");
        // A missing section gives default settings rather than null, so the code below never has
        // to check for null.
        var aldenoConfiguration = configuration.GetSection(nameof(AldenoConfiguration)).Get<AldenoConfiguration>() ?? new();
        var botSettings = configuration.GetSection(nameof(BotSettings)).Get<BotSettings>() ?? new();
        // The same AldenoConfiguration instance is registered on its own below, so code that reads
        // it directly and code that reads it through botSettings see the same values.
        botSettings.Configuration = aldenoConfiguration;

        // Time is injected as a TimeProvider, so tests can register a fake clock in its place.
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton(aldenoConfiguration);
        services.AddSingleton(botSettings);
        services.AddMemoryCache();
        // A new context for each resolve. It is built by hand so that the connection string from
        // the configuration goes in.
        services.AddTransient(sp => new TTRatingDB(sp.GetRequiredService<ILoggerFactory>(), connectionString));
        // Each call of the delegate resolves a fresh transient context, so a longer-lived service
        // can open and dispose a context per unit of work.
        services.AddTransient<Func<TTRatingDB>>(sp => () => sp.GetRequiredService<TTRatingDB>());
        // The data services get the same connection string, settings and clock, but each resolve
        // builds its own instance.
        services.AddTransient<IDbService>(sp => new DbService(sp.GetRequiredService<ILoggerFactory>(), connectionString,
            aldenoConfiguration, sp.GetRequiredService<TimeProvider>()));
        services.AddTransient<IGameRepository>(sp => new GameRepository(sp.GetRequiredService<ILoggerFactory>(), connectionString,
            aldenoConfiguration, sp.GetRequiredService<TimeProvider>()));
        services.AddTransient<IExternalTournamentRepository>(sp => new ExternalTournamentRepository(sp.GetRequiredService<ILoggerFactory>(),
            connectionString, aldenoConfiguration, sp.GetRequiredService<TimeProvider>()));
        // The chat service needs the Telegram client and the singleton cache, so it is resolved
        // through the container instead of being built from settings alone.
        services.AddTransient<IChatService>(sp => new ChatService(sp.GetRequiredService<ILoggerFactory>(), connectionString,
            sp.GetRequiredService<TimeProvider>(), sp.GetRequiredService<ITelegramBotClient>(), sp.GetRequiredService<ICacheProvider>(), botSettings));
        services.AddTransient<ITournamentRepository>(sp => new TournamentRepository(sp.GetRequiredService<ILoggerFactory>(), connectionString,
            sp.GetRequiredService<TimeProvider>()));
        services.AddTransient<IDialogRepository>(sp => new DialogRepository(sp.GetRequiredService<ILoggerFactory>(), connectionString,
            aldenoConfiguration, sp.GetRequiredService<TimeProvider>()));
        services.AddTransient<IPlayerRepository>(sp => new PlayerRepository(sp.GetRequiredService<ILoggerFactory>(), connectionString,
            aldenoConfiguration, sp.GetRequiredService<TimeProvider>()));

        // External rating site (RTTF): the profile repository, the site's pages fetched from the
        // configured address, and the tournament and profile providers that read them.
        var rttfSettings = configuration.GetSection("Rttf").Get<RttfSettings>() ?? new();
        services.AddTransient<IRttfRepository>(sp => new RttfRepository(sp.GetRequiredService<ILoggerFactory>(), connectionString,
            aldenoConfiguration, sp.GetRequiredService<TimeProvider>()));
        // The RTTF settings are registered as the same instance whose timeout configures the HTTP
        // client below.
        services.AddSingleton(rttfSettings);
        // The named client's timeout comes from the settings. Whether it uses a system proxy is
        // decided by RttfConfiguration.UseProxy when the handler is built.
        services.AddHttpClient(RttfSite.HttpClientName, client => client.Timeout = TimeSpan.FromSeconds(rttfSettings.RequestTimeoutSeconds))
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { UseProxy = RttfConfiguration.UseProxy });
        // A single site object. It gets its HTTP clients from the factory by
        // RttfSite.HttpClientName.
        services.AddSingleton<RttfSite>();
        services.AddTransient<IExternalTournamentProvider, RttfTournamentProvider>();
        services.AddTransient<IExternalProfileProvider, RttfProfileProvider>();

        // Telegram: a client per scope, so a new scope gets a new connection.
        services.AddHttpClient(nameof(ITelegramBotClient), client => client.Timeout = TimeSpan.FromSeconds(botSettings.RequestTimeoutSeconds))
            .AddTypedClient<ITelegramBotClient>(httpClient =>
                new TelegramBotClient(new TelegramBotClientOptions(botSettings.Token, botSettings.BaseUrl), httpClient));
        services.AddSingleton<ICacheProvider, CacheProvider>();
        services.AddScoped<IEphemeralMessenger, EphemeralMessenger>();
        services.AddScoped<IErrorReporting, ErrorReporting>();
        services.AddScoped<ICommandBuilder, CommandBuilder>();
        // UpdateHandler and the receiver are scoped, so each update gets its own actions,
        // repositories and notification services.
        services.AddScoped<UpdateHandler>();
        services.AddScoped<IReceiverService, ReceiverService>();
        // PollingService is the hosted service that receives the updates.
        services.AddHostedService<PollingService>();
        // The debouncer is a singleton. It must not take scoped services such as the tournament
        // service in its constructor.
        services.AddSingleton<ITournamentRefreshDebouncer, TournamentRefreshDebouncer>();
        services.AddScoped<BracketProgression>();
        services.AddSingleton<ITournamentCalculator, TournamentCalculator>();
        services.AddScoped<ITournamentService, TournamentService>();

        // Push: FCM HTTP v1 messages to the address in the Fcm section; resolved per scope (the
        // debouncer takes it from a scope of its own).
        var fcmSettings = configuration.GetSection(FcmSettings.SectionName).Get<FcmSettings>() ?? new();
        services.AddSingleton(fcmSettings);
        // FCM sends go through this named client, and its timeout is
        // FcmSettings.RequestTimeoutSeconds.
        services.AddHttpClient(FcmNotificationService.HttpClientName, client => client.Timeout = TimeSpan.FromSeconds(fcmSettings.RequestTimeoutSeconds));
        services.AddScoped<IFcmNotificationService, FcmNotificationService>();

        // Notifications: Telegram and push, resolved together.
        services.AddScoped<INotificationService, TelegramNotificationService>();
        // When one INotificationService is asked for, the container returns the last one
        // registered, which is PushNotificationService. Only an IEnumerable<INotificationService>
        // yields both, Telegram first.
        services.AddScoped<INotificationService, PushNotificationService>();

        // Timers
        AddTimer<DialogsTimer>(services);
        // Each timer is registered through AddTimer, so it runs as a hosted service and is also
        // listed among the TimersBase singletons.
        AddTimer<DbMaintenanceTimer>(services);
        AddTimer<InactivePlayersTimer>(services);
        AddTimer<TournamentRatingRecoveryTimer>(services);
        AddTimer<TournamentsTimer>(services);
        AddTimer<TournamentMatchTimer>(services);
        AddTimer<TournamentRegistrationTimer>(services);

        // Ratings
        services.AddSingleton<IRatingSystem, EloRatingSystem>();
        // The rating system is a stateless singleton, and the calculator that uses it is scoped
        // with the repositories.
        services.AddScoped<IRatingCalculator, RatingCalculator>();

        // Actions
        services.AddScoped<Dialog>();
        // The actions are scoped, so the services they use are shared within one update and not
        // across updates.
        services.AddScoped<Discarder>();
        services.AddScoped<GameMessageGenerator>();
        services.AddScoped<IPlayerEntityParser, PlayerEntityParser>();
        services.AddScoped<INewGameAction, NewGameAction>();
        services.AddScoped<IConfirmAction, ConfirmAction>();
        services.AddScoped<IDiscardAction, DiscardAction>();
        services.AddScoped<IRevertAction, RevertAction>();
        services.AddScoped<ForceConfirmAction>();
        services.AddScoped<CustomTitle>();
        services.AddScoped<HelpAction>();
        services.AddScoped<ChatSettingsAction>();
        services.AddScoped<IUnclassifiedAction, UnclassifiedAction>();
        // External ratings: tournament import and profile settings.
        services.AddScoped<IImportAction, ImportAction>();
        services.AddScoped<ProfileSettingsAction>();
        // Tournaments in the group: commands and buttons.
        services.AddScoped<ITournamentCreateAction, TournamentCreateAction>();
        services.AddScoped<ITournamentRegisterAction, TournamentRegisterAction>();
        services.AddScoped<ITournamentStartAction, TournamentStartAction>();
        services.AddScoped<ITournamentSubmitAction, TournamentSubmitAction>();
        services.AddScoped<ITournamentConfirmAction, TournamentConfirmAction>();
        services.AddScoped<ITournamentInfoAction, TournamentInfoAction>();
    }

    /// <summary>
    /// A timer runs as a hosted service and is known as a timer, so polling sessions can run it.
    /// </summary>
    private static void AddTimer<TTimer>(IServiceCollection services) where TTimer : TimersBase
    {
        // One instance per timer type. The two registrations below forward to it, so the hosted
        // service that runs and the TimersBase that sessions use are the same object with the same
        // state.
        services.AddSingleton<TTimer>();
        // A factory, not AddSingleton<TimersBase, TTimer>, which would build a second, separate
        // instance.
        services.AddSingleton<TimersBase>(sp => sp.GetRequiredService<TTimer>());
        // The host starts and stops this same instance.
        services.AddHostedService(sp => sp.GetRequiredService<TTimer>());
    }

    /// <summary>
    /// Creates the tables from TTRatingDB when the database has none.
    /// </summary>
    public static async Task CreateDatabaseAsync(IServiceProvider services)
    {
        // The context is resolved from the root provider and disposed at the end of the method by
        // await using.
        await using var context = services.GetRequiredService<TTRatingDB>();
        // EnsureCreatedAsync builds the tables from the model when none exist and leaves an
        // existing schema alone. It does not apply migrations.
        await context.Database.EnsureCreatedAsync();
    }
}
