/*
 * One chat with its game totals and an optional distance.
 */
namespace ALDENO.Types.ApiResponses;

public record TopChats(int ChatId, string ChatName, string ChatLink, int TotalPlayerGames, int TotalGames, double? Distance);
