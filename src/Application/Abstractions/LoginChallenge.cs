/*
 * What starting a sign-in returns: the device and user codes, a verification URL, and the expiry
 * and poll interval in seconds.
 */
namespace TelneBex.Application.Abstractions;

public sealed class LoginChallenge
{
    public string DeviceCode { get; init; } = "";

    public string UserCode { get; init; } = "";

    public string VerificationUrl { get; init; } = "";

    public int ExpiresInSeconds { get; init; }

    public int PollIntervalSeconds { get; init; }
}
