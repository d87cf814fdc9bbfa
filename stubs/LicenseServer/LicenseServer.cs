// Stand-in for the licence server that both licence clients of 001 call (Elrotia.Data.Licensing:
// POST /api/activate; Obvovio.Core.Licensing: POST /api/v1/validate). It answers every such request
// with a refusal: HTTP 403 and a JSON body without payload or signature, so no ticket is ever
// issued (both clients call EnsureSuccessStatusCode and grant nothing). Anything else gets 404.
using System.Net;
using System.Text;

namespace Elrotia;

/// <summary>The licence server stand-in; also what tests start (LicenseServerStandIn.Start(port)).</summary>
public sealed class LicenseServerStandIn : IDisposable
{
    private HttpListener? _listener;
    private int _requests;

    /// <summary>Base URL while running, e.g. http://127.0.0.1:8741.</summary>
    public string Url { get; private set; } = "";

    /// <summary>Requests answered so far.</summary>
    public int Requests => Volatile.Read(ref _requests);

    /// <summary>Starts a server on 127.0.0.1 at the port; it runs until Stop or Dispose.</summary>
    public static LicenseServerStandIn Start(int port)
    {
        var s = new LicenseServerStandIn { Url = $"http://127.0.0.1:{port}" };
        s._listener = new HttpListener();
        s._listener.Prefixes.Add(s.Url + "/");
        s._listener.Start();
        var l = s._listener;
        _ = Task.Run(() => s.Serve(l));
        return s;
    }

    public void Stop()
    {
        var l = _listener;
        _listener = null;
        l?.Close();
    }

    public void Dispose() => Stop();

    private async Task Serve(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            Interlocked.Increment(ref _requests);
            try { Answer(ctx); } catch (HttpListenerException) { }
        }
    }

    private static void Answer(HttpListenerContext ctx)
    {
        using (var drain = new StreamReader(ctx.Request.InputStream)) drain.ReadToEnd();
        string path = ctx.Request.Url?.AbsolutePath.TrimEnd('/') ?? "";
        bool licence = ctx.Request.HttpMethod == "POST" && (path == "/api/activate" || path == "/api/v1/validate");
        ctx.Response.StatusCode = licence ? 403 : 404;
        ctx.Response.ContentType = "application/json";
        var body = Encoding.UTF8.GetBytes(licence
            ? "{\"status\":\"refused\",\"message\":\"licence refused\"}"
            : "{\"status\":\"not_found\"}");
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body);
        ctx.Response.Close();
    }
}

internal static class Program
{
    /// <summary>LicenseServer [port]: serves on 127.0.0.1 (default 8741, the port of 001's licenseconfig.json)
    /// until Enter is pressed; with its input closed it serves until killed.</summary>
    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8741;
        var server = LicenseServerStandIn.Start(port);
        Console.WriteLine($"Licence server stand-in on {server.Url}, refusing every key.");
        var input = Console.In.ReadLine();
        if (input == null && Console.IsInputRedirected) Thread.Sleep(Timeout.Infinite);
        server.Stop();
    }
}
