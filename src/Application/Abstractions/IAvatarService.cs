namespace TelneBex.Application.Abstractions;

public interface IAvatarService
{
    /// <summary>JPEG avatar bytes, or null when the hash is not one or the avatar cannot be had.</summary>
    Task<byte[]?> GetAsync(string hash, CancellationToken ct = default);
}
