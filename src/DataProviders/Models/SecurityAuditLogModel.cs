namespace ALDENO.DataProviders.Models;

/// <summary>
/// A security audit record of a player.
/// </summary>
public class SecurityAuditLogModel
{
    public int Id { get; set; }
    public int PlayerId { get; set; }
    public SecurityAuditEvent Event { get; set; }
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public DateTime Date { get; set; }
}
