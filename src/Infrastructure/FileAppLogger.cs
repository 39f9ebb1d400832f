/*
 * Appends timestamped lines to daily log files and exception dumps to daily crash files under the
 * user's application data folder. A file that has passed 5 MB is rotated before the next write.
 * Every write goes through one static lock, so separate instances and threads do not interleave
 * their output.
 */
using System;
using System.IO;
using TelneBex.Application.Abstractions;

namespace TelneBex.Infrastructure;

public sealed class FileAppLogger : IAppLogger
{
    public static readonly string LOGS_DIR = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelneBex", "Logs");

    private const long MaxLogBytes = 5 * 1024 * 1024;
    private static readonly object _sync = new();

    public FileAppLogger()
    {
        // A failure here is ignored; later writes then fail inside Write and are dropped silently.
        try { Directory.CreateDirectory(LOGS_DIR); } catch { }
    }

    public void Log(string source, string message)
    {
        Write($"log_{DateTime.Now:yyyyMMdd}.txt", $"[{DateTime.Now:HH:mm:ss}] [{source}] {message}");
    }

    public void LogException(string source, Exception ex)
    {
        Write($"crash_{DateTime.Now:yyyyMMdd}.txt", $"[{DateTime.Now:HH:mm:ss}] [{source}]\r\n{ex}\r\n");
    }

    private static void Write(string fileName, string text)
    {
        try
        {
            lock (_sync)
            {
                var path = Path.Combine(LOGS_DIR, fileName);
                // Rotation is checked before appending, so a file can end up over the limit by its
                // last entry.
                Rotate(path);
                File.AppendAllText(path, text + Environment.NewLine);
            }
        }
        catch
        {
            // Логгер не должен ронять приложение.
        }
    }

    /// <summary>Один бэкап-ротация: при превышении лимита прошлый файл уходит в .1 (перезапись).</summary>
    private static void Rotate(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (info.Exists && info.Length > MaxLogBytes)
            {
                var backup = path + ".1";
                if (File.Exists(backup))
                    File.Delete(backup);
                File.Move(path, backup);
            }
        }
        catch
        {
        }
    }
}
