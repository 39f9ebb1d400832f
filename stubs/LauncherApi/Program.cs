// Stand-in for the game's API server, used to run the launcher and its tests locally.
namespace LauncherApi;

/// <summary>
/// dotnet run --project stubs/LauncherApi -- DATA_DIR [PREFIX]; runs until Ctrl+C.
/// </summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length is < 1 or > 2)
        {
            Console.Error.WriteLine("Запуск: dotnet run --project stubs/LauncherApi -- DATA_DIR [http://127.0.0.1:5080/]");
            return 2;
        }

        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.TrySetResult();
        };

        using var server = new LauncherApiServer(args[0], args.Length > 1 ? args[1] : "http://127.0.0.1:5080/");
        server.Start();
        Console.WriteLine("Ctrl+C — остановить сервер");
        await stop.Task;
        Console.WriteLine("Сервер остановлен");
        return 0;
    }
}
