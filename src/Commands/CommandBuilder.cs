/*
 * Turns incoming updates into runnable commands through three entry points: messages, button
 * callbacks and inline queries. For a message it checks in turn for the bot joining the chat, a
 * /command, an answer to a question of a dialog, and a group message of game results, stopping at
 * the first match. Each result is built by Run, which resolves the action from the service
 * provider, sets its culture and wraps the call in an ActionCommand; nothing runs until
 * ExecuteAsync. Input that matches nothing gives a null result despite the non-nullable return
 * types.
 */
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using ALDENO.Actions;
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Implementations;
using ALDENO.Commands.Implementations.AdminCommands;
using ALDENO.Commands.Models;
using ALDENO.Commands.Parsers;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Dialogs;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.Models;
using ALDENO.Pagination;
using ALDENO.Types;

namespace ALDENO.Commands;

/// <summary>
/// Maps each /command, each button's callback data and each inline query to the action that
/// handles it; text that is no command gives no command.
/// </summary>
public class CommandBuilder(IServiceProvider services, IChatService chatService, ILogger<CommandBuilder> logger) : ICommandBuilder
{
    /// <summary>
    /// The /start payload that goes on with an inline search.
    /// </summary>
    public const string SearchStartPrefix = "search_";

    /// <summary>
    /// The chat's language is fetched only for groups and weighs with the player's own language in
    /// the culture.
    /// </summary>
    public async Task<AbstractCommand> CreateCommandAsync(Message message, PlayerModel player, BotSettings botSettings)
    {
        var chatLanguage = message.Chat.Type == ChatType.Private ? null : await chatService.GetChatLanguage(message.Chat.Id);
        var culture = CultureInfoHelper.GetCultureInfo(player, chatLanguage);
        // The bot's own arrival in a chat is handled before any parsing, by removing the join
        // message.
        if (message.NewChatMembers?.Any(u => u.Id == services.GetRequiredService<ITelegramBotClient>().BotId) == true)
        {
            return Run<IUnclassifiedAction>(culture, (action, ct) => action.RemoveJoinMessageAsync(message, ct));
        }

        // Text that is no command for this bot tries a dialog answer first, then game results; if
        // neither matches the result is null.
        if (!TryParseCommand(message, botSettings.Name, out var name, out var arguments))
        {
            return await CreateDialogCommandAsync(message, player, culture)
                ?? await CreateGameCommandAsync(message, player, culture, botSettings)
                ?? null!;
        }

        // Arms are tried in order, so a guarded arm must stay above the plain arm with the same
        // name. "revert" with a reply asks for the revert, and without one it shows help. A /score
        // or /starttournament that doesn't parse gets the command list. An /importrating that
        // doesn't parse, and any unknown name, gives null.
        return name switch
        {
            "start" => Run<HelpAction>(culture, (help, ct) => Start(help, message, player, arguments, ct)),
            "help" => Run<HelpAction>(culture, (help, ct) => help.Usage(message, ct)),
            "commands" => Run<HelpAction>(culture, (help, ct) => help.Commands(message, ct)),
            "faq" => Run<HelpAction>(culture, (help, ct) => help.Faq(message, ct)),
            "new" => Run<HelpAction>(culture, (help, ct) => help.New(message, ct)),
            "whois" => Run<HelpAction>(culture, (help, ct) => help.WhoIs(message, ct)),
            "top" => Run<HelpAction>(culture, (help, ct) => help.Top(message, ct)),
            "permissions" => Run<HelpAction>(culture, (help, ct) => help.Permissions(message, ct)),
            "permissionsscreen" => Run<HelpAction>(culture, (help, ct) => help.PermissionsScreen(message, ct)),
            "customtitlesscreen" => Run<HelpAction>(culture, (help, ct) => help.CustomTitlesScreen(message, ct)),
            "nopmregistrations" => Run<HelpAction>(culture, (help, ct) => help.NoPmRegistrations(message, ct)),
            "bugwithcommanddisplaying" => Run<HelpAction>(culture, (help, ct) => help.BugWithCommandDisplaying(message, ct)),
            "whywindecreasesrating" => Run<HelpAction>(culture, (help, ct) => help.WhyWinDecreasesRating(message, ct)),
            "aboutelo" => Run<HelpAction>(culture, (help, ct) => help.AboutElo(message, ct)),
            "skills" => Run<HelpAction>(culture, (help, ct) => help.Skills(message, ct)),
            "aboutqualifying" => Run<HelpAction>(culture, (help, ct) => help.AboutQualifyingAsync(message, Helper.GetTranslation(culture), ct)),
            "aboutidealgame" => Run<HelpAction>(culture, (help, ct) => help.AboutIdealGameAsync(message, Helper.GetTranslation(culture), ct)),
            "aboutranking" => Run<HelpAction>(culture, (help, ct) => help.AboutRankingAsync(message, Helper.GetTranslation(culture), ct)),
            "revert" when message.GetReplyToMessage() != null =>
                Run<IRevertAction>(culture, (action, ct) => action.AskRevertAsync(message, player, ct)),
            "revert" => Run<HelpAction>(culture, (help, ct) => help.Revert(message, ct)),
            "removekeyboard" => Run<IUnclassifiedAction>(culture, (action, ct) => action.RemoveKeyboard(message, ct)),
            "refreshcommands" => Run<IUnclassifiedAction>(culture, (action, ct) => action.RefreshCommandsAsync(message, ct)),
            "cancel" => Run<IUnclassifiedAction>(culture, (action, ct) => action.CancelCurrentDialogAsync(message, player, ct)),
            "recalculaterating" => Run<IUnclassifiedAction>(culture, (action, ct) => action.RecalculateRatingAsync(message, ct)),
            "status" => Run<IUnclassifiedAction>(culture, (action, ct) => action.SystemStatusAsync(message, ct)),
            "test" => Run<IUnclassifiedAction>(culture, (action, ct) => action.TestAsync(message, ct)),
            "migratetags" => Run<IUnclassifiedAction>(culture, (action, ct) => action.MigrateTagsAsync(message, ct)),
            "importrating" when TryParseRatingImport(arguments, botSettings, out var ratingImport) =>
                Run<IUnclassifiedAction>(culture, (action, ct) => action.ImportRatingAsync(message, ratingImport, ct)),
            "forceconfirm" => Run<ForceConfirmAction>(culture, (action, ct) => action.AskForceConfirmAsync(message, player, ct)),
            // External ratings: /import reads the link from the command or asks for it; /settings shows the profile.
            "import" => Run<IImportAction>(culture, (action, ct) => action.ImportTournamentAsync(message, player, new ImportCommandData(), ct)),
            "settings" => Run<ProfileSettingsAction>(culture, (action, ct) => action.ShowPersonalSettingsAsync(message, player, ct)),
            // Tournaments in the group: create, start, a match score, and a tournament shown; a
            // start or score written wrong gets the command list.
            "createtournament" => Run<ITournamentCreateAction>(culture, (action, ct) =>
                action.CreateTournamentAsync(message, TournamentCreateCommandData.FromArguments(arguments), ct)),
            "starttournament" when TournamentStartCommandData.TryParse(arguments, out var start) =>
                Run<ITournamentStartAction>(culture, (action, ct) => action.StartTournamentAsync(message, start, ct)),
            "score" when TournamentSubmitCommandData.TryParse(arguments, out var score) =>
                Run<ITournamentSubmitAction>(culture, (action, ct) => action.SubmitScoreAsync(message, score, ct)),
            "starttournament" or "score" => Run<HelpAction>(culture, (help, ct) => help.Commands(message, ct)),
            "tournament" => Run<ITournamentInfoAction>(culture, async (action, ct) =>
                await action.ShowTournamentAsync(message, await TournamentIdAsync(message, arguments, ct), ct)),
            "addchat" => new AddChatCommand(message, chatService, services.GetRequiredService<IDbService>(),
                services.GetRequiredService<ITelegramBotClient>(), logger, botSettings, Helper.GetTranslation(culture)),
            _ => null!,
        };
    }

