/*
 * Holds the dependencies shared by the action's partial files through its primary constructor,
 * passing logger, database and settings on to ActionsBase, and refreshes a player's stored avatar
 * from the Telegram profile photo.
 */
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Models;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.RatingSystems;
using ALDENO.Services.Abstractions;

namespace ALDENO.Actions;

/// <summary>
/// Chat housekeeping, administration commands and data maintenance.
/// </summary>
public partial class UnclassifiedAction(
    ILogger<UnclassifiedAction> logger,
    IDbService database,
    BotSettings botSettings,
    ITelegramBotClient botClient,
    IPlayerRepository playerRepository,
    TimeProvider timeProvider,
    IChatService chatService,
    IGameRepository gameRepository,
    IDialogRepository dialogRepository,
    IRatingSystem ratingSystem,
    IEphemeralMessenger ephemeralMessenger,
    CustomTitle customTitle,
    Func<TTRatingDB> contextFactory) : ActionsBase(logger, database, botSettings), IUnclassifiedAction
{
    /// <summary>
    /// Fetches the user's Telegram profile photo and stores it as the player's avatar, unless the
    /// stored one was checked within the update interval or is the same photo.
    /// </summary>
    public async Task UpdateAvatarImageAsync(PlayerModel player, CancellationToken cancellationToken)
    {
        var configuration = _botSettings.Configuration;
        // Skips players without a Telegram user id, and players whose avatar was checked within
        // AvatarUpdateInterval; a player with no avatar yet is checked each time.
        if (player.TelegramUserId is not { } userId ||
            (player.AvatarImage != null && timeProvider.GetUtcNow().UtcDateTime - player.LastAvatarUpdateCheck < configuration.AvatarUpdateInterval))
        {
            return;
        }

        // With limit 1 only the first profile photo comes back, as an array of sizes.
        var photos = await botClient.GetUserProfilePhotos(userId, limit: 1, cancellationToken: cancellationToken);
        // No photo, or a photo with no sizes, leaves the player unchanged and the check time
        // untouched.
        if (photos.Photos.FirstOrDefault() is not { Length: > 0 } sizes)
        {
            return;
        }

        // The largest size that fits the avatar limit, else the smallest one.
        var photo = sizes.Where(s => s.Width <= configuration.AvatarMaxSize).MaxBy(s => s.Width) ?? sizes.MinBy(s => s.Width)!;
        // Only a player who already has an avatar asks the repository about the photo's unique id;
        // when no update is needed only the check time is renewed.
        if (player.AvatarImage != null && !await playerRepository.ShouldUpdateAvatarAsync(player.Id, photo.FileUniqueId, cancellationToken))
        {
            await playerRepository.UpdateLastAvatarCheckAsync(player.Id, cancellationToken);
            return;
        }

        // Each stored avatar gets a new file name, so a replaced photo never overwrites the
        // earlier file here.
        var imageName = Guid.NewGuid();
        Directory.CreateDirectory(configuration.AvatarsPath);
        await using (var file = System.IO.File.Create(Path.Combine(configuration.AvatarsPath, $"{imageName}.jpg")))
        {
            var info = await botClient.GetFile(photo.FileId, cancellationToken);
            await botClient.DownloadFile(info.FilePath!, file, cancellationToken);
        }

        // The unique id saved here is what ShouldUpdateAvatarAsync is later asked about.
        await playerRepository.SetAvatarImageAsync(player.Id, imageName, photo.FileUniqueId, cancellationToken);
        logger.LogInformation("Avatar of player {PlayerId} stored as {ImageName}.", player.Id, imageName);
    }
}
