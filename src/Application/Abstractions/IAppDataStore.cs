/*
 * Loaded posts and videos as mutable lists, plus read-only social links.
 */
using TelneBex.Domain;

namespace TelneBex.Application.Abstractions;

public interface IAppDataStore
{
    List<Post> Posts { get; }

    List<Video> Videos { get; }

    IReadOnlyDictionary<string, string> SocialLinks { get; }
}
