using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ALDENO.Actions.Abstractions;
using ALDENO.DataProviders.Abstractions;
using ALDENO.ExternalRatings.Abstractions;
using ALDENO.Timers.Core;

namespace ALDENO.Timers;

/// <summary>
/// Check unfinished rttf tournaments
/// </summary>
public class TournamentsTimer(
	IServiceScopeFactory serviceScopeFactory,
	ILogger<TournamentsTimer> logger)
	: TimersBase(serviceScopeFactory, logger)
{
	/// <summary>
	/// Runs every four hours and once at startup.
	/// </summary>
	public override int? IntervalInMinutes => 240;

	public override bool RunOnStart => true;

	internal override async Task InvokeInternalAsync(IServiceProvider serviceProvider, CancellationToken cancellationToken)
	{
		var logger = serviceProvider.GetRequiredService<ILogger<TournamentsTimer>>();
		var externalTournamentRepo = serviceProvider.GetRequiredService<IExternalTournamentRepository>();
		var tournamentProvider = serviceProvider.GetRequiredService<IExternalTournamentProvider>();
		var import = serviceProvider.GetRequiredService<IImportAction>();

		var tournaments = await externalTournamentRepo.GetUnfinishedExternalTournamentsAsync(true, cancellationToken);
		foreach (var dbTournament in tournaments)
		{
			// The stored link must be an absolute URI, or this throws outside the try and ends the
			// whole run.
			var link = new Uri(dbTournament.Link);

			var tournament = default(ExternalRatings.Models.ExternalTournament);
			try
			{
				tournament = await tournamentProvider.LoadAsync(link, cancellationToken);
			}
			catch (Exception ex)
			{
				// A load failure skips only this tournament; only the exception message is logged,
				// not the stack trace.
				logger.LogError("Failed to load tournament {tournament}: {error}", dbTournament, ex.Message);
				continue;
			}

			// Ties the loaded tournament to its stored row before any games are registered.
			tournament.DbId = dbTournament.Id;
			// Games are registered only once the site shows the tournament Completed; a protocol
			// still NotFinished is left for a later run, since registering it would mark the
			// import finished and lose the games played after this run.
			if (tournament.Status == ExternalRatings.Models.TournamentStatus.Completed)
			{
				if (!dbTournament.TelegramIds.HasValue)
				{
					// Without TelegramIds the games cannot be registered, so this is logged as
					// critical and the tournament is skipped.
					logger.LogCritical("Tournament {tournament} has not specified Telegram ids!", dbTournament);
				}
				else
				{
					await import.RegisterTournamentGamesAsync(tournament, dbTournament.TelegramIds.Value, dbTournament.ImportedBy!, cancellationToken);
				}
			}
		}

		// The players' private notices are left running by the import; they end before the scope does.
		if (import is Actions.ActionsBase action)
		{
			await action.WhenDeferredAsync();
		}
	}
}
