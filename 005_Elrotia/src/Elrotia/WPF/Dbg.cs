using Obvovio.Core.Support;

namespace Elrotia.WPF;

/// <summary>Журнал ошибок и отладочных записей плагина: пишет в общий журнал модуля.</summary>
public static class Dbg
{
    public static string ErrorLogPath => ErrorJournal.LogPath;

    public static void Error(string context, Exception ex) => ErrorJournal.Report(context, ex);

    public static void Log(string message) => ErrorJournal.Write("log", message);
}
