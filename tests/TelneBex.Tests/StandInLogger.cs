using System.Collections.Concurrent;
using TelneBex.Application.Abstractions;

namespace TelneBex.Tests;

/// <summary>Keeps log lines in memory (ApiClient logs from background tasks too).</summary>
public sealed class StandInLogger : IAppLogger
{
    public ConcurrentQueue<string> Lines { get; } = new();

    public void Log(string source, string message) => Lines.Enqueue(source + ": " + message);

    public void LogException(string source, Exception ex) => Lines.Enqueue(source + ": " + ex);
}
