/*
 * One query argument for UrlBuild, given as a key and a value.
 */
namespace TelneBex.Domain;

public sealed record UrlArgument(string Key, string Value);
