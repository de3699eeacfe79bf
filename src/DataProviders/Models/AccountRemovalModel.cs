namespace ALDENO.DataProviders.Models;

/// <summary>
/// A request to remove an account.
/// </summary>
public class AccountRemovalModel
{
    public int Id { get; set; }
    public int PlayerId { get; set; }
    public string Email { get; set; } = string.Empty;
    public string? Reason { get; set; }
    public DateTime RequestDate { get; set; }
}
