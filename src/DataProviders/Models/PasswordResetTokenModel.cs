namespace ALDENO.DataProviders.Models;

/// <summary>
/// A password reset token.
/// </summary>
public class PasswordResetTokenModel
{
    public int Id { get; set; }
    public int PlayerId { get; set; }
    public string Token { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
}
