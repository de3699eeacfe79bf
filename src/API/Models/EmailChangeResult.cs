/*
 * Outcome codes for an email change; zero means ConfirmationSent.
 */
namespace ALDENO.API.Models;

public enum EmailChangeResult
{
    ConfirmationSent,
    InvalidPassword,
    EmailTaken,
    PasswordRequired
}
