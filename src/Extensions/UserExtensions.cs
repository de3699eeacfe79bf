using Telegram.Bot.Types;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;

namespace ALDENO.Extensions;

/// <summary>
/// Names and players of Telegram users.
/// </summary>
public static class UserExtensions
{
    public static string FullName(this User user) =>
        string.IsNullOrWhiteSpace(user.LastName) ? user.FirstName : $"{user.FirstName} {user.LastName}";

    /// <summary>
    /// The player of the user, created on first contact; chatId is the chat the user was seen in.
    /// </summary>
    public static Task<PlayerModel> GetOrCreatePlayerAsync(this User user, IDbService database, long chatId, CancellationToken cancellationToken) =>
        database.GetOrCreateUserByTelegramIdAsync(user.Id, user.Username!, user.FullName(), chatId, user.LanguageCode!, cancellationToken);
}
