/*
 * Counts game launches and quick exits to decide when to offer help. Help is offered after four
 * launches within the last minute, or after two exits within 12 seconds of tracking since the last
 * Reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using TelneBex.Application.Abstractions;

namespace TelneBex.Infrastructure;

public sealed class GameLaunchMonitor : IGameLaunchMonitor
{
    private static readonly TimeSpan FrequencyWindow = TimeSpan.FromMinutes(1);
    private const int QuickExitSeconds = 12;
    private const int QuickExitTrigger = 2;
    private const int FrequencyTrigger = 4;

    private readonly object _sync = new();
    private readonly List<DateTime> _launches = new();
    private int _quickExits;

    public bool ShouldOfferHelp()
    {
        lock (_sync)
        {
            var now = DateTime.UtcNow;
            // Old launches are pruned only here; quick exits never age out and are cleared only by
            // Reset.
            _launches.RemoveAll(t => now - t > FrequencyWindow);
            return _launches.Count >= FrequencyTrigger || _quickExits >= QuickExitTrigger;
        }
    }

    public void Reset()
    {
        lock (_sync)
        {
            _launches.Clear();
            _quickExits = 0;
        }
    }

    public void TrackLaunch(Process proc)
    {
        lock (_sync)
            _launches.Add(DateTime.UtcNow);

        if (proc == null)
            return;
        try
        {
            var started = DateTime.UtcNow;
            proc.EnableRaisingEvents = true;
            // Exited may fire on another thread, hence the lock. Timing starts when TrackLaunch is
            // called, not when the process started. If hooking the event throws, the launch still
            // counts but its exit is not seen.
            proc.Exited += (_, _) =>
            {
                if (DateTime.UtcNow - started < TimeSpan.FromSeconds(QuickExitSeconds))
                    lock (_sync) { _quickExits++; }
            };
        }
        catch
        {
        }
    }
}
