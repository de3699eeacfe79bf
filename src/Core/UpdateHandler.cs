/*
 * Routes each Telegram update received by polling to a handler for its update kind, and decides
 * how polling errors are logged, reported to the admin or escalated. Messages and callback queries
 * first resolve a player record, then ask an ICommandBuilder from a fresh DI scope for a command.
 * Message commands are not awaited by the update path, and disposal of their scope passes to
 * RunCommandSafely. Commands slower than five seconds get a temporary apology that is deleted once
 * they finish, and failed commands produce a retry notice. HandleUpdateAsync and HandleErrorAsync
 * share a counter of consecutive polling timeouts; the third in a row, or a critical polling
 * error, makes HandleErrorAsync throw ScopeRecreationRequiredException to its caller.
 */
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.DependencyInjection;
using Polly.Timeout;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Polling;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using ALDENO.Actions;
using ALDENO.Actions.Abstractions;
using ALDENO.Cache;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Implementations.AdminCommands;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Services.Abstractions;
using ALDENO.Translations;
using ALDENO.Extensions;

namespace ALDENO.Core;

/// <summary>
///     Обработчик всех входящих обновлений от Telegram API.
/// </summary>
public class UpdateHandler : IUpdateHandler
{
    private readonly ILogger<UpdateHandler> _logger;
    private readonly IDbService _database;
    private readonly IChatService _chatService;
    private readonly CustomTitle _customTitle;
    private readonly ICacheProvider _cacheProvider;
    private readonly IErrorReporting _errorReporting;
    private readonly IUnclassifiedAction _unclassifiedAction;
    /// <summary>
    /// Inline queries, callback queries, messages and bot-added events each get their own scope
    /// from this factory, so scoped services such as ICommandBuilder and IEphemeralMessenger live
    /// only as long as that piece of work.
    /// </summary>
    private readonly IServiceScopeFactory _serviceScopeFactory;
    /// <summary>
    /// Supplies the bot type used as the permissions cache key and the name shown in permission
    /// logs, and is passed to every command builder call.
    /// </summary>
    private readonly BotSettings _botSettings;
    /// <summary>
    /// Number of back-to-back polling timeouts at which HandleErrorAsync stops tolerating them and
    /// throws ScopeRecreationRequiredException.
    /// </summary>
    private const int MaxConsecutiveTimeouts = 3;
    /// <summary>
    /// Counts polling timeouts in a row. HandleErrorAsync increments it, while HandleUpdateAsync
    /// and any non-timeout error reset it to zero, so only an unbroken run reaches
    /// MaxConsecutiveTimeouts.
    /// </summary>
    private int _consecutiveTimeouts;

    /// <summary>
    ///     Конструктор с внедрением зависимостей.
    /// </summary>
    public UpdateHandler(
        ILogger<UpdateHandler> logger,
        IDbService database,
        IChatService chatService,
        CustomTitle customTitle,
        ICacheProvider cacheProvider,
        IErrorReporting errorReporting,
        IUnclassifiedAction unclassifiedAction,
        IServiceScopeFactory serviceScopeFactory,
        BotSettings botSettings)
    {
        _logger = logger;
        _database = database;
        _chatService = chatService;
        _customTitle = customTitle;
        _cacheProvider = cacheProvider;
        _errorReporting = errorReporting;
        _unclassifiedAction = unclassifiedAction;
        _serviceScopeFactory = serviceScopeFactory;
        _botSettings = botSettings;
    }

