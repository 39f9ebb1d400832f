/*
 * Writes one "Startup" log line with the assembly version, OS description, .NET runtime version
 * and the executable's path.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using TelneBex.Application.Abstractions;

namespace TelneBex.Infrastructure;

public static class StartupBanner
{
    public static void Write(IAppLogger logger)
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        logger.Log("Startup",
            $"Лаунчер {version}, ОС {RuntimeInformation.OSDescription}, .NET {Environment.Version}, путь {Environment.ProcessPath}");
    }
}
