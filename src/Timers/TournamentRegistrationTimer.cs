/*
 * Cancels tournaments whose registration expired more than a 12-hour grace period ago. The
 * repository returns the tournaments that expired before the cutoff. Each one is then cancelled
 * through the tournament service, with its organizer's id passed, and the outcome is logged for
 * each tournament.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Tournaments;
using ALDENO.Timers.Core;

namespace ALDENO.Timers;

/// <summary>
/// Auto-cancels tournaments whose registration has expired.
/// Runs hourly.
/// </summary>
public class TournamentRegistrationTimer(
	IServiceScopeFactory serviceScopeFactory,
	ILogger<TournamentRegistrationTimer> logger)
	: TimersBase(serviceScopeFactory, logger)
{
	/// <summary>
	/// Sweep cadence: hourly.
	/// </summary>
	public override int? IntervalInMinutes => 60;

	internal override async Task InvokeInternalAsync(IServiceProvider serviceProvider,
		CancellationToken cancellationToken)
	{
		var log = serviceProvider.GetRequiredService<ILogger<TournamentRegistrationTimer>>();
		var tournamentRepo = serviceProvider.GetRequiredService<ITournamentRepository>();
		var tournamentService = serviceProvider.GetRequiredService<ITournamentService>();
		// The cutoff is read from the injected TimeProvider, so it follows whichever time source
		// is registered.
		var timeProvider = serviceProvider.GetRequiredService<TimeProvider>();

		// Example: at 14:00 UTC the cutoff is 02:00 UTC the same day.
		var cutoff = timeProvider.GetUtcNow().UtcDateTime - GracePeriod;
		var expired = await tournamentRepo.GetExpiredRegistrationTournamentsAsync(cutoff, cancellationToken);

		foreach (var tournament in expired)
		{
			// A failed cancellation is logged and the loop moves on, so one failure does not block
			// the others.
			try
			{
				await tournamentService.CancelTournamentAsync(tournament.Id, tournament.OrganizerId, false, cancellationToken);
				log.LogInformation(
					"Auto-cancelled expired registration tournament {TournamentId} (start date {StartDate})",
					tournament.Id, tournament.StartDate);
			}
			catch (Exception ex)
			{
				log.LogError(ex, "Failed to auto-cancel expired registration tournament {TournamentId}",
					tournament.Id);
			}
		}
	}

	/// <summary>
	/// Grace period before auto-cancel fires.
	/// 12 hours.
	/// </summary>
	private static readonly TimeSpan GracePeriod = TimeSpan.FromHours(12);
}