    /// <summary>
    ///     Async Handler на случай ошибок в процессе работы бота.
    /// </summary>
    public async Task HandleErrorAsync(
        ITelegramBotClient botClient,
        Exception exception,
        HandleErrorSource source,
        CancellationToken cancellationToken)
    {
        _logger.LogDebug("Entry point - Source: {Source}, ExceptionType: {ExceptionType}",
            source, exception.GetType().Name);

        // A 409 from the API is only logged as critical and returns at once: it is not reported to
        // the admin, leaves the timeout counter alone and never requests scope recreation.
        if (exception is ApiRequestException { ErrorCode: 409 } apiEx)
        {
            _logger.LogCritical(apiEx.Message);
            return;
        }

        // Cooldown before error reporting to avoid flood with connectivity issues
        if (exception is RequestException)
        {
            _logger.LogDebug("RequestException detected, applying 2s cooldown");
            // The delay honours the cancellation token, so during shutdown it throws out of this
            // handler instead of waiting the full two seconds.
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        }

        // The first matching pattern picks the text; the same string is logged, sent to the admin
        // and carried by any ScopeRecreationRequiredException thrown below.
        var errorMessage = exception switch
        {
            ApiRequestException ex =>
                $"Telegram API Error: [{ex.ErrorCode}], {source}, {ex.Message}",
            RequestException ex =>
                $"Telegram Request Error: [{ex.HttpStatusCode}], {source}, {ex.Source}, {ex.Message}",
            TimeoutException =>
                "Telegram API Error: Request timed out",
            _ =>
                $"Unexpected Error: [{exception.Source}], {source}, {exception.Message}",
        };

        _logger.LogError("{ErrorMessage}", errorMessage);

        // Check both top-level and nested timeout exceptions
        var isTimeout = exception is RequestException { Message: var msg } && msg.Contains("Request timed out") ||
                       HasInnerTimeoutRejected(exception);
        // In isTimeout above, && binds tighter than ||, so it means a RequestException whose
        // message contains "Request timed out", or a Polly TimeoutRejectedException anywhere in
        // the first ten links of the chain; a bare TimeoutException without either does not count.
        // Socket errors count only when polling raised them.
        var isSocketError = source == HandleErrorSource.PollingError && HasInnerSocketError(exception);

        // Telegram API 502 errors, timeouts and socket errors are not reported to the admin
        if (exception is not ApiRequestException { ErrorCode: 502 } &&
            !isTimeout && !isSocketError)
        {
            // Example: a 502 ApiRequestException, a polling IOException or a RequestException
            // reading "Request timed out" skips this report, while a 400 ApiRequestException, or a
            // socket error from a source other than polling, is reported.
            _logger.LogDebug("Reporting error to admin - ErrorType: {ErrorType}", exception.GetType().Name);
            await _errorReporting.ReportErrorToAdminAsync(errorMessage, exception);
        }

        // Timeout handling always ends inside this block. Non-polling timeouts return without
        // counting. With the counter at 0, the first and second polling timeouts raise it to 1 and
        // 2 and return; the third makes it 3, meets MaxConsecutiveTimeouts and throws. Throwing
        // does not reset the counter, so it stays at 3 until an update or a non-timeout error
        // arrives.
        if (isTimeout)
        {
            // Repeated polling timeouts: socket likely stale, a new scope is needed
            if (source == HandleErrorSource.PollingError)
            {
                _consecutiveTimeouts++;
                if (_consecutiveTimeouts >= MaxConsecutiveTimeouts)
                {
                    _logger.LogWarning(
                        "{Count} consecutive long-poll timeouts - forcing scope recreation to get a fresh socket",
                        _consecutiveTimeouts);
                    throw new ScopeRecreationRequiredException(
                        errorMessage,
                        exception);
                }
            }

            _logger.LogDebug(
                "Long-poll timeout detected ({Count}/{Max}), skipping scope recreation",
                _consecutiveTimeouts, MaxConsecutiveTimeouts);

            return;
        }

        // Any error that is not a timeout breaks the run, so the next polling timeout counts from
        // one again.
        _consecutiveTimeouts = 0;

        // Critical errors escalate only when they come from polling; the same exception from
        // another source falls through to the debug log below and counts as handled.
        if (source == HandleErrorSource.PollingError &&
            CriticalErrorDetector.IsCriticalError(exception))
        {
            _logger.LogWarning(
                "Critical error detected, requesting scope recreation - Exception: {ExceptionType}",
                exception.GetType().Name);
            throw new ScopeRecreationRequiredException(
                errorMessage,
                exception);
        }

        _logger.LogDebug("Exit point - Handled gracefully");
    }

