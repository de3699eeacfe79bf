using Microsoft.AspNetCore.Http;
using Telegram.Bot.Types;
using Telegram.Bot.Types.ReplyMarkups;

namespace ALDENO.Services.Abstractions;

/// <summary>
/// Sends a transient DM to a Telegram chat and schedules its deletion to satisfy the "no chat pollution" rule. Used by the
/// moderator find-by-email flow — the result never belongs in the public group chat, and the moderator's inbox isn't the right
/// place either, so we send via the player's PRIVATE chat (<c>telegramId</c>).
/// </summary>
/// <remarks>
/// <para><b>Fallback for unreachable recipients</b> (player blocked the bot, never opened a private chat). Caller picks one of two
/// strategies via <see cref="EphemeralFallback"/>:</para>
/// <list type="bullet">
///   <item><see cref="EphemeralFallback.SilentDrop"/> — log and return <see cref="EphemeralResult.Dropped"/>. Right call when
///   the moderator already knows who they're trying to reach (find-by-email lookup) and spamming the group with a "couldn't
///   DM" card the player will never see is just clutter.</item>
///   <item><see cref="EphemeralFallback.VisibleWithNotice"/> — send the message to the originating chat and leave it in place
///   (no auto-delete), so the moderator can see it isn't reaching the player.</item>
/// </list>
/// Restart-safety contract: never schedule purely an <c>Invoke</c>-style in-memory
/// delay — every successful ephemeral send leaves a row in <c>EphemeralTelegramMessages</c> BEFORE returning, and the
/// background <c>EphemeralMessageSweeper</c> picks up expired rows on its next pass. A process restart at any point doesn't
/// orphan the message.
/// </remarks>
public interface IEphemeralMessenger {
    /// <summary>
    /// Send text via the bot to <paramref name="sourceMessage"/>'s chat and schedule its deletion. Returns the outcome.
    /// </summary>
    /// <param name="sourceMessage">
    /// Drives the destination chat AND is used directly when <paramref name="fallback"/> promotes the message into the visible
    /// feed (group). Caller chooses whether to attempt a DM before calling.
    /// </param>
    /// <param name="text">Plain or Markdown text to deliver.</param>
    /// <param name="fallback">Behaviour when no live private chat exists for the recipient.</param>
    Task<EphemeralResult> SendAsync(
        Message sourceMessage,
        string text,
        EphemeralFallback fallback,
        CancellationToken cancellationToken,
        long? receiverUserId = null,
        ReplyMarkup? replyMarkup = null,
        string? callbackQueryId = null);

    /// <summary>
    /// Send a single photo via the bot to <paramref name="sourceMessage"/>'s chat and schedule its deletion.
    /// Companion to <see cref="SendAsync"/> for moderator workflows that hand a player a small static asset.
    /// Same fallback / restart-safety contract as the text path: the message is tracked in
    /// <c>EphemeralTelegramMessages</c> and the background sweeper deletes it.
    /// </summary>
    /// <remarks>
    /// The <paramref name="photo"/> parameter takes any of the standard Telegram.Bot input forms:
    /// <see cref="InputFileStream"/> for finite streams, <see cref="InputFileId"/> for a previously uploaded
    /// Telegram file id, or <see cref="InputFileUrl"/> for a pre-hosted URL.
    /// </remarks>
    Task<EphemeralResult> SendPhotoAsync(
        Message sourceMessage,
        InputFile photo,
        string? caption,
        EphemeralFallback fallback,
        CancellationToken cancellationToken,
        long? receiverUserId = null);

    /// <summary>
    /// Edit a player's persisted TG confirmation card in place. When <paramref name="receiverUserId"/> has a known
    /// ephemeral private chat (webhook-captured), edit that DM; otherwise fall back to the original group row so the
    /// visible thread still reflects the outcome.
    /// </summary>
    Task EditAsync(long chatId, int? messageId, long receiverUserId, int? ephemeralMessageId,
        string text, CancellationToken cancellationToken, InlineKeyboardMarkup? replyMarkup = null, int? topicId = null);

    /// <summary>
    /// Delete a player's persisted TG confirmation card. Prefer the PM — when present — over the source group row.
    /// </summary>
    Task DeleteAsync(long chatId, int? messageId, long receiverUserId, int? ephemeralMessageId, CancellationToken cancellationToken);
}
