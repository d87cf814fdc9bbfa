using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;

namespace Elrotia.WPF;

/// <summary>
/// Обновляет чертёж, уже ОТКРЫТЫЙ в AutoCAD, без его закрытия и повторного открытия.
///
/// Как это работает:
///  1. находим запущенный AutoCAD через ROT (GetActiveObject по COM-аппликации "AutoCAD.Application");
///  2. ищем открытый документ с тем же путём;
///  3. создаём JSON-запрос команды и через SendCommand("EL_RUN\n<путь к запросу>\n") просим плагин OBVOVIO
///     в AutoCAD её выполнить (если команды EL_RUN ещё нет, плагин сначала загружается через NETLOAD);
///  4. ждём, пока плагин подтвердит выполнение (файл .reply: "ok" или "ERR: …"), и удаляем временные файлы.
///
/// Если чертеж не открыт — ничего не делаем (вернёт false), пользователю останется обычный «сохранить/перезагрузить» — без ошибок.
/// </summary>
internal static class LiveAcad
{
    private const int WaitMs = 120000;

    [DllImport("ole32.dll", CharSet = CharSet.Unicode)] private static extern int CLSIDFromProgID(string progId, out Guid clsid);
    [DllImport("oleaut32.dll")] private static extern int GetActiveObject(ref Guid clsid, IntPtr reserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

    private static object? RunningAcad()
    {
        if (CLSIDFromProgID("AutoCAD.Application", out var clsid) != 0) return null; // AutoCAD не зарегистрирован
        if (GetActiveObject(ref clsid, IntPtr.Zero, out var obj) != 0) return null; // AutoCAD не запущен (нет в ROT)
        return obj;
    }

    /// <summary>Открытый в том или ином AutoCAD документ с путём <paramref name="dwgPath"/> и сам Application.</summary>
    private static (object app, object doc)? FindOpen(string dwgPath)
    {
        var app = RunningAcad(); if (app is null) return null;
        var full = Path.GetFullPath(dwgPath);
        dynamic d = app;
        dynamic docs = d.Documents;
        int n = (int)docs.Count;
        for (int i = 0; i < n; i++)
        {
            dynamic doc = docs.Item(i);
            string name = (string)doc.FullName;
            if (!string.IsNullOrEmpty(name) && string.Equals(Path.GetFullPath(name), full, StringComparison.OrdinalIgnoreCase))
                return (app, doc);
        }
        return null;
    }

    /// <summary>Выбираем плагин под версию AutoCAD: версии до 25 работают на
    /// .NET Framework 4.8; версия 25 и новее — на .NET 8.</summary>
    public static bool TryRun(string dwgPath, string command, IDictionary<string, string> env, string requestDir, string pluginNet8, string pluginNet48)
    {
        (object app, object doc)? t;
        try { t = FindOpen(dwgPath); } catch { return false; }
        if (t is null) return false; // не открыт — нечего ждать, делает пользователь в AutoCAD

        var (app, doc) = t.Value;
        var version = "";
        try { dynamic a = app; version = (string)a.Version; } catch { }
        int major = int.TryParse(version.Split('.')[0], out var parsed) ? parsed : 25;
        string plugin = major >= 25 ? pluginNet8 : pluginNet48;
        if (!File.Exists(plugin))
            throw new InvalidOperationException(
                $"Чертёж открыт в AutoCAD {version}, но не найден плагин OBVOVIO для этой версии:\n{plugin}");

        Directory.CreateDirectory(requestDir);
        string tag = $"_acad_request_{DateTime.Now:yyyyMMdd_HHmmss_fff}";
        string reqPath = Path.Combine(requestDir, tag + ".json");
        File.WriteAllText(reqPath, JsonSerializer.Serialize(new { Command = command, Env = env }));
        string donePath = reqPath + ".reply";

        try
        {
            try { dynamic a = app; a.ActiveDocument = doc; } catch { /* ActiveDocument не критичен для исполнения */ }

            // .NET сборка загружается в сессию AutoCAD, если команды EL_RUN там ещё нет.
            string fwd = plugin.Replace("\\", "/");
            dynamic rd = doc;
            rd.SendCommand("\x03\x03(if (not (getcname \"EL_RUN\")) (command \"_.NETLOAD\" \"" + fwd + "\")) ");
            rd.SendCommand("EL_RUN\n" + reqPath + "\n");

            var deadline = DateTime.Now.AddMilliseconds(WaitMs);
            while (!File.Exists(donePath))
            {
                if (DateTime.Now > deadline)
                    throw new TimeoutException("AutoCAD не выполнил задание OBVOVIO за 2 минуты. Возможно, он ждёт ответа в диалоге " +
                        "(например, «Загрузить плагин?» — нажмите «Загрузить»), или занят другой командой.");
                Thread.Sleep(300);
            }
            var status = File.ReadAllText(donePath).Trim();
            if (!status.Equals("ok", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("AutoCAD: " + status);
            return true;
        }
        finally
        {
            try { File.Delete(reqPath); } catch { }
            try { File.Delete(donePath); } catch { }
        }
    }
}
