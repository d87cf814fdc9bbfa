/*
 * Serves fixed pages and a dynamic API callback over HTTP/1.1 on a loopback port that the OS
 * picks. The constructor starts listening and launches an accept loop that gives each connection
 * its own task. Handle reads one request head, checks the method and the Host header, then sends
 * /api/ paths to the Api delegate and every other path to the route table filled by Map, MapText
 * and MapFile. Every reply goes through Send with Connection: close, so each connection carries
 * exactly one request. Routes and Api are read on every request, so they may be set after the
 * server has started.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Elrotia.WPF.Services;

/// <summary>Крошечный статический сервер на 127.0.0.1: отдаёт страницы (3D-вид и т.п.).
/// Порт — случайный свободный.</summary>
public sealed class LocalWebServer : IDisposable
{
    private readonly TcpListener _listener;
    /// <summary>
    /// Keys are request paths compared case-insensitively, so "/Index.HTML" finds "/index.html".
    /// Each value pairs a Content-Type with a factory that is called on every hit, so bodies are
    /// never cached. Mapping the same path again replaces the earlier entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Type, Func<byte[]> Body)> _routes =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// volatile so the accept loop, which runs on a pool thread, sees the flag that Dispose sets.
    /// </summary>
    private volatile bool _stopped;

    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}/";

    public LocalWebServer()
    {
        // Port 0 lets the OS choose a free port, and the real number is read back from
        // LocalEndpoint after Start.
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Not awaited; the loop keeps running until Dispose.
        _ = Task.Run(AcceptLoop);
    }

    public void Map(string path, string contentType, Func<byte[]> body) => _routes[path] = (contentType, body);
    public void MapText(string path, string contentType, Func<string> text) => Map(path, contentType, () => Encoding.UTF8.GetBytes(text()));
    public void MapFile(string path, string contentType, string file) => Map(path, contentType, () => File.ReadAllBytes(file));

    /// <summary>Динамические страницы (/api/...): на запрос со строкой вопроса возвращают тело или null (→ 404).</summary>
    public Func<string, IReadOnlyDictionary<string, string>, string?>? Api { get; set; }

    private async Task AcceptLoop()
    {
        while (!_stopped)
        {
            TcpClient client;
            // When Dispose stops the listener, the pending accept throws and the flag turns that
            // into an exit; any other accept error just retries.
            try { client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch { if (_stopped) break; continue; }
            _ = Task.Run(() => Handle(client));
        }
    }

    private void Handle(TcpClient client)
    {
        try
        {
            using (client)
            {
                client.ReceiveTimeout = 5000;
                client.SendTimeout = 15000;
                using var stream = client.GetStream();
                var buf = new byte[8192];
                int n = 0;
                // Reads until the blank line that ends the headers, until the peer closes, or
                // until 8192 bytes have arrived. Nothing past that is read, and any request body
                // is ignored. Each pass decodes the whole buffer again to look for the terminator.
                while (n < buf.Length)
                {
                    int r = stream.Read(buf, n, buf.Length - n);
                    if (r <= 0) break;
                    n += r;
                    if (n >= 4 && Encoding.ASCII.GetString(buf, 0, n).Contains("\r\n\r\n")) break;
                }

                string head = Encoding.ASCII.GetString(buf, 0, n);
                string[] lines = head.Split("\r\n");
                string[] parts = lines.Length > 0 ? lines[0].Split(' ') : Array.Empty<string>();
                // Only GET and HEAD get through; an empty or one-word request line also gets 405.
                if (parts.Length < 2 || (parts[0] != "GET" && parts[0] != "HEAD"))
                { Send(stream, 405, "text/plain", Encoding.UTF8.GetBytes("405"), false); return; }

                string? hostLine = lines.Skip(1).FirstOrDefault(l => l.StartsWith("Host:", StringComparison.OrdinalIgnoreCase));
                // Takes the text after "Host:" and drops any port, so "Host: localhost:5123" gives
                // "localhost". A missing header gives "" and therefore 403.
                string host = (hostLine?.Substring(5).Trim() ?? "").Split(':')[0];
                if (host != "localhost" && host != "127.0.0.1")
                { Send(stream, 403, "text/plain", Encoding.UTF8.GetBytes("403"), false); return; }

                bool head1 = parts[0] == "HEAD";
                string target = parts[1];
                int q = target.IndexOf('?');
                string path = q >= 0 ? target.Substring(0, q) : target;

                // Разбор строки вопроса — для динамических страниц /api/...
                var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (q >= 0)
                    foreach (string pair in target.Substring(q + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
                    {
                        int e = pair.IndexOf('=');
                        // A key without '=' maps to "". '+' becomes a space only in values, and a
                        // repeated key keeps its last value. Example: "?a=1+2&b" gives a="1 2" and
                        // b="".
                        query[Uri.UnescapeDataString(e >= 0 ? pair.Substring(0, e) : pair)] =
                            e >= 0 ? Uri.UnescapeDataString(pair.Substring(e + 1).Replace('+', ' ')) : "";
                    }

                if (path == "/") path = "/index.html";

                // /api/ paths never reach the route table. A null result and an exception from Api
                // both produce the JSON 404.
                if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
                {
                    string? payload = null;
                    try { payload = Api?.Invoke(path, query); } catch (Exception ex) { Dbg.Error("3D: запрос " + path, ex); }
                    if (payload == null) Send(stream, 404, "application/json; charset=utf-8",
                        Encoding.UTF8.GetBytes("{\"error\":\"not found\"}"), head1);
                    else Send(stream, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(payload), head1);
                    return;
                }

                if (!_routes.TryGetValue(path, out var route))
                { Send(stream, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Нет такой страницы"), head1); return; }

                byte[] body;
                // HEAD still builds the body, so Content-Length matches what GET would send.
                try { body = route.Body(); }
                catch (Exception ex) { Dbg.Error("3D: страница " + path, ex); Send(stream, 500, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Ошибка"), head1); return; }

                Send(stream, 200, route.Type, body, head1);
            }
        }
        catch
        {
            /* сетевые сбои клиента игнорируем */
        }
    }

    private static void Send(NetworkStream stream, int code, string type, byte[] body, bool head)
    {
        // Only the codes that Handle produces get their own reason phrase; 500 falls through to
        // "Error".
        string reason = code switch { 200 => "OK", 404 => "Not Found", 403 => "Forbidden", 405 => "Method Not Allowed", _ => "Error" };
        byte[] resp = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {code} {reason}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\n" +
            $"Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n");
        stream.Write(resp, 0, resp.Length);
        // For HEAD the headers still state the full body length, but no body bytes follow.
        if (!head) stream.Write(body, 0, body.Length);
        stream.Flush();
    }

    public void Dispose()
    {
        _stopped = true;
        try { _listener.Stop(); } catch { }
    }
}
