/*
 * Ties a token, and an optional e-mail address, to a player until ExpiresAt.
 */
namespace ALDENO.DataProviders.Models;

/// <summary>
/// An e-mail confirmation token.
/// </summary>
public class EmailConfirmationTokenModel
{
    public int Id { get; set; }
    public int PlayerId { get; set; }
    public string Token { get; set; } = string.Empty;
    public string? Email { get; set; }
    public DateTime ExpiresAt { get; set; }
}
