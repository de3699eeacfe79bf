/*
 * Persistence contract for external tournaments: registering one by normalized URL, loading it by
 * id, by Telegram ids or by link, listing its games, reverting it on a player's behalf, listing
 * unfinished ones, and updating its ids or finished flag.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.DataProviders.Abstractions;

public interface IExternalTournamentRepository
{
    Task<ExternalTournamentModel> RegisterNewExternalTournamentAsync(string normalizedUrl, string name, DateTime tournamentDate,
        PlayerModel importedBy, bool isFinished, TelegramIds ids);

    Task<ExternalTournamentModel> GetExternalTournamentAsync(int tournamentId);

    Task<ExternalTournamentModel> GetExternalTournamentByTelegramIdsAsync(TelegramIds ids);

    Task<ExternalTournamentModel> GetExternalTournamentByLinkAsync(string normalizedUrl);

    Task<List<GameModel>> GetExternalTournamentGamesAsync(int tournamentId);

    Task<ExternalTournamentModel> RevertExternalTournamentAsync(int tournamentId, int revertedById);

    Task<List<ExternalTournamentModel>> GetUnfinishedExternalTournamentsAsync(bool onlyNotExpired, CancellationToken cancellationToken = default);

    /// <summary>
    /// Both ids and isFinished default to null, so callers may pass either one alone.
    /// </summary>
    Task<ExternalTournamentModel> UpdateExternalTournamentDataAsync(int tournamentId, TelegramIds? ids = null, bool? isFinished = null,
        CancellationToken cancellationToken = default);
}
