/*
 * Sends every reported error, whether from the HTTP exception handler, an unobserved task or a
 * direct call, down one path: an exception log row is saved first, then the super admin gets the
 * message in a private chat. Register has to be called for unobserved task exceptions to be
 * reported. Failures while reporting are caught and logged.
 */
using System.Net;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Services.Abstractions;

namespace ALDENO.Services;

/// <summary>
/// Stores each reported error in the exception log and tells the super admin in private.
/// </summary>
public class ErrorReporting(ITelegramBotClient botClient, IDbService database, BotSettings botSettings, ILogger<ErrorReporting> logger) : IErrorReporting
{
    public async Task HandleHttpExceptionAsync(HttpContext context)
    {
        // Only acts when the handler feature carries an error; otherwise nothing is reported.
        if (context.Features.Get<IExceptionHandlerFeature>()?.Error is { } exception)
        {
            await ReportErrorToAdminAsync($"{context.Request.Method} {context.Request.Path}: {exception.Message}", exception);
        }
    }

    public void Register()
    {
        // The task is discarded. Each Register call adds another handler, so each error would be
        // reported once per call.
        TaskScheduler.UnobservedTaskException += (_, e) =>
            _ = ReportErrorToAdminAsync($"Unobserved task exception: {e.Exception.Message}", e.Exception);
    }

    public async Task ReportErrorToAdminAsync(string errorMessage, Exception exception, bool encodeMessage = true)
    {
        try
        {
            // Saved before sending, so the log row exists even when the message fails.
            await database.SaveExceptionLogAsync(new ExceptionLogModel
            {
                Message = errorMessage,
                ExceptionType = exception.GetType().FullName,
                StackTrace = exception.ToString(),
                Source = exception.Source,
            });
            var text = encodeMessage ? WebUtility.HtmlEncode(errorMessage) : errorMessage;
            // The length is cut after encoding, so a 5000-character text keeps only its first 4000
            // characters.
            await botClient.SafeRespondPersonalMessage(logger, database, botSettings.Configuration.SuperAdmin,
                text.Length > 4000 ? text[..4000] : text, CancellationToken.None);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unable to report the error {ErrorMessage}.", errorMessage);
        }
    }
}
