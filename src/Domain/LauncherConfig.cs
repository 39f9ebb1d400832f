/*
 * The launcher version the server returns from GetLauncherConfig.
 */
namespace TelneBex.Domain;

public sealed class LauncherConfig
{
    public string Version { get; set; } = "";
}
