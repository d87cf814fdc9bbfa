using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Obvovio.Core.Lighting;
using Obvovio.Core.Support;

namespace Elrotia.Data;

/// <summary>Technical-specification sheets of the catalogued lamp models, read from a cache shipped
/// with the program (<c>cards.json</c> plus product photos). <see cref="Find"/> resolves a catalogue
/// entry by its series or, failing that, by its file name. Only the Belintegra manufacturer is covered;
/// <see cref="Find"/> returns null for every other maker. A series listed as absent in the cache is
/// reported as <see cref="LuminaireCard.Absent"/>.
/// The sheet itself is fetched on demand: <see cref="GetSheetAsync"/> serves a copy already on disk
/// first and only otherwise downloads it from the manufacturer site, stores the PDF under the
/// <see cref="ModuleData"/> folder and returns its path, or a reason when that cannot happen.</summary>
public static class LuminaireCards
{
    /// <summary>The only manufacturer site whose sheet links may be opened, an exact host — a
    /// cache value pointing elsewhere is dropped.</summary>
    public const string Host = "belintegra.by";

    /// <summary>Ceiling on a downloaded sheet before it is written.</summary>
    public const long MaxSheetBytes = 20_971_520;

    private const string FolderName = "LuminaireCards";

    public const string NoInternet = "Нет связи с сайтом изготовителя — лист каталога не скачан. Проверьте интернет и нажмите ещё раз; скачанный однажды лист открывается и без интернета.";

    private static bool Covers(string? manufacturer) =>
        (manufacturer ?? "").IndexOf("Belintegra", StringComparison.OrdinalIgnoreCase) >= 0 ||
        (manufacturer ?? "").IndexOf("Белинтегра", StringComparison.OrdinalIgnoreCase) >= 0;

    private static CardTable? _table;

