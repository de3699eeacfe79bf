namespace ALDENO.Models;

/// <summary>
/// How the bot was started: plainly, through a link with a payload, or to go on with an inline
/// search.
/// </summary>
public enum StartType
{
    Default,
    DeepLink,
    Search,
}
