/*
 * Puts a tag showing a player's highest rating on that player's membership in a group chat, but
 * only where the bot has the rights to do so. The overload that takes a player id loads the player
 * and passes it to the overload that takes a model, so the permission check runs once in each. The
 * permission answer comes from the cache, which is given CheckCustomTitlePermissionsAsync to call
 * when it needs a fresh one. Writes for one chat are serialized through a dictionary of per-chat
 * semaphores that every call shares. Unchanged titles and failed API calls both end in false
 * rather than an exception.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using ALDENO.Cache;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Core;

namespace ALDENO.Actions
{
    public class CustomTitle
    {
        private ITelegramBotClient _botClient;
        private IPlayerRepository _playerRepository;

        private readonly ILogger<CustomTitle> _logger;
        private readonly ICacheProvider _cache;
        private readonly BotSettings _botSettings;

        /// <summary>
        /// Maps a chat id to the semaphore that guards tag writes in that chat. The dictionary
        /// object itself also serves as the lock for the hand-over between taking and removing
        /// entries.
        /// </summary>
        private readonly ConcurrentDictionary<long, SemaphoreSlim> _locks;

        public CustomTitle(
            ILogger<CustomTitle> logger,
            ITelegramBotClient botClient,
            ICacheProvider cache,
            IPlayerRepository playerRepository,
            BotSettings botSettings)
        {
            _botClient = botClient;
            _playerRepository = playerRepository;

            _logger = logger;
            _cache = cache;
            _botSettings = botSettings;

            _locks = new();
        }

        /// <summary>
        /// A null chat id, a chat where tags are not allowed and an unknown player id all return
        /// false before any lock is taken.
        /// </summary>
        public virtual async Task<bool> UpdateCustomTitleAsync(long? chatId, int playerId, CancellationToken cancellationToken)
        {
            if (chatId == null || !await IsCustomTitleAllowedAsync(chatId.Value, cancellationToken))
            {
                return false;
            }
            
            var player = await _playerRepository.GetPlayerAsync(playerId, true, false);

            if (player == null)
            {
                _logger.LogWarning($"Player {playerId} not found, unable to set a member tag.");
                return false;
            }

            return await UpdateCustomTitleAsync(chatId.Value, player, cancellationToken);
        }

        public virtual async Task<bool> UpdateCustomTitleAsync(long chatId, PlayerModel player, CancellationToken cancellationToken)
        {
            if (!await IsCustomTitleAllowedAsync(chatId, cancellationToken))
            {
                return false;
            }

            // The tag is set for a Telegram user, so a player without a linked account cannot be
            // tagged.
            if (player.TelegramUserId == null)
            {
                _logger.LogError($"Player {player} has no TelegramUserId!");
                return false;
            }

            // There is one semaphore per chat, so tag writes within a chat are serialized while
            // different chats proceed in parallel. A semaphore whose entry was dropped while this
            // caller waited for it is let go, and the chat's current one is taken instead.
            SemaphoreSlim semaphore;
            while (true)
            {
                semaphore = _locks.GetOrAdd(chatId, _ => new SemaphoreSlim(1, 1));
                // This wait sits outside the try block, so a cancelled wait throws before the
                // semaphore is held and the finally block never releases a semaphore this call
                // does not own.
                await semaphore.WaitAsync(cancellationToken);
                lock (_locks)
                {
                    if (_locks.TryGetValue(chatId, out var current) && current == semaphore)
                    {
                        break;
                    }
                }

                semaphore.Release();
            }

            try
            {
                // Only hands whose type is in the configured rating set count toward the title.
                var playerRatingSet = player.Hands.Where(r => _botSettings.RatingSet.Contains(r.HandType));

                // No tag is set until at least one counted rating has moved off the start rating.
                // With a start of 1200 and counted ratings 1200 and 1200 this returns false; with
                // 1200 and 1215 the tag goes ahead.
                if (!playerRatingSet.Any() || playerRatingSet.All(r => r.Rating == _botSettings.Configuration.StartRatingElo))
                {
                    return false;
                }

                var title = GenerateCustomTitle(playerRatingSet);

                // The cache compares the new title with the one stored for this user, so an
                // unchanged title skips the API call.
                if (IsCustomTitleAlreadyUsed(chatId, player.TelegramUserId.Value, title))
                {
                    return false;
                }

                try
                {
                    await _botClient.SetChatMemberTag(chatId, player.TelegramUserId.Value, title, cancellationToken: cancellationToken);
                    _logger.LogInformation($"New member tag for {player}: {title}");

                    return true;
                }
                catch (Exception e)
                {
                    // Any API failure resets the user's cached title and is logged, and the caller
                    // only sees false.
                    await _cache.ResetUserTitleAsync(_botSettings.Type, chatId, player.TelegramUserId.Value);
                    _logger.LogWarning($"Unable to change a tag for {player}: {e.Message}");
                    return false;
                }
            }
            finally
            {
                semaphore.Release();

                // A count of 1 means no other caller holds the semaphore, so its dictionary entry
                // is dropped. Without this, the dictionary would keep one entry for every chat
                // ever seen. The check and the removal run under the lock that the taking side
                // checks its entry under, and only this semaphore's entry is removed.
                lock (_locks)
                {
                    if (semaphore.CurrentCount == 1)
                    {
                        _locks.TryRemove(new KeyValuePair<long, SemaphoreSlim>(chatId, semaphore));
                    }
                }
            }
        }

        /// <summary>
        /// True only for an editable administrator who has CanManageChat and none of the delete,
        /// restrict, video chat, promote or edit rights, and who is not anonymous. That member's
        /// change-info, pin and topic rights must also match the given chat permissions exactly.
        /// </summary>
        internal static bool JustCustomTitle(ChatMember member, ChatPermissions permissions) => member is ChatMemberAdministrator administrator
            && administrator.CanBeEdited && administrator.CanChangeInfo == permissions.CanChangeInfo && !administrator.CanDeleteMessages
            && !administrator.CanRestrictMembers && administrator.CanPinMessages == permissions.CanPinMessages
            && administrator.CanManageTopics == permissions.CanManageTopics
            && !administrator.CanManageVideoChats && !administrator.IsAnonymous && !administrator.CanPromoteMembers
            && !administrator.CanEditMessages && administrator.CanManageChat;

        private bool IsCustomTitleAlreadyUsed(long chatId, long userId, string title)
            => _cache.IsSameTitle(_botSettings.Type, chatId, userId, title);

        private async Task<bool> IsCustomTitleAllowedAsync(long chatId, CancellationToken cancellationToken)
        {
            // Private chats with users have positive ids, and tags only apply in group chats,
            // which have negative ids.
            if (chatId > 0)
            {
                return false;
            }

            return await _cache.GetCustomTitlePermissionsAsync(_botSettings.Type, chatId, () => CheckCustomTitlePermissionsAsync(chatId, cancellationToken));
        }

        private async Task<bool> CheckCustomTitlePermissionsAsync(long chatId, CancellationToken cancellationToken)
        {
            _logger.LogInformation($"Obtaining chat {chatId} permissions.");

            // The bot qualifies only as an administrator that either can pin messages or has
            // CanManageTags set to true. A null CanManageTags counts as no, and any other member
            // status gives false.
            var isPermitted = await _botClient.GetChatMember(chatId, _botClient.BotId, cancellationToken)
                is ChatMemberAdministrator rights && (rights.CanManageTags == true || rights.CanPinMessages);

            _logger.LogInformation($"Chat {chatId} is {(isPermitted ? "" : "NOT ")}permitted to set member tags for bot id {_botClient.BotId}.");

            return isPermitted;
        }

        /// <summary>
        /// With counted ratings 1250 and 1310, the title is "1310" followed by a space and the
        /// configured rating name.
        /// </summary>
        internal string GenerateCustomTitle(IEnumerable<HandModel> playerRatingSet)
            => $"{playerRatingSet.Max(r => r.Rating)} {_botSettings.RatingName(new())}";
    }
}
