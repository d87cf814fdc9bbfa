using System.Net.Http;
using System.Text.Json;
using Obvovio.Core.Licensing;
using Obvovio.Core.Support;

namespace Obvovio.Ui;

/// <summary>Выпуск программы: версия, дата и что нового.</summary>
public sealed class ReleaseInfo
{
    public string Version { get; init; } = "";
    public string Date { get; init; } = "";
    public IReadOnlyList<string> Changes { get; init; } = Array.Empty<string>();
}

/// <summary>Проверка новой версии на сервере модуля (<c>{ServerUrl}/release</c>) и «не напоминать о версии».</summary>
public static class UpdateCheck
{
    private const string SkipFile = "update.skip.txt";

    /// <summary>Страница программы для скачивания: ссылка справки с сервера.</summary>
    public static string PageUrl => FeedbackClient.Links().help;

    public static string SkippedVersion
    {
        get => ModuleData.Read(SkipFile).Trim();
        set => ModuleData.Write(SkipFile, value ?? "");
    }

    /// <summary>Последний выпуск на сервере; null — сервер недоступен или не ответил выпуском.</summary>
    public static ReleaseInfo? Latest()
    {
        if (!FeedbackClient.Available) return null;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        using var doc = JsonDocument.Parse(http.GetStringAsync(FeedbackClient.ServerUrl + "/release").GetAwaiter().GetResult());
        var root = doc.RootElement;
        string Str(string n) => root.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        var version = Str("version");
        if (version.Length == 0) return null;
        var changes = root.TryGetProperty("changes", out var c) && c.ValueKind == JsonValueKind.Array
            ? c.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").ToList()
            : new List<string>();
        return new ReleaseInfo { Version = version, Date = Str("date"), Changes = changes };
    }

    /// <summary>Выпуск, который стоит предложить: новее установленного и не отложенный пользователем.</summary>
    public static ReleaseInfo? ToOffer()
    {
        var latest = Latest();
        return latest != null && IsNewer(latest.Version, LicenseManager.AppVersion) && latest.Version != SkippedVersion ? latest : null;
    }

    /// <summary>Сравнение версий по числам через точку: «1.16.2» новее «1.15.9».</summary>
    public static bool IsNewer(string candidate, string current)
    {
        static int[] Parts(string v) => (v ?? "").TrimStart('v', 'V').Split('.', '-', ' ')
            .Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        int[] a = Parts(candidate), b = Parts(current);
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }
}
