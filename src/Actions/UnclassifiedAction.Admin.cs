/*
 * Handles the bot's housekeeping and admin commands in a chat. These remove the bot's own join
 * message, drop the reply keyboard, set a user's command list, cancel a dialog, replay all
 * ratings, report status or a self-test, refresh member tags and import a rating. Each admin-only
 * command first awaits IsAdminAsync, which sends the refusal itself, so the command just returns
 * on false; ImportRatingAsync admits only the super admin. Data is read through the repositories,
 * _database or a fresh context from contextFactory that each method disposes. Replies go out
 * through botClient, and some sends and deletions are handed to AddDeferred instead of being
 * awaited.
 */
using System.Net;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Commands.Models;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Translations;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.Actions;

public partial class UnclassifiedAction
{
    /// <summary>
    /// The commands every member sees, then those added for chat admins.
    /// </summary>
    private static readonly string[] MemberCommands = ["help", "commands", "faq", "new", "top", "whois", "settings", "removekeyboard", "refreshcommands"];
    /// <summary>
    /// Appended after MemberCommands only for admins in RefreshCommandsAsync, so members' commands
    /// always come first in the list Telegram shows.
    /// </summary>
    private static readonly string[] AdminCommands = ["import", "revert", "recalculaterating", "status", "migratetags"];

    /// <summary>
    /// Used by CommandBuilder when the bot itself is among a message's new chat members;
    /// TryRemoveMessage gets the logger, so a failed deletion is handed to it rather than awaited
    /// here as a result.
    /// </summary>
    public async Task RemoveJoinMessageAsync(Message message, CancellationToken cancellationToken) =>
        await botClient.TryRemoveMessage(logger, message, cancellationToken);

    /// <summary>
    /// Not async: the send is passed to AddDeferred, so this returns before the message goes out;
    /// ReplyKeyboardRemove hides the custom keyboard in the message's topic.
    /// </summary>
    public void RemoveKeyboard(Message message, CancellationToken cancellationToken) =>
        AddDeferred(botClient.SendMessage(message.Chat.Id, Translation().Keyboard_removed, messageThreadId: message.GetTopicId(),
            replyMarkup: new ReplyKeyboardRemove(), cancellationToken: cancellationToken));

    /// <summary>
    /// Sets the user's command list in the chat: the admins' list for a chat admin, the members'
    /// one for anybody else, described in the user's language.
    /// </summary>
    public async Task RefreshCommandsAsync(Message message, CancellationToken cancellationToken)
    {
        // Creates the player on first contact, so a user the bot has never seen can still refresh
        // commands.
        var player = await message.From!.GetOrCreatePlayerAsync(_database, message.Chat.Id, cancellationToken);
        // A private chat never gets the admin list, not even for the super admin, because the
        // chat-type test short-circuits; in a group the super admin skips the chat admin lookup.
        var isAdmin = message.Chat.Type != ChatType.Private && (IsSuperAdmin(player) || await chatService.IsChatAdminAsync(player.Id, message.Chat.Id));
        var culture = player.GetCultureInfo();
        // Concatenating an empty array leaves the member list alone; each name gets its
        // description in the player's culture, e.g. 9 commands for a member, 14 for an admin.
        var commands = MemberCommands.Concat(isAdmin ? AdminCommands : [])
            .Select(name => new BotCommand { Command = name, Description = CommandDescriptionText(name, culture) })
            .ToList();
        // In a private chat the list is set for that chat; in a group it is set for this one
        // member, so other members' lists are left as they were.
        BotCommandScope scope = message.Chat.Type == ChatType.Private
            ? new BotCommandScopeChat { ChatId = message.Chat.Id }
            : new BotCommandScopeChatMember { ChatId = message.Chat.Id, UserId = message.From.Id };
        await botClient.SetMyCommands(commands, scope, cancellationToken: cancellationToken);
        // The confirmation is ephemeral, and with SilentDrop nothing replaces it if it can't be
        // sent.
        await ephemeralMessenger.SendAsync(message, Translation().Commands_refreshed, Services.Abstractions.EphemeralFallback.SilentDrop, cancellationToken);
    }

