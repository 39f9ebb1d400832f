namespace TelneBex.Infrastructure;

/// <summary>
/// A mirror failure whose switch offer has already been shown to the player.
/// </summary>
public sealed class MirrorFailureReportedException : Exception
{
    public MirrorFailureReportedException(Exception inner)
        : base("Сбой зеркала: " + inner.Message, inner)
    {
    }
}
