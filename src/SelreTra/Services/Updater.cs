using System.Net.Http;
using System.Text.Json;

namespace SelreTra.Services;

public sealed record UpdateInfo(Version Version, string DownloadUrl, string Notes, DateOnly? Released);

/// <summary>Reads the update feed: a small JSON document with the newest version, where to download it, its notes and release date.</summary>
public static class Updater
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    private sealed record Feed(string? Version, string? DownloadUrl, string? Notes, DateOnly? Released);

    /// <summary>The update when the feed's version is newer than this one, else null.</summary>
    /// <exception cref="HttpRequestException">The feed could not be fetched.</exception>
    /// <exception cref="JsonException">The feed is not a feed.</exception>
    public static async Task<UpdateInfo?> CheckAsync(string feedUrl, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        var feed = JsonSerializer.Deserialize<Feed>(await http.GetStringAsync(feedUrl, ct), Options);
        if (!System.Version.TryParse(feed?.Version, out var version))
            throw new JsonException("The update feed does not say which version is the newest.");
        return Full(version) > Full(ProductInfo.Version)
            ? new UpdateInfo(version, feed!.DownloadUrl ?? "", feed.Notes ?? "", feed.Released)
            : null;
    }

    /// <summary>1.2 and 1.2.0.0 are the same version.</summary>
    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
}
