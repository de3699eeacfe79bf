using System.Globalization;
using Microsoft.Extensions.Logging;
using Telegram.Bot.Types;
using ALDENO.Actions.Abstractions;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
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
}
