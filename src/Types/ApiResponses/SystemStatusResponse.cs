/*
 * Reports environment, version and database status. Timestamp defaults to UTC creation time and
 * UseRttfProxy to RttfConfiguration.UseProxy when the object is created.
 */
using ALDENO.Configuration;

namespace ALDENO.Types.ApiResponses;

public class SystemStatusResponse
{
    public required string EnvironmentName { get; set; }
    public required string Version { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public bool UseRttfProxy { get; set; } = RttfConfiguration.UseProxy;
    public required string DatabaseStatus { get; set; }
}
