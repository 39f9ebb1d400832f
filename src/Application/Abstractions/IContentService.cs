/*
 * Loads the given number of posts or videos.
 */
namespace TelneBex.Application.Abstractions;

public interface IContentService
{
    Task LoadPostsAsync(int count);

    Task LoadVideosAsync(int count);
}
