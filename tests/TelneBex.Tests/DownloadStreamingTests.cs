using System.Net;
using System.Net.Http.Headers;
using TelneBex.Infrastructure;
using Xunit;

namespace TelneBex.Tests;

public class DownloadStreamingTests : IDisposable
{
    /// <summary>
    /// A Guid in the name keeps concurrent runs from sharing one part file.
    /// </summary>
    private readonly string _part = Path.Combine(Path.GetTempPath(), "telnebex-" + Guid.NewGuid() + ".part");

    /// <summary>
    /// File.Delete does not throw when the file is already gone, as after RangeNotSatisfiable.
    /// </summary>
    public void Dispose() => File.Delete(_part);

    private async Task<bool> Download(HttpStatusCode status, byte[] body, List<RangeHeaderValue?> ranges)
    {
        using var client = new HttpClient(new FuncHandler(request =>
        {
            ranges.Add(request.Headers.Range);
            return new HttpResponseMessage(status) { Content = new ByteArrayContent(body) };
        }));
        return await DownloadStreaming.DownloadResumableAsync(client, "http://127.0.0.1/file", _part, (_, _) => { }, _ => { });
    }

    [Fact]
    public async Task PartialContent_AppendsToThePart()
    {
        File.WriteAllBytes(_part, new byte[] { 1, 2 });
        var ranges = new List<RangeHeaderValue?>();

        Assert.True(await Download(HttpStatusCode.PartialContent, new byte[] { 3, 4 }, ranges));

        Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(_part));
        // Two bytes are already in the part, so the request resumes from offset 2.
        Assert.Equal("bytes=2-", ranges.Single()!.ToString());
    }

    [Fact]
    public async Task Ok_StartsThePartOver()
    {
        File.WriteAllBytes(_part, new byte[] { 9, 9 });

        // A 200 replaces the old bytes instead of appending to them, and the call returns false.
        Assert.False(await Download(HttpStatusCode.OK, new byte[] { 1, 2, 3 }, new()));

        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(_part));
    }

    [Fact]
    public async Task RangeNotSatisfiable_DeletesThePart()
    {
        File.WriteAllBytes(_part, new byte[] { 9, 9 });

        await Assert.ThrowsAsync<IOException>(() => Download(HttpStatusCode.RequestedRangeNotSatisfiable, Array.Empty<byte>(), new()));

        Assert.False(File.Exists(_part));
    }
}
