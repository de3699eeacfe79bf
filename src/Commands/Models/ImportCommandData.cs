namespace ALDENO.Commands.Models;

/// <summary>
/// /import: the link to the external tournament, and the bot's question that the link is awaited
/// as a reply to.
/// </summary>
public class ImportCommandData : AbstractCommandModel
{
    /// <summary>The link the user gave; null until one is given.</summary>
    public Uri? Uri { get; set; }

    /// <summary>The bot's message that asks for the link; a reply to it continues the dialog.</summary>
    public int? DialogRespondId { get; set; }

    /// <summary>
    /// Takes the text as the link when it is an absolute http(s) address, written with or without
    /// the scheme; false, leaving <see cref="Uri"/> as it was, otherwise.
    /// </summary>
    public bool TrySetUri(string? text)
    {
        text = text?.Trim();
        if (string.IsNullOrEmpty(text) || text.Any(char.IsWhiteSpace))
        {
            return false;
        }

        var withScheme = text.Contains("://", StringComparison.Ordinal);
        if (!Uri.TryCreate(withScheme ? text : "https://" + text, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
            (!withScheme && !uri.Host.Contains('.')))
        {
            return false;
        }

        Uri = uri;
        return true;
    }
}