    /// <summary>
    ///     Checks whether any exception in the chain is a Polly TimeoutRejectedException,
    ///     which indicates an HTTP polling timeout.
    /// </summary>
    private static bool HasInnerTimeoutRejected(Exception? ex)
    {
        // Walks at most ten exceptions down the InnerException chain, starting with the exception
        // itself. The loop condition stops at a null inner exception before it is used. Example: a
        // wrapper around an HttpRequestException around a TimeoutRejectedException returns true at
        // depth 2, while a match at depth 10 or deeper is never seen.
        for (var depth = 0; ex != null && depth < 10; ex = ex.InnerException!, depth++)
        {
            if (ex is TimeoutRejectedException)
                return true;
        }

        return false;
    }

    /// <summary>
    ///     Checks whether any exception in the chain is a socket-level error
    ///     (SocketException or IOException).
    /// </summary>
    private static bool HasInnerSocketError(Exception? ex)
    {
        // Same bounded ten-level walk as HasInnerTimeoutRejected, matching SocketException or
        // IOException; the caller uses it only for polling errors.
        for (var depth = 0; ex != null && depth < 10; ex = ex.InnerException!, depth++)
        {
            if (ex is SocketException or IOException)
                return true;
        }

        return false;
    }

    /// <summary>
    ///     Async обработчик всех входящих обновлений.
    /// </summary>
    public async Task HandleUpdateAsync(
        ITelegramBotClient botClient,
        Update update,
        CancellationToken cancellationToken)
    {
        _logger.LogDebug("Entry - UpdateType: {UpdateType}, UpdateId: {UpdateId}",
            update.Type, update.Id);
        
        // Throwing before the reset means a cancelled update leaves the current timeout run
        // untouched.
        cancellationToken.ThrowIfCancellationRequested();
        // Receiving an update shows that polling works again, so any run of polling timeouts is
        // broken here.
        _consecutiveTimeouts = 0;

        // Patterns are tried top to bottom and the first non-null payload wins. ChatMember updates
        // go straight to ResetPermissionsCache, while MyChatMember updates also check whether the
        // bot's own status changed. Any other kind, such as an edited message, is only logged.
        await (update switch
        {
            { Message: { } message }                   => OnMessageAsync(botClient, message, cancellationToken),
            { InlineQuery: { } inlineQuery }           => OnInlineQueryAsync(botClient, inlineQuery, cancellationToken),
            { ChosenInlineResult: { } chosenInlineResult } => OnChosenInlineResultAsync(botClient, chosenInlineResult,
                                                                   cancellationToken),
            { CallbackQuery: { } callbackQuery }       => OnCallbackQueryAsync(callbackQuery, cancellationToken),
            { MyChatMember: { } myChatMember }         => OnMyChatMemberAsync(botClient, myChatMember, cancellationToken),
            { ChatMember: { } chatMember }             => ResetPermissionsCache(botClient, chatMember),
            _                                          => UnknownUpdateHandlerAsync(botClient, update, cancellationToken)
        });
        
        _logger.LogDebug("Exit - UpdateType: {UpdateType}, UpdateId: {UpdateId}",
            update.Type, update.Id);
    }

