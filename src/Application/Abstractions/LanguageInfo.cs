/*
 * A language's code and the name shown for it.
 */
namespace TelneBex.Application.Abstractions;

public sealed record LanguageInfo(string Code, string Name);
