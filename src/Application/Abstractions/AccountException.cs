namespace TelneBex.Application.Abstractions;

/// <summary>
/// A sign-in failure; Key is the localisation key of the text shown to the player.
/// </summary>
public sealed class AccountException : Exception
{
    public AccountException(string key, string message) : base(message)
    {
        Key = key;
    }

    public string Key { get; }
}
