using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.PushNotifications;
using ALDENO.Timers.Core;
using ALDENO.Types;

namespace ALDENO.Timers;

/// <summary>
/// Calls matches to free tables and sends organizer alerts for active one-day tournaments; other
/// formats are skipped.
/// </summary>
public class TournamentMatchTimer(IServiceScopeFactory serviceScopeFactory, ILogger<TournamentMatchTimer> logger)
	: TimersBase(serviceScopeFactory, logger)
{
	public override int? IntervalInMinutes => 1;

	internal override async Task InvokeInternalAsync(IServiceProvider serviceProvider,
		CancellationToken cancellationToken)
	{
		var log = serviceProvider.GetRequiredService<ILogger<TournamentMatchTimer>>();
		var tournamentRepo = serviceProvider.GetRequiredService<ITournamentRepository>();
		var pushService = serviceProvider.GetRequiredService<IFcmNotificationService>();
		var refreshDebouncer = serviceProvider.GetRequiredService<ITournamentRefreshDebouncer>();

		var activeTournaments = await tournamentRepo.GetActiveTournamentsAsync(cancellationToken);

		foreach (var tournament in activeTournaments)
		{
			if (!tournament.IsOneDayFormat)
				continue;

			// A failure in one tournament is logged and does not stop the rest of the sweep.
			try
			{
				// No-show alerts run before auto-call, so a timed-out match still counts as Called
				// and keeps its table busy during this pass.
				await ProcessNoShowAlertsAsync(tournament, tournamentRepo, pushService, log, cancellationToken);
				await ProcessAutoCallAsync(tournament, tournamentRepo, pushService, refreshDebouncer, log, cancellationToken);
				await ProcessAllCompleteNotificationAsync(tournament, tournamentRepo, pushService, log, cancellationToken);
			}
			catch (Exception ex)
			{
				log.LogError(ex, "Error processing tournament {TournamentId}", tournament.Id);
			}
		}
	}

	private static async Task ProcessNoShowAlertsAsync(TournamentModel tournament, ITournamentRepository repo,
		IFcmNotificationService push, ILogger log, CancellationToken ct)
	{
		var now = DateTime.UtcNow;

		// Find matches where called and timeout exceeded, and not yet second attempt
		var noShowMatches = tournament.Matches
			.Where(m => m is { Status: TournamentMatchStatus.Called, CalledAt: not null }
			            && (now - m.CalledAt.Value).TotalMinutes >= tournament.NoShowTimeoutMinutes
			            && m.CallAttempts < 2)
			.ToList();

		foreach (var match in noShowMatches)
		{
			// The sweep loads the matches without their players; the alert names them.
			var loadedMatch = await repo.GetMatchAsync(match.Id, ct) ?? match;
			var participant1Name = loadedMatch.Participant1?.Player?.GetDisplayName() ?? match.Participant1Id.ToString();
			var message = $"Стол {match.TableNumber}: {participant1Name} vs {loadedMatch.Participant2?.Player?.GetDisplayName() ?? match.Participant2Id.ToString()}";

			log.LogWarning("No-show timeout for match {MatchId} in tournament {TournamentId}", match.Id, tournament.Id);

			// Notify organizer about no-show
			await push.SendNoShowAlertAsync(tournament.OrganizerId, tournament.Id, tournament.Name, message, ct);

			// Increment call attempts
			match.CallAttempts++;
			// The attempt is counted only after the push is sent; if sending throws, the same
			// match is picked up again on the next run.
			await repo.UpdateMatchAsync(match, ct);
		}
	}

	private static async Task ProcessAutoCallAsync(TournamentModel tournament, ITournamentRepository repo,
		IFcmNotificationService push, ITournamentRefreshDebouncer refreshDebouncer, ILogger log, CancellationToken ct)
	{
		if (!tournament.AutoCallEnabled || tournament.TablesCount is null or 0)
			return;

		var anyMatchCalled = false;

		// Tables are numbered from 1 to TablesCount; a null or zero count disables auto-call
		// entirely.
		for (var table = 1; table <= tournament.TablesCount.Value; table++)
		{
			// Check if table is free (not called/active)
			var tableBusy = tournament.Matches.Any(m =>
				m.TableNumber == table &&
				m.Status is TournamentMatchStatus.Called or TournamentMatchStatus.Active or TournamentMatchStatus.InProgress);

			if (tableBusy)
				continue;

			// Get next match to call
			var next = await repo.GetNextMatchToCallAsync(tournament.Id, ct);
			if (next is null)
			{
				// Check if all tables are free and no more matches — notify organizer
				var anyPending = tournament.Matches.Any(m =>
					m.Status is TournamentMatchStatus.Pending or TournamentMatchStatus.Called
						or TournamentMatchStatus.Active or TournamentMatchStatus.InProgress);

				// With no match left and none pending or running, the alert fires for every free
				// table, once per table, until the all-completed notice records that it was sent.
				if (!anyPending && tournament.AllCompletedNotifiedAt is null)
				{
					await push.SendTableFreeAlertAsync(tournament.OrganizerId, tournament.Id, tournament.Name, table, ct);
				}

				continue;
			}

			log.LogInformation("Auto-calling match {MatchId} to table {Table} in tournament {TournamentId}",
				next.Id, table, tournament.Id);

			// The cast to byte limits table numbers to 255.
			next.TableNumber = (byte)table;
			next.CalledAt = DateTime.UtcNow;
			next.Status = TournamentMatchStatus.Called;
			next.CallAttempts++;
			await repo.UpdateMatchAsync(next, ct);

			// Update in-memory collection so subsequent iterations see current state
			var cached = tournament.Matches.FirstOrDefault(m => m.Id == next.Id);
			if (cached is not null)
			{
				cached.TableNumber = next.TableNumber;
				cached.Status = next.Status;
			}

			// Each participant is notified with the opponent's name and hand flag, so the
			// Participant2 values go to Participant1 and the reverse.
			var opponentNameP1 = next.Participant2?.Player?.GetDisplayName() ?? string.Empty;
			var opponentNameP2 = next.Participant1?.Player?.GetDisplayName() ?? string.Empty;
			var p2Weak = next.Participant2?.HandType == HandType.Weak;
			var p1Weak = next.Participant1?.HandType == HandType.Weak;

			if (next.Participant1 is not null)
			{
				await push.SendMatchCallNotificationAsync(
					next.Participant1.PlayerId,
					tournament.Id,
					next.Id,
					tournament.Name,
					table,
					opponentNameP1,
					p2Weak,
					ct);
			}

			if (next.Participant2 is not null)
			{
				await push.SendMatchCallNotificationAsync(
					next.Participant2.PlayerId,
					tournament.Id,
					next.Id,
					tournament.Name,
					table,
					opponentNameP2,
					p1Weak,
					ct);
			}

			anyMatchCalled = true;
		}

		// A single refresh signal is sent per tournament, however many tables were filled in this
		// pass.
		if (anyMatchCalled)
		{
			// Match-call state affects every participant and the organizer.
			var playerIds = (await repo.GetActiveParticipantsAsync(tournament.Id, ct))
				.Select(p => p.PlayerId)
				.Append(tournament.OrganizerId)
				.ToList();
			refreshDebouncer.Signal(tournament.Id, playerIds, TournamentChange.MatchCall);
		}
	}

	private static async Task ProcessAllCompleteNotificationAsync(TournamentModel tournament,
		ITournamentRepository repo, IFcmNotificationService push, ILogger log, CancellationToken ct)
	{
		// Already notified
		if (tournament.AllCompletedNotifiedAt is not null)
			return;

		// Check if all matches are done (completed, walkover, or cancelled)
		var allDone = tournament.Matches.All(m =>
			m.Status is TournamentMatchStatus.Completed or TournamentMatchStatus.Walkover or TournamentMatchStatus.Cancelled);

		if (!allDone)
			return;

		log.LogInformation("All matches completed in tournament {TournamentId}, notifying organizer", tournament.Id);

		// The send is awaited only after the timestamp is saved, so a failure cannot stop it from
		// being saved; such a failure is logged by the sweep.
		var alert = push.SendNoShowAlertAsync(
			tournament.OrganizerId,
			tournament.Id,
			tournament.Name,
			"Все матчи завершены. Проверьте результаты и нажмите «Завершить турнир».",
			ct);

		tournament.AllCompletedNotifiedAt = DateTime.UtcNow;
		await repo.UpdateTournamentAsync(tournament, ct);
		await alert;
	}
}
