using TelneBex.Application.Abstractions;

namespace TelneBex.Infrastructure;

/// <summary>
/// The launcher's requests go out without a bearer token.
/// </summary>
public sealed class NullAuthTokenProvider : IAuthTokenProvider
{
    public string? GetToken() => null;
}
