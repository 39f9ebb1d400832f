using System.Text.Json;
using TelneBex.Infrastructure;
using Xunit;

namespace TelneBex.Tests;

/// <summary>News, videos and avatars as the launcher loads them from the stand-in.</summary>
[Collection("StandIn")]
public class ContentAndAvatarTests : IDisposable
{
    private const string Hash = "0123456789abcdef0123456789abcdef";
    private static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3];

    private readonly string _cache = Directory.CreateTempSubdirectory("telnebex-avatars-").FullName;
    private readonly AppDataStore _store = new();

    public ContentAndAvatarTests() => StandIn.Reset();

    public void Dispose() => Directory.Delete(_cache, true);

    /// <summary>Seven items, every third one a video: posts 1, 2, 4, 5, 7 and videos 3, 6.</summary>
    private ContentService NewsOnServer()
    {
        // The date template only holds while i is a single digit, so keep the item count under
        // ten.
        StandIn.Write("news.json", JsonSerializer.Serialize(Enumerable.Range(1, 7).Select(i => new
        {
            id = i,
            type = i % 3 == 0 ? "media" : "post",
            date = $"2026-11-0{i}T10:00:00Z",
            header = "Item " + i,
            content = i % 3 == 0 ? "https://video.example/" + i : "Text " + i
        })));
        return new ContentService(StandIn.NewApi(new StandInConfig { MirrorMode = "R2" }), new StandInLogger(), _store);
    }

    private AvatarService NewAvatars(HttpClient http) =>
        new(StandIn.NewApi(new StandInConfig { MirrorMode = "R2" }), new StandInLogger(), http, _cache);

    [Fact]
    public async Task Posts_LoadPageAfterPage()
    {
        var content = NewsOnServer();

        // Two pages of two posts each. The videos 3 and 6 are filtered out by type, so the ids
        // skip them.
        await content.LoadPostsAsync(2);
        await content.LoadPostsAsync(2);

        Assert.Equal([1, 2, 4, 5], _store.Posts.Select(p => p.Id));
        Assert.Equal("Item 4", _store.Posts[2].Title);
        Assert.Equal(new DateTime(2026, 11, 4, 10, 0, 0, DateTimeKind.Utc), _store.Posts[2].PublishedAt.ToUniversalTime());
    }

    [Fact]
    public async Task Videos_CarryTheMediaUrls()
    {
        await NewsOnServer().LoadVideosAsync(10);

        Assert.Equal(["https://video.example/3", "https://video.example/6"], _store.Videos.Select(v => v.Url));
    }

    [Fact]
    public async Task Avatar_IsDownloadedOnceThenServedFromTheCache()
    {
        StandIn.Write($"avatars/{Hash}_l.jpg", Jpeg);
        var avatars = NewAvatars(new HttpClient());

        Assert.Equal(Jpeg, await avatars.GetAsync(Hash));
        // With the server copy gone, the second read can only come from the cache folder.
        File.Delete(StandIn.PathOf($"avatars/{Hash}_l.jpg"));

        Assert.Equal(Jpeg, await avatars.GetAsync(Hash));
        Assert.True(File.Exists(Path.Combine(_cache, Hash + "_l.jpg")));
    }

    [Fact]
    public async Task Avatar_ThatIsNotAJpegIsRefused()
    {
        StandIn.Write($"avatars/{Hash}_l.jpg", "<html>not an image</html>");

        Assert.Null(await NewAvatars(new HttpClient()).GetAsync(Hash));
        Assert.Empty(Directory.GetFiles(_cache));
    }

    [Fact]
    public async Task Avatar_WithABadHashMakesNoRequest()
    {
        // A disposed client throws on any request, which would fail the test.
        var closed = new HttpClient();
        closed.Dispose();

        Assert.Null(await NewAvatars(closed).GetAsync("../x"));
    }
}
