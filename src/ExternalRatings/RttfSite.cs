using System.Globalization;

namespace ALDENO.ExternalRatings;

/// <summary>
/// The rating site's addresses and pages. Tournaments and players are identified by their links
/// on the public address (<see cref="RttfSettings.SiteUrl"/>): https://rttf.ru/tournaments/{id} and
/// https://rttf.ru/players/{id}. Links on the address the pages are fetched from
/// (<see cref="RttfSettings.BaseUrl"/>) are accepted as well, and the pages are always fetched
/// from there.
/// </summary>
internal sealed class RttfSite
{
    /// <summary>
    /// The name of the HttpClient the pages are fetched with.
    /// </summary>
    public const string HttpClientName = "Rttf";

    private const string Tournaments = "tournaments";
    private const string Players = "players";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly Uri _siteUrl;
    private readonly Uri _baseUrl;

    public RttfSite(RttfSettings settings, IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
        _baseUrl = Root(settings.BaseUrl);
        _siteUrl = string.IsNullOrWhiteSpace(settings.SiteUrl) ? _baseUrl : Root(settings.SiteUrl);
    }

    /// <summary>
    /// The address with a trailing slash, so that relative paths are added to it.
    /// </summary>
    public static Uri Root(string url) =>
        Uri.TryCreate(url.EndsWith('/') ? url : url + "/", UriKind.Absolute, out var uri)
            ? uri
            : throw new InvalidOperationException($"The Rttf address \"{url}\" is not an absolute URL.");

    /// <summary>
    /// The canonical link of the tournament.
    /// </summary>
    public Uri TournamentLink(int id) => new(_siteUrl, $"{Tournaments}/{id}");

    /// <summary>
    /// The canonical link of the player's profile.
    /// </summary>
    public Uri PlayerLink(int id) => new(_siteUrl, $"{Players}/{id}");

    /// <summary>
    /// The tournament's id when the link points at a tournament page of the site.
    /// </summary>
    public bool TryGetTournamentId(Uri uri, out int id) => TryGetId(uri, Tournaments, out id);

    /// <summary>
    /// The player's id from a profile link, written with or without the scheme, or from the bare id.
    /// </summary>
    public bool TryGetPlayerId(string text, out int id)
    {
        text = text.Trim();
        if (text.All(char.IsAsciiDigit))
        {
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0;
        }

        if (!text.Contains("://", StringComparison.Ordinal))
        {
            text = "https://" + text;
        }

        id = 0;
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) && TryGetId(uri, Players, out id);
    }

    /// <summary>
    /// Fetches the tournament page; throws <see cref="HttpRequestException"/> (with the status code
    /// when the site answered) when the page can't be had.
    /// </summary>
    public Task<string> GetTournamentPageAsync(int id, CancellationToken cancellationToken) =>
        GetPageAsync($"{Tournaments}/{id}", cancellationToken);

    /// <summary>
    /// Fetches the player page, as <see cref="GetTournamentPageAsync"/>.
    /// </summary>
    public Task<string> GetPlayerPageAsync(int id, CancellationToken cancellationToken) =>
        GetPageAsync($"{Players}/{id}", cancellationToken);

    private async Task<string> GetPageAsync(string path, CancellationToken cancellationToken)
    {
        var client = _httpClientFactory.CreateClient(HttpClientName);
        using var response = await client.GetAsync(new Uri(_baseUrl, path), cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken);
    }

    /// <summary>
    /// {root}/{section}/{id}, with or without a trailing slash, on the public address (any scheme,
    /// with or without "www.") or on the fetch address; the query and the fragment are ignored.
    /// </summary>
    private bool TryGetId(Uri uri, string section, out int id)
    {
        id = 0;
        if (!uri.IsAbsoluteUri || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        foreach (var root in new[] { _siteUrl, _baseUrl })
        {
            var sameHost = root == _siteUrl
                ? string.Equals(WithoutWww(uri.Host), WithoutWww(root.Host), StringComparison.OrdinalIgnoreCase) && (uri.IsDefaultPort || uri.Port == root.Port)
                : string.Equals(uri.Host, root.Host, StringComparison.OrdinalIgnoreCase) && uri.Port == root.Port;
            if (!sameHost || !uri.AbsolutePath.StartsWith(root.AbsolutePath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var rest = uri.AbsolutePath[root.AbsolutePath.Length..].TrimEnd('/').Split('/');
            if (rest.Length == 2 && string.Equals(rest[0], section, StringComparison.OrdinalIgnoreCase) &&
                rest[1].Length > 0 && rest[1].All(char.IsAsciiDigit) &&
                int.TryParse(rest[1], NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0)
            {
                return true;
            }
        }

        id = 0;
        return false;
    }

    private static string WithoutWww(string host) => host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;
}
