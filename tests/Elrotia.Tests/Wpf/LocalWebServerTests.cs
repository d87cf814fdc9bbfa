/*
 * Starts a LocalWebServer on loopback and maps a text endpoint, a file endpoint and an /api
 * callback. It then fetches each one over HttpClient and checks that the server stops answering
 * after Dispose.
 */
using System.Net;
using System.Net.Http;
using Elrotia.WPF.Services;

namespace Elrotia.Tests.Wpf;

/// <summary>EL_3D's server: loopback, a mapped scene, a shipped site file and the /api callback with its query.</summary>
public class LocalWebServerTests
{
    [Fact(Timeout = 20000)]
    public async Task Serves_scene_site_and_api_on_loopback_then_stops()
    {
        var server = new LocalWebServer();
        var scene = "{\"rooms\":[],\"items\":[{\"h\":\"1A\"}]}";
        server.MapText("/scene.json", "application/json", () => scene);
        server.MapFile("/page", "text/html", Path.Combine(AppContext.BaseDirectory, "s_5721", "s_6063"));
        server.Api = (path, q) => path == "/api/move" ? $"{{\"h\":\"{q["h"]}\",\"dx\":\"{q["dx"]}\"}}" : null;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        Assert.StartsWith("http://127.0.0.1:", server.Url);
        // The path is requested as "Scene.json" against the mapped "/scene.json", so the lookup
        // ignores case.
        Assert.Equal(scene, await http.GetStringAsync(server.Url + "Scene.json"));
        Assert.Contains("s_6038", await http.GetStringAsync(server.Url + "page"));
        // The "+" in the query reaches the callback decoded as a space, so dx is "-0.5 m".
        var api = await http.GetAsync(server.Url + "api/move?h=1A&dx=-0.5+m");
        Assert.Equal("application/json; charset=utf-8", api.Content.Headers.ContentType!.ToString());
        Assert.Equal("{\"h\":\"1A\",\"dx\":\"-0.5 m\"}", await api.Content.ReadAsStringAsync());
        // When the callback returns null, the server answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(server.Url + "api/other")).StatusCode);

        server.Dispose();
        // After Dispose, the same URL no longer connects, so the request throws.
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => http.GetStringAsync(server.Url + "scene.json"));
    }
}
