/*
 * Stores and queries games played between two player hands through Entity Framework Core. Each
 * public method opens its own context from the base class and disposes it before returning. A game
 * is registered unconfirmed, or half confirmed for tournaments, and is then confirmed by either
 * side. When ratings are supplied, both hands get their rating deltas, their game counts go up and
 * qualification points are awarded; reverting subtracts the same amounts and marks the game
 * discarded. Qualification rules depend on earlier head-to-head games within QualificationTimeout,
 * and awarding and removing points read that history through the same queries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;
using ALDENO.Configuration;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Extensions;
using ALDENO.Pagination;
using ALDENO.Types;

namespace ALDENO.DataProviders;

/// <summary>
/// The primary-constructor parameters are captured for the whole class. aldenoConfiguration
/// supplies ConfirmTimeout, QualificationTimeout and DailyScoreLimit, and _now() from the base
/// class stamps submit and confirm dates and anchors every time window below.
/// </summary>
internal class GameRepository(ILoggerFactory loggerFactory, string connectionString, AldenoConfiguration aldenoConfiguration, TimeProvider timeProvider) :
SqlServicesBase(loggerFactory, connectionString, timeProvider),
IGameRepository
{
    /// <summary>
    /// Used only by CanIncreaseRating400Async for debug traces.
    /// </summary>
    private readonly ILogger<GameRepository> _logger = loggerFactory.CreateLogger<GameRepository>();

    /// <summary>Load all of the games matching the confirmation ids.</summary>
    public async Task<List<GameModel>> GetAllGamesAsync(TelegramIds confirmationIds)
    {
        // Results are untracked and sorted by submit date, then Id, so games with equal timestamps
        // keep a stable order.
        await using var context = GetContext();
        return await context.Games
            .With(confirmationIds)
            .Include(g => g.PlayerHand1)
            .Include(g => g.PlayerHand2)
            .AsNoTracking()
            .OrderBy(g => g.SubmitDate)
            .ThenBy(g => g.Id)
            .ToListAsync();
    }

    /// <summary>Register a new game in the database.</summary>
    /// <returns>Registered game</returns>
    public async Task<GameModel> RegisterNewUnconfirmedGameAsync(PlayerHand player1, PlayerHand player2, decimal score1, decimal score2, bool isConfirmed1, bool isConfirmed2, TelegramIds? confirmationIds, int? player1MessageId = default, int? player2MessageId = default)
    {
        // Throws only when chat ids are given without a MessageId and at least one per-player
        // message id is also missing. Chat ids without a MessageId are accepted when both
        // player1MessageId and player2MessageId are set, and a null confirmationIds never throws
        // here.
        if (
            (confirmationIds != null && confirmationIds?.MessageId == null) &&
            (player1MessageId == null || player2MessageId == null)
        )
        {
            throw new ArgumentNullException(nameof(confirmationIds), "Chat based registrations should have valid MessageId property.");
        }

        // One context serves the player and hand lookups and the final insert, so rows found here
        // are tracked and their changes are saved along with the game.
        await using var context = GetContext();

        // Reuses the player matched by GetPlayerFilterExpression, or builds a new unsaved
        // PlayerModel from the PlayerHand data. A new player is not added explicitly; it is
        // inserted later because the game references it through its hand.
        var user1 = await context.Players
            .FirstOrDefaultAsync(GetPlayerFilterExpression(player1))
            ?? new PlayerModel
            {
                TelegramUserId = player1.TelegramUserId,
                TelegramUsername = player1.TelegramUsername,
                Name = player1.Name,
                TelegramLanguageCode = player1.LanguageCode,
            };

        // Reuses the player's existing hand of the requested type, otherwise builds a new hand
        // linked to the player object so that both are inserted together with the game.
        var hand1 = await context.Hands.FirstOrDefaultAsync(h => h.PlayerId == user1.Id && h.HandType == player1.HandType) ?? new()
        {
            Player = user1,
            HandType = player1.HandType,
        };

        var user2 = await context.Players
            .FirstOrDefaultAsync(GetPlayerFilterExpression(player2))
            ?? new PlayerModel
            {
                TelegramUserId = player2.TelegramUserId,
                TelegramUsername = player2.TelegramUsername,
                Name = player2.Name,
                TelegramLanguageCode = player2.LanguageCode,
            };

        var hand2 = await context.Hands.FirstOrDefaultAsync(h => h.PlayerId == user2.Id && h.HandType == player2.HandType) ?? new()
        {
            Player = user2,
            HandType = player2.HandType,
        };

        // Without confirmation ids the game has no chat, and the players' LastGameLocation stays
        // unchanged.
        ChatModel? chat = null;
        if (confirmationIds != null)
        {
            chat = await GetChatByTelegramChatIdAsync(context, confirmationIds.Value.ChatId);
            // The chat's location is copied to both players as their most recent playing place;
            // for existing players this becomes an update in the same SaveChanges.
            user1.LastGameLocation = chat.Location;
            user2.LastGameLocation = chat.Location;
        }

        // For a registration outside a chat, TelegramMessageId and TelegramTopicId stay null and
        // the per-player message ids identify the game instead, as GetGameAsync(TelegramIds)
        // expects.
        GameModel game = new()
        {
            Chat = chat,
            TelegramMessageId = confirmationIds?.MessageId,
            TelegramTopicId = confirmationIds?.TopicId,
            PlayerHand1 = hand1,
            PlayerHand2 = hand2,
            Score1 = score1,
            Score2 = score2,
            SubmitDate = _now(),
            IsConfirmed1 = isConfirmed1,
            IsConfirmed2 = isConfirmed2,
            Player1MessageId = player1MessageId,
            Player2MessageId = player2MessageId
        };

        // A game registered as already confirmed gets the same reset of the inactivity flags that
        // MarkConfirmation does when the final confirmation arrives.
        if (game.IsConfirmed())
        {
            game.PlayerHand1.IsInactiveNotificationSent = false;
            game.PlayerHand2.IsInactiveNotificationSent = false;
        }

        // AddAsync tracks the game and every new player or hand reachable from it, so the single
        // SaveChangesAsync inserts them all and assigns their keys.
        await context.Games.AddAsync(game);
        await context.SaveChangesAsync();

        return game;
    }

    /// <summary>
    /// Overload for hands that already exist: the game references them only by key, so the passed
    /// hand objects are neither inserted nor updated.
    /// </summary>
    public async Task<GameModel> RegisterNewUnconfirmedGameAsync(HandModel hand1, HandModel hand2, decimal score1, decimal score2, bool isConfirmed1, bool isConfirmed2, TelegramIds? confirmationIds = null, int? player1MessageId = null, int? player2MessageId = null)
    {
        await using var context = GetContext();

        ChatModel? chat = null;
        if (confirmationIds != null)
        {
            // Players are loaded by key into this context only when there is a chat, so that their
            // LastGameLocation change is tracked and saved.
            chat = await GetChatByTelegramChatIdAsync(context, confirmationIds.Value.ChatId);

            var player1 = await context.Players.FindAsync(hand1.PlayerId);
            player1!.LastGameLocation = chat.Location;
            // Assigns the tracked player to the caller's hand object so the returned game carries
            // the refreshed player.
            hand1.Player = player1;

            var player2 = await context.Players.FindAsync(hand2.PlayerId);
            player2!.LastGameLocation = chat.Location;
            hand2.Player = player2;
        }

        GameModel game = new()
        {
            Chat = chat,
            TelegramMessageId = confirmationIds?.MessageId,
            TelegramTopicId = confirmationIds?.TopicId,
            PlayerHand1Id = hand1.Id,
            PlayerHand2Id = hand2.Id,
            Score1 = score1,
            Score2 = score2,
            SubmitDate = _now(),
            IsConfirmed1 = isConfirmed1,
            IsConfirmed2 = isConfirmed2,
            Player1MessageId = player1MessageId,
            Player2MessageId = player2MessageId
        };

        await context.Games.AddAsync(game);
        await context.SaveChangesAsync();

        // Navigations are set only after saving, while the context is about to be disposed, so
        // they serve the caller and are never written.
        game.PlayerHand1 = hand1;
        game.PlayerHand2 = hand2;

        return game;
    }

    /// <summary>
    /// Passes only the external tournament id, leaving the internal tournament id null.
    /// </summary>
    public Task<GameModel> RegisterExternalTournamentGameAsync(HandModel hand1, HandModel hand2, decimal score1, decimal score2, TelegramIds confirmationIds, int externalTournamentId) 
        => RegisterTournamentGameCoreAsync(hand1, hand2, score1, score2, confirmationIds, externalTournamentId, null);

    /// <summary>
    /// Passes only the internal tournament id, leaving the external tournament id null.
    /// </summary>
    public Task<GameModel> RegisterTournamentGameAsync(HandModel hand1, HandModel hand2, decimal score1, decimal score2, TelegramIds confirmationIds, int tournamentId) 
        => RegisterTournamentGameCoreAsync(hand1, hand2, score1, score2, confirmationIds, null, tournamentId);

    private async Task<GameModel> RegisterTournamentGameCoreAsync(HandModel hand1, HandModel hand2, decimal score1, decimal score2, TelegramIds confirmationIds, int? externalTournamentId, int? tournamentId)
    {
        await using var context = GetContext();
        // The time is taken once so that the game and everything derived from it share the same
        // submit date.
        var submitDate = _now();

        ChatModel? chat = null;
        // A ChatId of 0 means there is no chat: the game gets no chat and the players' locations
        // are left as they are.
        if (confirmationIds.ChatId != 0)
        {
            chat = await GetChatByTelegramChatIdAsync(context, confirmationIds.ChatId);
        }

        // Attaching puts the passed players under tracking as existing rows, so the location
        // assignments below are saved as updates and not as inserts.
        context.Players.AttachRange(hand1.Player, hand2.Player);

        if (chat != null)
        {
            hand1.Player.LastGameLocation = chat.Location;
            hand2.Player.LastGameLocation = chat.Location;
        }

        // Tournament games start confirmed by side 1 only; GetTournamentGamesWithoutRatingAsync
        // looks for this exact state, and ConfirmTournamentGameAndUpdateRatingAsync completes it
        // without any expiry check.
        var game = new GameModel
        {
            Chat = chat,
            TelegramMessageId = confirmationIds.MessageId,
            TelegramTopicId = confirmationIds.TopicId,
            PlayerHand1Id = hand1.Id,
            PlayerHand2Id = hand2.Id,
            Score1 = score1,
            Score2 = score2,
            SubmitDate = submitDate,
            IsConfirmed1 = true,
            IsConfirmed2 = false,
            ExternalTournamentId = externalTournamentId,
            TournamentId = tournamentId
        };

        // Both inactivity flags are reset at registration here, without waiting for the second
        // confirmation.
        hand1.IsInactiveNotificationSent = false;
        hand2.IsInactiveNotificationSent = false;
        await context.Games.AddAsync(game);
        await context.SaveChangesAsync();

        game.PlayerHand1 = hand1;
        game.PlayerHand2 = hand2;

        return game;
    }

    /// <summary>A player confirms a game, and both players have now confirmed, so update the rating and the player play count.</summary>
    public async Task<GameModel> ConfirmAndUpdateRatingAsync(int gameId, int playerId, int rating1, int rating2, int ratingDelta1, int ratingDelta2, bool isQualifyingMultiplierApplied)
    {
        // Confirms one side of the game and applies the ratings computed by the caller in one
        // serializable transaction. The transaction is committed only after SaveChangesAsync, so
        // any exception leaves it to roll back on disposal.
        await using var context = GetContext();
        // Serializable isolation keeps the state checks below and the writes in one atomic unit,
        // so two concurrent confirmations of the same game cannot both pass the checks.
        await using var transaction = await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

        GameModel game = await context.Games
            .Include(g => g.PlayerHand1)
            .Include(g => g.PlayerHand2)
            .FirstOrDefaultAsync(g => g.Id == gameId)
            ?? throw new GameNotFoundException(gameId);

        // The guard checks run outside the try block, so their specific exceptions reach the
        // caller unwrapped; only failures from the marking step onward become
        // GameConfirmationException.
        if (game.IsDiscarded())
        {
            throw new GameDiscardedException(game);
        }

        if (game.IsConfirmed())
        {
            throw new GameAlreadyConfirmedException(game);
        }

        // Expiry is measured from SubmitDate. For example, with a 24-hour ConfirmTimeout, a game
        // submitted 24 hours and 1 second ago is rejected, while one submitted exactly 24 hours
        // ago still passes.
        if (_now() - game.SubmitDate > aldenoConfiguration.ConfirmTimeout)
        {
            throw new GameExpiredException(game);
        }

        ValidateConfirmer(playerId, game);

        try
        {
            // Must run before the rating update, because marking sets ConfirmDate on the final
            // confirmation and the qualification window in UpdateGameRatingAsync ends at that
            // date.
            MarkConfirmation(playerId, game);

            await UpdateGameRatingAsync(rating1, rating2, ratingDelta1, ratingDelta2, game, context);
            // The flag is only ever set here, never cleared, so a false argument leaves any
            // earlier value in place.
            if (isQualifyingMultiplierApplied)
            {
                game.IsQualifyingMultiplierApplied = true;
            }
            await context.SaveChangesAsync();
            await transaction.CommitAsync();

            return game;
        }
        catch (Exception ex)
        {
            throw new GameConfirmationException($"Game {game} confirmation failed", ex);
        }
    }

    /// <summary>Confirm a tournament game and apply rating delta.</summary>
    /// <remarks>Tournament games bypass normal expiration logic.</remarks>
    public async Task<GameModel> ConfirmTournamentGameAndUpdateRatingAsync(int gameId, int playerId, int rating1, int rating2, int ratingDelta1, int ratingDelta2, bool isQualifyingMultiplierApplied)
    {
        // Same flow as ConfirmAndUpdateRatingAsync but without the ConfirmTimeout check, so
        // tournament games can be confirmed at any time after they are submitted.
        await using var context = GetContext();
        await using var transaction = await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

        GameModel game = await context.Games
            .Include(g => g.PlayerHand1)
            .Include(g => g.PlayerHand2)
            .FirstOrDefaultAsync(g => g.Id == gameId)
            ?? throw new GameNotFoundException(gameId);

        if (game.IsDiscarded())
        {
            throw new GameDiscardedException(game);
        }

        if (game.IsConfirmed())
        {
            throw new GameAlreadyConfirmedException(game);
        }

        ValidateConfirmer(playerId, game);

        try
        {
            MarkConfirmation(playerId, game);

            await UpdateGameRatingAsync(rating1, rating2, ratingDelta1, ratingDelta2, game, context);
            if (isQualifyingMultiplierApplied)
            {
                game.IsQualifyingMultiplierApplied = true;
            }
            await context.SaveChangesAsync();
            await transaction.CommitAsync();

            return game;
        }
        catch (Exception ex)
        {
            throw new GameConfirmationException($"Tournament game {game} confirmation failed", ex);
        }
    }

    /// <summary>
    /// Finds tournament games still in the half-confirmed registration state that have not been
    /// discarded and whose start ratings are still 0; UpdateGameRatingAsync writes those ratings,
    /// so these are games that have not been rated yet.
    /// </summary>
    public async Task<List<GameModel>> GetTournamentGamesWithoutRatingAsync()
    {
        await using var context = GetContext();
        return await context.Games
            .Include(g => g.PlayerHand1)
            .Include(g => g.PlayerHand2)
            .Where(g => g.TournamentId != null && g.IsConfirmed1 && !g.IsConfirmed2 && g.DiscardedById == null && g.StartRatingPlayer1 == 0 && g.StartRatingPlayer2 == 0)
            .ToListAsync();
    }

    /// <summary>
    /// Returns every non-discarded game of the tournament in any confirmation state, with both
    /// players loaded.
    /// </summary>
    public async Task<List<GameModel>> GetTournamentGamesAsync(int tournamentId)
    {
        await using var context = GetContext();
        return await context.Games
            .Include(g => g.PlayerHand1)
                .ThenInclude(h => h.Player)
            .Include(g => g.PlayerHand2)
                .ThenInclude(h => h.Player)
            .Where(g => g.TournamentId == tournamentId && g.DiscardedById == null)
            .ToListAsync();
    }

    /// <summary>
    /// Same checks as the rating confirmation, including expiry, but only the confirmation flags,
    /// the confirm date and the inactivity flags change; ratings and qualification points are
    /// untouched.
    /// </summary>
    public async Task<GameModel> ConfirmGameAsync(int gameId, int playerId)
    {
        await using var context = GetContext();
        await using var transaction = await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

        GameModel game = await context.Games
            .Include(g => g.PlayerHand1)
                .ThenInclude(h => h.Player)
            .Include(g => g.PlayerHand2)
                .ThenInclude(h => h.Player)
            .FirstOrDefaultAsync(g => g.Id == gameId)
            ?? throw new GameNotFoundException(gameId);

        if (game.IsDiscarded())
        {
            throw new GameDiscardedException(game);
        }

        if (game.IsConfirmed())
        {
            throw new GameAlreadyConfirmedException(game);
        }

        if (_now() - game.SubmitDate > aldenoConfiguration.ConfirmTimeout)
        {
            throw new GameExpiredException(game);
        }

        ValidateConfirmer(playerId, game);

        try
        {
            MarkConfirmation(playerId, game);
            await context.SaveChangesAsync();
            await transaction.CommitAsync();

            return game;
        }
        catch (Exception ex)
        {
            throw new GameConfirmationException($"Game {game} confirmation failed", ex);
        }
    }

    /// <summary>
    /// Rejects a player who owns neither hand of the game with an ArgumentException.
    /// </summary>
    private static void ValidateConfirmer(int playerId, GameModel game)
    {
        if (game.PlayerHand1.PlayerId != playerId && game.PlayerHand2.PlayerId != playerId)
        {
            throw new ArgumentException($"Unknown confirmer for game {game.Id}: {playerId}.", nameof(playerId));
        }
    }

    private void MarkConfirmation(int playerId, GameModel game)
    {
        ValidateConfirmer(playerId, game);

        // Side 2 is checked first, so if one player owns both hands, only IsConfirmed2 is set by
        // that call.
        if (game.PlayerHand2.PlayerId == playerId)
        {
            game.IsConfirmed2 = true;
        }
        else
        {
            game.IsConfirmed1 = true;
        }

        // When this confirmation completes the game, ConfirmDate is stamped and both hands become
        // eligible for inactivity notifications again.
        if (game.IsConfirmed())
        {
            game.ConfirmDate = _now();

            game.PlayerHand1.IsInactiveNotificationSent = false;
            game.PlayerHand2.IsInactiveNotificationSent = false;
        }
    }

    /// <summary>
    /// Marks a game that is not fully confirmed as discarded by playerId. The result is null when
    /// no such game exists, including a fully confirmed game, and also on any exception.
    /// </summary>
    public async Task<GameModel> DiscardGameAsync(int gameId, int playerId)
    {
        await using var context = GetContext();
        await using var transaction = await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

        try
        {
            GameModel? game = await context.Games
                .Include(g => g.PlayerHand1)
                .Include(g => g.PlayerHand2)
                .Where(g => !g.IsConfirmed1 || !g.IsConfirmed2)
                .FirstOrDefaultAsync(g => g.Id == gameId);

            if (game == null)
            {
                return null;
            }

            game.DiscardedById = playerId;
            await context.SaveChangesAsync();
            await transaction.CommitAsync();

            return game;
        }
        catch
        {
            // do nothing since this action is optional
        }

        return null;
    }

    /// <summary>
    /// Reverts every non-discarded game that matches the ids, whatever its confirmation state, and
    /// saves all the changes with one SaveChangesAsync.
    /// </summary>
    public async Task<List<GameModel>> RevertGamesAsync(TelegramIds confirmationIds, int playerId)
    {
        await using var context = GetContext();

        var games = await context.Games
            .With(confirmationIds)
            .Include(g => g.PlayerHand1)
            .Include(g => g.PlayerHand2)
            .Where(g => g.DiscardedById == null)
            .ToListAsync();

        foreach (var game in games)
        {
            // All games share one context, and nothing is written until the loop ends, so the
            // history queries inside each revert still see every game in its confirmed database
            // state.
            await RevertGameAsync(context, game, playerId);
        }

        await context.SaveChangesAsync();
        return games;
    }

    /// <summary>
    /// Returns null when the game does not exist or has already been discarded.
    /// </summary>
    public async Task<GameModel> RevertGameAsync(int gameId, int playerId)
    {
        await using var context = GetContext();

        GameModel? game = await context.Games
            .Include(g => g.PlayerHand1)
            .Include(g => g.PlayerHand2)
            .Where(g => g.DiscardedById == null)
            .FirstOrDefaultAsync(g => g.Id == gameId);
        if (game == null)
        {
            return null;
        }

        await RevertGameAsync(context, game, playerId);

        await context.SaveChangesAsync();
        return game;
    }

    /// <summary>
    /// Only a confirmed game has ratings and points to take back: the stored deltas are subtracted,
    /// the game counts are decremented and the qualification points are removed using the same
    /// window end that was used to award them. Every reverted game, confirmed or not, ends up
    /// unconfirmed and discarded by playerId.
    /// </summary>
    private async Task RevertGameAsync(TTRatingDB context, GameModel game, int playerId)
    {
        if (game.IsConfirmed())
        {
            game.PlayerHand1.Rating -= game.RatingDelta1;
            game.PlayerHand2.Rating -= game.RatingDelta2;
            game.PlayerHand1.Games--;
            game.PlayerHand2.Games--;
            // ConfirmDate normally exists for a confirmed game; the current time is only a
            // fallback for the window end.
            var untilDate = game.ConfirmDate ?? _now();
            await DecreaseQualificationPointsAsync(context, game, untilDate);
        }

        // These in-memory changes reach the database only when the caller saves, which is why the
        // qualification-point queries above still count this game as confirmed.
        game.ConfirmDate = default;
        game.IsConfirmed1 = false;
        game.IsConfirmed2 = false;
        game.DiscardedById = playerId;
    }

    /// <summary>
    /// The winner is chosen exactly as in IncreaseQualificationPointsAsync: hand 1 only on a
    /// strictly higher score, otherwise hand 2, including on draws, so the roles match when points
    /// are removed.
    /// </summary>
    private async Task DecreaseQualificationPointsAsync(TTRatingDB context, GameModel game, DateTime untilDate)
    {
        if (game.Score1 > game.Score2)
        {
            await DecreaseQualificationPointsAsync(context, game.PlayerHand1, game.PlayerHand2, game.Score1, game.Score2, untilDate);
        }
        else
        {
            await DecreaseQualificationPointsAsync(context, game.PlayerHand2, game.PlayerHand1, game.Score2, game.Score1, untilDate);
        }
    }

    private async Task DecreaseQualificationPointsAsync(TTRatingDB context, HandModel winner, HandModel loser, decimal score1, decimal score2, DateTime untilDate)
    {
        // decrease points only if there wasn't zero win pastNonZero games
        var pastNonZero = await GetPastNotZeroWinsCountAsync(context, winner.Id, loser.Id, untilDate - aldenoConfiguration.QualificationTimeout, untilDate);
        // The game being reverted is still confirmed in the database and is not excluded from the
        // count. A non-zero-score win therefore counts itself once, and points were granted only
        // when the count is at most 1. A zero-score win or a draw does not match the non-zero win
        // filter, so the limit stays 0. This mirrors the limit of 0 used when points are added,
        // where the game is excluded.
        var minPastNonZero = score2 > 0 && score1 != score2 ? 1 : 0;
        if (pastNonZero <= minPastNonZero)
        {
            // apply zero score win logic only if was first zero loss
            if (score2 > 0 || HasAnyPastLoss(context, winner.Id, loser.Id, untilDate))
            {
                if (score1 != score2)
                {
                    winner.QualificationPoints -= GetWinnerQualificationPoints(loser, score1, score2);
                    loser.QualificationPoints -= GetLoserQualificationPoints(winner, score1, score2);
                }
                else
                {
                    winner.QualificationPoints -= GetEqualsQualificationPoints(loser, score1, score2);
                    loser.QualificationPoints -= GetEqualsQualificationPoints(winner, score1, score2);
                }
            }
        }
    }

    /// <summary>
    /// Matches either a chat message (chat id, topic and message id) or a private message, where
    /// ChatId is a player's Telegram user id paired with that player's own message id. Players are
    /// referenced only in the filter and are not loaded into the result.
    /// </summary>
    public async Task<GameModel?> GetGameAsync(TelegramIds confirmationIds)
    {
        await using var context = GetContext();
        return await context.Games.Include(g => g.PlayerHand1)
            .Include(g => g.PlayerHand2)
            .AsNoTracking()
            .FirstOrDefaultAsync(g =>
                (g.Chat != null && g.Chat.TelegramChatId == confirmationIds.ChatId && g.TelegramTopicId == confirmationIds.TopicId && g.TelegramMessageId == confirmationIds.MessageId) ||
                (g.PlayerHand1.Player.TelegramUserId == confirmationIds.ChatId && g.Player1MessageId == confirmationIds.MessageId) ||
                (g.PlayerHand2.Player.TelegramUserId == confirmationIds.ChatId && g.Player2MessageId == confirmationIds.MessageId));
    }

    /// <summary>
    /// Untracked lookup by key with both hands loaded; null when absent.
    /// </summary>
    public async Task<GameModel?> GetGameAsync(int gameId)
    {
        await using var context = GetContext();
        return await context.Games.Include(g => g.PlayerHand1)
            .Include(g => g.PlayerHand2)
            .AsNoTracking()
            .FirstOrDefaultAsync(g => g.Id == gameId);
    }

    /// <summary>
    /// Returns one page of the hand's fully confirmed games, newest confirmation first, together
    /// with an import record dated within the time span the page covers, and writes the unpaged
    /// count into pageInfo.TotalItems.
    /// </summary>
    public async Task<(List<GameModel>, ImportModel)> GetLatestGamesAsync(int handId, PageInfo pageInfo, bool includeImages = true, CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();

        var gamesFilter = context.Games.AsNoTracking()
            .Where(g => (g.PlayerHand1Id == handId || g.PlayerHand2Id == handId) && g.IsConfirmed1 && g.IsConfirmed2)
            .OrderByDescending(g => g.ConfirmDate)
            .ThenByDescending(g => g.Id);

        // The total is counted before paging and before includes, so it covers every matching
        // game.
        var total = await gamesFilter.CountAsync(cancellationToken);

        var gamesQuery = gamesFilter.AsQueryable();

        if (includeImages)
        {
            // Including the Images path also loads the hand and player along it, so both branches
            // return games with their players loaded.
            gamesQuery = gamesQuery.Include(g => g.PlayerHand1.Player.Images)
                .Include(g => g.PlayerHand2.Player.Images);
        }
        else
        {
            gamesQuery = gamesQuery.Include(g => g.PlayerHand1.Player)
                .Include(g => g.PlayerHand2.Player);
        }

        var games = await gamesQuery
            .Skip(pageInfo.StartIndex)
            .Take(pageInfo.PageSize)
            .ToListAsync(cancellationToken);

        // Reuses the unpaged, sorted filter so that the import window lines up with exactly the
        // games on this page.
        var import = await GetImportAsync(context, gamesFilter, pageInfo, handId, cancellationToken);

        pageInfo.TotalItems = total;
        return (games, import);
    }

    /// <summary>
    /// Finds an import whose Date lies after the confirmation of the oldest game on the page and no
    /// later than the confirmation of the game just before the page. For example, with StartIndex
    /// 20 and PageSize 10 the range is (ConfirmDate of item 29, ConfirmDate of item 19]. If the
    /// page is not full, item 29 is missing and the start falls back to DateTime.MinValue; the
    /// first page has no upper bound.
    /// </summary>
    private static async Task<ImportModel?> GetImportAsync(TTRatingDB context, IQueryable<GameModel> gamesFilter, PageInfo pageInfo, int handId, CancellationToken cancellationToken = default)
    {
        var lastGameOnPage = await gamesFilter.Skip(pageInfo.StartIndex + pageInfo.PageSize - 1).FirstOrDefaultAsync(cancellationToken);
        DateTime start = lastGameOnPage?.ConfirmDate ?? DateTime.MinValue;
        DateTime end;
        if (pageInfo.StartIndex == 0)
        {
            end = DateTime.MaxValue;
        }
        else
        {
            var gameBeforePage = await gamesFilter.Skip(pageInfo.StartIndex - 1).FirstOrDefaultAsync(cancellationToken);
            end = gameBeforePage?.ConfirmDate ?? DateTime.MaxValue;
        }

        // Returns any one match, since no order is applied, or null when none falls in the range.
        return await context.Imports.AsNoTracking().FirstOrDefaultAsync(i => i.HandId == handId && start < i.Date && i.Date <= end, cancellationToken);
    }

    /// <summary>
    /// Head-to-head history of two hands, newest first, limited to confirmed, non-discarded games
    /// confirmed no later than untilDate and capped at limit games.
    /// </summary>
    public async Task<List<GameModel>> GetGamesForBothAsync(int hand1Id, int hand2Id, DateTime untilDate, int limit = 100)
    {
        await using var context = GetContext();

        var query = QueryAllGamesForBoth(context, hand1Id, hand2Id, untilDate: untilDate);
        return await query.Take(limit)
            .Include(g => g.PlayerHand1).ThenInclude(r => r.Player)
            .Include(g => g.PlayerHand2).ThenInclude(r => r.Player)
            .AsNoTracking()
            .ToListAsync();
    }

    /// <summary>
    /// Pages the games from QueryGamesForBoth for this hand and player2, newest confirmation first,
    /// and writes the unpaged count into pageInfo.TotalItems.
    /// </summary>
    public async Task<List<GameModel>> GetGamesForBothAsync(int handId, PlayerModel player2, PageInfo pageInfo, CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();
        var gamesFilter = QueryGamesForBoth(context, player2, [handId]);
        var total = await gamesFilter.CountAsync(cancellationToken);
        var games = await gamesFilter
            .OrderByDescending(g => g.ConfirmDate)
            .ThenByDescending(g => g.Id)
            .Skip(pageInfo.StartIndex)
            .Take(pageInfo.PageSize)
            .Include(g => g.PlayerHand1)
            .ThenInclude(h => h.Player).ThenInclude(p => p.Images)
            .Include(g => g.PlayerHand2)
            .ThenInclude(h => h.Player).ThenInclude(p => p.Images)
            .AsNoTracking()
            .ToListAsync(cancellationToken);

        pageInfo.TotalItems = total;
        return games;
    }

    /// <summary>
    /// Matches the pair in either seating order, keeps only games that are fully confirmed and not
    /// discarded, and applies both date bounds inclusively; a null bound leaves that side open. The
    /// result is sorted newest first.
    /// </summary>
    private static IQueryable<GameModel> QueryAllGamesForBoth(TTRatingDB context, int hand1Id, int hand2Id, DateTime? fromDate = default, DateTime? untilDate = default)
    {
        return context.Games
            .Where(g =>
                ((g.PlayerHand1Id == hand1Id && g.PlayerHand2Id == hand2Id) || (g.PlayerHand1Id == hand2Id && g.PlayerHand2Id == hand1Id)) &&
                g.IsConfirmed1 && g.IsConfirmed2 && g.DiscardedById == null && (fromDate == null || g.ConfirmDate >= fromDate) &&
                (untilDate == null || g.ConfirmDate <= untilDate))
            .OrderByDescending(g => g.ConfirmDate);
    }

    /// <summary>Load all of the games in the database which have both sides confirmed.</summary>
    public async Task<List<GameModel>> GetAllConfirmedGamesAsync()
    {
        // Sorted by ConfirmDate ascending, so callers get the games in the order they took effect;
        // only the confirmation flags are filtered.
        await using var context = GetContext();
        return await context.Games
            .Where(g => g.IsConfirmed1 && g.IsConfirmed2)
            .AsNoTracking()
            .OrderBy(g => g.ConfirmDate)
            .ToListAsync();
    }

    /// <summary>
    /// With the defaults, every pending game submitted up to now is returned and the reminder limit
    /// never applies. For example, acceptableTimeSpan of one hour with reminderAttempts 3 returns
    /// games submitted at least an hour ago that have had at most 3 reminders.
    /// </summary>
    public async Task<List<GameModel>> GetAllUnconfirmedGamesAsync(TimeSpan acceptableTimeSpan = default, short reminderAttempts = short.MaxValue)
    {
        await using var context = GetContext();
        return await context.Games
            .Include(g => g.PlayerHand1)
            .Include(g => g.PlayerHand2)
            .AsNoTracking()
            .Where(g => !g.IsConfirmed1 || !g.IsConfirmed2)
            .Where(g => g.DiscardedById == null)
            .Where(g => g.SubmitDate <= _now() - acceptableTimeSpan)
            .Where(g => g.ReminderAttempts <= reminderAttempts)
            .ToListAsync();
    }

    public async Task<List<GameModel>> GetUnconfirmedGamesAsync(int playerId, TimeSpan noOlderThan = default, CancellationToken cancellationToken = default)
    {
        // The default window equals ConfirmTimeout, so the list holds the games that can still be
        // confirmed: a game exactly ConfirmTimeout old is both listed here and accepted by the
        // confirmation expiry check.
        if (noOlderThan == default) noOlderThan = aldenoConfiguration.ConfirmTimeout;

        await using var context = GetContext();

        return await context.Games
            .Include(g => g.PlayerHand1).ThenInclude(p => p.Player).ThenInclude(p => p.Images)
            .Include(g => g.PlayerHand2).ThenInclude(p => p.Player).ThenInclude(p => p.Images)
            .AsNoTracking()
            .Where(g => !g.IsConfirmed1 || !g.IsConfirmed2)
            .Where(g => g.DiscardedById == null)
            .Where(g => g.SubmitDate >= _now() - noOlderThan)
            .Where(g => g.PlayerHand1.PlayerId == playerId || g.PlayerHand2.PlayerId == playerId)
            .ToListAsync(cancellationToken);
    }

    /// <summary>Update rating in the game and hands.</summary>
    /// <returns>Updated game or <see langword="null"/> if the game not exists.</returns>
    public async Task<GameModel?> UpdateGameRatingAsync(TelegramIds confirmationIds, int rating1, int rating2, int ratingDelta1, int ratingDelta2)
    {
        await using var context = GetContext();
        var game = await context.Games
            .Include(g => g.PlayerHand1)
            .Include(g => g.PlayerHand2)
            .SingleOrDefaultAsync(confirmationIds);

        if (game == null)
        {
            return null;
        }

        await UpdateGameRatingAsync(rating1, rating2, ratingDelta1, ratingDelta2, game, context);
        await context.SaveChangesAsync();

        return game;
    }

    /// <summary>Update rating in the game and hands.</summary>
    /// <returns>Updated game.</returns>
    /// <exception cref="GameNotFoundException">The game not exists.</exception>
    public async Task<GameModel?> UpdateGameRatingAsync(int gameId, int rating1, int rating2, int ratingDelta1, int ratingDelta2)
    {
        await using var context = GetContext();

        var game = await context.Games
            .Include(g => g.PlayerHand1)
            .Include(g => g.PlayerHand2)
            .FirstOrDefaultAsync(g => g.Id == gameId)
            ?? throw new GameNotFoundException(gameId);

        await UpdateGameRatingAsync(rating1, rating2, ratingDelta1, ratingDelta2, game, context);
        await context.SaveChangesAsync();

        return game;
    }

    /// <summary>
    /// Shared by the confirmation and rating-update methods. The start ratings and deltas are
    /// stored on the game so that a revert can subtract exactly what was added here; the caller
    /// saves.
    /// </summary>
    private async Task UpdateGameRatingAsync(int rating1, int rating2, int ratingDelta1, int ratingDelta2, GameModel game, TTRatingDB context)
    {
        game.StartRatingPlayer1 = rating1;
        game.StartRatingPlayer2 = rating2;
        game.RatingDelta1 = ratingDelta1;
        game.RatingDelta2 = ratingDelta2;
        game.PlayerHand1.Rating += ratingDelta1;
        game.PlayerHand1.Games++;
        game.PlayerHand2.Rating += ratingDelta2;
        game.PlayerHand2.Games++;

        // IsQualifying is decided from the points before this game adds any, so it marks games in
        // which at least one hand was still below EloQualificationPoints.
        game.IsQualifying = game.PlayerHand1.QualificationPoints < AldenoConfiguration.EloQualificationPoints ||
                                game.PlayerHand2.QualificationPoints < AldenoConfiguration.EloQualificationPoints;

        // When the game is not yet confirmed, the qualification window ends at the current time.
        var untilDate = game.ConfirmDate ?? _now();
        await IncreaseQualificationPointsAsync(context, game, untilDate);

        // A hand becomes rated as soon as its points reach the threshold; for example, a hand 3
        // points short that wins a long game against a qualified hand gains 4 and is rated. This
        // code only sets the flag, it never clears it.
        if (!game.PlayerHand1.IsRated && game.PlayerHand1.QualificationPoints >= AldenoConfiguration.EloQualificationPoints)
        {
            game.PlayerHand1.IsRated = true;
        }

        if (!game.PlayerHand2.IsRated && game.PlayerHand2.QualificationPoints >= AldenoConfiguration.EloQualificationPoints)
        {
            game.PlayerHand2.IsRated = true;
        }
    }

    /// <summary>
    /// The game's own Id is excluded from the history count, because during confirmation it may
    /// already count as confirmed in the database, or may not.
    /// </summary>
    private async Task IncreaseQualificationPointsAsync(TTRatingDB context, GameModel game, DateTime untilDate)
    {
        if (game.Score1 > game.Score2)
        {
            await IncreaseQualificationPointsAsync(context, game.PlayerHand1, game.PlayerHand2, game.Score1, game.Score2, untilDate, game.Id);
        }
        else
        {
            await IncreaseQualificationPointsAsync(context, game.PlayerHand2, game.PlayerHand1, game.Score2, game.Score1, untilDate, game.Id);
        }
    }

    /// <summary>Increase hands qualification points (if it is qualifying one).</summary>
    private async Task IncreaseQualificationPointsAsync(TTRatingDB context, HandModel winner, HandModel loser, decimal score1, decimal score2, DateTime untilDate, int excludeGameId = 0)
    {
        // inscrease points only if there wasn't past win of the two
        var pastNonZero = await GetPastNotZeroWinsCountAsync(context, winner.Id, loser.Id, untilDate - aldenoConfiguration.QualificationTimeout, untilDate, excludeGameId);
        // Any earlier win by this winner over this loser within QualificationTimeout in which the
        // loser scored blocks the points; for example, an earlier 6-2 inside the window means a
        // new 6-4 awards nothing.
        var minPastNonZero = 0;
        if (pastNonZero <= minPastNonZero)
        {
            // A win in which the loser scored 0 earns points only if the loser has scored against
            // the winner in some earlier confirmed game; a 0-0 draw follows the same rule.
            if (score2 > 0 || HasAnyPastLoss(context, winner.Id, loser.Id, untilDate))
            {
                if (score1 != score2)
                {
                    winner.QualificationPoints += GetWinnerQualificationPoints(loser, score1, score2);
                    loser.QualificationPoints += GetLoserQualificationPoints(winner, score1, score2);
                }
                else
                {
                    winner.QualificationPoints += GetEqualsQualificationPoints(loser, score1, score2);
                    loser.QualificationPoints += GetEqualsQualificationPoints(winner, score1, score2);
                }
            }
        }
    }

    /// <summary>
    /// The award depends on the opponent's status and on the game length: a hand whose
    /// IsNotQualified() is false is worth 2, or 4 in a long game; otherwise 1, or 2. For example,
    /// 7-5 against a qualified hand is long and gives 4. The loser and draw variants apply the same
    /// table to the hand passed in.
    /// </summary>
    private static int GetWinnerQualificationPoints(HandModel loser, decimal score1, decimal score2)
    {
        var isLongGame = IsLongGame(score1, score2);

        if (!loser.IsNotQualified())
        {
            return isLongGame ? 4 : 2;
        }

        return isLongGame ? 2 : 1;
    }

    private static int GetLoserQualificationPoints(HandModel winner, decimal score1, decimal score2)
    {
        var isLongGame = IsLongGame(score1, score2);

        if (!winner.IsNotQualified())
        {
            return isLongGame ? 4 : 2;
        }

        return isLongGame ? 2 : 1;
    }

    private static int GetEqualsQualificationPoints(HandModel player, decimal score1, decimal score2)
    {
        var isLongGame = IsLongGame(score1, score2);

        if (!player.IsNotQualified())
        {
            return isLongGame ? 4 : 2;
        }

        return isLongGame ? 2 : 1;
    }

    /// <summary>
    /// A game is long when the combined score is strictly above 10: 6-4 totals 10 and counts as
    /// short, while 6-5 counts as long.
    /// </summary>
    private static bool IsLongGame(decimal score1, decimal score2)
    {
        return score1 + score2 > 10;
    }

    /// <summary>Count past non-zero won games of this two players between fromDate and untilDate.</summary>
    /// <remarks>We need to be able to reply past games without past mistakes, that's why excludeGameId is the parameter.</remarks>
    private static async Task<int> GetPastNotZeroWinsCountAsync(TTRatingDB context, int hand1Id, int hand2Id, DateTime fromDate, DateTime untilDate, int excludeGameId = 0)
    {
        return await QueryAllGamesForBoth(context, hand1Id, hand2Id, fromDate, untilDate)
            .CountAsync(g => g.Id != excludeGameId &&
                ((g.PlayerHand1Id == hand1Id && g.Score1 > g.Score2 && g.Score2 > 0) ||
                (g.PlayerHand2Id == hand1Id && g.Score2 > g.Score1 && g.Score1 > 0)));
    }

    /// <summary>
    /// Runs synchronously, with no lower date bound. Any game in which hand2 scored against hand1
    /// counts, whether hand1 won, lost or drew it.
    /// </summary>
    private static bool HasAnyPastLoss(TTRatingDB context, int hand1Id, int hand2Id, DateTime untilDate)
    {
        return QueryAllGamesForBoth(context, hand1Id, hand2Id, untilDate: untilDate)
            .Any(g => (g.PlayerHand1Id == hand1Id && g.Score2 > 0) ||
                    (g.PlayerHand2Id == hand1Id && g.Score1 > 0));
    }

    /// <summary>
    /// Counts the games that QueryGamesForBoth returns for this hand and player2.
    /// </summary>
    public async Task<int> GetGamesCountForBothAsync(int handId, PlayerModel player2)
    {
        await using var context = GetContext();
        return await QueryGamesForBoth(context, player2, [handId]).CountAsync();
    }

    /// <summary>
    /// Counts games per hand of player1, so player1.Hands must already be loaded. Each game is
    /// attributed to the seat-1 hand when it belongs to player1, otherwise to the seat-2 hand, and
    /// hands without games get no entry in the dictionary.
    /// </summary>
    public async Task<Dictionary<int, int>> GetGamesCountForBothByHandAsync(PlayerModel player1, PlayerModel player2, CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();
        var allIds = player1.Hands.Select(h => h.Id).ToHashSet();
        // Only the two hand ids are projected, so no full game rows or related entities are
        // loaded.
        var results = await QueryGamesForBoth(context, player2, [.. allIds])
            .Select(g => new { g.PlayerHand1Id, g.PlayerHand2Id })
            .ToListAsync(cancellationToken);
        var counts = new Dictionary<int, int>();
        foreach (var r in results)
        {
            var handId = allIds.Contains(r.PlayerHand1Id) ? r.PlayerHand1Id : r.PlayerHand2Id;
            counts[handId] = counts.GetValueOrDefault(handId) + 1;
        }
        return counts;
    }

    /// <summary>
    /// Loads the game tracked by key, throws KeyNotFoundException when it is absent, and saves the
    /// new message id.
    /// </summary>
    public async Task UpdateGameMessageIdAsync(int gameId, int messageId)
    {
        await using var context = GetContext();
        var game = await context.Games.FindAsync(gameId) ?? throw new KeyNotFoundException("Unable to locate specified game.");
        game.TelegramMessageId = messageId;
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Records one posted message that confirms several games, with one link row per distinct game
    /// id, so duplicates in gameIds do not create duplicate links.
    /// </summary>
    public async Task CreateConfirmationMessageAsync(int playerId, long telegramChatId, int messageId, int? topicId, IEnumerable<int> gameIds)
    {
        await using var context = GetContext();
        var card = new ConfirmationMessageModel
        {
            PlayerId = playerId,
            TelegramChatId = telegramChatId,
            MessageId = messageId,
            TopicId = topicId,
            CreatedAt = _now(),
            Games = [.. gameIds.Distinct().Select(id => new ConfirmationMessageGameModel { GameId = id })]
        };
        await context.ConfirmationMessages.AddAsync(card);
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Does nothing when the record does not exist.
    /// </summary>
    public async Task UpdateConfirmationMessageIdAsync(int id, int messageId)
    {
        await using var context = GetContext();
        var card = await context.ConfirmationMessages.FindAsync(id);
        if (card == null) return;
        card.MessageId = messageId;
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// The card is matched by chat id and message id only, not by topic. An unknown message yields
    /// an empty list, and the linked games come back oldest first.
    /// </summary>
    public async Task<List<GameModel>> GetGamesByConfirmationMessageAsync(TelegramIds confirmationIds)
    {
        await using var context = GetContext();
        var card = await context.ConfirmationMessages.AsNoTracking()
            .FirstOrDefaultAsync(c => c.TelegramChatId == confirmationIds.ChatId && c.MessageId == confirmationIds.MessageId);
        if (card == null) return [];
        var gameIds = await context.ConfirmationMessageGames
            .Where(cg => cg.ConfirmationMessageId == card.Id)
            .Select(cg => cg.GameId)
            .ToListAsync();
        return await context.Games
            .Where(g => gameIds.Contains(g.Id))
            .Include(g => g.PlayerHand1)
            .Include(g => g.PlayerHand2)
            .AsNoTracking()
            .OrderBy(g => g.SubmitDate)
            .ThenBy(g => g.Id)
            .ToListAsync();
    }

    public async Task<List<ConfirmationMessageModel>> GetConfirmationMessagesForGamesAsync(IEnumerable<int> gameIds)
    {
        await using var context = GetContext();
        // Duplicates are removed and the ids materialized into a list before the query uses them
        // in Contains.
        var ids = gameIds.Distinct().ToList();
        // Returns each card that links to at least one of the games, with all of its links loaded,
        // not only the matching ones.
        return await context.ConfirmationMessages
            .Where(c => c.Games.Any(g => ids.Contains(g.GameId)))
            .Include(c => c.Games)
            .AsNoTracking()
            .ToListAsync();
    }

    public async Task SetQualifyingMultiplierAppliedAsync(int gameId)
    {
        await using var context = GetContext();
        await using var transaction = await context.Database.BeginTransactionAsync();
        var game = await context.Games.FindAsync(gameId);
        // A missing game throws ArgumentNullException with gameId as the parameter name.
        System.ArgumentNullException.ThrowIfNull(game, nameof(gameId));
        game.IsQualifyingMultiplierApplied = true;
        await context.SaveChangesAsync();
        await transaction.CommitAsync();
    }

    // Returns true if the pair has a confirmed game with the qualifying multiplier applied since QualificationTimeout.
    public async Task<bool> IsQualifyingMultiplierAppliedAsync(int hand1Id, int hand2Id)
    {
        await using var context = GetContext();
        // The window starts QualificationTimeout before now and includes that bound; the pair
        // matches in either seating order.
        var fromDate = _now() - aldenoConfiguration.QualificationTimeout;
        return await context.Games.AnyAsync(g =>
            ((g.PlayerHand1Id == hand1Id && g.PlayerHand2Id == hand2Id) ||
             (g.PlayerHand1Id == hand2Id && g.PlayerHand2Id == hand1Id)) &&
            g.IsConfirmed1 && g.IsConfirmed2 && g.DiscardedById == null &&
            g.ConfirmDate >= fromDate &&
            g.IsQualifyingMultiplierApplied);
    }

    /// <summary>
    /// Looks at the most recent valuable game within QualificationTimeout, other than
    /// currentGameId, in which high400id's rating moved. It returns true when there is no such game
    /// or that movement was negative, and false when it was positive; for example, +8 last time
    /// returns false and -8 returns true. Games with a zero delta for that hand are ignored by the
    /// filter.
    /// </summary>
    public async Task<bool> CanIncreaseRating400Async(int high400id, int low400id, int currentGameId)
    {
        await using var context = GetContext();
        _logger.LogDebug($"Calling CanIncreaseRating400Async({high400id}, {low400id})");
        await using var transaction = await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

        var fromDate = _now() - aldenoConfiguration.QualificationTimeout;
        var lastGame = await context.Games
            .Where(g => (g.PlayerHand1Id == high400id && g.PlayerHand2Id == low400id && g.RatingDelta1 != 0 ||
                        g.PlayerHand1Id == low400id && g.PlayerHand2Id == high400id && g.RatingDelta2 != 0) &&
                        g.IsValuable && g.ConfirmDate >= fromDate && g.Id != currentGameId)
            .OrderByDescending(g => g.ConfirmDate)
            .ThenByDescending(g => g.Id)
            .FirstOrDefaultAsync();

        _logger.LogDebug($"Latest game: {lastGame}");
        if (lastGame is null || (lastGame.PlayerHand1Id == high400id ? lastGame.RatingDelta1 : lastGame.RatingDelta2) < 0)
        {
            _logger.LogDebug("Latest game is null or delta < 0");
            return true;
        }

        _logger.LogDebug("delta > 0");
        return false;
    }

    /// <summary>
    /// Synchronous: sets both the submit and the confirm date of the matched game to the same
    /// value, and throws KeyNotFoundException when nothing matches.
    /// </summary>
    internal void UpdateDates(TelegramIds confirmationIds, DateTime date)
    {
        using var context = GetContext();

        var game = context.Games.FirstOrDefault(confirmationIds) ?? throw new KeyNotFoundException("Unable to locate specified game.");
        game.ConfirmDate = game.SubmitDate = date;
        context.SaveChanges();
    }

    public async Task<decimal> GetScoreCountAsync(int handId, DateTime fromDate)
    {
        await using var context = GetContext();
        return await GetScoreCountAsync(context, handId, fromDate);
    }

    /// <summary>
    /// Sums both sides' scores of every non-discarded game involving the hand, confirmed or not,
    /// submitted strictly after fromDate; it returns 0 when there are none.
    /// </summary>
    internal virtual async Task<decimal> GetScoreCountAsync(TTRatingDB context, int handId, DateTime fromDate)
    {
        return await context.Games.AsNoTracking()
            .Where(g => g.SubmitDate > fromDate && g.DiscardedById == null && (g.PlayerHand1Id == handId || g.PlayerHand2Id == handId))
            .SumAsync(g => g.Score1 + g.Score2);
    }

    /// <summary>
    /// Adds the proposed game's combined score to each hand's recent total and returns the hands
    /// that would exceed DailyScoreLimit, or null rather than an empty list when neither would. For
    /// example, with a limit of 100 and 95 already played, a 4-3 game brings the total to 102 and
    /// lists the hand.
    /// </summary>
    public async Task<List<int>> ValidateGamesLimitAsync(int handId1, int handId2, decimal score1, decimal score2, int days = 1)
    {
        await using var context = GetContext();
        var fromDate = _now() - TimeSpan.FromDays(days);
        var scoreCount1 = await GetScoreCountAsync(context, handId1, fromDate) + score1 + score2;
        var scoreCount2 = await GetScoreCountAsync(context, handId2, fromDate) + score1 + score2;
        var failedIds = new List<int>();
        if (scoreCount1 > aldenoConfiguration.DailyScoreLimit)
        {
            failedIds.Add(handId1);
        }

        if (scoreCount2 > aldenoConfiguration.DailyScoreLimit)
        {
            failedIds.Add(handId2);
        }

        return failedIds.Count == 0 ? null : failedIds;
    }

    public async Task<List<GameModel>> GetValuableGamesForHandAsync(int handId, DateTime fromDate, CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();

        // Seat 1 and seat 2 are queried separately and merged in memory. Identity resolution makes
        // related rows within each query share one instance even though nothing is tracked.
        var asHand1 = await context.Games
            .Include(g => g.PlayerHand1.Player.Images)
            .Include(g => g.PlayerHand2.Player.Images)
            .Where(g => g.PlayerHand1Id == handId && g.IsValuable && g.ConfirmDate >= fromDate)
            .AsNoTrackingWithIdentityResolution()
            .ToListAsync(cancellationToken);

        var hand1GameIds = asHand1.Select(g => g.Id).ToHashSet();

        var asHand2 = await context.Games
            .Include(g => g.PlayerHand1.Player.Images)
            .Include(g => g.PlayerHand2.Player.Images)
            .Where(g => g.PlayerHand2Id == handId && g.IsValuable && g.ConfirmDate >= fromDate)
            .AsNoTrackingWithIdentityResolution()
            .ToListAsync(cancellationToken);

        // A game in which the hand holds both seats is found by both queries; the seat-1 id set
        // keeps it once. The merged list is sorted oldest confirmation first.
        return [.. asHand1.Concat(asHand2.Where(g => !hand1GameIds.Contains(g.Id)))
            .OrderBy(g => g.ConfirmDate)
            .ThenBy(g => g.Id)];
    }

    public async Task<(int wins, int losses, int draws)> GetWinLossDrawForHandAsync(int handId, CancellationToken cancellationToken = default)
    {
        await using var context = GetContext();

        // Grouping on a constant key yields all three counts in a single row; when there are no
        // games, no row exists and the result is null, which counts as 0 below.
        var asHand1 = await context.Games
            .Where(g => g.PlayerHand1Id == handId && g.IsValuable)
            .GroupBy(_ => 1)
            .Select(grp => new
            {
                Wins = grp.Count(g => g.Score1 > g.Score2),
                Losses = grp.Count(g => g.Score1 < g.Score2),
                Draws = grp.Count(g => g.Score1 == g.Score2),
            })
            .FirstOrDefaultAsync(cancellationToken);

        // Games in which the hand also holds seat 1 are excluded here because the first query
        // already counted them.
        var asHand2 = await context.Games
            .Where(g => g.PlayerHand2Id == handId && g.PlayerHand1Id != handId && g.IsValuable)
            .GroupBy(_ => 1)
            .Select(grp => new
            {
                Wins = grp.Count(g => g.Score2 > g.Score1),
                Losses = grp.Count(g => g.Score2 < g.Score1),
                Draws = grp.Count(g => g.Score2 == g.Score1),
            })
            .FirstOrDefaultAsync(cancellationToken);

        return ((asHand1?.Wins ?? 0) + (asHand2?.Wins ?? 0), (asHand1?.Losses ?? 0) + (asHand2?.Losses ?? 0), (asHand1?.Draws ?? 0) + (asHand2?.Draws ?? 0));
    }

    /// <summary>
    /// A positive PlayerId matches only by primary key. Otherwise the Telegram user id is used when
    /// present, and the username only when the user id is null, and then only among players that
    /// are not external; for example, PlayerId 0 with a null user id and a given username finds the
    /// non-external player with that username.
    /// </summary>
    internal static Expression<Func<PlayerModel, bool>> GetPlayerFilterExpression(PlayerHand player) =>
        p => player.PlayerId == p.Id || (player.PlayerId <= 0 && (player.TelegramUserId != null ? p.TelegramUserId == player.TelegramUserId : p.TelegramUsername == player.TelegramUsername && !p.IsExternal));
}
