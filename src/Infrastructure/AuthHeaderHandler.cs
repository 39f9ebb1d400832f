/*
 * A message handler placed in front of the HTTP clients' inner handler that sets the Authorization
 * header just before each send.
 */
using TelneBex.Application.Abstractions;
using System.Net.Http.Headers;

namespace TelneBex.Infrastructure;

// Добавляет Bearer-токен лаунчера в каждый запрос, в том числе в повторы.
internal sealed class AuthHeaderHandler : DelegatingHandler
{
    private readonly IAuthTokenProvider _authTokenProvider;

    public AuthHeaderHandler(IAuthTokenProvider authTokenProvider)
    {
        _authTokenProvider = authTokenProvider;
    }
    protected override async Task<HttpResponseMessage> SendAsync(
HttpRequestMessage request,
CancellationToken cancellationToken)
    {
        // The token is read on every send, so a changed token applies from the next attempt. A
        // null provider or an empty token leaves the header unset.
        var token = _authTokenProvider?.GetToken();

        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return await base.SendAsync(request, cancellationToken);
    }
}
