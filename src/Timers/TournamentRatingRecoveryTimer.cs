/*
 * Finds tournament games that still have no rating and asks the rating calculator to recover each
 * one in turn. A warning is logged before each recovery, naming the game, its tournament, both
 * hands and the score. The sweep has no interval; it is flagged to run on start and on session
 * start.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ALDENO.DataProviders.Abstractions;
using ALDENO.RatingSystems;
using ALDENO.Timers.Core;

namespace ALDENO.Timers;

public class TournamentRatingRecoveryTimer(
	IServiceScopeFactory serviceScopeFactory,
	ILogger<TournamentRatingRecoveryTimer> logger)
	: TimersBase(serviceScopeFactory, logger)
{
	public override int? IntervalInMinutes => null;

	public override bool RunOnStart => true;

	public override bool RunOnSessionStart => true;

	internal override async Task InvokeInternalAsync(IServiceProvider serviceProvider,
		CancellationToken cancellationToken)
	{
		var logger = serviceProvider.GetRequiredService<ILogger<TournamentRatingRecoveryTimer>>();
		var gameRepository = serviceProvider.GetRequiredService<IGameRepository>();
		var ratingCalculator = serviceProvider.GetRequiredService<IRatingCalculator>();

		// No cancellation token is passed, so the whole list is fetched even if the sweep is being
		// cancelled.
		var games = await gameRepository.GetTournamentGamesWithoutRatingAsync();
		foreach (var game in games)
		{
			logger.LogWarning(
				"Recovering tournament game rating: game {GameId} (tournament {TournamentId}), {Hand1Id} vs {Hand2Id}, score {Score1}:{Score2}",
				game.Id, game.TournamentId, game.PlayerHand1Id, game.PlayerHand2Id, game.Score1, game.Score2);
			// There is no per-game catch, so an exception here ends the sweep for all remaining
			// games.
			await ratingCalculator.RecoverTournamentGameRatingAsync(game);
		}
	}
}
