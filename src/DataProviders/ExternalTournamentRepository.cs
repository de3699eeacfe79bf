/*
 * Stores and queries imported external tournaments, opening a new database context for each call.
 * Registration rejects a link already held by a tournament that has not been reverted, and rejects
 * a tournament whose date is older than the configured import timeout. It then attaches the
 * tournament to the chat found for the Telegram chat id. Revert and update load the entity with
 * tracking, change fields and save. Reverting only sets RevertedById, so lookups by link or
 * Telegram ids skip reverted rows while lookup by id still returns them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using ALDENO.Configuration;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Types;

namespace ALDENO.DataProviders;

internal class ExternalTournamentRepository : SqlServicesBase, IExternalTournamentRepository
{
    /// <summary>
    /// Supplies TournamentImportTimeout, which both registration and the unfinished-tournament
    /// query use.
    /// </summary>
    private AldenoConfiguration _aldenoConfiguration;

    public ExternalTournamentRepository(ILoggerFactory loggerFactory, string connectionString, AldenoConfiguration aldenoConfiguration, TimeProvider timeProvider)
        : base(loggerFactory, connectionString, timeProvider)
    {
        _aldenoConfiguration = aldenoConfiguration;
    }

    public async Task<ExternalTournamentModel> RegisterNewExternalTournamentAsync(string normalizedUrl, string name, DateTime tournamentDate, PlayerModel importedBy, bool isFinished, TelegramIds ids)
    {
        using TTRatingDB context = GetContext();

        // The duplicate check opens its own context. Only tournaments that have not been reverted
        // match, so the link of a reverted tournament can be registered again.
        ExternalTournamentModel? tournament = await GetExternalTournamentByLinkAsync(normalizedUrl);

        if (tournament is not null)
        {
            throw new TournamentAlreadyRegisteredException(tournament);
        }

        // Age is counted from the tournament date to the current time. With a two-day timeout, a
        // tournament three days old throws. A future date gives a negative span and passes.
        if ((_now() - tournamentDate) > _aldenoConfiguration.TournamentImportTimeout)
        {
            throw new TournamentExpiredException(tournamentDate);
        }

        // The chat is looked up through the same context that later saves the new tournament.
        ChatModel chat = await GetChatByTelegramChatIdAsync(context, ids.ChatId);

        // ImportDate records the registration time, which GetUnfinishedExternalTournamentsAsync
        // later compares with the timeout.
        tournament = new()
        {
            Link = normalizedUrl,
            Name = name,
            OriginalDate = tournamentDate,
            ImportDate = _now(),
            ImportedById = importedBy.Id,
            IsFinished = isFinished,
            Chat = chat,
            TelegramTopicId = ids.TopicId,
            TelegramMessageId = ids.MessageId
        };

        await context.ExternalTournaments.AddAsync(tournament);
        await context.SaveChangesAsync();

        return tournament;
    }

    public async Task<ExternalTournamentModel?> GetExternalTournamentAsync(int tournamentId)
    {
        using TTRatingDB context = GetContext();

        return await context
            .ExternalTournaments
            .Include(t => t.Chat)
            .Include(t => t.ImportedBy)
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == tournamentId);
    }

    public async Task<ExternalTournamentModel?> GetExternalTournamentByTelegramIdsAsync(TelegramIds ids)
    {
        using TTRatingDB context = GetContext();

        return await context
            .ExternalTournaments
            .Include(t => t.Chat)
            .Include(t => t.ImportedBy)
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.Chat != null && t.Chat.TelegramChatId == ids.ChatId && t.TelegramMessageId == ids.MessageId && t.RevertedById == null);
    }

    public async Task<ExternalTournamentModel?> GetExternalTournamentByLinkAsync(string normalizedUrl)
    {
        using TTRatingDB context = GetContext();

        return await context
            .ExternalTournaments
            .Include(t => t.Chat)
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.Link == normalizedUrl && t.RevertedById == null);
    }

    public async Task<List<GameModel>> GetExternalTournamentGamesAsync(int tournamentId)
    {
        using TTRatingDB context = GetContext();

        // Each game comes with both hands and each hand's player loaded.
        return await context.Games
            .Where(g => g.ExternalTournamentId == tournamentId)
            .Include(g => g.PlayerHand1)
                .ThenInclude(h => h.Player)
            .Include(g => g.PlayerHand2)
                .ThenInclude(h => h.Player)
            .ToListAsync();
    }

    public async Task<ExternalTournamentModel> RevertExternalTournamentAsync(int tournamentId, int revertedById)
    {
        using TTRatingDB context = GetContext();

        // This query is tracked, unlike the read methods, so the RevertedById change below is
        // written by SaveChangesAsync. Nothing checks for an earlier revert, so reverting again
        // overwrites the previous reverter id.
        ExternalTournamentModel? tournament = await context
            .ExternalTournaments
            .Include(t => t.Chat)
            .Include(t => t.ImportedBy)
            .FirstOrDefaultAsync(t => t.Id == tournamentId);

        if (tournament is null)
        {
            throw new TournamentNotFoundException(tournamentId);
        }

        tournament.RevertedById = revertedById;
        await context.SaveChangesAsync();

        return tournament;
    }

    public async Task<List<ExternalTournamentModel>> GetUnfinishedExternalTournamentsAsync(bool onlyNotExpired, CancellationToken cancellationToken = default)
    {
        using TTRatingDB context = GetContext();

        return await context
            .ExternalTournaments
            .Where(t => t.IsFinished == false)
            .Where(t => onlyNotExpired == false || t.ImportDate > _now() - _aldenoConfiguration.TournamentImportTimeout)
            .Include(t => t.ImportedBy)
            .Include(t => t.Chat)
            .ToListAsync(cancellationToken);
    }

    public async Task<ExternalTournamentModel> UpdateExternalTournamentDataAsync(int tournamentId, TelegramIds? ids = null, bool? isFinished = null, CancellationToken cancellationToken = default)
    {
        using TTRatingDB context = GetContext();

        ExternalTournamentModel? tournament = await context
            .ExternalTournaments
            .Include(t => t.Chat)
            .FirstOrDefaultAsync(t => t.Id == tournamentId, cancellationToken);

        if (tournament is null)
        {
            throw new TournamentNotFoundException(tournamentId);
        }

        // A null argument leaves its fields unchanged. When ids are given, the chat, topic id and
        // message id are all replaced together.
        if(ids != null)
        {
            tournament.Chat = await GetChatByTelegramChatIdAsync(context, ids.Value.ChatId, cancellationToken);
            tournament.TelegramTopicId = ids.Value.TopicId;
            tournament.TelegramMessageId = ids.Value.MessageId;
        }

        if(isFinished != null)
        {
            tournament.IsFinished = isFinished.Value;
        }

        await context.SaveChangesAsync(cancellationToken);

        return tournament;
    }
}
