/*
 * Hosts a tabbed palette shell (ObvovioShellView and its view model) as pages of a shared section
 * palette, and defines AutoCAD commands that open it on a tab, toggle it, or forward to other
 * commands. EnsureShellView builds the view model and view once, points their callbacks at static
 * methods here (SendCommandString, RunAction, RunRoomAction, RunSelectionAction, OnTabChanged),
 * then hooks document events. All state is static and shared by every command. When the palette
 * appears (detected on Idle), a document is activated, a tracked command ends, or certain tabs
 * open, RefreshDocumentData reloads floor and room rows. UpdateSelection turns a single implied
 * selection into a SelectionInfo card. PendingHandle carries an entity handle from a room action
 * to the queued command, and TakePendingObjectId consumes it once, as EL_OBVOVIO_ZOOM does.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interop;
using AcadPropertyBridge;
using App.Transactions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Elrotia.Data;
using Elrotia.Domain.Lighting;
using Elrotia.Domain.Plan;
using Elrotia.Domain.Trays;
using Elrotia.WPF;
using Elrotia.WPF.Help;
using Elrotia.WPF.ViewModels;
using Elrotia.WPF.Views;
using Elrotia.WPF.Views.Obvovio;
using Obvovio.Acad;
using Obvovio.Core.Lighting;
using Obvovio.Ui;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Ask = Elrotia.WPF.Views.Ask;
using CommandHelp = Obvovio.Ui.CommandHelp;

namespace Elrotia.AcadPlugin;

/// <summary>
/// Command methods are instance members, but each one only calls static members, so every instance
/// AutoCAD creates works on the same shell, view model and pending handle.
/// </summary>
public class ObvovioPalette
{
    /// <summary>
    /// Set once by EnsureShellView together with _view and never cleared here; while it is null,
    /// RefreshDocumentData, UpdateSelection, UpdateNextHint and RunSelectionAction return without
    /// doing anything.
    /// </summary>
    private static ObvovioShellViewModel? _vm;
    private static ObvovioShellView? _view;
    /// <summary>
    /// Hidden helper window created on first use by GetOwnerWindow and then reused; MainView
    /// receives it through FallbackHost.
    /// </summary>
    private static Window? _owner;
    /// <summary>
    /// Used for drags only when SectionPalette has no host control; it is created once and kept.
    /// </summary>
    private static System.Windows.Forms.Control? _dragHost;
    /// <summary>
    /// Visibility seen on the previous Idle pass, so OnIdle acts only when visibility changes.
    /// </summary>
    private static bool _wasVisible;
    /// <summary>
    /// Raw handle value set by RunRoomAction just before it queues a command; TakePendingObjectId
    /// clears it, so each value is used at most once.
    /// </summary>
    internal static long? PendingHandle;
    private const string MenuKey = "cmd:";

    /// <summary>
    /// Array order sets page order: RegisterPages numbers the pages 1, 2, 3… in this sequence. Each
    /// tab maps to one page key through PageKey.
    /// </summary>
    private static readonly (ObvovioTab Tab, string Title, string Icon)[] Pages =
    [
        (ObvovioTab.Kit, Resources.StringTable.anh(), Resources.StringTable.ZW()),
        (ObvovioTab.Light, Resources.StringTable.aDH(), Resources.StringTable.qL()),
        (ObvovioTab.Devices, Resources.StringTable.qG(), Resources.StringTable.GetString877()),
        (ObvovioTab.Insert, Resources.StringTable.StringAt304(), Resources.StringTable.StringAt144()),
        (ObvovioTab.Routes, Resources.StringTable.aeW(), Resources.StringTable.qn()),
        (ObvovioTab.Lines, Resources.StringTable.qI(), Resources.StringTable.qo()),
        (ObvovioTab.Mech, Resources.StringTable.StringAt305(), Resources.StringTable.StringAt237()),
        (ObvovioTab.Schedule, Resources.StringTable.aGF(), Resources.StringTable.GetString1082()),
        (ObvovioTab.Checks, Resources.StringTable.StringAt121(), Resources.StringTable.afi()),
        (ObvovioTab.Schemes, Resources.StringTable.StringAt119(), Resources.StringTable.StringAt230()),
    ];

    /// <summary>
    /// Commands listed here get a different prefix in SendCommandString. Matching ignores case, so
    /// a command sent in another letter case still counts as a member.
    /// </summary>
    private static readonly HashSet<string> KeepsSelection = new(StringComparer.OrdinalIgnoreCase)
    {
        Resources.StringTable.Ru(), Resources.StringTable.ZO(), Resources.StringTable.Zp(),
        Resources.StringTable.ZR(), Resources.StringTable.ZS(), Resources.StringTable.aeS(),
        Resources.StringTable.aEW(), Resources.StringTable.anI(), Resources.StringTable.Rw(),
        Resources.StringTable.Rv(), Resources.StringTable.SA(), Resources.StringTable.Rx(),
        Resources.StringTable.zP(), Resources.StringTable.qD(), Resources.StringTable.ZY(),
        Resources.StringTable.za(), Resources.StringTable.zg(), Resources.StringTable.zC(),
    };

    /// <summary>
    /// Documents whose CommandEnded event already has this class's handler. HookCommandEnded checks
    /// it so a document is never subscribed twice, and DocumentToBeDestroyed removes the entry.
    /// </summary>
    private static readonly HashSet<Document> Hooked = new();

    internal static ObvovioShellViewModel? Vm => _vm;

    internal static bool IsVisible => SectionPalette.Visible;

    /// <summary>
    /// Null whenever the palette is hidden, even if SectionPalette still holds a set.
    /// </summary>
    internal static Autodesk.AutoCAD.Windows.PaletteSet? Set => IsVisible ? SectionPalette.Set : null;

    internal static System.Windows.Forms.Control Host
    {
        get
        {
            // The palette's own host is preferred. If there is none, a standalone control is
            // created once; CreateControl creates its window handle immediately so it can act as a
            // drag source.
            if (SectionPalette.Host is { } host) return host;
            if (_dragHost is null)
            {
                _dragHost = new System.Windows.Forms.Control();
                _dragHost.CreateControl();
            }
            return _dragHost;
        }
    }

    /// <summary>
    /// Builds a page key from a resource prefix plus the enum name, so ObvovioTab.Routes yields a
    /// key ending in "Routes". Registration, selection, badges and tab sync all rely on this key
    /// being identical.
    /// </summary>
    private static string PageKey(ObvovioTab tab) => Resources.StringTable.amn() + tab.ToString();

    /// <summary>
    /// Registers one palette page per entry in Pages under a single group key. It also subscribes
    /// to Idle and registers the service rows and the panel, so it must run only once; a second
    /// call would add a second Idle handler.
    /// </summary>
    internal static void RegisterPages()
    {
        int order = 1;
        foreach (var (tab, title, icon) in Pages)
        {
            // The first callback builds the shell view when the page needs content. The second
            // switches the view model to this page's tab when the page is selected.
            PalettePages.Add(PageKey(tab), Resources.StringTable.StringAt98(), title, icon, order++,
                () => EnsureShellView(),
                () =>
                {
                    // The page can be activated before the shell exists, so _vm is read into a
                    // local and checked. The tab is set only when it differs, which stops a loop
                    // with OnTabChanged, which selects the page again.
                    var vm = _vm;
                    if (vm is not null && vm.Tab != tab)
                        vm.Tab = tab;
                });
        }

        // Palette visibility is polled here instead of being observed through an event; see
        // OnIdle.
        Application.Idle += OnIdle;
        RegisterServiceRows();
        // The panel callback runs a fixed action with no argument, and the panel is tied to the
        // Schemes and Checks page keys.
        ObvovioPanel.Register(Resources.StringTable.StringAt98(),
            () => RunAction(Resources.StringTable.StringAt227(), null),
            PageKey(ObvovioTab.Schemes), PageKey(ObvovioTab.Checks));
    }

    private static void RegisterServiceRows()
    {
        // Each service row's string is forwarded to RunAction as the action name with no argument;
        // SendCommandString is passed for rows that send commands.
        ServiceRows.Register(Resources.StringTable.StringAt98(), g => RunAction(g, null), SendCommandString);
    }

    /// <summary>
    /// Runs on every Idle but returns early unless visibility has changed. For example, when the
    /// palette goes from hidden to shown, _wasVisible becomes true, the ribbon toggles refresh and
    /// document data reloads once; later Idle passes return at the comparison.
    /// </summary>
    private static void OnIdle(object? sender, EventArgs e)
    {
        bool shown = IsVisible;
        if (shown == _wasVisible) return;
        _wasVisible = shown;

        RibbonBuilder.RefreshToggleStates();
        if (shown)
            RefreshDocumentData(Application.DocumentManager.MdiActiveDocument);
    }

    /// <summary>
    /// Consumes the pending handle and clears it even when the lookup fails. The handle is resolved
    /// against the given database; it returns null when that database does not know the handle or
    /// the object is erased.
    /// </summary>
    internal static ObjectId? TakePendingObjectId(Database db)
    {
        if (PendingHandle is not { } h) return null;
        PendingHandle = null;
        return db.TryGetObjectId(new Handle(h), out var id) && !id.IsErased ? id : null;
    }

    [CommandMethod("EL_OBVOVIO")]
    public void Show() => ShowTab((ObvovioTab?)null);

    [CommandMethod("EL_OBVOVIO_TOGGLE")]
    public void Toggle()
    {
        // When ElrotiaPlugin.CoreConsole is set, the command does nothing and TogglePalette is
        // never reached.
        if (ElrotiaPlugin.CoreConsole) return;

        TogglePalette();
    }

    /// <summary>
    /// NoInlining keeps this body separate from Toggle, so the JIT resolves the palette types used
    /// here only when this method actually runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void TogglePalette()
    {
        SectionPalette.Toggle();
        // Ribbon toggle states are refreshed after every toggle. Data is reloaded only when the
        // toggle left the palette visible.
        RibbonBuilder.RefreshToggleStates();
        if (IsVisible)
            RefreshDocumentData(Application.DocumentManager.MdiActiveDocument);
    }

    [CommandMethod("SHI")]
    public void AliasPalette() => Toggle();

    /// <summary>
    /// Switches to the Insert tab first, then tries to insert. The CoreConsole check comes after
    /// ShowTab, which makes the same check itself.
    /// </summary>
    [CommandMethod("SHV")]
    public void AliasInsert()
    {
        ShowTab(ObvovioTab.Insert);
        if (ElrotiaPlugin.CoreConsole) return;

        var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
        try
        {
            // Both the plan-insert view model and an active project on the main view model are
            // required. If either is missing, a message is written and nothing is inserted.
            if (PlanInsertPalette.ViewModel is not { } vm || PaletteCommands.CurrentVm is not { HasActiveProject: true })
            {
                ed?.WriteMessage(Resources.StringTable.amO());
                return;
            }

            // The plan is rebuilt before CanInsert is read, so the check reflects the current
            // drawing. If insertion is not possible, a message is written instead.
            vm.RebuildIfChanged();
            if (vm.CanInsert) vm.Insert(false);
            else ed?.WriteMessage(Resources.StringTable.amo());
        }
        catch (System.Exception ex)
        {
            // Any failure is logged and its message echoed to the command line; it is not rethrown
            // to AutoCAD.
            Dbg.Error(Resources.StringTable.zX(), ex);
            ed?.WriteMessage(Resources.StringTable.amP() + ex.Message + Resources.StringTable.StringAt56());
        }
    }

    [CommandMethod("SHT")]
    public void AliasRoutes()
    {
        ShowTab(ObvovioTab.Routes);
        if (ElrotiaPlugin.CoreConsole) return;

        var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
        try
        {
            if (PlanInsertPalette.ViewModel is not { } vm || PaletteCommands.CurrentVm is not { HasActiveProject: true })
            {
                ed?.WriteMessage(Resources.StringTable.amp());
                return;
            }

            vm.CalcRoutes();
            ed?.WriteMessage(Resources.StringTable.amQ() + vm.RouteStatus + Resources.StringTable.StringAt56());
        }
        catch (System.Exception ex)
        {
            Dbg.Error(Resources.StringTable.zm(), ex);
            ed?.WriteMessage(Resources.StringTable.amq() + ex.Message + Resources.StringTable.StringAt56());
        }
    }

    [CommandMethod("SHR")]
    public void AliasRoom() => SendCommandString(Resources.StringTable.zQ());

    [CommandMethod("SHL")]
    public void AliasSheet() => SendCommandString(Resources.StringTable.TO());

    [CommandMethod("SHC")]
    public void AliasCheck() => SendCommandString(Resources.StringTable.aeG());

    [CommandMethod("SHP")]
    public void AliasProtocol() => ShowTab(ObvovioTab.Schedule);

    internal static void ShowTab(ObvovioTab? tab)
    {
        if (ElrotiaPlugin.CoreConsole) return;

        ShowTabCore(tab);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShowTabCore(ObvovioTab? tab)
    {
        EnsureShellView();
        if (tab is { } t) SectionPalette.Show(PageKey(t));
        else SectionPalette.Show(null);

        RibbonBuilder.RefreshToggleStates();
        RefreshDocumentData(Application.DocumentManager.MdiActiveDocument);
    }

    /// <summary>
    /// Receiver lookup comes first; if a receiver id is given but not found, the panel id is tried
    /// next. For example, (5, 2) with no receiver 5 but a panel 2 selects panel 2, runs the panel
    /// action and returns true. It returns false when neither id matches.
    /// </summary>
    internal static bool SelectReceiverOrPanel(int? receiverId, int? panelId)
    {
        PaletteCommands.EnsureMainView();

        if (PaletteCommands.CurrentVm is not { } main) return false;
        if (receiverId is { } e)
        {
            if (main.Receivers.FirstOrDefault(r => r.Model.Id == e) is { } receiver)
            {
                RunAction(Resources.StringTable.amR(), receiver);
                return true;
            }
        }
        if (panelId is { } p && main.Panels.FirstOrDefault(pan => pan.Model.Id == p) is { } panel)
        {
            main.SelectPanelCommand.Execute(panel);
            RunAction(Resources.StringTable.amr(), null);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Keeps the current tab, or uses Insert when the shell has not been built yet, then opens the
    /// properties area. A null document is passed on unchanged; TrySelectImplied returns null for
    /// it while another document is active, which leaves the selection as it was.
    /// </summary>
    internal static void ShowForDocument(Document? d)
    {
        ShowTab(_vm?.Tab ?? ObvovioTab.Insert);
        if (_vm is not null)
            _vm.PropsOpen = true;
        UpdateSelection(d!);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static ObvovioShellView EnsureShellView()
    {
        if (_view is not null) return _view;

        // The main view comes first because the shell view model wraps its DataContext, which must
        // be a MainViewModel.
        MainView main = PaletteCommands.EnsureMainView();
        var plan = PlanInsertPalette.GetOrCreateViewModel();
        MainView.FallbackHost = GetOwnerWindow!;
        // Every callback is set here, before the view exists, so nothing the view raises can reach
        // a null delegate.
        _vm = new ObvovioShellViewModel((MainViewModel)main.DataContext, plan)
        {
            CommandRequested = SendCommandString,
            ActionRequested = RunAction,
            RoomActionRequested = RunRoomAction,
            TabChanged = OnTabChanged,
            SelectionActionRequested = RunSelectionAction,
            ShowRail = false,
        };
        // The library root is set before the library callbacks are attached.
        LibraryStore.BuiltInRoot = LibraryCommands.FindLibraryPath();
        // The chosen file is stored in LibraryCommands.PendingFile before the command is queued,
        // so it is in place when the queued command runs. The next handler does the same with
        // PendingGroupDir.
        _vm.Library.InsertRequested = g =>
        {
            LibraryCommands.PendingFile = g;
            SendCommandString(Resources.StringTable.aVm());
        };
        _vm.Library.AddSelectionRequested = g =>
        {
            LibraryCommands.PendingGroupDir = g;
            SendCommandString(Resources.StringTable.anI());
        };
        // Drags use Host, so they also work when the palette has no host control of its own.
        _vm.Library.DragRequested = g => DragDropHelper.StartFileDrag(Host, g);
        _vm.Library.OpenRequested = OpenDocument;
        _vm.Library.RevealRequested = RevealInExplorer;

        _view = new ObvovioShellView { DataContext = _vm };
        // Each time the pointer enters the view, the plan model is rebuilt if the drawing changed.
        _view.MouseEnter += (_, _) => plan.RebuildIfChanged();
        // Badges are recomputed only when one specific property of the checks model or the shell
        // model changes.
        _vm.Checks.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == Resources.StringTable.aVN())
                UpdateBadges();
        };
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == Resources.StringTable.aVn())
                UpdateBadges();
        };
        UpdateBadges();

        // If the palette group already has one of these pages selected, the view model adopts that
        // tab. A FirstOrDefault miss returns a default tuple whose Title is null, and in that case
        // the palette is made to select the view model's current tab instead.
        string chosen = PalettePages.Selected(Resources.StringTable.StringAt98());
        var page = Pages.FirstOrDefault(p => PageKey(p.Tab) == chosen);
        if (page.Title != null)
            _vm.Tab = page.Tab;
        else
            PalettePages.Select(PageKey(_vm.Tab));

        // Runs only on the first build, because later calls return at the top of this method.
        HookDocuments();
        return _view;
    }

    /// <summary>
    /// The Schedule page shows the checks fail count and the Kit page shows the net issue count,
    /// formatted with the invariant culture. A count of 0, or no view model, clears the badge; a
    /// count of 3 shows "3". Errors are logged and not rethrown.
    /// </summary>
    private static void UpdateBadges()
    {
        try
        {
            int fails = _vm?.Checks.FailCount ?? 0;
            PalettePages.SetBadge(PageKey(ObvovioTab.Schedule), fails > 0 ? fails.ToString(CultureInfo.InvariantCulture) : null);
            int issues = _vm?.NetIssueCount ?? 0;
            PalettePages.SetBadge(PageKey(ObvovioTab.Kit), issues > 0 ? issues.ToString(CultureInfo.InvariantCulture) : null);
        }
        catch (System.Exception ex)
        {
            Dbg.Error(Resources.StringTable.amS(), ex);
        }
    }

    /// <summary>
    /// An already open drawing whose name matches ignoring case is made active. Otherwise the file
    /// is opened with read-only set to false. A failure is logged and reported in a dialog with a
    /// single button.
    /// </summary>
    private static void OpenDocument(string path)
    {
        try
        {
            var docs = Application.DocumentManager;
            foreach (Document d in docs)
            {
                if (string.Equals(d.Name, path, StringComparison.OrdinalIgnoreCase))
                {
                    docs.MdiActiveDocument = d;
                    return;
                }
            }
            docs.Open(path, false);
        }
        catch (System.Exception ex)
        {
            Dbg.Error(Resources.StringTable.ams() + path, ex);
            Ask.Choice(Resources.StringTable.StringAt119(),
                Resources.StringTable.amT() + path + Resources.StringTable.amt() + ex.Message,
                new[] { Resources.StringTable.mN() });
        }
    }

    /// <summary>
    /// Starts a process with one argument form for directories and another for files. A path that
    /// is neither does nothing, and errors are only logged.
    /// </summary>
    private static void RevealInExplorer(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Process.Start(Resources.StringTable.amU(), Resources.StringTable.MG() + path + Resources.StringTable.MG());
            else if (File.Exists(path))
                Process.Start(Resources.StringTable.amU(), Resources.StringTable.amu() + path + Resources.StringTable.MG());
        }
        catch (System.Exception ex)
        {
            Dbg.Error(Resources.StringTable.amV() + path, ex);
        }
    }

    internal static void ShowRoutesTab()
    {
        if (ElrotiaPlugin.CoreConsole) return;

        ShowTab(ObvovioTab.Routes);
    }

    /// <summary>
    /// Builds a zero-sized, fully transparent, off-screen window owned by the AutoCAD main window.
    /// Show followed by Hide gives it a native handle while it stays invisible. Any exception
    /// returns null to the caller.
    /// </summary>
    private static Window? GetOwnerWindow()
    {
        try
        {
            if (_owner is null)
            {
                var window = new Window
                {
                    Width = 0d,
                    Height = 0d,
                    WindowStyle = WindowStyle.None,
                    ShowInTaskbar = false,
                    ShowActivated = false,
                    AllowsTransparency = true,
                };
                window.Opacity = 0d;
                window.Left = -32000d;
                window.Top = -32000d;
                _owner = window;
                new WindowInteropHelper(_owner).Owner = Application.MainWindow.Handle;
                _owner.Show();
                _owner.Hide();
            }
            return _owner;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Nothing is sent when no document is active. SendStringToExecute queues the text with
    /// activate on, wrap-up of the inactive document off and echo on, so it runs after the current
    /// command finishes and not inside this call.
    /// </summary>
    internal static void SendCommandString(string command)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;

        // The prefix depends on whether the command is in KeepsSelection; the lookup ignores case.
        string prefix = KeepsSelection.Contains(command) ? Resources.StringTable.StringAt23() : Resources.StringTable.StringAt163();
        doc.SendStringToExecute(prefix + command + Resources.StringTable.StringAt46(), true, false, true);
    }

    private static void RunAction(string action, object? arg)
    {
        try
        {
            // Every action is gated on the license check and is dropped silently when it fails.
            if (!LicenseGuard.EnsureLicensed()) return;

            // One action opens the classic palette directly. All other actions go to
            // MainView.RunAction, after the main view has been created if needed.
            if (action == Resources.StringTable.amv())
            {
                new PaletteCommands().ShowPalette();
                return;
            }

            PaletteCommands.EnsureMainView().RunAction(action, arg);
        }
        catch (System.Exception ex)
        {
            Dbg.Error(Resources.StringTable.amW() + action, ex);
        }
    }

    /// <summary>
    /// One command only reloads document data. Every other command needs a nonzero handle and a
    /// fixed prefix; a handle of 0 means no target, and then nothing is sent.
    /// </summary>
    private static void RunRoomAction(string command, long handle)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;

        if (command == Resources.StringTable.amw())
        {
            RefreshDocumentData(doc);
            return;
        }
        if (handle == 0L || !command.StartsWith(Resources.StringTable.mU(), StringComparison.Ordinal)) return;

        // The handle is stored before the command is queued, because the command runs later and
        // reads it through TakePendingObjectId.
        PendingHandle = handle;
        SendCommandString(command);
    }

    /// <summary>
    /// When training is off, the hint is hidden. An unknown command leaves the current hint
    /// unchanged, and a known command with no follow-ups hides it.
    /// </summary>
    private static void UpdateNextHint(string command)
    {
        try
        {
            if (_vm is null) return;

            if (!UiState.Training)
            {
                _vm.HideNext();
                return;
            }

            var help = CommandHelp.Get(command);
            if (help is null) return;

            if (help.Next.Length > 0)
                _vm.ShowNext(help.Title, help.Next);
            else
                _vm.HideNext();
        }
        catch (System.Exception ex)
        {
            Dbg.Error(Resources.StringTable.amX(), ex);
        }
    }

    /// <summary>
    /// Menu commands get a fixed prefix on their action ids; RunSelectionAction later recognises
    /// that prefix and strips it back off.
    /// </summary>
    private static SelectionAction[] BuildActions(string kind)
        => PaletteMenu.GetItemsByKind(kind)
            .Select(i => new SelectionAction(Resources.StringTable.amZ() + i.Command, i.Text, i.Icon))
            .ToArray();

    /// <summary>
    /// Dispatch order matters: exact action ids are checked first, then the menu prefix, then the
    /// generic command prefix. Anything that matches none of these is ignored.
    /// </summary>
    private static void RunSelectionAction(string action, long handle)
    {
        if (_vm is null) return;

        if (action == Resources.StringTable.amx())
        {
            // The receiver and panel actions use the object stored in the selection's Tag, not the
            // handle, and do nothing when Tag has another type.
            if (_vm.Selection?.Tag is ReceiverItemViewModel receiver)
                RunAction(Resources.StringTable.amR(), receiver);
            return;
        }
        if (action == Resources.StringTable.amY())
        {
            if (_vm.Selection?.Tag is PanelViewModel panel)
            {
                _vm.Main.SelectPanelCommand.Execute(panel);
                RunAction(Resources.StringTable.amr(), null);
            }
            return;
        }
        if (action == Resources.StringTable.zQ() || action == Resources.StringTable.zR()
            || action == Resources.StringTable.amy() || action == Resources.StringTable.zW()
            || action == Resources.StringTable.zs() || action == Resources.StringTable.Rx())
        {
            RunRoomAction(action, handle);
            return;
        }
        // For the locate-room action, a long Tag (set for symbols and control lines whose room was
        // resolved) takes the place of the clicked handle. For example, clicking a symbol inside
        // room handle 0x2A sends 0x2A instead of the symbol's own handle.
        if (action == Resources.StringTable.zU())
        {
            RunRoomAction(action, _vm.Selection?.Tag is long room ? room : handle);
            return;
        }

        if (action.StartsWith(Resources.StringTable.amZ(), StringComparison.Ordinal))
        {
            PaletteMenu.ExecuteCommand(action.Substring(Resources.StringTable.amZ().Length), handle);
            return;
        }
        if (action.StartsWith(Resources.StringTable.mU(), StringComparison.Ordinal))
            SendCommandString(action);
    }

    /// <summary>
    /// Consumes the pending handle. With no active document, or no pending or valid id, the command
    /// ends without zooming.
    /// </summary>
    [CommandMethod("EL_OBVOVIO_ZOOM", CommandFlags.Redraw)]
    public void Zoom()
    {
        if (Application.DocumentManager.MdiActiveDocument is not { } d
            || TakePendingObjectId(d.Database) is not { } id)
            return;

        DrawingScale.SelectAndZoom(d.Editor, d.Database, new[] { id.Handle.Value });
    }

    /// <summary>
    /// The page is selected only when it differs from the current one, which breaks the loop with
    /// the page callback in RegisterPages. Insert and Lines also reload document data.
    /// </summary>
    private static void OnTabChanged(ObvovioTab tab)
    {
        try
        {
            if (PalettePages.Selected(Resources.StringTable.StringAt98()) != PageKey(tab))
                PalettePages.Select(PageKey(tab));
        }
        catch (System.Exception ex)
        {
            Dbg.Error(Resources.StringTable.amz(), ex);
        }

        if (tab == ObvovioTab.Insert || tab == ObvovioTab.Lines)
            RefreshDocumentData(Application.DocumentManager.MdiActiveDocument);
    }

    /// <summary>
    /// Hooks the documents already open, then documents opened or activated later. Activation may
    /// call HookCommandEnded on a document already hooked; the Hooked set makes that a no-op.
    /// </summary>
    private static void HookDocuments()
    {
        var docs = Application.DocumentManager;
        foreach (Document d in docs)
            HookCommandEnded(d);

        docs.DocumentCreated += (_, e) => HookCommandEnded(e.Document);
        docs.DocumentToBeDestroyed += (_, e) => Hooked.Remove(e.Document);
        docs.DocumentActivated += (_, e) =>
        {
            HookCommandEnded(e.Document);
            RefreshDocumentData(e.Document);
        };
    }

    /// <summary>
    /// Does nothing while the shell is missing or hidden. A null document clears both the floor and
    /// room lists.
    /// </summary>
    internal static void RefreshDocumentData(Document? d)
    {
        if (_vm is null || !IsVisible) return;

        try
        {
            if (d is null)
            {
                _vm.SetFloors(Array.Empty<FloorRow>(), true);
                _vm.Rooms.SetRows(Array.Empty<RoomRow>());
                return;
            }

            var ru = CultureInfo.GetCultureInfo(Resources.StringTable.StringAt333());
            var floors = FloorStore.LoadFloors(d.Database);
            // When the frame-layer state cannot be determined, frames are treated as on.
            bool frames = PlanUnderlayCommands.IsFrameLayerOn(d.Database).GetValueOrDefault(true);

            // Returns the name of the floor's master, or null when there is no MasterId or no
            // floor with that id.
            string? MasterName(Elrotia.Domain.Models.Floor floor)
            {
                if (floor.MasterId is not { } masterId) return null;
                return floors.FirstOrDefault(x => x.Id == masterId)?.Name;
            }

            // The hint is only filled when frames are off. It shows the master's name if there is
            // one, or a marker if other floors use this floor as their master. The copy hint is
            // built from the master name whether frames are on or not.
            FloorRow BuildFloorRow(Elrotia.Domain.Models.Floor floor)
            {
                string name = floor.Name;
                string level = Elrotia.Domain.Models.Floor.Level(floor.LevelM);
                string height = floor.CeilingHeightM.ToString(Resources.StringTable.GetString1112(), ru) + Resources.StringTable.rm();
                string hint;
                if (!frames)
                {
                    string? master = MasterName(floor);
                    hint = master != null
                        ? Resources.StringTable.aVs() + master + Resources.StringTable.CachedString637()
                        : floors.Any(x => x.MasterId == floor.Id) ? Resources.StringTable.aVS() : Resources.StringTable.StringAt23();
                }
                else
                {
                    hint = Resources.StringTable.StringAt23();
                }
                string? copyFrom = MasterName(floor);
                return new FloorRow(name, level, height, hint, copyFrom != null ? floor.CopyHint(copyFrom) : null);
            }

            _vm.SetFloors(floors.Select(BuildFloorRow), frames);
            _vm.Rooms.SetRows(BuildRoomRows(d.Database));
        }
        catch (System.Exception ex) { Dbg.Error(Resources.StringTable.aNA(), ex); }
    }

    /// <summary>
    /// Scans model space for room contours and returns rows sorted by SortKey using ordinal
    /// comparison. The transaction is committed explicitly inside its commit scope.
    /// </summary>
    private static List<RoomRow> BuildRoomRows(Database db)
    {
        var rows = new List<(RoomRow Row, string Key)>();
        var ru = CultureInfo.GetCultureInfo(Resources.StringTable.StringAt333());
        var tags = LightControlCommands.BuildRoomSummaries(db);
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        using var _ = TransactionScopes.CreateCommitScope(tr);
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        var inDesign = PanelRegistry.FloorCopyRoomHandles(tr, db);
        foreach (ObjectId id in ms)
        {
            // The class check on the ObjectId avoids opening objects of other types; only
            // polylines on one specific layer go on to be read as rooms.
            if (id.ObjectClass.DxfName != Resources.StringTable.GetString1042()) continue;
            if (tr.GetObject(id, OpenMode.ForRead) is not Polyline pl || pl.Layer != Resources.StringTable.GetString898()) continue;
            // Contours whose handles appear in PanelRegistry's floor-copy set are left out.
            if (inDesign.Contains(pl.Handle.Value)) continue;

            if (RoomCommands.ReadRoom(pl, db) is not { } room) continue;

            var (lights, kind, tip) = DescribeLighting(RoomCommands.LoadRoomLighting(tr, pl), ru);
            // Summaries are keyed by the handle's hex string, which is the form Handle.ToString
            // produces.
            tags.TryGetValue(pl.Handle.ToString(), out var tag);
            var ctrl = tag?.Text ?? Resources.StringTable.StringAt23();
            // Control text and any issues are appended to the tooltip only when a summary exists
            // with non-empty text.
            if (tag is not null && ctrl.Length > 0)
                tip += Resources.StringTable.aNa() + ctrl + (tag.Issues.Count > 0
                    ? Resources.StringTable.aNB() + string.Join(Resources.StringTable.aNB(), tag.Issues) : Resources.StringTable.StringAt23());
            // ControlKind reuses the same two status strings as DescribeLighting's kind: issues
            // give one, no issues the other, and no control text gives the fallback.
            rows.Add((new RoomRow
            {
                Handle = room.Handle, Number = room.Number, Name = room.Name,
                Area = Rooms.Area(room.AreaM2), Floor = room.FloorName ?? Resources.StringTable.StringAt23(),
                LightText = lights, LightKind = kind, Tip = tip,
                ControlText = ctrl, ControlKind = ctrl.Length == 0 ? Resources.StringTable.StringAt23()
                    : tag!.Issues.Count > 0 ? Resources.StringTable.aNb() : Resources.StringTable.aMg(),
            }, SortKey(room.Number)));
        }
        tr.Commit();
        return rows.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Row).ToList();
    }

    /// <summary>
    /// Has four outcomes: no norm, no required illuminance, no design, or a design value compared
    /// with the requirement. The design value is the average or the minimum illuminance depending
    /// on the norm's criterion.
    /// </summary>
    private static (string E, string Kind, string Hint) DescribeLighting(RoomLighting? l, CultureInfo ru)
    {
        if (l?.Norm is null)
            return (Resources.StringTable.aNC(), Resources.StringTable.aNc(), Resources.StringTable.aND());

        if (l.RequiredLx is not { } need)
            return (Resources.StringTable.aNd(), Resources.StringTable.aNc(), l.NormText);

        var d = l.Design;
        if (d is null)
            return (Resources.StringTable.aNE() + need.ToString(Resources.StringTable.StringAt335(), ru), Resources.StringTable.aNc(),
                l.NormText + Resources.StringTable.aNe());

        double v = LightingCriterion.ByAverage(l.Norm) ? d.EAvgLx : d.EMinLx;
        string e = v.ToString(Resources.StringTable.StringAt335(), ru) + Resources.StringTable.sw() + need.ToString(Resources.StringTable.StringAt335(), ru);
        // The 1e-6 tolerance absorbs rounding: with a requirement of 300 lx, a value of
        // 299.9999995 still counts as meeting it.
        string kind = v >= need - 1e-6 ? Resources.StringTable.aMg() : Resources.StringTable.aNb();
        string hint = $"{l.NormText}{Resources.StringTable.StringAt56()}{d.LuminaireName}{Resources.StringTable.Vf()}{d.Count}{Resources.StringTable.aNF()}{d.EAvgLx.ToString(Resources.StringTable.StringAt335(), ru)}{Resources.StringTable.aNf()}{d.PowerDensityWm2.ToString(Resources.StringTable.GetString800(), ru)}{Resources.StringTable.aNG()}";
        return (e, kind, hint);
    }

    /// <summary>
    /// Left-pads each match of the resource pattern with '0' to eight characters, so a match "12"
    /// becomes "00000012"; matches of eight or more characters are unchanged. A null number is
    /// replaced by a fallback string first.
    /// </summary>
    private static string SortKey(string number)
        => Regex.Replace(number ?? Resources.StringTable.StringAt23(), Resources.StringTable.aNg(),
            m => m.Value.PadLeft(8, '0'));

    /// <summary>
    /// Returns null for any document other than the active one, and also when the editor reports
    /// NotApplicable; any other AutoCAD error propagates.
    /// </summary>
    internal static PromptSelectionResult? TrySelectImplied(Document d)
    {
        try
        {
            return d != Application.DocumentManager.MdiActiveDocument ? null : d.Editor.SelectImplied();
        }
        catch (Autodesk.AutoCAD.Runtime.Exception ex) when (ex.ErrorStatus == ErrorStatus.NotApplicable)
        {
            return null;
        }
    }

    /// <summary>
    /// A null result leaves the current card in place. A failed prompt or a selection of anything
    /// other than exactly one object clears it; only a single object is described.
    /// </summary>
    internal static void UpdateSelection(Document d)
    {
        if (_vm is null || !IsVisible) return;

        try
        {
            var result = TrySelectImplied(d);
            if (result is null) return;

            if (result.Status != PromptStatus.OK || result.Value.Count != 1)
            {
                _vm.Selection = null;
                return;
            }

            using var tr = d.Database.TransactionManager.StartOpenCloseTransaction();
            using var _ = TransactionScopes.CreateCommitScope(tr);
            _vm.Selection = DescribeSelection(d.Database, tr, result.Value[0].ObjectId);
            tr.Commit();
        }
        catch (System.Exception ex)
        {
            Dbg.Error(Resources.StringTable.aNH(), ex);
        }
    }

    /// <summary>
    /// Tries each recogniser in a fixed order and returns the first match: receiver, panel, room
    /// contour, tray, symbol block, control line, route, then any entity with a given XData app.
    /// The order matters because a room contour or control line is also a Curve and would otherwise
    /// be caught by a later check. Returns null when nothing matches.
    /// </summary>
    private static SelectionInfo? DescribeSelection(Database db, Transaction tr, ObjectId id)
    {
        var ru = CultureInfo.GetCultureInfo(Resources.StringTable.StringAt333());
        DBObject o = tr.GetObject(id, OpenMode.ForRead);
        var main = _vm!.Main;

        string DescribeHeight(DBObject obj)
        {
            if (SymbolHeight.Read(obj) is not { } height)
                return Resources.StringTable.aVT();
            return height.ToString(Resources.StringTable.ajL(), ru) + Resources.StringTable.rm();
        }

        // Uses a block's insertion point, or otherwise the minimum corner of the entity's extents.
        // Any exception, including one from reading the extents, produces the fallback text.
        string DescribeRoomAt(Entity entity)
        {
            try
            {
                Point3d at = entity is BlockReference block ? block.Position : entity.GeometricExtents.MinPoint;
                if (RoomCommands.FindRoomIdAt(db, at) is { } foundId
                    && tr.GetObject(foundId, OpenMode.ForRead) is Polyline contour
                    && RoomCommands.ReadRoom(contour, db) is { } foundRoom)
                    return foundRoom.Number + Resources.StringTable.StringAt306() + foundRoom.Name;
            }
            catch { }
            return Resources.StringTable.GetString799();
        }

        // The pair XData holds the receiver id first and the position second; the receiver must
        // exist in the main view model.
        if (PlanReader.ReadPairXData(o) is { } pair
            && main.Receivers.FirstOrDefault(r => r.Model.Id == pair.Item1) is { } recv)
        {
            int pos = pair.Item2;
            var e = recv.Model;
            LuminaireEntry? lum = null;
            if (o is BlockReference lamp)
            {
                // The luminaire file name is the third XData value (index 2) and is matched
                // against the store ignoring case. Fewer than three values, or a non-string value,
                // leaves lum null.
                using (var rb = lamp.GetXDataForApplication(Resources.StringTable.qk()))
                {
                    var rx = rb?.AsArray();
                    if (rx is { Length: > 2 } && rx[2].Value is string file)
                        lum = LightingCommands.Store.Items.FirstOrDefault(i => string.Equals(i.File, file, StringComparison.OrdinalIgnoreCase));
                }
            }

            return new SelectionInfo
            {
                Kind = Resources.StringTable.qL(), Handle = id.Handle.Value, Tag = recv, Luminaire = lum,
                Title = Resources.StringTable.aNh() + PlanLinker.PositionOf(e),
                Subtitle = $"{Resources.StringTable.aNI()}{pos}{Resources.StringTable.CachedString552()}{Math.Max(1, e.Quantity)}",
                Fields = new SelectionField[]
                {
                    new(Resources.StringTable.CachedString728(), e.Name),
                    new(Resources.StringTable.aNi(), e.PowerKw.ToString(Resources.StringTable.CachedString509(), ru) + Resources.StringTable.aKP()
                        + (e.Quantity > 1 ? $"{Resources.StringTable.Vf()}{e.Quantity}" : Resources.StringTable.StringAt23())),
                    new(Resources.StringTable.aNJ(), recv.PlacementTag == Resources.StringTable.GetString799() ? Resources.StringTable.xM() : recv.PlacementTag),
                    new(Resources.StringTable.aNj(), PlanLinker.Text(e.Connection)),
                    new(Resources.StringTable.aNK(), PlanLinker.Text(PlanLinker.SymbolFor(e))
                        + (PlanLinker.SymbolFor(e) == Elrotia.Domain.Models.PlanSymbol.Socket ? Resources.StringTable.StringAt306() + PlanLinker.SocketText(e) : Resources.StringTable.StringAt23())),
                    new(Resources.StringTable.RJ(), DescribeHeight(o)),
                    new(Resources.StringTable.zz(), o is Entity ent ? DescribeRoomAt(ent) : Resources.StringTable.GetString799()),
                },
                Actions = new SelectionAction[]
                {
                    new(Resources.StringTable.amx(), Resources.StringTable.aNk(), Resources.StringTable.Zj()),
                    new(Resources.StringTable.Ru(), Resources.StringTable.aNL(), Resources.StringTable.ZK()),
                    new(Resources.StringTable.Rv(), Resources.StringTable.RV(), Resources.StringTable.qL()),
                    new(Resources.StringTable.ZO(), Resources.StringTable.Zn(), Resources.StringTable.Zo()),
                    new(Resources.StringTable.qD(), Resources.StringTable.aNl(), Resources.StringTable.ZK()),
                    new(Resources.StringTable.Zp(), Resources.StringTable.ZP(), Resources.StringTable.ZQ()),
                    new(Resources.StringTable.ZR(), Resources.StringTable.aNM(), Resources.StringTable.StringAt34()),
                },
            };
        }

        // An integer XData value is read as a panel id and must match a panel on the main view
        // model.
        if (PlanReader.ReadIntXData(o) is { } pid
            && main.Panels.FirstOrDefault(p => p.Model.Id == pid) is { } panel)
        {
            return new SelectionInfo
            {
                Kind = Resources.StringTable.GetString877(), Handle = id.Handle.Value, Tag = panel,
                Title = Resources.StringTable.pb() + panel.Name, Subtitle = Resources.StringTable.StringAt23(),
                Fields = new SelectionField[]
                {
                    new(Resources.StringTable.aNm(), panel.PropertiesSummary), new(Resources.StringTable.aNN(), panel.CalculatedSummary),
                    new(Resources.StringTable.RJ(), DescribeHeight(o)),
                },
                Actions = new SelectionAction[]
                {
                    new(Resources.StringTable.amY(), Resources.StringTable.rh(), Resources.StringTable.StringAt272()),
                    new(Resources.StringTable.ZO(), Resources.StringTable.Zn(), Resources.StringTable.Zo()),
                },
            };
        }

        // Room summaries are rebuilt on every call to find this contour's control text and issues.
        if (o is Polyline roomPl && roomPl.Layer == Resources.StringTable.GetString898()
            && RoomCommands.ReadRoom(roomPl, db) is { } room)
        {
            var lighting = RoomCommands.LoadRoomLighting(tr, roomPl);
            string calc = DescribeLighting(lighting, ru).E;
            var tags = LightControlCommands.BuildRoomSummaries(db);
            tags.TryGetValue(roomPl.Handle.ToString(), out var tag);
            return new SelectionInfo
            {
                Kind = Resources.StringTable.qo(), Handle = id.Handle.Value,
                Title = Resources.StringTable.aNn() + room.Number, Subtitle = Resources.StringTable.aNO() + room.Name,
                Fields = new SelectionField[]
                {
                    new(Resources.StringTable.SQ(), Rooms.Area(room.AreaM2) + Resources.StringTable.Sq()),
                    new(Resources.StringTable.SP(), room.HeightM is { } heightM
                        ? heightM.ToString(Resources.StringTable.GetString1112(), ru) + Resources.StringTable.rm()
                        : Resources.StringTable.aNo()),
                    new(Resources.StringTable.GetString815(), lighting?.NormText ?? Resources.StringTable.aNP()),
                    new(Resources.StringTable.aNp(), calc),
                    new(Resources.StringTable.aFz(), tag is null || tag.Text.Length == 0
                        ? Resources.StringTable.aNQ()
                        : tag.Text + (tag.Issues.Count > 0
                            ? Resources.StringTable.GetString1111() + string.Join(Resources.StringTable.CachedString518(), tag.Issues)
                            : Resources.StringTable.StringAt23())),
                },
                Actions = new SelectionAction[]
                {
                    new(Resources.StringTable.zQ(), Resources.StringTable.aNq(), Resources.StringTable.Zj()),
                    new(Resources.StringTable.zR(), Resources.StringTable.zq(), Resources.StringTable.zr()),
                    new(Resources.StringTable.zs(), Resources.StringTable.aNR(), Resources.StringTable.zr()),
                    new(Resources.StringTable.Rx(), Resources.StringTable.aNr(), Resources.StringTable.zr()),
                    new(Resources.StringTable.zU(), Resources.StringTable.aNS(), Resources.StringTable.aeX()),
                    new(Resources.StringTable.zW(), Resources.StringTable.xt(), Resources.StringTable.zw()),
                },
            };
        }

        // Length is the distance between the end and start parameters, scaled to drawing units; if
        // measuring fails it stays 0.
        if (o is Curve trayCurve && TrayData.ReadTrayData(trayCurve) is { } tray)
        {
            double len = 0;
            try { len = (trayCurve.GetDistanceAtParameter(trayCurve.EndParam) - trayCurve.GetDistanceAtParameter(trayCurve.StartParam)) * PlanRouteBuilder.GetDrawingUnitScale(db); }
            catch { }
            return new SelectionInfo
            {
                Kind = Resources.StringTable.qN(), Handle = id.Handle.Value,
                Title = tray.Size is { } size ? Resources.StringTable.aKv() + size.Mark : Resources.StringTable.zy(),
                Subtitle = Resources.StringTable.aNs() + TrayLine.LevelText(tray.ElevationM),
                Fields = new SelectionField[]
                {
                    new(Resources.StringTable.Sc(), TrayLine.LevelText(tray.ElevationM) + Resources.StringTable.aNT()),
                    new(Resources.StringTable.aNt(), len.ToString(Resources.StringTable.GetString800(), ru) + Resources.StringTable.rm()),
                    new(Resources.StringTable.SC(), tray.Cover ? Resources.StringTable.aNu() : Resources.StringTable.aNU()),
                    new(Resources.StringTable.Sd(), TrayMount.Get(tray.Mounting).Name + Resources.StringTable.aNV()
                        + tray.SupportStepM.ToString(Resources.StringTable.GetString1112(), ru) + Resources.StringTable.rm()),
                    new(Resources.StringTable.aNv(), Resources.StringTable.aNW() + DescribeDrop(tray.DropStart)),
                    new(Resources.StringTable.aNw(), Resources.StringTable.aNW() + DescribeDrop(tray.DropEnd)),
                },
                Actions = BuildActions(Resources.StringTable.qN()),
            };
        }

        // Symbol XData layout: index 1 is the load, index 2 the host room handle in hex, index 3 a
        // comma-separated list of group numbers. At least two values are needed.
        if (o is BlockReference symbol)
        {
            using (var rb = symbol.GetXDataForApplication(Resources.StringTable.vx()))
            {
                var mep = rb?.AsArray();
                if (mep is { Length: > 1 })
                {
                    string load = mep[1].Value as string ?? Resources.StringTable.StringAt23();
                    string host = mep.Length > 2 ? mep[2].Value as string ?? Resources.StringTable.StringAt23() : Resources.StringTable.StringAt23();
                    string groups = mep.Length > 3 ? mep[3].Value as string ?? Resources.StringTable.StringAt23() : Resources.StringTable.StringAt23();
                    // Empty items are dropped and items that do not parse become 0. For example,
                    // "2,,x" gives [2, 0], shown as group 2 in Roman numerals for the first entry
                    // and the fallback text for the second.
                    var couples = groups.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => int.TryParse(s, out var n) ? n : 0).ToList();

                    string roomName = Resources.StringTable.aNX();
                    long? roomHandle = null;
                    try
                    {
                        // The host is parsed as base 16; a bad value throws inside
                        // Convert.ToInt64, is swallowed, and leaves the default room name with no
                        // handle.
                        if (host.Length > 0 && db.TryGetObjectId(new Handle(Convert.ToInt64(host, 16)), out var hid)
                            && !hid.IsErased && tr.GetObject(hid, OpenMode.ForRead) is Polyline hostPl
                            && RoomCommands.ReadRoom(hostPl, db) is { } hostRoom)
                        {
                            roomName = hostRoom.Number + Resources.StringTable.StringAt306() + hostRoom.Name;
                            roomHandle = hid.Handle.Value;
                        }
                    }
                    catch { }

                    // When no height is stored, the height field shows 0.9 with a separate suffix.
                    var fields = new List<SelectionField>
                    {
                        new(Resources.StringTable.GetString768(), load),
                        new(Resources.StringTable.zz(), roomName),
                        new(Resources.StringTable.aNx(), couples.Count == 0
                            ? Resources.StringTable.GetString799()
                            : string.Join(Resources.StringTable.StringAt216(), couples.Select((g, i) =>
                                $"{i + 1}{Resources.StringTable.nM()}{(g > 0 ? ControlGroups.Roman(g) : Resources.StringTable.wK())}"))),
                        new(Resources.StringTable.RJ(), SymbolHeight.Read(symbol) is { } dia
                            ? dia.ToString(Resources.StringTable.ajL(), ru) + Resources.StringTable.rm()
                            : 0.9.ToString(Resources.StringTable.GetString800(), ru) + Resources.StringTable.aNY()),
                    };
                    // An issues row is added only when the host room's summary has at least one
                    // issue.
                    if (host.Length > 0 && LightControlCommands.BuildRoomSummaries(db).TryGetValue(host, out var hostTag) && hostTag.Issues.Count > 0)
                        fields.Add(new SelectionField(Resources.StringTable.aNy(), string.Join(Resources.StringTable.CachedString518(), hostTag.Issues)));

                    var actions = new List<SelectionAction>
                    {
                        new(Resources.StringTable.SA(), Resources.StringTable.rz(), Resources.StringTable.Zj()),
                        new(Resources.StringTable.ZO(), Resources.StringTable.Zn(), Resources.StringTable.Zo()),
                        new(Resources.StringTable.qD(), Resources.StringTable.aNl(), Resources.StringTable.ZK()),
                    };
                    // The locate-room action appears only when the host room resolved; the same
                    // handle becomes Tag, which RunSelectionAction then prefers.
                    if (roomHandle is not null)
                        actions.Add(new(Resources.StringTable.zU(), Resources.StringTable.aNS(), Resources.StringTable.aeX()));

                    return new SelectionInfo
                    {
                        Kind = Resources.StringTable.qM(), Handle = id.Handle.Value, Tag = roomHandle,
                        Title = Resources.StringTable.wp(), Subtitle = Resources.StringTable.aNO() + load,
                        Fields = fields, Actions = actions,
                    };
                }
            }
        }

        // Control-line XData layout: index 1 is a hex room handle and index 2 a short group type.
        // Index 3 (direction) defaults to 1, and index 5 marks free direction when it equals 1.
        if (o is Polyline ctrlLine)
        {
            using (var rb = ctrlLine.GetXDataForApplication(Resources.StringTable.GetString837()))
            {
                var lx = rb?.AsArray();
                if (lx is { Length: > 2 } && lx[1].Value is string sid && lx[2].Value is short gtype)
                {
                    string roomName = Resources.StringTable.GetString799();
                    long? roomHandle = null;
                    try
                    {
                        if (db.TryGetObjectId(new Handle(Convert.ToInt64(sid, 16)), out var hid)
                            && !hid.IsErased && tr.GetObject(hid, OpenMode.ForRead) is Polyline hostPl
                            && RoomCommands.ReadRoom(hostPl, db) is { } hostRoom)
                        {
                            roomName = hostRoom.Number + Resources.StringTable.StringAt306() + hostRoom.Name;
                            roomHandle = hid.Handle.Value;
                        }
                    }
                    catch { }
                    // Direction values 1 and 3 share one label; any other value uses the second
                    // label, plus the free marker when flagged.
                    short dirByte = lx.Length > 3 && lx[3].Value is short stored ? stored : (short)1;
                    bool freeDir = lx.Length > 5 && lx[5].Value is short flag && flag == 1;
                    double len = 0;
                    try { len = ctrlLine.Length * PlanRouteBuilder.GetDrawingUnitScale(db); } catch { }
                    var actions = new List<SelectionAction> { new(Resources.StringTable.zP(), Resources.StringTable.aNZ(), Resources.StringTable.ZK()) };
                    if (roomHandle is not null)
                        actions.Add(new(Resources.StringTable.zU(), Resources.StringTable.aNz(), Resources.StringTable.aeX()));
                    return new SelectionInfo
                    {
                        Kind = Resources.StringTable.ZI(), Handle = id.Handle.Value, Tag = roomHandle,
                        Title = Resources.StringTable.anA(),
                        Subtitle = gtype > 0 ? Resources.StringTable.ana() + ControlGroups.Roman(gtype) : Resources.StringTable.StringAt23(),
                        Fields = new SelectionField[]
                        {
                            new(Resources.StringTable.zz(), roomName),
                            new(Resources.StringTable.anB(), dirByte == 1 || dirByte == 3
                                ? Resources.StringTable.anc()
                                : Resources.StringTable.anb() + (freeDir ? Resources.StringTable.anC() : Resources.StringTable.StringAt23())),
                            new(Resources.StringTable.aNt(), len.ToString(Resources.StringTable.GetString800(), ru) + Resources.StringTable.rm()),
                        },
                        Actions = actions,
                    };
                }
            }
        }

        // Treated as a route only when it carries at least one box id; otherwise it falls through
        // to the generic XData check.
        if (o is Curve route)
        {
            var gids = RouteCommands.ReadBoxIds(route).ToList();
            if (gids.Count > 0)
            {
                double len = 0;
                try { len = (route.GetDistanceAtParameter(route.EndParam) - route.GetDistanceAtParameter(route.StartParam)) * PlanRouteBuilder.GetDrawingUnitScale(db); }
                catch { }

                // Builds a "panel name + group number" entry for every group whose id is on the
                // route, sorted by panel name in the current culture, then by group number.
                var where = main.Panels
                    .SelectMany(p => p.Model.Groups.Where(g => gids.Contains(g.Id)).Select(g => (p.Model.Name, g.GroupNumber)))
                    .OrderBy(x => x.Name, StringComparer.CurrentCulture).ThenBy(x => x.GroupNumber)
                    .Select(x => $"{x.Name}{Resources.StringTable.GetString1027()}{x.GroupNumber}").ToList();

                // The laying name comes from the route's normalized key. A linked tray replaces it
                // with the tray's mark and level, falling back to a fixed label if the tray cannot
                // be read. Otherwise a marker is appended when the route has no key.
                string lay = LayingMethods.Get(TrayRouting.ReadNormalizedLayingKey(route)).Name;
                if (TrayRouting.ReadLinkedHandle(route) is { } trayHandle)
                {
                    lay = Resources.StringTable.anD();
                    try
                    {
                        if (db.TryGetObjectId(new Handle(trayHandle), out var trayId) && !trayId.IsErased
                            && TrayData.ReadTrayData(tr.GetObject(trayId, OpenMode.ForRead)) is { } hostTray)
                            lay = (Resources.StringTable.@and() + hostTray.Size?.Mark + Resources.StringTable.anE() + TrayLine.LevelText(hostTray.ElevationM))
                                .Replace(Resources.StringTable.Mn(), Resources.StringTable.StringAt46());
                    }
                    catch { }
                }
                else if (TrayRouting.HasNoLayingKey(route))
                    lay += Resources.StringTable.ane();

                // The subtitle shows the single location when there is one, a count when there are
                // several, and the fallback when there are none.
                return new SelectionInfo
                {
                    Kind = Resources.StringTable.qn(), Handle = id.Handle.Value,
                    Title = Resources.StringTable.anF(),
                    Subtitle = where.Count == 1
                        ? Resources.StringTable.aNO() + where[0]
                        : where.Count > 1 ? $"{Resources.StringTable.anf()}{where.Count}" : Resources.StringTable.StringAt23(),
                    Fields = new SelectionField[]
                    {
                        new(Resources.StringTable.rj(), where.Count > 0 ? string.Join(Resources.StringTable.StringAt216(), where) : Resources.StringTable.anG()),
                        new(Resources.StringTable.aNt(), len.ToString(Resources.StringTable.GetString800(), ru) + Resources.StringTable.rm()),
                        new(Resources.StringTable.rQ(), lay),
                    },
                    Actions = BuildActions(Resources.StringTable.qn()),
                };
            }
        }

        // Any remaining entity that has XData for a given app gets a minimal card with its height
        // and one action.
        if (o is Entity sceneEnt)
        {
            using (var rb = sceneEnt.GetXDataForApplication(Resources.StringTable.nv()))
            {
                if (rb is not null)
                    return new SelectionInfo
                    {
                        Kind = Resources.StringTable.qm(), Handle = id.Handle.Value,
                        Title = Resources.StringTable.aKQ(), Subtitle = Resources.StringTable.ang(),
                        Fields = new SelectionField[]
                        {
                            new(Resources.StringTable.RJ(), SymbolHeight.Read(sceneEnt) is { } h
                                ? h.ToString(Resources.StringTable.ajL(), ru) + Resources.StringTable.rm()
                                : Resources.StringTable.anH()),
                        },
                        Actions = new SelectionAction[] { new(Resources.StringTable.ZO(), Resources.StringTable.Zn(), Resources.StringTable.Zo()) },
                    };
            }
        }

        return null;
    }

    /// <summary>
    /// Null documents and documents already in Hooked are ignored. Each document therefore gets
    /// exactly one CommandEnded handler.
    /// </summary>
    internal static void HookCommandEnded(Document d)
    {
        if (d is null || !Hooked.Add(d)) return;

        d.CommandEnded += (_, e) =>
        {
            string name = e.GlobalCommandName;
            // The next-step hint is updated after every command, whether or not data is reloaded.
            UpdateNextHint(name);
            // Data is reloaded when the command name starts with one of two prefixes (ignoring
            // case) or exactly equals one of the listed names. The exact matches use ==, which is
            // case-sensitive.
            bool refresh = name.StartsWith(Resources.StringTable.zQ(), StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(Resources.StringTable.aVO(), StringComparison.OrdinalIgnoreCase);
            if (!refresh)
            {
                refresh = name == Resources.StringTable.SW() || name == Resources.StringTable.qB()
                    || name == Resources.StringTable.aEW() || name == Resources.StringTable.SX()
                    || name == Resources.StringTable.qA() || name == Resources.StringTable.aVo()
                    || name == Resources.StringTable.aVP() || name == Resources.StringTable.qc()
                    || name == Resources.StringTable.qb() || name == Resources.StringTable.QV()
                    || name == Resources.StringTable.qC() || name == Resources.StringTable.aVp()
                    || name == Resources.StringTable.aVQ() || name == Resources.StringTable.aVq()
                    || name == Resources.StringTable.aVR() || name == Resources.StringTable.aVr();
            }
            if (refresh)
                RefreshDocumentData(d);
        };
    }

    /// <summary>
    /// A null drop gives a fixed text. Otherwise it shows the target level and whether the drop is
    /// wall-mounted or uses the other mounting.
    /// </summary>
    internal static string DescribeDrop(TrayEndDrop? drop)
    {
        if (drop is not null)
            return Resources.StringTable.ani() + TrayLine.LevelText(drop.ToM) + Resources.StringTable.GetString1111()
                + (drop.Mounting == TrayDropMounting.Wall ? Resources.StringTable.anj() : Resources.StringTable.anJ());
        return Resources.StringTable.CachedString515();
    }
}
