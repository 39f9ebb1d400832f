/*
 * A news post with its id, publish time, title and content.
 */
namespace TelneBex.Domain;

public sealed class Post
{
    public int Id { get; init; }

    public DateTime PublishedAt { get; init; }

    public string Title { get; init; } = "";

    public string Content { get; init; } = "";
}
