/*
 * A video entry with its link, title and channel.
 */
namespace TelneBex.Domain;

public sealed class Video
{
    public string Url { get; init; } = "";

    public string Title { get; init; } = "";

    public string Channel { get; init; } = "";
}