    private async Task OnMyChatMemberAsync(ITelegramBotClient botClient, ChatMemberUpdated update, CancellationToken cancellationToken)
    {
        // The cache reset runs for every MyChatMember update before the bot check below;
        // ResetPermissionsCache itself skips changes the bot made.
        await ResetPermissionsCache(botClient, update);

        // Continue only when the member whose status changed is this bot.
        if (update.NewChatMember.User.Id != botClient.BotId) return;
        if (IsBotJustAdded(update))
        {
            // The scope exists only for the added case, so ChatSettingsAction, resolved as a
            // concrete type, is disposed when this branch returns.
            await using var scope = _serviceScopeFactory.CreateAsyncScope();
            var chatSettingsAction = scope.ServiceProvider.GetRequiredService<ALDENO.Actions.ChatSettingsAction>();
            await chatSettingsAction.OnBotAddedViaMyChatMemberAsync(update, cancellationToken);
            return;
        }

        // A removal marks the chat inaccessible by id. A transition that is neither added nor
        // removed, such as member to administrator, does nothing further.
        if (IsBotJustRemoved(update))
        {
            _logger.LogInformation("The bot has been removed from chat {ChatId} by {From}",
                update.Chat.Id, update.From);

            await _chatService.SetChatInaccessibleAsync(update.Chat.Id, true);
        }
    }
    
    /// <summary>
    /// Added means moving from an outside status to an inside one, for example Left to Member or
    /// Banned to Administrator. Restricted is judged by its IsMember flag, so Restricted with
    /// IsMember false turning into Restricted with IsMember true also counts as added.
    /// </summary>
    private static bool IsBotJustAdded(ChatMemberUpdated update) =>
        IsOutsideStatus(update.OldChatMember) && IsInsideStatus(update.NewChatMember);

    private static bool IsBotJustRemoved(ChatMemberUpdated update) =>
        IsInsideStatus(update.OldChatMember) && IsOutsideStatus(update.NewChatMember);

    /// <summary>
    /// A status that matches neither this helper nor IsInsideStatus makes both IsBotJustAdded and
    /// IsBotJustRemoved false.
    /// </summary>
    private static bool IsOutsideStatus(ChatMember member) => member switch
    {
        ChatMemberLeft      => true,
        ChatMemberBanned    => true,
        ChatMemberRestricted { IsMember: false } => true,
        _                   => false,
    };

    private static bool IsInsideStatus(ChatMember member) => member switch
    {
        ChatMemberMember                => true,
        ChatMemberAdministrator         => true,
        ChatMemberOwner                 => true,
        ChatMemberRestricted { IsMember: true } => true,
        _                               => false,
    };

    private async Task ResetPermissionsCache(ITelegramBotClient botClient, ChatMemberUpdated chatMember)
    {
        // Changes made by the bot itself are ignored, so its own promote or restrict actions
        // neither clear the cache nor remove admin rows.
        if (chatMember.From.Id == botClient.BotId)
            return;

        // The cache is cleared for the whole chat under this bot type, not only for the user whose
        // status changed.
        await _cacheProvider.ResetPermissionsCacheAsync(_botSettings.Type, chatMember.Chat.Id);

        // A member who is no administrator any more loses the stored admin row.
        if (chatMember.OldChatMember is ChatMemberAdministrator or ChatMemberOwner &&
            chatMember.NewChatMember is not (ChatMemberAdministrator or ChatMemberOwner) &&
            chatMember.NewChatMember.User.Id != botClient.BotId)
        {
            // Resolves the demoted user to a player in this chat so its id identifies the admin
            // row to remove. CancellationToken.None is used because this method receives no token.
            // The condition above excludes the bot itself even when it is demoted.
            var player = await chatMember.NewChatMember.User.GetOrCreatePlayerAsync(_database, chatMember.Chat.Id, CancellationToken.None);
            await _chatService.RemoveChatAdministratorAsync(chatMember.Chat.Id, player.Id);
        }
        // Logged for every change that passes the bot check, whether or not an admin row was
        // removed.
        _logger.LogInformation(
            "Changed {_botSettings.Name} permissions for {chatMember.NewChatMember.User} in {chatMember.Chat.Id}.",
            _botSettings.Name, chatMember.NewChatMember.User, chatMember.Chat.Id);
    }

    private Task UnknownUpdateHandlerAsync(ITelegramBotClient botClient, Update update,
        CancellationToken cancellationToken)
    {
        // Returns a completed task so the dispatcher's await finishes at once.
        _logger.LogInformation("Unknown update type: {update.Type}", update.Type);
        return Task.CompletedTask;
    }

