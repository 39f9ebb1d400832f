/*
 * Tracks a launched game process and decides whether to offer help.
 */
using System.Diagnostics;

namespace TelneBex.Application.Abstractions;

public interface IGameLaunchMonitor
{
    bool ShouldOfferHelp();

    void Reset();

    void TrackLaunch(Process? proc);
}
