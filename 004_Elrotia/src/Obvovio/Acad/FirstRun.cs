using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Obvovio.Core.Licensing;
using Obvovio.Core.Support;

namespace Obvovio.Acad;

/// <summary>
/// Действия при запуске, когда AutoCAD освободился: предложение пристыковать
/// панель ШИНА к ленте, окно ключа и первое открытие панели.
/// </summary>
public static class FirstRun
{
    private const string ChoiceName = "ribbon.choice";   // ok | hidden
    private const string SeenName = "firstrun.done";
    private const string AskedSlot = "OBVOVIO.FirstRun.RibbonAsked";
    public static bool IsConsole { get; } =
        Process.GetCurrentProcess().ProcessName.StartsWith("AcCoreConsole", StringComparison.OrdinalIgnoreCase);

    private static bool _started;
    private static int _dockTries;
    private static Action? _activateTab, _showPalette, _showKeyWindow;

    public static void Start(Action activateRibbonTab, Action showPalette,
        Action? showKeyWindow = null)
    {
        if (_started || IsConsole) return;
        _started = true;
        _activateTab = activateRibbonTab;
        _showPalette = showPalette;
        _showKeyWindow = showKeyWindow;

        // Ждём, когда AutoCAD выйдет из команды загрузки — иначе docking
        // чужой команды ломает состояние (uncaught eFatalError).
        Application.Idle += OnIdle;
    }