    /// <summary>
    ///     Обработка inline-запросов.
    /// </summary>
    internal virtual async Task OnInlineQueryAsync(
        ITelegramBotClient botClient,
        InlineQuery inlineQuery,
        CancellationToken cancellationToken)
    {
        _logger.LogDebug("Received inline query from: {inlineQuery.From.Id}", inlineQuery.From.Id);

        // The scope is disposed when this method returns, which is after the command has finished
        // executing.
        await using var scope = _serviceScopeFactory.CreateAsyncScope();
        var commandBuilder = scope.ServiceProvider.GetRequiredService<ICommandBuilder>();
        var command = commandBuilder.CreateCommand(inlineQuery, _botSettings);

        // A null command means the builder matched nothing; it is logged as an error and nothing
        // else is done with the query here.
        if (command != null)
            await command.ExecuteAsync(cancellationToken);
        else
            _logger.LogError("Unexpected callback data: '{inlineQuery?.Query}' from {inlineQuery.From}",
                inlineQuery.Query, inlineQuery.From);
    }
    
    /// <summary>
    ///     Обработка выбора результата inline-запроса.
    /// </summary>
    internal virtual Task OnChosenInlineResultAsync(
        ITelegramBotClient botClient,
        ChosenInlineResult chosenInlineResult,
        CancellationToken cancellationToken)
    {
        // Chosen inline results are only logged; no command runs for them.
        _logger.LogInformation("Received inline result: {chosenInlineResult.ResultId}", chosenInlineResult.ResultId);
        return Task.CompletedTask;
    }

    /// <summary>
    ///     Обработка нажатий на кнопки.
    /// </summary>
    private async Task OnCallbackQueryAsync(CallbackQuery callbackQuery, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Callback data: '{callbackQuery?.Data}' from {callbackQuery.From}",
            callbackQuery.Data, callbackQuery.From);

        // Callbacks from bot accounts are dropped before any player lookup or database write.
        if (callbackQuery.From.IsBot)
        {
            _logger.LogInformation("Not talking with bots: {callbackQuery.From}", callbackQuery.From);
            return;
        }

        // When the callback carries no message, the user's own id stands in as the chat id for the
        // player lookup.
        var player = await callbackQuery.From.GetOrCreatePlayerAsync(
            _database,
            callbackQuery.Message?.Chat.Id ?? callbackQuery.From.Id,
            cancellationToken);

        await using var scope = _serviceScopeFactory.CreateAsyncScope();
        var commandBuilder = scope.ServiceProvider.GetRequiredService<ICommandBuilder>();
        // Unlike message commands, the callback command is awaited in full before the scope is
        // disposed. There is no delay apology or failure notice, and an exception from the command
        // propagates out of HandleUpdateAsync.
        var command = commandBuilder.CreateCommand(callbackQuery, player, _botSettings);

        if (command != null)
            await command.ExecuteAsync(cancellationToken);
        else
            _logger.LogError("Unexpected callback data: '{callbackQuery?.Data}' from {callbackQuery.From}",
                callbackQuery.Data, callbackQuery.From);

