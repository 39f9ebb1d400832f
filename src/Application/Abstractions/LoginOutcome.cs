/*
 * How waiting for sign-in approval ended, including failure and cancellation.
 */
namespace TelneBex.Application.Abstractions;

public enum LoginOutcome
{
    Approved,
    Denied,
    Expired,
    Failed,
    Cancelled
}
