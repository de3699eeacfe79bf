/*
 * Parses players and hand types from message entities chosen by entityNumber, which defaults to
 * zero, and switches a hand type using the given text switches.
 */
using Telegram.Bot.Types;
using ALDENO.Types;

namespace ALDENO.Commands.Parsers;

public interface IPlayerEntityParser
{
	Task<PlayerHand> ParsePlayerAsync(Message message, int entityNumber = 0);
	bool TryParseHandType(Message message, out HandType handType, int entityNumber = 0);
	bool TrySwitchRatingType(string text, HandType original, IEnumerable<string> switches, out HandType updated);
}
