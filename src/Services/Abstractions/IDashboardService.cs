/*
 * Builds the dashboard data for one player and one hand type.
 */
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.Services.Abstractions;

public interface IDashboardService {
    Task<DashboardData> GetDashboardAsync(int playerId, HandType handType, CancellationToken cancellationToken = default);
}
