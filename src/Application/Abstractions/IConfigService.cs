/*
 * Launcher settings, each one readable and writable: install path, mirror, language and system
 * check.
 */
namespace TelneBex.Application.Abstractions;

public interface IConfigService
{
    string GameInstallPath { get; set; }

    string MirrorMode { get; set; }

    string Language { get; set; }

    bool SystemCheckEnabled { get; set; }
}
