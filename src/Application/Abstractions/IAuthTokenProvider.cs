/*
 * Supplies a bearer token for requests, or null to send none.
 */
namespace TelneBex.Application.Abstractions;

public interface IAuthTokenProvider
{
    string? GetToken();
}
