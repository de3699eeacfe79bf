namespace ALDENO.Commands.Models;

/// <summary>
/// Linking an RTTF profile in the settings: the bot's question that the profile link is awaited as
/// a reply to, who asked, and the link given.
/// </summary>
public class RttfLinkCommandData : AbstractCommandModel
{
    /// <summary>The bot's message that asks for the link; a reply to it continues the dialog.</summary>
    public int? DialogRespondId { get; set; }

    /// <summary>The Telegram user who opened the dialog.</summary>
    public long InitiatorId { get; set; }

    /// <summary>The profile link the user gave; null until one is given.</summary>
    public string? RttfLink { get; set; }
}
