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
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Helpers;
using ALDENO.Models;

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

    public async Task<AbstractCommand> CreateCommandAsync(Message message, PlayerModel player, BotSettings botSettings)
    {
        var chatLanguage = message.Chat.Type == ChatType.Private ? null : await chatService.GetChatLanguage(message.Chat.Id);
        var culture = CultureInfoHelper.GetCultureInfo(player, chatLanguage);
        if (!TryParseCommand(message, botSettings.Name, out var name, out var arguments))
        {
            return null!;
        }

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
            "revert" => Run<HelpAction>(culture, (help, ct) => help.Revert(message, ct)),
            "import" => Run<HelpAction>(culture, (help, ct) => help.Import(message, ct)),
            "addchat" => new AddChatCommand(message, chatService, services.GetRequiredService<IDbService>(),
                services.GetRequiredService<ITelegramBotClient>(), logger),
            _ => null!,
        };
    }

    public AbstractCommand CreateCommand(CallbackQuery callbackQuery, PlayerModel? player, BotSettings botSettings)
    {
        return null!;
    }

    public AbstractCommand CreateCommand(InlineQuery inlineQuery, BotSettings botSettings) =>
        Run<HelpAction>(CultureInfoHelper.GetCultureInfo(inlineQuery.From.LanguageCode), (help, ct) => help.SearchAsync(inlineQuery, ct));

    /// <summary>
    /// /start: the search switch for an inline search payload, else the welcome.
    /// </summary>
    private static Task Start(HelpAction help, Message message, PlayerModel player, string arguments, CancellationToken cancellationToken)
    {
        if (arguments.StartsWith(SearchStartPrefix))
        {
            return help.SearchSwitchMessage(player,
                new StartCommandData { Type = StartType.Search, SearchString = arguments[SearchStartPrefix.Length..].Replace('_', ' ') },
                cancellationToken);
        }

        return help.WelcomeAsync(message,
            new StartCommandData { Type = arguments.Length > 0 ? StartType.DeepLink : StartType.Default }, cancellationToken);
    }

    /// <summary>
    /// A command of the action, in the language of the update.
    /// </summary>
    private ActionCommand Run<TAction>(CultureInfo culture, Func<TAction, CancellationToken, Task> execute, bool logChatLastMessage = false)
        where TAction : IAldenoAction
    {
        var action = services.GetRequiredService<TAction>();
        action.CurrentCultureInfo = culture;
        return new ActionCommand(action, ct => execute(action, ct), logChatLastMessage);
    }

    private ActionCommand Run<TAction>(CultureInfo culture, Action<TAction, CancellationToken> execute) where TAction : IAldenoAction =>
        Run<TAction>(culture, (action, ct) =>
        {
            execute(action, ct);
            return Task.CompletedTask;
        });

    /// <summary>
    /// The command name, in lower case, and the text after it; a command addressed to another bot
    /// is no command.
    /// </summary>
    internal static bool TryParseCommand(Message message, string botName, out string name, out string arguments)
    {
        name = arguments = string.Empty;
        var text = message.Text ?? message.Caption;
        var entity = (message.Entities ?? message.CaptionEntities)?.FirstOrDefault(e => e.Type == MessageEntityType.BotCommand && e.Offset == 0);
        if (text == null || entity == null)
        {
            return false;
        }

        var command = text.Substring(1, entity.Length - 1).Split('@');
        if (command.Length > 1 && !command[1].Equals(botName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        name = command[0].ToLowerInvariant();
        arguments = text[entity.Length..].Trim();
        return true;
    }
}
