namespace TelneBex.Domain;

public sealed class GameConfig
{
    public string Version { get; set; } = "";

    /// <summary>Archive size in megabytes, as the server writes it.</summary>
    public string Weight { get; set; } = "";
}
