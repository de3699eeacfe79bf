using ALDENO.Models;

namespace ALDENO.Commands.Models;

/// <summary>
/// /start and its payload.
/// </summary>
public class StartCommandData
{
    public StartType Type { get; set; }
    /// <summary>The text to go on searching with, for <see cref="StartType.Search"/>.</summary>
    public string SearchString { get; set; } = string.Empty;
}