    /// <summary>
    /// The culture comes from the player alone, who may be null; every arm that passes player!
    /// expects a registered player.
    /// </summary>
    public AbstractCommand CreateCommand(CallbackQuery callbackQuery, PlayerModel? player, BotSettings botSettings)
    {
        var culture = CultureInfoHelper.GetCultureInfo(player);
        // A callback with no data becomes the empty string, which matches no arm and gives null.
        var data = callbackQuery.Data ?? string.Empty;
        // Exact constants are matched before the prefix arms listed after them. A tournament id
        // must be plain digits under NumberStyles.None: "TournamentRegister_42" gives 42, while
        // "TournamentRegister_-1" fails and goes on to later arms.
        return data switch
        {
            ConfirmAction.MATCH_CONFIRMED or ConfirmAction.MATCH_DISCARDED =>
                Run<IConfirmAction>(culture, (action, ct) => action.ConfirmGameAsync(callbackQuery, player!, ct)),
            ConfirmAction.MATCH_CONFIRMED_ALL or ConfirmAction.MATCH_DISCARDED_ALL =>
                Run<IConfirmAction>(culture, (action, ct) => action.ConfirmGamesAsync(callbackQuery, ct)),
            _ when data.StartsWith(DiscardAction.SELECT_GAME + "_") =>
                Run<IDiscardAction>(culture, (action, ct) => action.SelectGameAsync(callbackQuery, player!, ct)),
            DiscardAction.CONFIRM_DISCARD => Run<IDiscardAction>(culture, (action, ct) => action.DiscardSelectedAsync(callbackQuery, player!, ct)),
            DiscardAction.CONFIRM_ALL => Run<IDiscardAction>(culture, (action, ct) => action.DiscardAllAsync(callbackQuery, player!, ct)),
            _ when data.StartsWith(RevertAction.SELECT_GAME + "_") =>
                Run<IRevertAction>(culture, (action, ct) => action.SelectGameAsync(callbackQuery, player!, ct)),
            RevertAction.REVERT_CONFIRMED => Run<IRevertAction>(culture, (action, ct) => action.RevertSelectedAsync(callbackQuery, player!, ct)),
            RevertAction.REVERT_ALL => Run<IRevertAction>(culture, (action, ct) => action.RevertAllAsync(callbackQuery, player!, ct)),
            RevertAction.REVERT_TOURNAMENT => Run<IRevertAction>(culture, (action, ct) => action.RevertExternalTournamentAsync(callbackQuery, player!, ct)),
            ForceConfirmAction.FORCE_CONFIRMED => Run<ForceConfirmAction>(culture, (action, ct) => action.ForceConfirmAsync(callbackQuery, player!, ct)),
            ForceConfirmAction.FORCE_DISCARDED => Run<ForceConfirmAction>(culture, (action, ct) => action.DiscardConfirmationAsync(callbackQuery, player!, ct)),
            // Profile settings buttons: "{name}_{playerId}" and "{name}_{playerId}_{value}".
            _ when data.StartsWith(ProfileSettingsAction.LINK_RTTF + "_") =>
                Run<ProfileSettingsAction>(culture, (action, ct) => action.AskLinkWithRTTFAsync(callbackQuery, player!, ct)),
            _ when data.StartsWith(ProfileSettingsAction.CHECK_PROFILE + "_") =>
                Run<ProfileSettingsAction>(culture, (action, ct) => action.CheckProfileConfirmationAsync(callbackQuery, player!, ct)),
            _ when data.StartsWith(ProfileSettingsAction.USE_RTTF_NAME + "_") =>
                Run<ProfileSettingsAction>(culture, (action, ct) => action.SwitchUseRttfNameAsync(callbackQuery, player!, ct)),
            _ when data.StartsWith(ProfileSettingsAction.SHOW_PROFILE_LANGUAGE + "_") =>
                Run<ProfileSettingsAction>(culture, (action, ct) => action.ShowProfileLanguagesAsync(callbackQuery, player!, ct)),
            _ when data.StartsWith(ProfileSettingsAction.SELECT_PROFILE_LANGUAGE + "_") =>
                Run<ProfileSettingsAction>(culture, (action, ct) => action.SelectProfileLanguageAsync(callbackQuery, player!, ct)),
            _ when data.StartsWith(ProfileSettingsAction.SHOW_PROFILE_SETTINGS + "_") =>
                Run<ProfileSettingsAction>(culture, (action, ct) => action.ShowPersonalSettingsFromCallbackAsync(callbackQuery, player!, ct)),
            // Tournaments: the announcement's "TournamentRegister_{tournamentId}", the organizer's
            // "TournamentFinish_{tournamentId}" under /tournament, and the
            // "TournamentConfirm_{tournamentId}_{participantId}" under a submitted score.
            _ when data.StartsWith(TournamentRegisterAction.REGISTER + "_") &&
                   int.TryParse(data[(TournamentRegisterAction.REGISTER.Length + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var tournamentId) =>
                Run<ITournamentRegisterAction>(culture, (action, ct) => action.HandleRegisterCallbackAsync(callbackQuery, tournamentId, ct)),
            _ when data.StartsWith(TournamentInfoAction.FINISH + "_") &&
                   int.TryParse(data[(TournamentInfoAction.FINISH.Length + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var finishTournamentId) =>
                Run<ITournamentInfoAction>(culture, (action, ct) => action.HandleFinishCallbackAsync(callbackQuery, finishTournamentId, ct)),
            _ when Helper.TryParseCallbackLink<int>(data, TournamentConfirmAction.CONFIRM_SCORE, out var confirmTournamentId, out var participantId) =>
                Run<ITournamentConfirmAction>(culture, (action, ct) => action.HandleConfirmCallbackAsync(callbackQuery, confirmTournamentId, participantId, ct)),
            _ => null!,
        };
    }

    /// <summary>
    /// An answer to a question of the bot continues the player's dialog at that question.
    /// </summary>
    private async Task<AbstractCommand?> CreateDialogCommandAsync(Message message, PlayerModel player, CultureInfo culture)
    {
        // Only a reply to a message sent by this bot can continue a dialog.
        if (message.GetReplyToMessage() is not { } question || question.From?.Id != services.GetRequiredService<ITelegramBotClient>().BotId)
        {
            return null;
        }

        // The command saved for that question and player decides the action; no saved command, or
        // an unlisted type, gives null so the message goes on to game parsing.
        return await services.GetRequiredService<Dialog>().LoadCommandAsync(question.GetTelegramIds(), player.Id) switch
        {
            NewCommandData command => Run<INewGameAction>(culture, (action, ct) => action.DialogAsync(message, command, ct)),
            // External ratings: the tournament link for /import, the profile link for the settings.
            ImportCommandData command => Run<IImportAction>(culture, (action, ct) => action.CheckTournamentLinkAsync(message, player, command, ct)),
            RttfLinkCommandData command => Run<ProfileSettingsAction>(culture, (action, ct) => action.LinkWithRTTFAsync(message, player, command, ct)),
            // Tournaments: what /createtournament, /starttournament and /score lacked.
            TournamentCreateCommandData command => Run<ITournamentCreateAction>(culture, (action, ct) => action.DialogAsync(message, command, ct)),
            TournamentStartCommandData command => Run<ITournamentStartAction>(culture, (action, ct) => action.DialogAsync(message, command, ct)),
            TournamentSubmitCommandData command => Run<ITournamentSubmitAction>(culture, (action, ct) => action.DialogAsync(message, command, ct)),
            _ => null,
        };
    }

    /// <summary>
    /// A message in a group that starts by naming a player holds game results, one a line: "@opponent 3:1" is
    /// a game of the sender against the opponent, "@first @second 3:1" a game between the two.
    /// </summary>
    private async Task<AbstractCommand?> CreateGameCommandAsync(Message message, PlayerModel player, CultureInfo culture, BotSettings botSettings)
    {
        // Mention offsets are positions in the message text, the same UTF-16 indexes the line
        // offsets below count in.
        var mentions = PlayerEntityParser.GetMentions(message, botSettings.Name);
        // Only a group text (not a caption) qualifies, with nothing but whitespace before its
        // first mention: "gg @bob 3:1" gives null, "  @bob 3:1" does not.
        if (message.Chat.Type == ChatType.Private || message.Text is not { } text || mentions.Count == 0 || text[..mentions[0].Offset].Trim().Length > 0)
        {
            return null;
        }

        var parser = services.GetRequiredService<IPlayerEntityParser>();
        var newGameAction = services.GetRequiredService<INewGameAction>();
        var commands = new List<NewCommandData>();
        var failed = new List<string>();
        var offset = 0;
        // offset is the start of each line in the whole text; the +1 below accounts for the '\n'
        // that Split removed.
        foreach (var line in text.Split('\n'))
        {
            // A mention belongs to the line its start falls in.
            var lineMentions = Enumerable.Range(0, mentions.Count)
                .Where(i => mentions[i].Offset >= offset && mentions[i].Offset < offset + line.Length).ToList();
            offset += line.Length + 1;
            if (lineMentions.Count == 0)
            {
                // A non-blank line without a mention is kept, trimmed, as a failed line; blank
                // lines are dropped.
                if (line.Trim().Length > 0) failed.Add(line.Trim());
                continue;
            }

            var command = new NewCommandData();
            // One mention makes it the sender against that player, with the sender's hand type
            // switched by words in the line from the default; with more mentions only the first
            // two are the players.
            if (lineMentions.Count == 1)
            {
                parser.TrySwitchRatingType(line, botSettings.Configuration.DefaultRatingType, newGameAction.HandTypeSwitches, out var senderHand);
                command.Hand1 = new PlayerHand
                {
                    PlayerId = player.Id, TelegramUserId = player.TelegramUserId, TelegramUsername = player.TelegramUsername,
                    Name = player.GetDisplayName(), LanguageCode = player.LanguageCode ?? player.TelegramLanguageCode, HandType = senderHand,
                };
                command.Hand2 = await parser.ParsePlayerAsync(message, lineMentions[0]);
            }
            else
            {
                command.Hand1 = await parser.ParsePlayerAsync(message, lineMentions[0]);
                command.Hand2 = await parser.ParsePlayerAsync(message, lineMentions[1]);
            }

            // IsConfirmed2 needs IsConfirmed1 false, so a sender who names themself on both sides
            // confirms only side 1.
            command.IsConfirmed1 = command.Hand1.PlayerId == player.Id;
            command.IsConfirmed2 = command.Hand2.PlayerId == player.Id && !command.IsConfirmed1;
            // The score is read from the end of the line's last mention to the end of the line.
            // For "@bob 3:1" at offset 0, the mention is 4 long and offset is now 9, so the text
            // is Substring(4, 4), " 3:1".
            var last = mentions[lineMentions[^1]];
            var afterMentions = text.Substring(last.Offset + last.Length, Math.Max(0, offset - 1 - last.Offset - last.Length));
            // A score that doesn't parse leaves Score1 and Score2 at their defaults, and the game
            // is still added.
            if (NewGameAction.TryParseScore(afterMentions, out var score1, out var score2))
            {
                command.Score1 = score1;
                command.Score2 = score2;
            }

            commands.Add(command);
        }

        // A single line without failures registers one game; otherwise all games go together with
        // the failed lines. Both mark the message as the chat's last message.
        return commands.Count == 1 && failed.Count == 0
            ? Run<INewGameAction>(culture, (action, ct) => action.RegisterNewGameAsync(message, commands[0], ct), true)
            : Run<INewGameAction>(culture, (action, ct) => action.RegisterNewGamesAsync(message, commands, failed, ct), true);
    }

    /// <summary>
    /// /tournament: "#12" or "12" names the tournament; without a number it is the group's running
    /// tournament, else the one open for registration, else its latest; 0 when there is none.
    /// </summary>
    private async Task<int> TournamentIdAsync(Message message, string arguments, CancellationToken cancellationToken)
    {
        // Plain digits after any leading '#' name the tournament directly: "#12" gives 12; a sign
        // or inner spaces don't parse.
        if (int.TryParse(arguments.TrimStart('#'), NumberStyles.None, CultureInfo.InvariantCulture, out var id))
        {
            return id;
        }

        // In a private chat, or a chat the service doesn't know, there is no group tournament to
        // pick, so 0 is returned.
        if (message.Chat.Type == ChatType.Private || await chatService.GetChatInfoAsync(message.Chat.Id) is not { } chat)
        {
            return 0;
        }

        var repository = services.GetRequiredService<ITournamentRepository>();
        // Active and registration tournaments of the group, in one page of the default size.
        var (open, _) = await repository.GetTournamentsAsync(
            new TournamentFilter { ChatId = chat.Id, Statuses = [TournamentStatus.Active, TournamentStatus.Registration] },
            new PageInfo(), cancellationToken: cancellationToken);
        // Active sorts before registration, and the stable sort keeps the repository's order
        // within each status.
        if (open.OrderBy(t => t.Status == TournamentStatus.Active ? 0 : 1).FirstOrDefault() is { } current)
        {
            return current.Id;
        }

        // With no open tournament, the first one the repository returns for the group in any
        // status is taken.
        var (latest, _) = await repository.GetTournamentsAsync(new TournamentFilter { ChatId = chat.Id }, new PageInfo { PageSize = 1 },
            cancellationToken: cancellationToken);
        return latest.FirstOrDefault()?.Id ?? 0;
    }

    /// <summary>
    /// The culture comes from the language code of the user who typed the query.
    /// </summary>
    public AbstractCommand CreateCommand(InlineQuery inlineQuery, BotSettings botSettings) =>
        Run<HelpAction>(CultureInfoHelper.GetCultureInfo(inlineQuery.From.LanguageCode), (help, ct) => help.SearchAsync(inlineQuery, ct));

    /// <summary>
    /// /start: the search switch for an inline search payload, else the welcome.
    /// </summary>
    private static Task Start(HelpAction help, Message message, PlayerModel player, string arguments, CancellationToken cancellationToken)
    {
        // The search payload's underscores become spaces: "search_john_smith" searches for "john
        // smith".
        if (arguments.StartsWith(SearchStartPrefix))
        {
            return help.SearchSwitchMessage(player,
                new StartCommandData { Type = StartType.Search, SearchString = arguments[SearchStartPrefix.Length..].Replace('_', ' ') },
                cancellationToken);
        }

        // Any other payload counts as a deep link; no payload is the default welcome.
        return help.WelcomeAsync(message,
            new StartCommandData { Type = arguments.Length > 0 ? StartType.DeepLink : StartType.Default }, cancellationToken);
    }

    /// <summary>
    /// A command of the action, in the language of the update.
    /// </summary>
    private ActionCommand Run<TAction>(CultureInfo culture, Func<TAction, CancellationToken, Task> execute, bool logChatLastMessage = false)
        where TAction : IAldenoAction
    {
        // A new action is resolved per command, and the culture is set on that instance before it
        // runs.
        var action = services.GetRequiredService<TAction>();
        action.CurrentCultureInfo = culture;
        // The lambda captures the action, so ExecuteAsync later runs on the same instance with its
        // culture.
        return new ActionCommand(action, ct => execute(action, ct), logChatLastMessage);
    }

    /// <summary>
    /// Wraps a synchronous call, such as RemoveKeyboard, into a completed Task; these commands
    /// never log the chat's last message.
    /// </summary>
    private ActionCommand Run<TAction>(CultureInfo culture, Action<TAction, CancellationToken> execute) where TAction : IAldenoAction =>
        Run<TAction>(culture, (action, ct) =>
        {
            execute(action, ct);
            return Task.CompletedTask;
        });

    /// <summary>
    /// "@username rating games [hand type]": a rating to import for the player's hand.
    /// </summary>
    internal static bool TryParseRatingImport(string arguments, BotSettings botSettings, out RatingImportCommandData command)
    {
        // Runs of spaces are collapsed by RemoveEmptyEntries, and parts after the fourth are
        // ignored.
        var parts = arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The default hand type and the bot's rating system are set first, so they remain when no
        // hand type is given.
        command = new RatingImportCommandData { HandType = botSettings.Configuration.DefaultRatingType, RatingSystem = botSettings.Type.ToString() };
        // "@ann 1500 20" parses as username "ann", rating 1500 and 20 games; a missing '@', a
        // non-integer number or an unknown fourth word gives false.
        if (parts.Length < 3 || !parts[0].StartsWith('@') || !int.TryParse(parts[1], out var rating) || !int.TryParse(parts[2], out var games)
            || (parts.Length > 3 && !Enum.TryParse(parts[3], true, out HandType _)))
        {
            return false;
        }

        command.TelegramUsername = parts[0][1..];
        // The external rating is the same number as the imported rating.
        command.Rating = command.ExternalRating = rating;
        command.Games = games;
        // The hand type is matched without regard to case.
        command.HandType = parts.Length > 3 ? Enum.Parse<HandType>(parts[3], true) : command.HandType;
        return true;
    }

    /// <summary>
    /// The command name, in lower case, and the text after it; a command addressed to another bot
    /// is no command.
    /// </summary>
    internal static bool TryParseCommand(Message message, string botName, out string name, out string arguments)
    {
        // Both outputs are empty whenever the result is false.
        name = arguments = string.Empty;
        // A media message's caption is read like text, with its caption entities.
        var text = message.Text ?? message.Caption;
        // Only a bot command entity at the very start counts, so "hi /help" is no command.
        var entity = (message.Entities ?? message.CaptionEntities)?.FirstOrDefault(e => e.Type == MessageEntityType.BotCommand && e.Offset == 0);
        if (text == null || entity == null)
        {
            return false;
        }

        // Drops the leading '/' and splits off an addressed bot: "/Help@name" gives ["Help",
        // "name"].
        var command = text.Substring(1, entity.Length - 1).Split('@');
        // A command addressed to another bot is no command here, so the message goes on to dialog
        // and game parsing.
        if (command.Length > 1 && !command[1].Equals(botName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Lower-casing lets "/Help" match the "help" arm.
        name = command[0].ToLowerInvariant();
        // The arguments are everything after the whole command entity, including any "@name",
        // trimmed.
        arguments = text[entity.Length..].Trim();
        return true;
    }
}