    /// <summary>
    /// The command's description from CommandDescription, whose keys name commands in their own
    /// case.
    /// </summary>
    private static string CommandDescriptionText(string command, System.Globalization.CultureInfo culture)
    {
        // Scans the static non-public properties of CommandDescription for the name
        // "{command}_description" in any case, e.g. "refreshcommands" matches
        // "RefreshCommands_description".
        var key = typeof(CommandDescription).GetProperties(BindingFlags.Static | BindingFlags.NonPublic)
            .Select(p => p.Name)
            .FirstOrDefault(n => n.Equals($"{command}_description", StringComparison.OrdinalIgnoreCase));
        // The resource key is that property name with underscores turned into spaces, e.g.
        // "RefreshCommands description"; with no property or no string for the culture the command
        // name itself becomes the description.
        return (key == null ? null : CommandDescription.ResourceManager.GetString(key.Replace('_', ' '), culture)) ?? command;
    }

    public async Task CancelCurrentDialogAsync(Message message, PlayerModel player, CancellationToken cancellationToken)
    {
        // Only the newest active dialog of this player in this chat and topic is looked at.
        var dialog = await dialogRepository.FindLatestActiveDialogAsync(message.Chat.Id, message.GetTopicId(), player.Id);
        // With no open dialog the player is told there is nothing to cancel, and nothing is
        // removed.
        if (dialog == null)
        {
            await botClient.RespondInChat(message, Translation().Dialog_nothing_to_cancel, cancellationToken: cancellationToken);
            return;
        }

        // The dialog stores the ids of the bot's question, which is the message removed below.
        var ids = new TelegramIds(dialog.TelegramChatId, dialog.TelegramMessageId, dialog.TelegramTopicId);
        // The dialog is completed before its question is deleted, and is completed even if a
        // deletion later fails.
        await dialogRepository.CompleteDialogAsync(ids, player.Id);
        // Both the question and the /cancel message are removed in the background through
        // AddDeferred.
        AddDeferred(botClient.TryRemoveMessage(logger, ids, cancellationToken));
        AddDeferred(botClient.TryRemoveMessage(logger, message, cancellationToken));
        // Answers by chat id and topic rather than by the /cancel message, which is being removed.
        await botClient.RespondInChat(message.Chat.Id, message.GetTopicId(), Translation().Dialog_cancelled, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Starts every hand again from the start rating and replays the confirmed games in the order
    /// they were confirmed, each with the flags it was rated with.
    /// </summary>
    public async Task RecalculateRatingAsync(Message message, CancellationToken cancellationToken)
    {
        // Non-admins get the refusal from IsAdminAsync and nothing is reset.
        if (!await IsAdminAsync(message, cancellationToken))
        {
            return;
        }

        // Discarded games are left out; the replay order is the order the repository returns the
        // confirmed games.
        var games = (await gameRepository.GetAllConfirmedGamesAsync()).Where(g => g.DiscardedById == null).ToList();
        // This context lives only for the bulk reset and is disposed before the replay starts.
        await using (var context = contextFactory())
        {
            // One UPDATE statement run in the database without loading entities: every hand row,
            // even one with no games, gets the start rating, zero games and zero qualification
            // points.
            await context.Hands.ExecuteUpdateAsync(s => s
                .SetProperty(h => h.Rating, _botSettings.Configuration.StartRatingElo)
                .SetProperty(h => h.Games, 0)
                .SetProperty(h => h.QualificationPoints, 0), cancellationToken);
        }

        // In-memory hands keyed by hand id; a hand enters at the start rating the first time one
        // of its games is replayed and carries its rating from game to game.
        var hands = new Dictionary<int, HandModel>();
        // Per pair of hands: the date, and the higher-rated hand's delta, of the latest replayed
        // game between them with a gap of 400 or more and a non-zero delta.
        var last = new Dictionary<(int, int), (DateTime date, int higherDelta)>();
        foreach (var game in games)
        {
            var hand1 = hands.TryGetValue(game.PlayerHand1Id, out var h1) ? h1 : hands[game.PlayerHand1Id] = new HandModel { Id = game.PlayerHand1Id, Rating = _botSettings.Configuration.StartRatingElo };
            var hand2 = hands.TryGetValue(game.PlayerHand2Id, out var h2) ? h2 : hands[game.PlayerHand2Id] = new HandModel { Id = game.PlayerHand2Id, Rating = _botSettings.Configuration.StartRatingElo };
            // Ordering the ids makes the key independent of sides, so hands 9 and 5 share the
            // entry (5, 9).
            var pair = (Math.Min(hand1.Id, hand2.Id), Math.Max(hand1.Id, hand2.Id));
            // A game with no confirm date is dated by its submission.
            var date = game.ConfirmDate ?? game.SubmitDate;
            // A game may allow the 400 case unless the gap is 400+ and the last such game of the
            // pair is within QualificationTimeout with a non-negative delta for the higher hand.
            // E.g. 1900 against 1450, last such game two days ago with +3, and a longer timeout
            // gives false.
            var canIncrease400 = Math.Abs(hand1.Rating - hand2.Rating) < 400 || !last.TryGetValue(pair, out var previous)
                || date - previous.date > _botSettings.Configuration.QualificationTimeout || previous.higherDelta < 0;
            // The new ratings come back through rating1 and rating2; the hands still hold the
            // pre-game ratings for the deltas and the 400 test below.
            ratingSystem.CalculateNewRating(hand1, hand2, game.Score1, game.Score2, out var rating1, out var rating2,
                !game.IsQualifyingMultiplierApplied, canIncrease400);
            // Deltas are new minus old, e.g. 1500 rising to 1512 gives 12.
            var (delta1, delta2) = (rating1 - hand1.Rating, rating2 - hand2.Rating);
            // On equal ratings hand1 counts as the higher one.
            var higherDelta = hand1.Rating >= hand2.Rating ? delta1 : delta2;
            // Games between closer hands, or with no change for the higher one, leave the pair's
            // entry as it was.
            if (Math.Abs(hand1.Rating - hand2.Rating) >= 400 && higherDelta != 0)
            {
                last[pair] = (date, higherDelta);
            }

            // The game row gets the pre-game ratings and deltas; this must come before the next
            // line moves the in-memory hands to their post-game ratings for later games.
            await gameRepository.UpdateGameRatingAsync(game.Id, hand1.Rating, hand2.Rating, delta1, delta2);
            (hand1.Rating, hand2.Rating) = (rating1, rating2);
        }

        // Reports the number of games replayed, discarded ones not counted.
        await botClient.RespondInChat(message, string.Format(Translation().Recalculate_done, games.Count), cancellationToken: cancellationToken);
    }

    /// <summary>
    /// A chat admin or the super admin; anybody else is told the command is not allowed.
    /// </summary>
    private async Task<bool> IsAdminAsync(Message message, CancellationToken cancellationToken)
    {
        // Unlike RefreshCommandsAsync, the super admin passes here in a private chat as well; chat
        // admins pass only in a group.
        var player = await message.From!.GetOrCreatePlayerAsync(_database, message.Chat.Id, cancellationToken);
        if (IsSuperAdmin(player) || (message.Chat.Type != ChatType.Private && await chatService.IsChatAdminAsync(player.Id, message.Chat.Id)))
        {
            return true;
        }

        // The refusal is sent here, so callers only return when this gives false.
        await botClient.RespondInChat(message, Translation().Not_allowed_user, cancellationToken: cancellationToken);
        return false;
    }

    public async Task TestAsync(Message message, CancellationToken cancellationToken)
    {
        if (!await IsAdminAsync(message, cancellationToken))
        {
            return;
        }

        await using var context = contextFactory();
        // The database check only tries a connection and runs no query of the bot's tables.
        var databaseStatus = await context.Database.CanConnectAsync(cancellationToken) ? "OK" : "unavailable";
        string botApi;
        try
        {
            // GetMe makes a real Bot API call; on success the line shows the bot's username.
            botApi = $"OK (@{(await botClient.GetMe(cancellationToken)).Username})";
        }
        catch (Exception ex)
        {
            // On failure the exception's message becomes the Bot API line, HTML-encoded, and the
            // report is still sent.
            botApi = WebUtility.HtmlEncode(ex.Message);
        }

        await botClient.RespondInChat(message, string.Format(Translation().Test_report, databaseStatus, botApi), cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Sets the member tag of every player of the chat from the player's ratings.
    /// </summary>
    public async Task MigrateTagsAsync(Message message, CancellationToken cancellationToken)
    {
        if (!await IsAdminAsync(message, cancellationToken))
        {
            return;
        }

        await using var context = contextFactory();
        // Only player ids are read, without auto-includes, from the player-chat links whose chat
        // has this Telegram id.
        var playerIds = await context.Set<PlayersChatsModel>().IgnoreAutoIncludes()
            .Where(pc => pc.Chat.TelegramChatId == message.Chat.Id).Select(pc => pc.PlayersId).ToListAsync(cancellationToken);
        var updated = 0;
        foreach (var playerId in playerIds)
        {
            // Players are updated one at a time; only those for which UpdateCustomTitleAsync
            // returns true are counted.
            updated += await customTitle.UpdateCustomTitleAsync(message.Chat.Id, playerId, cancellationToken) ? 1 : 0;
        }

        // The count of changed tags, not of players checked, goes in the reply.
        await botClient.RespondInChat(message, string.Format(Translation().Tags_migrated, updated), cancellationToken: cancellationToken);
    }

    public async Task SystemStatusAsync(Message message, CancellationToken cancellationToken)
    {
        if (!await IsAdminAsync(message, cancellationToken))
        {
            return;
        }

        await using var context = contextFactory();
        // The version comes from the assembly, or is empty when it has none.
        var status = new SystemStatusResponse
        {
            EnvironmentName = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ?? "Production",
            Version = typeof(UnclassifiedAction).Assembly.GetName().Version?.ToString() ?? string.Empty,
            DatabaseStatus = await context.Database.CanConnectAsync(cancellationToken) ? "OK" : "unavailable",
        };
        // Arguments in order: players, accessible chats, all games, valuable games, database
        // status and version; each count is a separate query awaited in turn on the one context.
        var text = string.Format(Translation().Status_report,
            await context.Players.CountAsync(cancellationToken),
            await context.Chats.CountAsync(c => !c.IsInaccessible, cancellationToken),
            await context.Games.CountAsync(cancellationToken),
            await context.Games.CountAsync(g => g.IsValuable, cancellationToken),
            status.DatabaseStatus, status.Version);
        await botClient.RespondInChat(message, text, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Sets a player's hand to the imported rating and games; for the super admin.
    /// </summary>
    public async Task ImportRatingAsync(Message message, RatingImportCommandData command, CancellationToken cancellationToken)
    {
        var admin = await message.From!.GetOrCreatePlayerAsync(_database, message.Chat.Id, cancellationToken);
        // Only the super admin may import; chat admins are refused too.
        if (!IsSuperAdmin(admin))
        {
            await botClient.RespondInChat(message, Translation().Not_allowed_user, cancellationToken: cancellationToken);
            return;
        }

        // The hand is looked up by username and hand type and created if missing, so an import can
        // be the first record of a player's hand.
        var hand = await _database.GetOrCreatePlayerHandAsync(command.TelegramUsername, command.HandType, cancellationToken);
        // The rating system and external rating come as the parser filled them;
        // TryParseRatingImport sets the external rating equal to the imported one.
        var imported = await _database.ImportRatingAsync(hand.Id, command.Rating, command.Games, command.RatingSystem,
            command.ExternalRating, command.ProfileLink, admin);
        // The username is HTML-encoded with its "@" before it goes into the success text; a false
        // result gets the failure text.
        await botClient.RespondInChat(message, imported
            ? string.Format(Translation().Rating_imported, WebUtility.HtmlEncode("@" + command.TelegramUsername), command.HandType, command.Rating, command.Games)
            : Translation().Rating_import_failed, cancellationToken: cancellationToken);
    }
}
