using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.ExternalRatings.Abstractions;
using ALDENO.ExternalRatings.Models;
using ALDENO.Types;

namespace ALDENO.ExternalRatings;

/// <summary>
/// Loads player profiles from the RTTF rating site and confirms the profiles players link.
/// </summary>
/// <remarks>
/// The player page marks its data so (see <see cref="RttfPage"/>):
/// <list type="bullet">
/// <item><c>rttf-profile</c>, once: data-id, data-name and data-about (the free text the player
/// wrote on the profile, where a player puts the Telegram id that confirms the profile).</item>
/// <item><c>rttf-rating</c>, per hand type rated: data-hand (strong | weak), data-rating,
/// data-tournaments.</item>
/// </list>
/// </remarks>
internal sealed class RttfProfileProvider(RttfSite site, IRttfRepository rttfRepository, ILogger<RttfProfileProvider> logger)
    : IExternalProfileProvider
{
    public string RatingSystemName => "RTTF";

    /// <summary>
    /// An HTML link to the profile, showing the name (the id when there is no name).
    /// </summary>
    public string CreateProfileLink(int profileId, string? name) =>
        $"<a href=\"{site.PlayerLink(profileId).AbsoluteUri}\">{WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(name) ? profileId.ToString(CultureInfo.InvariantCulture) : name)}</a>";

    /// <summary>
    /// IncorrectId for an id that is not positive or a profile the site does not have,
    /// UnavailableUri when the site can't be reached or answers with an error, ParsingError when the
    /// page can't be read; None with the profile otherwise.
    /// </summary>
    public async Task<(ExternalProfile externalProfile, LoadProfileError loadError)> TryLoadProfileAsync(int profileId,
        CancellationToken cancellationToken)
    {
        if (profileId <= 0)
        {
            return (null!, LoadProfileError.IncorrectId);
        }

        string html;
        try
        {
            html = await site.GetPlayerPageAsync(profileId, cancellationToken);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            logger.LogInformation("RTTF has no player {ProfileId}.", profileId);
            return (null!, LoadProfileError.IncorrectId);
        }
        catch (HttpRequestException ex)
        {
            logger.LogWarning("RTTF player {ProfileId} could not be loaded: {Error}", profileId, ex.Message);
            return (null!, LoadProfileError.UnavailableUri);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning("RTTF player {ProfileId} could not be loaded in time: {Error}", profileId, ex.Message);
            return (null!, LoadProfileError.UnavailableUri);
        }

        try
        {
            return (Read(RttfPage.Parse(html), profileId), LoadProfileError.None);
        }
        catch (FormatException ex)
        {
            logger.LogError("The page of RTTF player {ProfileId} could not be read: {Error}", profileId, ex.Message);
            return (null!, LoadProfileError.ParsingError);
        }
    }

    /// <summary>
    /// Takes a profile link (https://rttf.ru/players/{id}, with or without the scheme or "www.", or
    /// on the address the pages are fetched from) or the bare id; anything else is IncorrectUri.
    /// Then as <see cref="TryLoadProfileAsync(int, CancellationToken)"/>.
    /// </summary>
    public Task<(ExternalProfile externalProfile, LoadProfileError loadError)> TryLoadProfileAsync(string linkId,
        CancellationToken cancellationToken) =>
        site.TryGetPlayerId(linkId ?? string.Empty, out var profileId)
            ? TryLoadProfileAsync(profileId, cancellationToken)
            : Task.FromResult<(ExternalProfile, LoadProfileError)>((null!, LoadProfileError.IncorrectUri));

    /// <summary>
    /// Confirms the player's linked profile when its page shows the player's Telegram id (as a whole
    /// number in the profile's text) and returns the player as stored then; otherwise, or when the
    /// page can't be loaded, returns the player unchanged.
    /// </summary>
    public async Task<PlayerModel> CheckConfirmationAsync(PlayerModel player, CancellationToken cancellationToken)
    {
        if (player.RttfUserId is not { } rttfUserId || player.TelegramUserId is not { } telegramUserId)
        {
            return player;
        }

        var (profile, error) = await TryLoadProfileAsync(rttfUserId, cancellationToken);
        if (error != LoadProfileError.None)
        {
            logger.LogInformation("RTTF profile {RttfUserId} of player {PlayerId} is not confirmed: {Error}.", rttfUserId, player.Id, error);
            return player;
        }

        var confirmation = telegramUserId.ToString(CultureInfo.InvariantCulture);
        if (!Regex.IsMatch(profile.About, $@"(?<!\d){confirmation}(?!\d)"))
        {
            logger.LogInformation("RTTF profile {RttfUserId} does not show the Telegram id of player {PlayerId}.", rttfUserId, player.Id);
            return player;
        }

        logger.LogInformation("RTTF profile {RttfUserId} confirmed for player {PlayerId}.", rttfUserId, player.Id);
        return await rttfRepository.ConfirmRttfProfileAsync(rttfUserId, confirmation, cancellationToken);
    }

    private static ExternalProfile Read(RttfPage page, int profileId)
    {
        var profile = page.Single("rttf-profile");
        if (profile.Int("data-id") != profileId)
        {
            throw new FormatException($"The page of player {profileId} shows player {profile.Int("data-id")}.");
        }

        var ratings = new Dictionary<HandType, ExternalRatingInfo>();
        foreach (var rating in page.All("rttf-rating"))
        {
            ratings[rating.Hand("data-hand")] = new ExternalRatingInfo(rating.Int("data-rating"), rating.Int("data-tournaments"));
        }

        return new ExternalProfile
        {
            Id = profileId,
            Name = profile.Required("data-name"),
            About = profile.Optional("data-about") ?? string.Empty,
            RatingInfo = ratings,
        };
    }
}