    /// <summary>The shipped cache folder: looked up next to the assembly, in its parent folder and
    /// in the application base folder.</summary>
    public static string? Folder
    {
        get
        {
            var start = Path.GetDirectoryName(typeof(LuminaireCards).Assembly.Location) ?? "";
            foreach (string? dir in new[] { start, start.Length > 0 ? Directory.GetParent(start)?.FullName : null, AppContext.BaseDirectory })
            {
                if (!string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir!, FolderName, "cards.json")))
                    return Path.Combine(dir!, FolderName);
            }
            return null;
        }
    }

    /// <summary>Card for a catalogued luminaire and its maker, or null when nothing is tabulated
    /// (no check for that pair).</summary>
    public static LuminaireCard? Find(LuminaireEntry e, string manufacturer)
    {
        if (!Covers(manufacturer)) return null;
        CardTable? table = Load();
        if (table is null) return null;
        LuminaireCard? card = From(table, e.Series);
        if (card is null && table.Files.TryGetValue(Path.GetFileName(e.File ?? ""), out string? series))
            card = From(table, series);
        return card;
    }

    private static LuminaireCard? From(CardTable table, string series)
    {
        series = (series ?? "").Trim();
        if (table.Series.TryGetValue(series, out (string? photo, string? url) e))
        {
            string? photo = e.photo is { Length: > 0 } p && File.Exists(Path.Combine(table.Folder, "Belintegra", p))
                ? Path.Combine(table.Folder, "Belintegra", p) : null;
            return new LuminaireCard { Series = series, PhotoPath = photo, SheetUrl = e.url };
        }
        if (table.Absent.Contains(series))
            return new LuminaireCard { Series = series, Absent = true };
        return null;
    }

    /// <summary>A sheet link may only name the manufacturer site: https, its exact host and the
    /// default port.</summary>
    private static bool IsWellFormedSheetLink(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? u) && IsSheetLink(u);

    private static bool IsSheetLink(Uri u) =>
        u.Scheme == Uri.UriSchemeHttps &&
        string.Equals(u.Host, Host, StringComparison.OrdinalIgnoreCase) &&
        u.IsDefaultPort;

    /// <summary>The folder where downloaded sheets live, under the shared
    /// <see cref="ModuleData"/> root.</summary>
    public static string SheetFolder => Path.Combine(ModuleData.Folder, "LuminaireCards");

    /// <summary>The sheet already on disk for a series, or null. A cached copy that no longer
    /// carries the PDF signature at its start is ignored.</summary>
    public static string? CachedSheet(string series)
    {
        string dst = CachePath(series);
        return File.Exists(dst) && HasSheetMagic(dst) ? dst : null;
    }

    private static string CachePath(string series)
    {
        char[] bad = Path.GetInvalidFileNameChars();
        string name = new string((series ?? "").Trim().Select(c => bad.Contains(c) ? '_' : c).ToArray());
        return Path.Combine(SheetFolder, (name.Length > 0 ? name : "sheet") + ".pdf");
    }

    private static bool HasSheetMagic(string path)
    {
        try
        {
            using FileStream fs = File.OpenRead(path);
            byte[] head = new byte[5];
            return fs.Read(head, 0, 5) == 5 && IsSheetMagic(head);
        }
        catch { return false; }
    }

    private static bool IsSheetMagic(byte[] head) =>
        head.Length >= 5 && head[0] == (byte)'%' && head[1] == (byte)'P' && head[2] == (byte)'D'
        && head[3] == (byte)'F' && head[4] == (byte)'-';

    /// <summary>The technical-specification sheet for a series: the copy on disk when present,
    /// otherwise a download from the manufacturer site through <paramref name="url"/>, stored as a
    /// PDF under the <see cref="ModuleData"/> folder. Failures are values (<see cref="SheetResult"/>
    /// with a message), not exceptions.</summary>
    public static async Task<SheetResult> GetSheetAsync(
        string series, string? url, HttpMessageHandler? handler = null,
        CancellationToken ct = default)
    {
        string? cached = CachedSheet(series);
        if (cached is not null) return new SheetResult { Path = cached };
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out Uri? u) || !IsSheetLink(u))
            return new SheetResult { Message = "Ссылка на лист каталога не задана кэшем." };

        ModuleData.Initialize();
        byte[]? data;
        string? failure;
        try
        {
            using HttpClient http = new(handler ?? HandlerForTests(), disposeHandler: handler is null);
            http.Timeout = TimeSpan.FromSeconds(30);
            (data, failure) = await FetchAsync(http, u, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                       or IOException or WebException)
        {
            return new SheetResult { Message = NoInternet };
        }
        if (data is null) return new SheetResult { Message = failure };

        try
        {
            string dst = CachePath(series);
            Directory.CreateDirectory(SheetFolder);
            // Written beside the target under a unique name and swapped in, so no half-written file is served.
            string tmp = dst + ".part" + Guid.NewGuid().ToString("N")[..8] + ".pdf";
            File.WriteAllBytes(tmp, data);
            if (File.Exists(dst)) File.Delete(dst);
            File.Move(tmp, dst);
            return new SheetResult { Path = dst };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new SheetResult { Message = "Лист каталога не сохранён: " + ex.Message };
        }
    }

    /// <summary>Environment switches that turn the network off: a download is then served from a
    /// local folder only and fails like being offline when the file is not there.</summary>
    private static readonly string[] StandVariables =
        { "LUMINAIRE_NO_NETWORK", "NO_NETWORK", "CI_OFFLINE", "OFFLINE" };

    private static HttpMessageHandler HandlerForTests()
    {
        string? dir = Environment.GetEnvironmentVariable("LUMINAIRE_SHEET_DIR");
        return StandVariables.Any(v => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(v))) ||
               !string.IsNullOrEmpty(dir)
            ? new LocalFileHandler(dir)
            : new HttpClientHandler { AllowAutoRedirect = false };
    }

    /// <summary>Loads until a payload or a reason; the link stays on the manufacturer host
    /// through every redirect and the body is read with a size limit.</summary>
    private static async Task<(byte[]? Data, string? Failure)> FetchAsync(
        HttpClient http, Uri u, CancellationToken ct)
    {
        const int maxRedirects = 3;
        for (int hop = 0; hop <= maxRedirects && IsSheetLink(u); hop++)
        {
            using HttpResponseMessage response = await http
                .GetAsync(u, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            int code = (int)response.StatusCode;
            if (code is 301 or 302 or 303 or 307 or 308)
            {
                Uri? next = response.Headers.Location;
                if (next is null) break;
                u = next.IsAbsoluteUri ? next : new Uri(u, next);
                continue;
            }
            if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
                return (null, "На сайте изготовителя нет листа по ссылке из кэша.");
            if (!response.IsSuccessStatusCode)
                return (null, "Сайт изготовителя отдал ошибку загрузки листа (код " + code + ").");
            if (response.Content.Headers.ContentLength is > MaxSheetBytes)
                return (null, "Лист больше допустимого размера.");
            byte[]? body = await ReadLimitedAsync(response.Content, ct).ConfigureAwait(false);
            if (body is null) return (null, "Лист больше допустимого размера.");
            if (!IsSheetMagic(body)) return (null, "Лист из ответа сервера не является PDF.");
            return (body, "");
        }
        return (null, "Редирект сайта изготовителя уводит лист за его узел.");
    }

    /// <summary>Reads the body into memory with the size ceiling: stops as soon as the buffer
    /// passes it and returns null then.</summary>
    private static async Task<byte[]?> ReadLimitedAsync(HttpContent content, CancellationToken ct)
    {
        using Stream src = await content.ReadAsStreamAsync().ConfigureAwait(false);
        using MemoryStream ms = new();
        byte[] chunk = new byte[81920];
        int n;
        while ((n = await src.ReadAsync(chunk, 0, chunk.Length, ct).ConfigureAwait(false)) > 0)
        {
            ms.Write(chunk, 0, n);
            if (ms.Length > MaxSheetBytes) return null;
        }
        return ms.ToArray();
    }

    private sealed class LocalFileHandler : HttpMessageHandler
    {
        private readonly string? _dir;
        public LocalFileHandler(string? dir) => _dir = dir;

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken ct)
        {
            string name = Uri.UnescapeDataString(Path.GetFileName(request.RequestUri!.AbsolutePath));
            string? path = string.IsNullOrEmpty(_dir) ? null : Path.Combine(_dir!, name);
            if (path is null || !File.Exists(path))
                throw new HttpRequestException("Нет связи с сайтом изготовителя.");
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            { Content = new ByteArrayContent(File.ReadAllBytes(path)) });
        }
    }

    /// <summary>The parsed cache: per series the product photo and the sheet link, the series
    /// the manufacturer site does not carry, and a file-name-to-series map. <c>Folder</c> is the
    /// cache folder the photo names are relative to.</summary>
    private sealed class CardTable
    {
        public Dictionary<string, (string? photo, string? url)> Series { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        public HashSet<string> Absent { get; } = new(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, string> Files { get; } = new(StringComparer.OrdinalIgnoreCase);

        public string Folder { get; init; } = "";
    }

    private static CardTable? Load()
    {
        if (_table is not null) return _table;
        try
        {
            string? dir = Folder;
            return dir is null ? null : _table = Parse(File.ReadAllText(Path.Combine(dir, "cards.json")), dir);
        }
        catch { return null; }
    }

    private static CardTable Parse(string json, string dir)
    {
        CardTable t = new() { Folder = dir };
        using JsonDocument doc = JsonDocument.Parse(json);
        if (doc.RootElement.TryGetProperty("series", out JsonElement series))
        {
            foreach (JsonProperty p in series.EnumerateObject())
            {
                string? url = Str("sheet");
                if (url is not null && !IsWellFormedSheetLink(url)) url = null;
                t.Series[p.Name.Trim()] = (Str("image"), url);

                string? Str(string key) =>
                    p.Value.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String
                        ? v.GetString() is { Length: > 0 } s ? s : null
                        : null;
            }
        }
        if (doc.RootElement.TryGetProperty("absent", out JsonElement absent) && absent.ValueKind == JsonValueKind.Array)
            foreach (JsonElement v in absent.EnumerateArray())
                if (v.GetString() is { Length: > 0 } s) t.Absent.Add(s.Trim());
        if (doc.RootElement.TryGetProperty("files", out JsonElement files) && files.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty p in files.EnumerateObject())
                if (p.Value.GetString() is { Length: > 0 } s) t.Files[p.Name] = s.Trim();
        return t;
    }
}
