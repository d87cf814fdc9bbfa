/*
 * Hosts the plugin's WPF main view inside an AutoCAD palette set and provides the commands that
 * open it and its windows. EnsureMainView is the shared entry point. On every call it installs the
 * dialog error handler once, registers WPF resources and reassigns the callbacks the view uses to
 * run commands and to read or write technical conditions. It builds the view only once and then
 * wires document sync, a debounced label-refresh timer and a deferred plan-status push. The static
 * fields hold the single view, palette set and timer that every command shares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using AcadPropertyBridge;
using Autodesk.AutoCAD.Runtime;

namespace Elrotia.AcadPlugin;

/// <summary>Палитра плагина: Elrotia.WPF.MainView внутри PaletteSet.</summary>
public class PaletteCommands
{
    /// <summary>
    /// Created on the first ShowPalette and kept afterwards; this class never sets it back to null.
    /// </summary>
    private static Autodesk.AutoCAD.Windows.PaletteSet? _ps;
    /// <summary>
    /// Created once by EnsureMainView. Its DataContext supplies the view model that CurrentVm and
    /// the timers use.
    /// </summary>
    private static Elrotia.WPF.MainView? _view;
    private static readonly System.Guid PaletteGuid = new System.Guid(ElrotiaStrings.PaletteSetGuid);

    /// <summary>Обработчик ошибок открытия диалогов ставится один раз.</summary>
    private static bool _guardInstalled;

    /// <summary>Передача плана в чертёж уже поставлена в очередь диспетчера.</summary>
    private static bool _planPushPending;

    /// <summary>Фоновая проверка меток: страховка на случай, когда AutoCAD не шлёт события топологии.</summary>
    private static System.Windows.Threading.DispatcherTimer? _labelTimer;

    /// <summary>Текущая модель палитры.</summary>
    internal static Elrotia.WPF.ViewModels.MainViewModel? CurrentVm
        => ElrotiaPlugin.CoreConsole ? null : ViewVm();
    private static Elrotia.WPF.ViewModels.MainViewModel? ViewVm() => _view?.DataContext as Elrotia.WPF.ViewModels.MainViewModel;

    /// <summary>Показать приёмник в палитре.</summary>
    internal static void RevealReceiverAt(int id) => _view?.RevealReceiver(id);

    /// <summary>Имя щита, текущего в палитре.</summary>
    internal static string? CurrentPanelName => CurrentVm?.SelectedPanel?.Name;

    /// <summary>
    /// Сохраняет проект палитры во временный файл и возвращает путь; null — проекта нет.
    /// </summary>
    internal static string? ExportProjectFile()
    {
        Elrotia.WPF.ViewModels.MainViewModel? vm = CurrentVm;
        // No file is written when there is no view, when running under the core console, or when
        // no project is active.
        if (vm is null || !vm.HasActiveProject) return null;
        string dir = Path.Combine(Path.GetTempPath(), ElrotiaStrings.TempFolderName);
        Directory.CreateDirectory(dir);
        // The name carries the local time to the second, so two exports within the same second
        // produce the same path.
        string path = Path.Combine(dir, $"{ElrotiaStrings.TempProjectFilePrefix}{DateTime.Now:yyyyMMdd_HHmmss}{ElrotiaStrings.TempProjectFileExt}");
        Elrotia.Data.Serialization.ProjectSerializer.Save(vm.BuildProjectForExport(), path);
        return path;
    }

    private static void InstallDialogErrorGuard()
    {
        // Because of this flag, repeated EnsureMainView calls add only one handler.
        if (_guardInstalled) return;
        _guardInstalled = true;
        // The handler is attached to the dispatcher of the calling thread. Only exceptions whose
        // text contains the marker are marked handled; all others pass through unchanged.
        Dispatcher.CurrentDispatcher.UnhandledException += (_, e) =>
        {
            if (!e.Exception.ToString().Contains(ElrotiaStrings.DialogNotResizableMarker)) return;
            e.Handled = true; // не роняем плагин
            Elrotia.WPF.Dbg.Error(ElrotiaStrings.DialogFitErrorKind, e.Exception);
            // The message ends with a contact note when licensing is required, and with the error
            // log path otherwise. Any failure of the message box itself is swallowed.
            try { System.Windows.MessageBox.Show(ElrotiaStrings.DialogOpenError + e.Exception.Message + ElrotiaStrings.DialogOpenErrorSuffix + (Obvovio.Core.Licensing.LicenseConfig.Required ? ElrotiaStrings.ErrorContactDeveloper : ElrotiaStrings.ErrorLogLocatedAt + Elrotia.WPF.Dbg.ErrorLogPath), ElrotiaStrings.AppName, MessageBoxButton.OK, MessageBoxImage.Error); } catch { }
        };
    }

    internal static Autodesk.AutoCAD.Windows.PaletteSet? Set => _ps;

    /// <summary>Карточка проекта.</summary>
    [CommandMethod("EL_PROJECT_CARD")]
    public void ProjectCard()
    {
        // EnsureMainView runs first so that the view model exists before the project check. The
        // view is therefore built even when the check then fails; the commands below follow the
        // same pattern.
        Elrotia.WPF.MainView v = EnsureMainView();
        Elrotia.WPF.ViewModels.MainViewModel? vm = CurrentVm;
        if (vm is null || !vm.HasActiveProject) { AcadHelpers.Write(ElrotiaStrings.OpenProjectFirst); return; }
        v.ShowProjectCard();
    }

    /// <summary>Источники питания — отдельное окно.</summary>
    [CommandMethod("EL_SUPPLY")]
    public void SupplyWindow()
    {
        Elrotia.WPF.MainView v = EnsureMainView();
        Elrotia.WPF.ViewModels.MainViewModel? vm = CurrentVm;
        if (vm is null || !vm.HasActiveProject) { AcadHelpers.Write(ElrotiaStrings.OpenProjectFirst); return; }
        v.ShowSupply();
    }

    /// <summary>Настройки расчёта — раздел карточки проекта.</summary>
    [CommandMethod("EL_CALC_SETTINGS")]
    public void CalcSettingsWindow()
    {
        Elrotia.WPF.MainView v = EnsureMainView();
        Elrotia.WPF.ViewModels.MainViewModel? vm = CurrentVm;
        if (vm is null || !vm.HasActiveProject) { AcadHelpers.Write(ElrotiaStrings.OpenProjectFirst); return; }
        // Opens the project card scrolled to its calculation-settings section, not a separate
        // window.
        v.ShowProjectCard(ElrotiaStrings.ProjectCardSectionCalcSettings);
    }

    /// <summary>Сеть щита и расчёт КЗ.</summary>
    [CommandMethod("EL_KZ_NETWORK")]
    public void KzNetworkWindow()
    {
        Elrotia.WPF.MainView v = EnsureMainView();
        Elrotia.WPF.ViewModels.MainViewModel? vm = CurrentVm;
        if (vm is null || !vm.HasActiveProject) { AcadHelpers.Write(ElrotiaStrings.OpenProjectFirst); return; }
        v.ShowKzNetwork();
    }

    /// <summary>Протокол расчёта.</summary>
    [CommandMethod("EL_PROTOCOL")]
    public void ProtocolWindow()
    {
        Elrotia.WPF.MainView v = EnsureMainView();
        Elrotia.WPF.ViewModels.MainViewModel? vm = CurrentVm;
        if (vm is null || !vm.HasActiveProject) { AcadHelpers.Write(ElrotiaStrings.OpenProjectFirst); return; }
        v.ShowProtocol();
    }

    /// <summary>Показать или спрятать палитру.</summary>
    [CommandMethod("EL_PALETTE_TOGGLE")]
    public void TogglePalette()
    {
        // Hiding refreshes the ribbon toggle here; the show path refreshes it at the end of
        // ShowPalette.
        if (_ps is not null && _ps.Visible) { _ps.Visible = false; RibbonBuilder.RefreshToggleStates(); }
        else ShowPalette();
    }

    [CommandMethod("EL_PALETTE")]
    public void ShowPalette()
    {
        Elrotia.WPF.MainView view = EnsureMainView();
        // The palette set is built only on the first show. Later calls just make it visible and
        // adjust its width.
        if (_ps is null)
        {
            _ps = new Autodesk.AutoCAD.Windows.PaletteSet(ElrotiaStrings.AppName, PaletteGuid)
            {
                Style = Autodesk.AutoCAD.Windows.PaletteSetStyles.ShowPropertiesMenu
                      | Autodesk.AutoCAD.Windows.PaletteSetStyles.ShowAutoHideButton
                      | Autodesk.AutoCAD.Windows.PaletteSetStyles.ShowCloseButton
                      | Autodesk.AutoCAD.Windows.PaletteSetStyles.PauseAutoRollupForChildModalDialog,
                MinimumSize = UiLayout.Px(UiLayout.WideMinDip, 420),
                DockEnabled = Autodesk.AutoCAD.Windows.DockSides.Left | Autodesk.AutoCAD.Windows.DockSides.Right,
            };
            // The same view instance returned by EnsureMainView is hosted through an ElementHost,
            // because the palette set takes WinForms controls.
            _ps.Add(ElrotiaStrings.AppName, new System.Windows.Forms.Integration.ElementHost
            {
                Dock = System.Windows.Forms.DockStyle.Fill, Child = view,
            });
            UiLayout.ManageFocus(_ps, view);
            // Keeps the ribbon toggle in step when the palette changes state through its own
            // buttons rather than through these commands.
            _ps.StateChanged += (_, _) => RibbonBuilder.RefreshToggleStates();
        }
        _ps.Visible = true;
        // First-use defaults apply only while NeedsDefault reports true. Otherwise only the width
        // is enforced.
        if (UiLayout.NeedsDefault(ElrotiaStrings.PaletteUsedOnceProp)) UiLayout.ApplyProjectDefault(_ps);
        else UiLayout.EnsureWide(_ps);
        RibbonBuilder.RefreshToggleStates();
    }

    /// <summary>Создаёт представление палитры при первом вызове и подключает его к чертежу.</summary>
    internal static Elrotia.WPF.MainView EnsureMainView()
    {
        InstallDialogErrorGuard();
        InitializeResources();
        // These callbacks are assigned on every call, before the early return, so they always
        // point at the active document at the time they run. If there is no document, nothing is
        // sent.
        Elrotia.WPF.AcadIntegration.InProcessCommand = command =>
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(
                Resources.StringTable.StringAt163() + command + Resources.StringTable.StringAt46(), true, false, true);
        Elrotia.WPF.AcadIntegration.ReadTechConditions = () =>
        {
            Autodesk.AutoCAD.DatabaseServices.Database? db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
            // With no active document, the callback returns null instead of a value.
            if (db is null) return null;
            return Obvovio.Core.Sheets.ProjectFields.Value(Obvovio.Acad.Sheets.ProjectCard.Get(db), Resources.StringTable.CachedString463());
        };
        Elrotia.WPF.AcadIntegration.WriteTechConditions = value =>
        {
            Autodesk.AutoCAD.ApplicationServices.Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;
            // The document is locked because this write comes from the modeless palette, outside
            // any command.
            using (doc.LockDocument())
            {
                Obvovio.Acad.Sheets.ProjectCard.Set(doc.Database, new Dictionary<string, string> { [Resources.StringTable.CachedString463()] = value });
            }
        };
        // Everything below runs once per session.
        if (_view is not null) return _view;

        _view = new Elrotia.WPF.MainView();
        _view.UseObvovioDarkTheme();
        DocumentWatcher.Initialize();
        // Each block matches the DataContext separately. If it is not a MainViewModel, none of
        // sync, timer or push is wired, and _labelTimer stays null.
        if (_view.DataContext is Elrotia.WPF.ViewModels.MainViewModel syncVm)
            DrawingProjectSync.Attach(syncVm);

        if (_view.DataContext is Elrotia.WPF.ViewModels.MainViewModel mvm)
        {
            // The timer works as a one-shot debounce because each Tick stops it first. Every Stop
            // and Start resets the 500 ms countdown, so ten project changes in a row lead to a
            // single refresh 500 ms after the last change.
            System.Windows.Threading.DispatcherTimer labelTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
            _labelTimer = labelTimer;
            labelTimer.Tick += (_, _) =>
            {
                labelTimer.Stop();
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    // With no document or no project, the refresh is dropped without a restart,
                    // and the next data change starts the timer again.
                    if (doc is null || !mvm.HasActiveProject) return;
                    if (doc.IsDisposed || doc.Database is null) return;
                    // Идёт команда или захвачен ввод — проверим позже.
                    if (!string.IsNullOrEmpty(doc.CommandInProgress)) { labelTimer.Start(); return; }
                    // The check is retried every 500 ms until neither a command nor captured input
                    // blocks it.
                    if (InputCapture.IsInputCaptured()) { labelTimer.Start(); return; }
                    RefreshLabels(doc, mvm);
                    SheetHooks.OnDocumentChanged(doc);
                }
                catch (System.Exception ex)
                {
                    // Errors are logged here so they do not reach the dispatcher. The timer stays
                    // stopped until the next change.
                    Elrotia.WPF.Dbg.Error(ElrotiaStrings.LabelTimerErrorKind, ex);
                }
            };
            mvm.ProjectDataChanged += () => { labelTimer.Stop(); labelTimer.Start(); };
            // The position is formatted with the invariant culture, so 2.5 becomes "2.5" whatever
            // the locale. A rename also restarts the label debounce.
            LeaderLayout.RenamePosition = (position, name) =>
            {
                if (!mvm.HasActiveProject) return ElrotiaStrings.RenameNoProject;
                string result = mvm.RenamePositionFromPlan(position.ToString(System.Globalization.CultureInfo.InvariantCulture), name);
                labelTimer.Stop();
                labelTimer.Start();
                return result;
            };
        }

        if (_view.DataContext is Elrotia.WPF.ViewModels.MainViewModel pushVm)
        {
            pushVm.PropertyChanged += (_, e) =>
            {
                // Only these two properties trigger a push. The pending flag merges bursts, so
                // several changes before the dispatcher runs produce one RefreshPlanStatus call at
                // Background priority.
                if ((e.PropertyName != ElrotiaStrings.PlanPushTriggerProperty1 && e.PropertyName != ElrotiaStrings.PlanPushTriggerProperty2)
                    || _planPushPending) return;
                _planPushPending = true;
                _view!.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The flag is cleared before the refresh, so a trigger raised during the
                    // refresh schedules another pass.
                    _planPushPending = false;
                    DocumentWatcher.RefreshPlanStatus(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
                }), DispatcherPriority.Background);
            };
        }
        return _view;
    }

    private static void RefreshLabels(Autodesk.AutoCAD.ApplicationServices.Document doc, Elrotia.WPF.ViewModels.MainViewModel vm)
    {
        // The label count adds up the changes from ApplyPlanRelabel, which runs before the lock,
        // and from UpdateLabels, which runs inside it.
        int labels = LeaderLayout.ApplyPlanRelabel(doc, vm.Receivers.Select(r => r.Model).ToList());
        int scaled = 0;
        using (doc.LockDocument())
        {
            labels += LeaderLabels.UpdateLabels(doc.Database, vm.Panels.Select(p => p.Model).ToList());
            scaled = DrawingScale.Update(doc.Database, vm.Receivers.Select(r => r.Model).ToList(), vm.Panels.Select(p => p.Model).ToList());
        }
        // The screen and status update only when something changed. For example, labels 3 and
        // scaled 0 give the status prefix followed by only the labels part, because null parts are
        // dropped before the join.
        if (labels > 0 || scaled > 0)
        {
            doc.Editor.UpdateScreen();
            string?[] parts =
            {
                labels > 0 ? $"{ElrotiaStrings.LabelsUpdatedPrefix}{labels}" : null,
                scaled > 0 ? $"{ElrotiaStrings.LabelsScaledPrefix}{scaled}" : null,
            };
            vm.StatusText = ElrotiaStrings.LabelsStatusPrefix + string.Join(Resources.StringTable.StringAt216(), parts.Where(s => s != null));
        }
    }

    internal static void RefreshDocumentLabels(Autodesk.AutoCAD.ApplicationServices.Document doc)
    {
        // Cancels any pending timer refresh, which this call replaces. Unlike the timer, it does
        // not call SheetHooks.OnDocumentChanged.
        _labelTimer?.Stop();
        Elrotia.WPF.ViewModels.MainViewModel? vm = CurrentVm;
        if (vm is not null && vm.HasActiveProject && !doc.IsDisposed && doc.Database is not null)
            RefreshLabels(doc, vm);
    }

    internal static Elrotia.WPF.MainView? View => _view;

    /// <summary>Прячет плавающие палитры; Dispose возвращает их на место.</summary>
    internal static System.IDisposable SuppressPalettes()
        => new UndoScope(ElrotiaPlugin.CoreConsole ? null : HideFloatingPalettes());

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Action HideFloatingPalettes()
    {
        List<Autodesk.AutoCAD.Windows.PaletteSet> hidden = new();
        foreach (Autodesk.AutoCAD.Windows.PaletteSet? set in new[] { _ps, PlanInsertPalette.Set, ObvovioPalette.Set })
        {
            // Only sets that are visible and floating are hidden. Null, hidden or docked sets are
            // left as they are.
            if (set is not null && set.Visible && set.Dock == Autodesk.AutoCAD.Windows.DockSides.None)
            {
                set.Visible = false;
                hidden.Add(set);
            }
        }
        // The returned action shows exactly the sets hidden here, even if their state changed in
        // the meantime.
        return () =>
        {
            foreach (Autodesk.AutoCAD.Windows.PaletteSet set in hidden) set.Visible = true;
        };
    }

    internal static void InitializeResources()
    {
        // These two lines run on every call, even when the resources are already registered.
        Obvovio.Ui.DialogFit.Register();
        Elrotia.WPF.Views.Ask.ShowModal = ElrotiaPlugin.ShowAskDialog;
        if (System.Windows.Application.Current is null)
            new System.Windows.Application().ShutdownMode = ShutdownMode.OnExplicitShutdown;
        ResourceDictionary resources = System.Windows.Application.Current!.Resources;
        // The BoolToVisibility converter is added last, so its key marks a finished registration.
        // If a merge throws before that point, the key is absent and the next call repeats the
        // whole registration.
        if (resources.Contains(ElrotiaStrings.BoolToVisibilityConverterKey)) return;
        resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri(ElrotiaStrings.FirstDictionaryUri) });
        resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri(ElrotiaStrings.SecondDictionaryUri) });
        resources[ElrotiaStrings.NotBoolConverterKey] = new Elrotia.WPF.Converters.NotBoolConverter();
        resources[ElrotiaStrings.NullToVisibilityConverterKey] = new Elrotia.WPF.Converters.NullToVisibilityConverter();
        resources[ElrotiaStrings.BoolToVisibilityConverterKey] = new Elrotia.WPF.Converters.BoolToVisibilityConverter();
        resources[ElrotiaStrings.FlexibleNumberConverterKey] = new Elrotia.WPF.Converters.FlexibleNumberConverter();
    }

    /// <summary>
    /// Runs the undo action at most once, so a second Dispose does nothing.
    /// </summary>
    private sealed class UndoScope : System.IDisposable
    {
        private Action? _undo;

        public UndoScope(Action? undo) => _undo = undo;

        public void Dispose()
        {
            _undo?.Invoke();
            _undo = null;
        }
    }
}
