/*
 * Serves changing feed text from a local HttpListener and checks Updater.CheckAsync. It returns
 * the parsed details for a higher version and null for the current version. It throws a
 * JsonException for text that is not JSON and for a feed without a version.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SelreTra.Services;

namespace SelreTra.Tests;

public class UpdaterTests
{
    [Fact]
    public async Task FeedSaysWhetherANewerVersionIsOut()
    {
        // A listener on port 0 gets a free port from the system; it is stopped at once so
        // HttpListener can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var server = new HttpListener { Prefixes = { url } };
        server.Start();
        var feed = "";
        // The background loop answers each request, whatever its path, with the current value of
        // feed.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                var body = Encoding.UTF8.GetBytes(feed);
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        feed = """{ "version": "99.1.2", "downloadUrl": "https://example.invalid/get", "notes": "New", "released": "2026-12-08" }""";
        Assert.Equal(new UpdateInfo(new Version(99, 1, 2), "https://example.invalid/get", "New", new DateOnly(2026, 12, 8)),
            await Updater.CheckAsync(url + "feed.json", CancellationToken.None));

        feed = $$"""{ "version": "{{ProductInfo.VersionText}}" }""";
        // A feed equal to ProductInfo.VersionText is not newer, so the result is null.
        Assert.Null(await Updater.CheckAsync(url, CancellationToken.None));

        feed = "<html>not a feed</html>";
        await Assert.ThrowsAnyAsync<JsonException>(() => Updater.CheckAsync(url, CancellationToken.None));
        feed = """{ "notes": "no version" }""";
        await Assert.ThrowsAnyAsync<JsonException>(() => Updater.CheckAsync(url, CancellationToken.None));
    }
}
