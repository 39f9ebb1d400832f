/*
 * Account details for the signed-in player: id, nickname and an optional avatar.
 */
namespace TelneBex.Application.Abstractions;

public sealed class AccountInfo
{
    public string AccountId { get; init; } = "";

    public string Nick { get; init; } = "";

    public string? Avatar { get; init; }
}
