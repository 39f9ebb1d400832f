/*
 * Holds in-memory post and video lists that start empty, plus a fixed read-only table of six URL
 * strings keyed by short codes. Nothing here loads or saves data; callers fill the lists.
 */
using System.Collections.Generic;
using TelneBex.Application.Abstractions;
using TelneBex.Domain;

namespace TelneBex.Infrastructure;

public sealed class AppDataStore : IAppDataStore
{
    public List<Post> Posts { get; } = new();
    public List<Video> Videos { get; } = new();
    public IReadOnlyDictionary<string, string> SocialLinks { get; } = new Dictionary<string, string>
    {
        { "vk", "https://vk.com/game_community" },
        { "tg", "https://t.me/game_community" },
        { "ds", "https://discord.gg/INVITE_CODE" },
        { "tt", "https://www.tiktok.com/@game_community" },
        { "yt", "https://www.youtube.com/@game_community" },
        { "ws", "https://launcher.example" }
    };
}
