using System.Globalization;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using ALDENO.Actions.Abstractions;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Services;
using ALDENO.Services.Abstractions;
using ALDENO.Helpers;

namespace ALDENO.Actions;

/// <summary>
/// Base of the actions: the language of the current update, its texts, and the tasks the action
/// leaves running for the command to await.
/// </summary>
public abstract class ActionsBase(ILogger logger, IDbService database, BotSettings botSettings) : IAldenoAction
{
    protected readonly IDbService _database = database;
    protected readonly BotSettings _botSettings = botSettings;
    private readonly List<Task> _deferred = [];

    public CultureInfo CurrentCultureInfo { get; set; } = CultureInfoHelper.GetCultureInfo((string?)null);

    /// <summary>The bot's username, for links that open the bot.</summary>
    protected string BotName => _botSettings.Name;

    /// <summary>The rating's name in the current language.</summary>
    protected string RatingName => _botSettings.RatingName(Translation());

    /// <summary>
    /// The texts in the culture's language, by default in the current one.
    /// </summary>
    protected TranslationBase Translation(CultureInfo? culture = null) => Helper.GetTranslation(culture ?? CurrentCultureInfo);

    /// <summary>
    /// A task that may finish after the action returns; the command awaits it.
    /// </summary>
    protected void AddDeferred(Task task)
    {
        lock (_deferred)
        {
            _deferred.Add(task);
        }
    }

    /// <summary>
    /// Awaits the deferred tasks; a failed one is logged.
    /// </summary>
    public async Task WhenDeferredAsync()
    {
        Task[] tasks;
        lock (_deferred)
        {
            tasks = [.. _deferred];
            _deferred.Clear();
        }

        try
        {
            await Task.WhenAll(tasks);
        }
        catch (Exception)
        {
            foreach (var failed in tasks.Where(t => t.IsFaulted))
            {
                logger.LogError(failed.Exception, "A deferred task of {Action} failed.", GetType().Name);
            }
        }
    }

    /// <summary>
    /// Whether the bot removes the command messages it has answered.
    /// </summary>
    protected bool IsRemoveCommandAllowed() => true;

    protected bool IsSuperAdmin(PlayerModel player) => player.TelegramUserId == _botSettings.Configuration.SuperAdmin;

    protected bool IsSuperAdmin(User user) => user.Id == _botSettings.Configuration.SuperAdmin;

    /// <summary>The tournament's organizer, or the super admin, may start and finish it.</summary>
    protected bool IsOrganizer(TournamentModel tournament, PlayerModel player) => tournament.OrganizerId == player.Id || IsSuperAdmin(player);

    /// <summary>
    /// A private message to the hand's player, when the player has a Telegram account.
    /// </summary>
    protected async Task SafeRespondPersonalMessage(ITelegramBotClient botClient, HandModel hand, string text, CancellationToken cancellationToken)
    {
        if (hand.TelegramUserId is { } userId)
        {
            await botClient.SafeRespondPersonalMessage(logger, _database, userId, text, cancellationToken);
        }
    }

    /// <summary>
    /// Redraws the players' private confirmation cards that list any of the games, each with the
    /// state of all the games on it.
    /// </summary>
    protected async Task RefreshBatchPmCardsAsync(ITelegramBotClient botClient, IGameRepository gameRepository, GameMessageGenerator messageGenerator,
        IEnumerable<GameModel> games, string chatLanguage, CancellationToken cancellationToken)
    {
        var gameList = games.ToList();
        var cards = await gameRepository.GetConfirmationMessagesForGamesAsync(gameList.Select(g => g.Id));
        foreach (var card in cards)
        {
            var cardGameIds = card.Games.Select(cg => cg.GameId).ToHashSet();
            var cardGames = gameList.Where(g => cardGameIds.Contains(g.Id)).ToList();
            var recipient = cardGames.Select(g => g.PlayerHand1.PlayerId == card.PlayerId ? g.PlayerHand1 : g.PlayerHand2)
                .FirstOrDefault(h => h.PlayerId == card.PlayerId);
            if (recipient == null)
            {
                continue;
            }

            var text = messageGenerator.Confirmation(cardGames, chatLanguage, out var keyboard, recipient: recipient);
            AddDeferred(botClient.SafeEditMessageText(logger, card.TelegramChatId, card.MessageId, text, ParseMode.Html, keyboard,
                LinkPreviewOptions.Disabled, cancellationToken));
        }
    }

    /// <summary>
    /// The players whose private confirmation cards show only confirmed or discarded games: the
    /// card already tells them the outcome.
    /// </summary>
    protected async Task<HashSet<int>> GetTerminalCardPlayersAsync(IGameRepository gameRepository, IEnumerable<GameModel> batchGames)
    {
        var games = batchGames.ToDictionary(g => g.Id);
        var cards = await gameRepository.GetConfirmationMessagesForGamesAsync(games.Keys);
        return cards
            .Where(c => c.Games.All(cg => !games.TryGetValue(cg.GameId, out var g) || g.IsConfirmed() || g.IsDiscarded()))
            .Select(c => c.PlayerId)
            .ToHashSet();
    }

    /// <summary>
    /// Whether the command may run in the message's chat: a private chat, or a group that the bot
    /// serves (one it was added to and still is in). In any other group the command message is
    /// removed and the sender is told in private.
    /// </summary>
    protected async Task<bool> ValidateAllowedChats(ITelegramBotClient botClient, Message message, IChatService chatService,
        IEphemeralMessenger ephemeralMessenger, CancellationToken cancellationToken)
    {
        if (message.Chat.Type == ChatType.Private ||
            (await chatService.GetAllowedChatsAsync(true)).Any(c => c.TelegramChatId == message.Chat.Id))
        {
            return true;
        }

        logger.LogWarning("{Action}: chat {ChatId} is not an allowed chat.", GetType().Name, message.Chat.Id);
        if (IsRemoveCommandAllowed())
        {
            AddDeferred(botClient.TryRemoveMessage(logger, message, cancellationToken));
        }

        await ephemeralMessenger.SendAsync(message, Translation().Not_allowed_user, EphemeralFallback.SilentDrop, cancellationToken);
        return false;
    }

    /// <summary>
    /// A command that only works in a group the bot serves: refused, as ValidateAllowedChats says,
    /// in a group it doesn't serve, and with the given answer in a private chat.
    /// </summary>
    protected async Task<bool> ValidateAllowedGroupAsync(ITelegramBotClient botClient, Message message, IChatService chatService,
        IEphemeralMessenger ephemeralMessenger, string privateChatAnswer, CancellationToken cancellationToken)
    {
        if (!await ValidateAllowedChats(botClient, message, chatService, ephemeralMessenger, cancellationToken))
        {
            return false;
        }

        if (message.Chat.Type == ChatType.Private)
        {
            await botClient.RespondInChat(message, privateChatAnswer, cancellationToken: cancellationToken);
            return false;
        }

        return true;
    }
}
