/*
 * Server access: UrlBuild turns an endpoint and arguments into a URL. LauncherUpdater calls
 * EnsureStorageInitializedAsync before building file URLs, streams downloads through ClientBig and
 * sends UseAlt as the "alt" argument.
 */
using TelneBex.Domain;

namespace TelneBex.Application.Abstractions;

public interface IApiClient
{
    HttpClient ClientBig { get; }

    HttpClient ClientLittle { get; }

    bool UseAlt { get; }

    string UrlBuild(string endPoint, List<UrlArgument>? arguments = null);

    Task<bool> Ping();

    Task<T> GetAsync<T>(string endPoint, List<UrlArgument>? arguments = null);

    Task<byte[]> GetBytesAsync(string endPoint, List<UrlArgument>? arguments = null);

    Task ApplyMirrorAsync(string mode);

    Task EnsureStorageInitializedAsync();
}
