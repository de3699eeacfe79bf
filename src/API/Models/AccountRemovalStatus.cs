/*
 * Outcome codes for an account removal request; zero means Registered.
 */
namespace ALDENO.API.Models;

public enum AccountRemovalStatus
{
    Registered,
    AlreadyRegistered,
    AccountNotFound,
    Failed,
    Completed
}
