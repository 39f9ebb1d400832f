/*
 * In-memory IConfigService with defaults of Auto mirror mode, ru language, an empty install path
 * and system check off.
 */
using TelneBex.Application.Abstractions;

namespace TelneBex.Tests;

/// <summary>Settings held in memory.</summary>
public sealed class StandInConfig : IConfigService
{
    public string GameInstallPath { get; set; } = "";
    public string MirrorMode { get; set; } = "Auto";
    public string Language { get; set; } = "ru";
    public bool SystemCheckEnabled { get; set; }
}
