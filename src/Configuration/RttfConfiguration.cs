namespace ALDENO.Configuration;

/// <summary>
/// Settings of the external rating site.
/// </summary>
public static class RttfConfiguration
{
    /// <summary>
    /// Whether the site is reached through a proxy.
    /// </summary>
    public static bool UseProxy { get; set; }
}
