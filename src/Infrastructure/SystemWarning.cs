namespace TelneBex.Infrastructure;

/// <summary>One failed system check, as a card of SystemCheckWindow.</summary>
public sealed record SystemWarning(string Title, string Message);
