/*
 * Sign-in in two calls: StartLoginAsync returns a challenge, and WaitForApprovalAsync takes it and
 * reports how it ended.
 */
namespace TelneBex.Application.Abstractions;

public interface IAccountService
{
    bool HasCredentials { get; }

    AccountInfo? GetCurrent();

    Task<LoginChallenge> StartLoginAsync(CancellationToken ct);

    Task<LoginOutcome> WaitForApprovalAsync(LoginChallenge challenge, CancellationToken ct);

    void Logout();
}
