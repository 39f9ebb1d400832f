/*
 * Pages news items from /news/GetNews into the shared store, with posts and videos kept in
 * separate lists and requested with different type values. Each call uses the current list length
 * as its offset, so repeated calls append the next page. Any failure is logged and swallowed, and
 * items already added stay in the store.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using TelneBex.Application.Abstractions;
using TelneBex.Domain;

namespace TelneBex.Infrastructure;
    public sealed class ContentService : IContentService
{
    private readonly IApiClient _api;
    private readonly IAppLogger _logger;
    private readonly IAppDataStore _store;

    public ContentService(IApiClient api, IAppLogger logger, IAppDataStore store)
    {
        _api = api;
        _logger = logger;
        _store = store;
    }

    public async Task LoadPostsAsync(int count)
    {
        // The offset is the store's count: with 20 posts held and count 10, the request asks for
        // limit 10 at offset 20.
        var offset = _store.Posts.Count;
        try
        {
            var args = new List<UrlArgument>
            {
                new("type", "post"),
                new("limit", count.ToString()),
                new("offset", offset.ToString())
            };
            var news = await _api.GetAsync<List<NewsItem>>("/news/GetNews", args);
            foreach (var item in news)
            {
                // A date without a zone is taken as UTC and then converted to local time; if
                // parsing fails, the loop ends through the catch and keeps the posts already added
                // from this page.
                var publishedAt = DateTime.Parse(item.Date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal).ToLocalTime();
                _store.Posts.Add(new Post
                {
                    Id = item.Id,
                    PublishedAt = publishedAt,
                    Title = item.Header,
                    Content = item.Content
                });
            }
        }
        catch (Exception ex)
        {
            _logger.Log("Content", "Ошибка при загрузке постов: " + ex.Message);
        }
    }

    public async Task LoadVideosAsync(int count)
    {
        var offset = _store.Videos.Count;
        try
        {
            var args = new List<UrlArgument>
            {
                new("type", "media"),
                new("limit", count.ToString()),
                new("offset", offset.ToString())
            };
            var news = await _api.GetAsync<List<NewsItem>>("/news/GetNews", args);
            foreach (var item in news)
            {
                // For the media type, the item's Content field carries the video URL; the channel
                // is a fixed value.
                _store.Videos.Add(new Video
                {
                    Url = item.Content,
                    Title = item.Header,
                    Channel = "ORBIT PLAY"
                });
            }
        }
        catch (Exception ex)
        {
            _logger.Log("Content", "Ошибка при загрузке видео: " + ex.Message);
        }
    }
}