        // User info is refreshed only when the callback carries a message, because
        // UpdateAnyUserInfo needs its chat. It runs after the command and is skipped if the
        // command threw.
        if (callbackQuery.Message != null)
            await UpdateAnyUserInfo(callbackQuery.Message, player, cancellationToken);
    }

    /// <summary>
    ///     Обработка сообщений.
    /// </summary>
    internal async Task OnMessageAsync(
        ITelegramBotClient botClient,
        Message message,
        CancellationToken cancellationToken)
    {
        _logger.LogDebug("Entry - From: {FromId}, Chat: {ChatId}, MessageId: {MessageId}",
            message.From?.Id, message.Chat.Id, message.Id);

        // A message with no sender is treated like a bot message and ignored.
        if (message.From == null || message.From.IsBot)
        {
            _logger.LogInformation("Not talking with bots: {fromId} ({username})",
                message.From?.Id, message.From?.Username);
            return;
        }

        // Every message from a non-bot sender loads or creates the sender's player for this chat
        // before any command detection.
        var player = await message.From.GetOrCreatePlayerAsync(_database, message.Chat.Id, cancellationToken);

        _logger.LogDebug("Player resolved - PlayerId: {PlayerId}, TelegramUserId: {TelegramUserId}",
            player.Id, player.TelegramUserId);

        // Any group or supergroup message reactivates the chat; private chats and channels skip
        // this.
        switch (message.Chat.Type)
        {
            case ChatType.Group:
            case ChatType.Supergroup:
                await _chatService.ReactivateChatAsync(message.Chat.Id);
                break;
        }

        // Not declared with await using: when a command runs, RunCommandSafely takes over this
        // scope and disposes it after the command ends, which can be after this method has
        // returned.
        var scope = _serviceScopeFactory.CreateAsyncScope();

        // Tracks ownership of the scope. The finally block disposes it only while this method
        // still owns it, including when CreateCommandAsync or the no-command branch throws.
        var scopeTransferred = false;
        try
        {
            var command = await scope.ServiceProvider.GetRequiredService<ICommandBuilder>()
                .CreateCommandAsync(message, player, _botSettings);

            if (command is null)
            {
                _logger.LogDebug("No command detected - updating chat last message");

                // Private messages that are not commands get a help reply; group messages without
                // a command get no reply.
                if (message.Chat.Type == ChatType.Private)
                    await SuggestCommandsInPrivateAsync(botClient, message, player, cancellationToken);

                await _chatService.UpdateChatLastMessageAsync(message.GetTelegramIds(), player.Id);
                await UpdateAnyUserInfo(message, player, cancellationToken);
            }
            else
            {
                LogIncomingCommand(message, command);
                _logger.LogDebug("Starting RunWithExcuse for command {CommandType}", command.GetType().Name);
                // The returned task is not awaited. The command runs on while this method updates
                // the last message and user info, so those steps can run alongside it.
                // RunCommandSafely catches the command's exceptions itself.
                RunCommandSafely(botClient, message, command, player, scope, cancellationToken);
                // Set right after the call returns. From here on, the finally block leaves
                // disposal to RunCommandSafely even if a later await throws.
                scopeTransferred = true;

                // Each command decides through LogChatLastMessage whether it counts as the chat's
                // last message, whereas non-command messages always do.
                if (command.LogChatLastMessage)
                    await _chatService.UpdateChatLastMessageAsync(message.GetTelegramIds(), player.Id);

                _logger.LogDebug("Calling UpdateAnyUserInfo - PlayerId: {PlayerId}", player.Id);
                await UpdateAnyUserInfo(message, player, cancellationToken);

                _logger.LogDebug("Exit - PlayerId: {PlayerId}, CommandType: {CommandType}",
                    player.Id, command?.GetType().Name ?? "None");
            }
        }
        finally
        {
            if (!scopeTransferred)
                await scope.DisposeAsync();
        }
    }

    private async Task SuggestCommandsInPrivateAsync(
        ITelegramBotClient botClient,
        Message message,
        PlayerModel player,
        CancellationToken cancellationToken)
    {
        // The help text comes from the player's translation.
        var translation = player.GetTranslation();
        await botClient.SafeRespondInChat(
            _logger,
            message,
            translation.Help_unknown_message_in_PM,
            chatService: _chatService,
            sourceTag: "SuggestCommandsInPrivateAsync",
            cancellationToken: cancellationToken);
    }

    private async Task UpdateAnyUserInfo(
        Message message,
        PlayerModel player,
        CancellationToken cancellationToken)
    {
        _logger.LogDebug("Entry - PlayerId: {PlayerId}, MessageType: {MessageType}",
            player.Id, message.Type);

        // Leave notices skip all updates, so neither the custom title nor any avatar is refreshed
        // for them.
        if (message.Type == MessageType.LeftChatMember)
        {
            _logger.LogDebug("Skipping - LeftChatMember message");
            return;
        }

        _logger.LogDebug("Updating custom title - PlayerId: {PlayerId}, ChatId: {ChatId}",
            player.Id, message.Chat.Id);
        // Steps run in a fixed order: custom title, then the sender's avatar, then each new
        // member.
        await _customTitle.UpdateCustomTitleAsync(message.Chat.Id, player, cancellationToken);

        _logger.LogDebug("Starting UpdateAvatarImageAsync - PlayerId: {PlayerId}, TelegramUserId: {TelegramUserId}",
            player.Id, player.TelegramUserId);
        // The UtcNow difference feeds only the debug log; nothing depends on the duration.
        var avatarUpdateStartTime = DateTime.UtcNow;
        await _unclassifiedAction.UpdateAvatarImageAsync(player, cancellationToken);
        var avatarUpdateDuration = DateTime.UtcNow - avatarUpdateStartTime;

        _logger.LogDebug("Completed UpdateAvatarImageAsync - PlayerId: {PlayerId}, Duration: {Duration}ms",
            player.Id, avatarUpdateDuration.TotalMilliseconds);

        var newChatMembers = message.NewChatMembers;
        // NewChatMembers is null for ordinary messages. When a join message lists several users,
        // each one is resolved to a player in this chat and has its avatar refreshed, one after
        // another.
        if (newChatMembers != null)
        {
            _logger.LogDebug("Processing {Count} new chat members", newChatMembers.Length);
            foreach (var user in newChatMembers)
            {
                _logger.LogDebug("Processing new member - TelegramUserId: {TelegramUserId}", user.Id);
                var playerInfo = await user.GetOrCreatePlayerAsync(_database, message.Chat.Id, cancellationToken);

                var newPlayerAvatarStartTime = DateTime.UtcNow;
                await _unclassifiedAction.UpdateAvatarImageAsync(playerInfo, cancellationToken);
                var newPlayerAvatarDuration = DateTime.UtcNow - newPlayerAvatarStartTime;

                _logger.LogDebug("Completed avatar for new member - PlayerId: {PlayerId}, Duration: {Duration}ms",
                    playerInfo.Id, newPlayerAvatarDuration.TotalMilliseconds);
            }
        }

        _logger.LogDebug("Exit - PlayerId: {PlayerId}", player.Id);
    }

    internal async Task RunCommandSafely(
        ITelegramBotClient botClient,
        Message message,
        AbstractCommand command,
        PlayerModel player,
        AsyncServiceScope scope,
        CancellationToken cancellationToken)
    {
        // Takes ownership of the scope handed over by OnMessageAsync. The discard disposes it when
        // this method finishes, after the command, the apology cleanup and any failure notice, so
        // IEphemeralMessenger stays usable until then.
        await using var _ = scope;
        var ephemeral = scope.ServiceProvider.GetRequiredService<IEphemeralMessenger>();
        try
        {
            await RunWithExcuse(botClient, message, command, player, ephemeral, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A cancellation caused by this handler's own token is treated as shutdown and only
            // logged. An OperationCanceledException raised while the token is not cancelled falls
            // through to the general catch and notifies the user.
            _logger.LogDebug("Command {CommandType} cancelled during shutdown", command.GetType().Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Command {CommandType} failed for player {PlayerId} - notifying user",
                command.GetType().Name, player.Id);
            // Any other exception, including one rethrown by RunWithExcuse after the apology was
            // deleted, is logged and turned into a retry notice.
            await NotifyCommandFailedAsync(botClient, message, command, player, ephemeral, cancellationToken);
        }
    }

    private async Task NotifyCommandFailedAsync(
        ITelegramBotClient botClient,
        Message message,
        AbstractCommand command,
        PlayerModel player,
        IEphemeralMessenger ephemeral,
        CancellationToken cancellationToken)
    {
        // No notice is sent during shutdown or for commands that must stay quiet.
        if (cancellationToken.IsCancellationRequested || ShouldStayQuietInChat(command))
            return;

        var translation = player.GetTranslation();
        await ephemeral.SendAsync(
            message,
            translation.Command_failed_retry,
            EphemeralFallback.VisibleWithNotice,
            cancellationToken);
    }

    /// <summary>
    /// AddChatCommand is the only quiet command: it gets neither the delay apology nor the failure
    /// notice.
    /// </summary>
    private static bool ShouldStayQuietInChat(AbstractCommand command)
        => command is AddChatCommand;

    internal async Task RunWithExcuse(
        ITelegramBotClient botClient,
        Message message,
        AbstractCommand command,
        PlayerModel player,
        IEphemeralMessenger ephemeral,
        CancellationToken cancellationToken)
    {
        // ExecuteAsync runs synchronously up to its first incomplete await, and the 5000 ms delay
        // starts only after that, so time spent before the command's first await is not counted
        // toward the apology threshold.
        var executeTask = command.ExecuteAsync(cancellationToken);
        var timeoutTask = Task.Delay(5000, cancellationToken);

        EphemeralResult? excuse = null;
        // If the command finishes first, WhenAny returns executeTask and no apology is sent. For
        // example, a seven-second command gets the apology at about five seconds, while a
        // three-second one never does.
        if (await Task.WhenAny(executeTask, timeoutTask) == timeoutTask && !ShouldStayQuietInChat(command))
        {
            _logger.LogDebug("Command execution exceeded 5s - sending excuse message - CommandType: {CommandType}",
                command.GetType().Name);
            var translation = player.GetTranslation();
            try
            {
                excuse = await ephemeral.SendAsync(
                    message,
                    translation.Delay_excuse,
                    EphemeralFallback.VisibleWithNotice,
                    cancellationToken);
            }
            catch (Exception ex)
            {
                // The command is still awaited below, whether or not the apology went out.
                _logger.LogWarning("Unable to send the delay apology: {Message}", ex.Message);
            }
        }

        // The command's exception is held rather than thrown, so the apology can be removed first.
        Exception? execException = null;
        try
        {
            await executeTask;
        }
        catch (Exception ex)
        {
            _logger.LogCritical(
                "Command execution failed - CommandType: {CommandType}, Exception: {ExceptionType}, Message: {Message}",
                command.GetType().Name,
                ex.GetType().Name,
                ex.Message);
            execException = ex;
        }

        // excuse stays null when no apology was sent or sending it failed, and a result whose
        // Message is null also skips deletion.
        var excuseMessage = excuse?.Message;
        if (excuseMessage != null)
        {
            _logger.LogDebug("Removing excuse message - MessageId: {MessageId}", excuseMessage.Id);
            // The receiver id falls back from the result's own ReceiverUserId to the message
            // sender, and then to 0 when the message has no sender.
            await ephemeral.DeleteAsync(
                excuseMessage.Chat.Id,
                excuseMessage.Id,
                receiverUserId: excuse!.ReceiverUserId ?? message.From?.Id ?? 0,
                ephemeralMessageId: excuse.EphemeralMessageId,
                cancellationToken: cancellationToken);
        }

        // Rethrowing through ExceptionDispatchInfo keeps the command's original stack trace for
        // the log in RunCommandSafely.
        if (execException is not null)
            ExceptionDispatchInfo.Capture(execException).Throw();
    }

    private void LogIncomingCommand(Message message, AbstractCommand command)
    {
        // The raw string literal keeps the quotes around the message text; the logged fields are
        // the command class name, the text, the chat ids, the replied-to message id and the chat
        // title.
        _logger.LogInformation(
            """
            Incoming {CommandName}: "{message.Text}" ChatIds={ChatIds}, ReplyToId={MessageReplyId} title = {ChatTitle}
            """,
            command.GetType().Name,
            message.Text,
            message.GetTelegramIds(),
            message.GetReplyToMessage()?.MessageId,
            message.Chat.Title);
    }
}
