/*
 * Holds hands keyed by int, player positions and paging information together.
 */
using System.Collections.Generic;
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;

namespace ALDENO.Types;

public record TopFull(Dictionary<int, HandModel> Top, List<int> PlayerPositions, PageInfo PageInfo);
