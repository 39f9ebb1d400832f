/*
 * Streams HTTP downloads to disk with an inactivity timeout and resumes from a partial file.
 * DownloadResumableAsync measures the existing part file, asks for the remainder with a Range
 * header, and hands the body to CopyWithIdleTimeoutAsync, which throws DownloadStalledException
 * when no bytes arrive within IdleTimeout. Callers learn the expected total and the progress
 * through the onStart and onChunk callbacks.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace TelneBex.Infrastructure;

internal sealed class DownloadStalledException : IOException
{
    public DownloadStalledException(string message) : base(message) { }
}

internal static class DownloadStreaming
{
    // 120 с тишины — медленный, но живой канал ещё льёт данные.
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(120);
    private const int BUFFER_SIZE = 64 * 1024;

    public static async Task CopyWithIdleTimeoutAsync(Stream source, Stream destination, Action<int>? onChunk = null)
    {
        var buffer = new byte[BUFFER_SIZE];
        using var idle = new CancellationTokenSource();
        while (true)
        {
            // The timer is rearmed before every read, so the limit applies to each gap in the data
            // rather than to the whole transfer.
            idle.CancelAfter(IdleTimeout);
            int read;
            try { read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), idle.Token); }
            catch (OperationCanceledException) when (idle.IsCancellationRequested)
            {
                throw new DownloadStalledException(
                    $"Соединение зависло: нет данных дольше {IdleTimeout.TotalSeconds:0} с.");
            }
            if (read <= 0)
                break;
            await destination.WriteAsync(buffer.AsMemory(0, read));
            onChunk?.Invoke(read);
        }
    }

    /// <returns>true, если докачка возобновлена; false — файл начат сначала (сервер не поддержал диапазон).</returns>
    public static async Task<bool> DownloadResumableAsync(
        HttpClient client, string url, string partPath,
        Action<long, long> onStart, // (contentTotal или -1, alreadyHave)
        Action<int> onChunk)
    {
        // A part file that cannot be inspected counts as absent, and the download starts from
        // zero.
        long have = 0;
        try
        {
            var info = new FileInfo(partPath);
            if (info.Exists)
                have = info.Length;
        }
        catch { }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (have > 0)
            request.Headers.Range = new RangeHeaderValue(have, null);

        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);

        RateLimit.ThrowIfLimited(response);
        // A 416 response means the stored part does not fit the server's file, so the part is
        // deleted and the next attempt starts fresh.
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            TryDelete(partPath);
            throw new IOException("Докачка невозможна (416): частичный файл не соответствует серверному.");
        }
        response.EnsureSuccessStatusCode();

        // A server that ignores Range answers 200 with the full body; have is then reset, and the
        // file below is opened with Create, which overwrites the stale part.
        bool resumed = have > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        if (!resumed)
            have = 0;

        var total = response.Content.Headers.ContentLength ?? -1;
        // For a 206 response, Content-Length covers only the remainder: with 400 bytes held and
        // 600 sent, onStart gets (1000, 400); an unknown length is reported as -1.
        onStart?.Invoke(total < 0 ? -1 : total + have, have);

        using var source = await response.Content.ReadAsStreamAsync();
        using var fs = new FileStream(partPath, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
        await CopyWithIdleTimeoutAsync(source, fs, onChunk);
        return resumed;
    }

    public static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch { }
    }
}
