using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Elrotia.WPF;
using Elrotia.WPF.Views;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Elrotia.Data.Licensing;
using Obvovio.Core.Licensing;
using Obvovio.Core.Support;
using Obvovio.Ui;
using Resources;
using Ask = Elrotia.WPF.Views.Ask;

namespace Elrotia.AcadPlugin;

/// <summary>
/// Лицензирование. Без действующей лицензии команды плагина отклоняются при
/// блокировке документа (DocumentLockModeChanged), а на Idle предлагается диалог
/// ввода лицензии. В фоне проверяется наличие обновления.
/// </summary>
public class LicenseGuard
{
    /// <summary>Короткие алиасы команд, закрытые без лицензии наравне с префиксом
    /// (см. BlockedBy).</summary>
    private static readonly HashSet<string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        StringTable.vU(),
        StringTable.vu(),
        StringTable.vV(),
        StringTable.vv(),
        StringTable.vW(),
        StringTable.vw(),
        StringTable.vX(),
    };

    /// <summary>Обновление, найденное фоновой проверкой. Диалог всплывает на Idle.</summary>
    private static volatile ReleaseInfo _update;
    private static volatile bool _updateChecked;

    /// <summary>Запуск: версия, привязка, опрос лицензии, сводка окружения для
    /// журнала ошибок, проверка обновлений и вето команд.</summary>
    internal static void Initialize()
    {
        LicenseManager.AppVersion = LicenseManager.ReadVersion(typeof(LicenseGuard).Assembly);
        CalcGateBinding.Ensure();
        LicenseManager.Start(20);
        // Сводка окружения — в журнал ошибок.
        try
        {
            string boot = "Elrotia " + Autodesk.AutoCAD.ApplicationServices.Core.Application.Version
                + ", " + RuntimeInformation.FrameworkDescription + ", " + Environment.OSVersion.VersionString;
            ErrorJournal.EnvironmentText = boot;
        }
        catch { }
        StartUpdateCheck();
        if (!LicenseConfig.Required) return;
        try { ErrorJournal.SendPending(); } catch { }           // журнал ошибок, не ушедший прошлым разом
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentLockModeChanged +=
            VetoLocked;
        LicenseStatus st = LicenseManager.Current;
        Autodesk.AutoCAD.ApplicationServices.Document boot_doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        boot_doc?.Editor.WriteMessage("\nElrotia " + LicenseManager.VersionText + ": " +
            (st.Allowed ? "лицензия действует." : st.Message + "\nВвод лицензии — EL_LICENSE."));
    }

    /// <summary>Фоновая проверка обновлений; в консоли ядра и без канала обратной
    /// связи не выполняется.</summary>
    private static void StartUpdateCheck()
    {
        if (ElrotiaPlugin.CoreConsole || !FeedbackClient.Available) return;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try { _update = UpdateCheck.ToOffer(); } catch { }
            finally { _updateChecked = true; }
        });
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnUpdateIdle;
    }

    private static void OnUpdateIdle(object sender, EventArgs _)
    {
        if (!_updateChecked) return;
        try
        {
            // Предложение ждёт действующей лицензии, отсутствия диалога лицензии и команды.
            if (_update != null && (!LicenseManager.Current.Allowed || _pending
                || !string.IsNullOrEmpty(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                    .MdiActiveDocument?.CommandInProgress))) return;
        }
        catch { }
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnUpdateIdle;
        ReleaseInfo offer = _update;
        if (offer == null) return;                              // предложения нет
        _update = null;
        try { ElrotiaPlugin.ShowAskDialog(new UpdateWindow(offer)); }
        catch (System.Exception e) { Dbg.Error("UpdateWindow", e); }
    }

    [CommandMethod("EL_FEEDBACK")]
    public void FeedbackCommand()
    {
        if (ElrotiaPlugin.CoreConsole) return;
        ShowFeedback();
    }

    // The window (WPF) apart, so that the console branch never loads WPF.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void ShowFeedback()
    {
        try { ElrotiaPlugin.ShowAskDialog(new FeedbackWindow(ScreenShot.CaptureMainWindow())); }
        catch (System.Exception e) { Dbg.Error("FeedbackWindow", e); }
    }

    private static bool BlockedBy(string global)
    {
        return global.StartsWith(StringTable.mU(), StringComparison.OrdinalIgnoreCase)
            || Aliases.Contains(global);
    }

    /// <summary>Диалог лицензии уже ждёт Idle.</summary>
    private static bool _pending;

    private static void VetoLocked(object _, DocumentLockModeChangedEventArgs e)
    {
        try
        {
            if (LicenseManager.Current.Allowed) return;
            string global = (e.GlobalCommandName ?? "").TrimStart('#');
            if (global.Length == 0 || !BlockedBy(global) || global.Equals("EL_LICENSE", StringComparison.OrdinalIgnoreCase))
                return;
            e.Veto();
            VetoBlocked();
        }
        catch { }
    }

    /// <summary>Проверка перед командой: в консоли ядра — повторный опрос,
    /// иначе — диалог ввода лицензии.</summary>
    internal static bool EnsureLicensed()
    {
        if (LicenseManager.Current.Allowed) return true;
        if (ElrotiaPlugin.CoreConsole)
        {
            LicenseManager.Check(true);
            return LicenseManager.Current.Allowed;
        }
        ShowDialog();
        return LicenseManager.Current.Allowed;
    }

    private static void VetoBlocked()
    {
        if (ElrotiaPlugin.CoreConsole)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nElrotia: " + LicenseManager.Current.Message + "\nEL_LICENSE — ввод лицензии.");
            return;
        }
        if (_pending || (DateTime.UtcNow - _lastDialog).TotalSeconds < 3) return;   // диалог уже ждёт Idle или недавно был
        _pending = true;
        // Диалог — на Idle, не из обработчика вето.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
    }

    private static void OnIdle(object sender, EventArgs _)
    {
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
        _pending = false;
        ShowDialog();
    }

    /// <summary>Показывает диалог лицензии, если она не действует (не в консоли ядра).</summary>
    internal static void RequireLicense()
    {
        if (ElrotiaPlugin.CoreConsole || LicenseManager.Current.Allowed) return;
        ShowDialog();
    }

    /// <summary>Модальный диалог ввода лицензии.</summary>
    private static void ShowDialog()
    {
        try { ElrotiaPlugin.ShowAskDialog(new LicenseWindow()); }
        catch (System.Exception e) { Dbg.Error("Диалог лицензии", e); }
        _lastDialog = DateTime.UtcNow;
    }

    private static DateTime _lastDialog = DateTime.MinValue;

    [CommandMethod("EL_LICENSE")]
    public void License()
    {
        if (ElrotiaPlugin.CoreConsole)
        {
            string code = Environment.GetEnvironmentVariable("ELROTIA_LICENSE_CODE");
            if (!string.IsNullOrEmpty(code)) LicenseManager.Activate(code);
            else                             LicenseManager.Check(true);
            LicenseStatus st = LicenseManager.Current;
            Autodesk.AutoCAD.ApplicationServices.Document doc_ = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc_ == null) return;
            Editor ed_ = doc_.Editor;
            ed_.WriteMessage($"\nLicense Required={LicenseConfig.Required}, State={st.State}, Allowed={st.Allowed}, {st.Message}.");
            return;
        }
        if (!LicenseConfig.Required) { Ask.Choice("Лицензирование",
            "Неленный сборка. Проверка, обновления, обратная связь (EL_FEEDBACK) работают; панели — нет.", [ "OK" ]); return; }
        ShowDialog();
    }

}
