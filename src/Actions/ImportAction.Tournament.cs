using System.Net;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using ALDENO.Commands.Models;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.ExternalRatings.Models;
using ALDENO.Extensions;
using ALDENO.Types;
using TournamentStatus = ALDENO.ExternalRatings.Models.TournamentStatus;

namespace ALDENO.Actions;

public partial class ImportAction
{
    /// <summary>
    /// /import in a group, or the link given in reply to the bot's question. Without a link the bot
    /// asks for one; a text that is no tournament link of the site is answered so and asked for
    /// again. A link imported before gets the post of that import. A finished tournament is stored,
    /// its games are registered, rated and posted and the players are told; a tournament not
    /// finished yet is stored and announced, and TournamentsTimer registers its games once the site
    /// shows it finished.
    /// </summary>
    public async Task ImportTournamentAsync(Message message, PlayerModel owner, ImportCommandData model, CancellationToken cancellationToken)
    {
        var translation = Translation(null);
        if (!await ValidateAllowedGroupAsync(_botClient, message, _chatService, _ephemeralMessenger, translation.Import_Private_not_allowed, cancellationToken))
        {
            return;
        }

        // The link is the text after the command, or the whole reply in the dialog.
        var linkText = GetLinkText(message);
        if (model.Uri == null)
        {
            if (string.IsNullOrWhiteSpace(linkText))
            {
                await AskUrlAsync(message, owner, model, translation, cancellationToken);
                return;
            }

            if (!model.TrySetUri(linkText))
            {
                await RespondNotLinkAsync(message, owner, model, linkText, translation, cancellationToken);
                return;
            }
        }

        if (!TryGetNormalizedUrl(model.Uri!, out var normalizedUrl))
        {
            await RespondNotLinkAsync(message, owner, model, linkText, translation, cancellationToken);
            return;
        }

        // Answers go to the chat and topic of the command, not as replies: in the dialog the
        // user's reply is removed.
        var idsWithoutMessageId = new TelegramIds(message.Chat.Id, null, message.GetTopicId());
        var existing = await _externalTournamentRepository.GetExternalTournamentByLinkAsync(normalizedUrl);
        if (existing != null)
        {
            await RespondTournamentExistsAsync(existing, owner, model, translation, idsWithoutMessageId, cancellationToken);
            return;
        }

        await _botClient.SendChatAction(message.Chat.Id, ChatAction.Typing, message.GetTopicId(), cancellationToken: cancellationToken);
        ExternalTournament tournament;
        try
        {
            tournament = await _externalTournamentProvider.LoadAsync(new Uri(normalizedUrl), cancellationToken);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            _logger.LogInformation("The site has no tournament {Link}.", normalizedUrl);
            await RespondNotLinkAsync(message, owner, model, linkText, translation, cancellationToken);
            return;
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            _logger.LogWarning("Tournament {Link} could not be loaded: {Error}", normalizedUrl, ex.Message);
            await _botClient.RespondInChat(idsWithoutMessageId, translation.Settings_profile_RTTF_Error_UnavailableUri, cancellationToken: cancellationToken);
            return;
        }

        ExternalTournamentModel dbTournament;
        try
        {
            dbTournament = await _externalTournamentRepository.RegisterNewExternalTournamentAsync(normalizedUrl, tournament.Name, tournament.Date, owner,
                                                                        tournament.Status == TournamentStatus.Completed, idsWithoutMessageId);
        }
        catch (TournamentAlreadyRegisteredException ex)
        {
            // Another import of the same link was stored after the check above.
            await RespondTournamentExistsAsync(ex.Tournament, owner, model, translation, idsWithoutMessageId, cancellationToken);
            return;
        }
        catch (TournamentExpiredException)
        {
            _logger.LogInformation("Tournament {Link} of {Date} is too old to import.", normalizedUrl, tournament.Date);
            var expired = string.Format(translation.Import_Tournament_expired, owner.ToUserLink(), WebUtility.HtmlEncode(tournament.Name),
                                        tournament.Uri.AbsoluteUri, (int)_botSettings.Configuration.TournamentImportTimeout.TotalDays);
            await _botClient.RespondInChat(idsWithoutMessageId, expired, cancellationToken: cancellationToken);
            return;
        }

        tournament.DbId = dbTournament.Id;
        _logger.LogInformation("Tournament {Link} ({Status}) stored as {DbId} by player {PlayerId}.", normalizedUrl, tournament.Status,
                           dbTournament.Id, owner.Id);

        if (tournament.Status == TournamentStatus.Completed)
        {
            await RegisterTournamentGamesAsync(tournament, idsWithoutMessageId, owner, cancellationToken);
            return;
        }

        // Not finished: nothing is registered yet. The announcement becomes the import's post, in
        // whose chat and topic TournamentsTimer registers the games later.
        var text = string.Format(translation.Import_Tournament_not_finished, owner.ToUserLink(), WebUtility.HtmlEncode(tournament.Name),
                                 tournament.Uri.AbsoluteUri);
        var announcement = await _botClient.RespondInChat(idsWithoutMessageId, text, cancellationToken: cancellationToken);
        await _externalTournamentRepository.UpdateExternalTournamentDataAsync(tournament.DbId, announcement.GetTelegramIds(), null, cancellationToken);
    }

    /// <summary>
    /// Tells the user the text is no tournament link and asks again, continuing the dialog at the
    /// new question.
    /// </summary>
    private async Task RespondNotLinkAsync(Message message, PlayerModel owner, ImportCommandData model, string linkText,
                                           TranslationBase translation, CancellationToken cancellationToken)
    {
        var replyText = string.Format(translation.Import_Not_link, owner.ToUserLink(), WebUtility.HtmlEncode(linkText)) + translation.Dialog_cancel_advice;
        var reply = await _botClient.RespondInChat(message.GetTelegramIds(), replyText, TOURNAMENT_LINK_SAMPLE, cancellationToken);
        model.Uri = null;
        model.DialogRespondId = reply.Id;
        await _dialog.UpdateAsync(message.GetTelegramIds(), reply.Id, model, owner.Id);
    }

    /// <summary>
    /// The text after the bot command at the start of the message; the whole text of any other
    /// message.
    /// </summary>
    private static string GetLinkText(Message message)
    {
        var text = message.Text ?? string.Empty;
        var command = message.Entities?.FirstOrDefault(e => e.Type == MessageEntityType.BotCommand && e.Offset == 0);
        return (command == null ? text : text[Math.Min(command.Length, text.Length)..]).Trim();
    }
}
