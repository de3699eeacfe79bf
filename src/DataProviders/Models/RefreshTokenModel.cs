namespace ALDENO.DataProviders.Models;

/// <summary>
/// A refresh token of a web session.
/// </summary>
public class RefreshTokenModel
{
    public int Id { get; set; }
    public int PlayerId { get; set; }
    public string Token { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
}