    private static void OnIdle(object? sender, EventArgs e)
    {
        try
        {
            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null || !string.IsNullOrEmpty(doc.CommandInProgress)) return;
        }
        catch { return; }
        Application.Idle -= OnIdle;
        try { MaybeGreetCreator(); }
        catch (System.Exception ex) { ErrorJournal.Report("FirstRun.MaybeGreetCreator", ex); }
        try { MaybeShowLicenseWindow(); }
        catch (System.Exception ex) { ErrorJournal.Report("FirstRun.MaybeShowLicenseWindow", ex); }
        try { MaybeGreet(); }
        catch (System.Exception ex) { ErrorJournal.Report("FirstRun.MaybeGreet", ex); }
    }

    /// <summary>Где сейчас панель ШИНА.</summary>
    private enum RibbonState { Ok, Hidden, Floating }

    /// <summary>
    /// Если панель не пристыкована, спрашиваем один раз за сессию AutoCAD.
    /// «ok» — панель пристыковывается без вопроса, «hidden» — больше не спрашиваем.
    /// </summary>
    private static void MaybeGreetCreator()
    {
        RibbonState state = ResolveState();
        if (state == RibbonState.Ok) return;  // панель уже пристыкована

        string? saved = ReadState();
        if (saved == "hidden") return;

        if (saved != "ok")
        {
            // Одно приглашение за сессию AutoCAD.
            object? asked = AppDomain.CurrentDomain.GetData(AskedSlot);
            if (asked is not null) return;
            AppDomain.CurrentDomain.SetData(AskedSlot, true);

            string where = state == RibbonState.Floating
                ? "открытой панелью" : "вкладкой ленты";
            int? res = Obvovio.Ui.Ask.Choice(ModuleData.Name + " · ШИНА",
                ModuleData.Name + " теперь в " + where + ".\n" +
                "Панель считается предпочтительнее ленты. Открыть ШИНА?",
                "Хорошо", "Больше не спрашивать", "Да");

            if (res == 1)
            {
                WriteState("hidden");
                try { _showPalette?.Invoke(); }
                catch (System.Exception ex) { ErrorJournal.Report("FirstRun.ShowPalette", ex); }
                return;
            }
            if (res != 0 && res != 2) return;
            WriteState("ok");
        }

        OpenPreferred();
    }

    /// <summary>
    /// Решение пользователя: сначала из папки лицензии, затем из папки модуля.
    /// </summary>
    private static string? ReadState()
    {
        foreach (string folder in new[] { LicenseManager.Folder, ModuleData.Folder })
        {
            try
            {
                string file = Path.Combine(folder, ChoiceName);
                if (File.Exists(file))
                {
                    string text = File.ReadAllText(file).Trim();
                    if (text.Length > 0) return text;
                }
            }
            catch { }
        }
        return null;
    }

    private static void WriteState(string state)
    {
        try
        {
            Directory.CreateDirectory(LicenseManager.Folder);
            File.WriteAllText(Path.Combine(LicenseManager.Folder, ChoiceName), state);
        }
        catch { }
    }

    /// <summary>Реальное состояние панели.</summary>
    private static RibbonState ResolveState()
    {
        PaletteSet? ps = FindPalette(false);
        if (ps is null || !ps.Visible || !RibbonAvailable()) return RibbonState.Hidden;
        return ps.Dock != DockSides.None ? RibbonState.Ok : RibbonState.Floating;
    }

    /// <summary>
    /// Есть ли лента. ComponentManager — из AdWindows; NoInlining, чтобы
    /// сборка подгружалась только при вызове этого метода.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool RibbonAvailable() =>
        Autodesk.Windows.ComponentManager.Ribbon is not null;

    /// <summary>Панель шины (через отражение); create — построить, если её ещё нет.</summary>
    private static PaletteSet? FindPalette(bool create)
    {
        Type? main = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => string.Equals(a.GetName().Name, "Platform.AcadBundle",
                StringComparison.OrdinalIgnoreCase))?.GetType("Obvovio.Acad.PluginEntry");
        if (main is null) return null;
        var prop = main.GetProperty("Palette",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
        var ps = prop?.GetValue(null) as PaletteSet;
        if (ps is null && create)
        {
            System.Reflection.MethodInfo? ensure = main.GetMethod("EnsurePalette",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                null, Type.EmptyTypes, null);
            ensure?.Invoke(null, null);
            ps = prop?.GetValue(null) as PaletteSet;
        }
        return ps;
    }

    /// <summary>Открыть панель шины (с построением); если её нет — отправить команду.</summary>
    private static void OpenPreferred()
    {
        PaletteSet? ps = FindPalette(true);
        if (ps is not null) ps.Visible = true;
        else Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("OBVOVIO ", true, false, false);
        _dockTries = 0;
        Application.Idle += OnDockIdle;
    }

    /// <summary>Доком и активацией вкладки занимаемся ПОСЛЕ старта.</summary>
    private static void OnDockIdle(object? sender, EventArgs e)
    {
        try
        {
            PaletteSet? ps = FindPalette(false);
            if (ps is null || !RibbonAvailable())
                { if (++_dockTries < 300) return; }
            Application.Idle -= OnDockIdle;
            if (ps is not null)
            {
                if (!ps.Visible) ps.Visible = true;
                if (ps.Dock != DockSides.Top) ps.Dock = DockSides.Top;  // к ленте
            }
            if (RibbonAvailable()) _activateTab?.Invoke();
        }
        catch (System.Exception ex)
        {
            Application.Idle -= OnDockIdle;
            ErrorJournal.Report("FirstRun.OnDockIdle", ex);
        }
    }

    /// <summary>
    /// Окно ключа открывается само при запуске, если лицензия требуется,
    /// машина не зарегистрирована и файла ключа ещё нет.
    /// </summary>
    private static void MaybeShowLicenseWindow()
    {
        if (!LicenseConfig.Required || LicenseManager.Current.State != LicenseState.Unlicensed) return;
        // Файл ключа уже есть — окно не открываем.
        try
        {
            if (File.ReadAllText(Path.Combine(LicenseManager.Folder, "key.licence")).Trim().Length > 0) return;
        }
        catch { }
        // Собственный запуск окна ключа, когда он задан; иначе — окно здесь.
        if (_showKeyWindow is not null) { _showKeyWindow(); return; }
        Obvovio.Ui.Ask.ShowModal(new Obvovio.Ui.LicenseWindow());
    }

    /// <summary>При первом запуске панель ШИНА открывается сама.</summary>
    private static void MaybeGreet()
    {
        // Уже открывалась — не повторяем.
        if (ModuleData.Read(SeenName).Length > 0) return;
        // Без разрешённого ключа панель не открываем.
        if (LicenseConfig.Required && !LicenseManager.Current.Allowed) return;
        _showPalette?.Invoke();
        ModuleData.Write(SeenName, DateTime.Now.ToString("O"));
    }
}
