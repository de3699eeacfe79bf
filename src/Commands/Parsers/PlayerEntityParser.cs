using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Extensions;
using ALDENO.Types;

namespace ALDENO.Commands.Parsers;

/// <summary>
/// Reads the players a message mentions, by @username or by a mention of a user without one, and
/// the hand type written right after a mention ("@bob weak").
/// </summary>
public class PlayerEntityParser(IDbService database, BotSettings botSettings) : IPlayerEntityParser
{
    /// <summary>
    /// The mentions of the message other than the bot's own, in order.
    /// </summary>
    public static List<MessageEntity> GetMentions(Message message, string botName) =>
        (message.Entities ?? [])
        .Where(e => e.Type == MessageEntityType.TextMention ||
                    (e.Type == MessageEntityType.Mention && !message.Text!.Substring(e.Offset + 1, e.Length - 1).Equals(botName, StringComparison.OrdinalIgnoreCase)))
        .ToList();

    /// <summary>
    /// The player of the mention, stored on first sight, with the hand type written after it or
    /// the default one.
    /// </summary>
    public async Task<PlayerHand> ParsePlayerAsync(Message message, int entityNumber = 0)
    {
        var entity = GetMentions(message, botSettings.Name)[entityNumber];
        var player = entity.Type == MessageEntityType.TextMention
            ? await entity.User!.GetOrCreatePlayerAsync(database, message.Chat.Id, CancellationToken.None)
            : await database.GetOrCreateUserByTelegramUsernameAsync(message.Text!.Substring(entity.Offset + 1, entity.Length - 1));
        if (!TryParseHandType(message, out var handType, entityNumber))
        {
            handType = botSettings.Configuration.DefaultRatingType;
        }

        return new PlayerHand
        {
            PlayerId = player.Id,
            TelegramUserId = player.TelegramUserId,
            TelegramUsername = player.TelegramUsername,
            Name = player.GetDisplayName(),
            LanguageCode = player.LanguageCode ?? player.TelegramLanguageCode,
            HandType = handType,
        };
    }

    public bool TryParseHandType(Message message, out HandType handType, int entityNumber = 0)
    {
        var entity = GetMentions(message, botSettings.Name)[entityNumber];
        var rest = message.Text![(entity.Offset + entity.Length)..].TrimStart();
        var word = new string(rest.TakeWhile(char.IsLetter).ToArray());
        return Enum.TryParse(word, true, out handType) && Enum.IsDefined(handType) && !int.TryParse(word, out _);
    }

    public bool TrySwitchRatingType(string text, HandType original, IEnumerable<string> switches, out HandType updated)
    {
        var words = text.Split((char[])[' ', '\n', '\t', ',', '.'], StringSplitOptions.RemoveEmptyEntries);
        if (words.Any(w => switches.Contains(w, StringComparer.OrdinalIgnoreCase)))
        {
            updated = original == HandType.Weak ? HandType.Strong : HandType.Weak;
            return true;
        }

        updated = original;
        return false;
    }
}
