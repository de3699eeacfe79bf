/*
 * Stores avatar images and reads one back as a FileStream by its Guid name. The
 * SetAvatarImageAsync overloads take a player id, while the UploadAvatarAsync overloads take only
 * the image source; both return a Guid.
 */
using Microsoft.AspNetCore.Http;

namespace ALDENO.Services.Abstractions;

public interface IImageStore {
    FileStream GetAvatar(Guid filename);

    Task<Guid> SetAvatarImageAsync(int playerId, string url, CancellationToken cancellationToken = default);
    Task<Guid> SetAvatarImageAsync(int playerId, IFormFile file, CancellationToken cancellationToken = default);
    /// <summary>
    /// Only this stream overload accepts an optional Telegram file id.
    /// </summary>
    Task<Guid> SetAvatarImageAsync(int playerId, Stream stream, string? telegramFileId = null, CancellationToken cancellationToken = default);

    Task<Guid> UploadAvatarAsync(IFormFile file, CancellationToken cancellationToken = default);
    Task<Guid> UploadAvatarAsync(string url, CancellationToken cancellationToken = default);
    Task<Guid> UploadAvatarAsync(Stream stream, CancellationToken cancellationToken = default);
}
