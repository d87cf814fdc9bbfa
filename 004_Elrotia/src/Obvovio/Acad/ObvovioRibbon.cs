/*
 * Keeps a process-wide registry of ribbon panels and rebuilds two AutoCAD ribbon tabs from it.
 * AddPanel stores each panel's sections, stage, order and builder in a dictionary held in
 * AppDomain data, then runs the stored rebuild hooks. Initialize registers the built-in panels and
 * ties stage-variable changes and late ribbon creation to Apply, which defers work to a single
 * Idle callback. UpdateTabs creates or rebuilds the tabs when they are dirty, sets their titles
 * and visibility from the current section, and shows or hides each built panel.
 */
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using Elrotia.Data;
using Obvovio.Core.Support;
using Obvovio.Acad;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using System.Collections;
using Autodesk.AutoCAD.Internal;
using Autodesk.Windows;
using Exception = System.Exception;

namespace Obvovio.Acad;

public static class ObvovioRibbon
{
    public const string Plan = "plan";
    public const string Docs = "docs";
    public const string Both = "both";

    public const string PlanTabId = "OBVOVIO2_TAB_PLAN";
    public const string DocsTabId = "OBVOVIO2_TAB_DOCS";
    /// <summary>
    /// Key under which the registry dictionary is kept in AppDomain data, so every Store lookup in
    /// the same domain finds the same instance.
    /// </summary>
    const string Slot = "OBVOVIO.ObvovioRibbon.v1";
    /// Panel de elección de secciones (común a las dos pestañas) y variable de sistema de la etapa de construcción.
    const string ChoiceBlockId = "OBVOVIO_CHOICE", StageVariable = "OBVOVIO_STAGE";

    static Dictionary<string, object> Store
    {
        get
        {
            lock (typeof(AppDomain))
            {
                // Tipizado: `as Dictionary<string, List<...>>` falla si hay usuarios con valor en el
                // Dictionary viejo (Dictionary<string, Dictionary<string, object>>), que es justo el
                // caso migrado con AppDomain persistente entre sesiones de AutoCAD — el cast devolvía
                // null y disparaba la NullReference que tiraba el comando.
                if (AppDomain.CurrentDomain.GetData(Slot) is Dictionary<string, object> d) return d;
                // Created on first access: the PlanTabId key holds the panel entries and the
                // DocsTabId key holds the rebuild hooks, both starting empty.
                d = new Dictionary<string, object>();
                d[PlanTabId] = new List<Dictionary<string, object>>();
                d[DocsTabId] = new List<Action>();
                AppDomain.CurrentDomain.SetData(Slot, d);
                return d;
            }
        }
    }

    // Se lee bajo lock(Store) (AddPanel, Migrated, AnyMigrated, SnapshotParts).
    static List<Dictionary<string, object>> Parts { get => (List<Dictionary<string, object>>)Store[PlanTabId]; }
    static bool _started;

    /// Registra un panel y dispara el catch-up: las acciones registradas marcan dirty y redibujan.
    /// Es idempotente por `id`: un segundo registro reemplaza la entrada en vez de duplicarla.
    public static void AddPanel(string id, string[] sections, string stage, int order, Func<RibbonPanel> build)
    {
        // Each entry is an untyped dictionary that SnapshotParts casts back field by field, so the
        // key names and value types must match it. A null sections array becomes empty, so the
        // panel does not count as migrated.
        var part = new Dictionary<string, object>
        {
            ["id"] = id,
            ["sections"] = sections ?? new string[0],
            ["stage"] = stage,
            ["order"] = order,
            ["build"] = (Func<object>)(() => build())
        };
        List<Action> live;
        lock (Store)
        {
            Parts.RemoveAll(d => (string)d["id"] == id);
            Parts.Add(part);
            // Hooks are copied under the lock and run after it is released, so they run without
            // holding it. A failing hook is reported, and the remaining hooks still run.
            live = new List<Action>((List<Action>)Store[DocsTabId]);
        }
        foreach (var action in live)
        {
            try { action(); }
            catch (Exception e) { ErrorJournal.Report("ObvovioRibbon.AddPanel", e); }
        }
    }


    /// Catch-up para quien abre la cinta después de que ya corrió el Idle inicial.
    /// Los eventos del Ribbon no re-entran al handler por sí solos.
    static bool _dirty = true;
    /// <summary>
    /// Hooks are appended and never removed, so each one runs after every later AddPanel call.
    /// </summary>
    internal static void RegisterRebuildHook(Action action)
    {
        lock (Store) ((List<Action>)Store[DocsTabId]).Add(action);
    }

    public static bool Migrated(string section)
    {
        // An empty section name never counts as migrated, even if some panel lists an empty
        // string.
        lock (Store) return section.Length > 0 && Parts.Any(d => ((string[])d["sections"]).Contains(section));
    }

    public static bool AnyMigrated { get { lock (Store) return Parts.Any(d => ((string[])d["sections"]).Length > 0); } }

    /// <summary>
    /// The sort is by order ascending and is stable, so equal orders keep list order. A
    /// re-registered id sits at the end of the list because AddPanel removes it and appends it
    /// again.
    /// </summary>
    internal static List<(string id, string[] sections, string stage, int order, Func<object> build)> SnapshotParts()
    {
        // Coherente con AddPanel/Migrated/AnyMigrated: leer Parts bajo el mismo lock que Store.
        lock (Store)
        return Parts.Select(d => (
            (string)d["id"],
            (string[])d["sections"],
            (string)d["stage"],
            (int)d["order"],
            (Func<object>)d["build"])).OrderBy(d => d.Item4).ToList();
    }

    /// <summary>
    /// A part with stage Both goes on both tabs; any other part goes only on the tab built with
    /// that exact stage.
    /// </summary>
    static bool StageMatches(string partStage, string stage)
        => partStage == ObvovioRibbon.Both || partStage == stage;

    internal static void Initialize()
    {
        // Runs once, and not at all in console sessions. _started also gates Apply and UpdateTabs,
        // so nothing is scheduled before this point.
        if (_started || FirstRun.IsConsole) return;
        _started = true;
        AddPanel(ChoiceBlockId, new string[0], Both, 0, () => ObvovioPanel.CreateCommon());
        AddPanel(SheetPanel.PanelId, new string[0], Docs, 150, () => SheetPanel.Create());
        AddPanel(ObvovioPanel.PanelId, new string[0], Docs, 160, () => ObvovioPanel.CreateLook());
        // This hook makes later registrations mark the tabs dirty, so the next update rebuilds
        // them with the new panel included.
        lock (Store)
        {
            ((List<Action>)Store[DocsTabId]).Add(new Action(() => { _dirty = true; Apply(); }));
        }
        Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += (_, e) =>
        {
            if (!string.Equals(e.Name, StageVariable, StringComparison.OrdinalIgnoreCase)) return;
            _dirty = true;
            Apply();
        };
        // When the ribbon does not exist yet, the first item initialization after it appears
        // triggers one rebuild, and the handler then unsubscribes.
        if (Autodesk.Windows.ComponentManager.Ribbon == null)
            Autodesk.Windows.ComponentManager.ItemInitialized += OnItemInitialized;

        Apply();
    }

    static void OnItemInitialized(object sender, Autodesk.Windows.RibbonItemEventArgs e)
    {
        if (Autodesk.Windows.ComponentManager.Ribbon == null) return;
        Autodesk.Windows.ComponentManager.ItemInitialized -= OnItemInitialized;
        _dirty = true;
        Apply();
    }

    static bool _pending;
    static void Apply()
    {
        // Several calls before the next Idle collapse into one: _pending stays true until OnIdle
        // runs, so the handler is added only once.
        if (!_started || _pending) return;
        _pending = true;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
    }

    static void OnIdle(object sender, EventArgs e)
    {
        // The handler removes itself first, so it runs once per scheduling. Clearing _pending lets
        // later changes schedule again.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
        _pending = false;
        SectionRibbon.Apply();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static RibbonTab UpdateTabs(RibbonControl ribbon)
    {
        if (!_started) return null;
        bool any = AnyMigrated;
        var plan = ribbon.FindTab(PlanTabId); var docs = ribbon.FindTab(DocsTabId);
        // When no panel lists any section, both tabs are hidden and nothing is built.
        if (!any) { if (plan != null) plan.IsVisible = false; if (docs != null) docs.IsVisible = false; return null; }
        // Rebuilds happen when either tab is missing or _dirty is set. Both tabs are rebuilt
        // together, and their previous panels are discarded.
        if (plan == null || docs == null || _dirty) { _dirty = false; if (plan == null) plan = CreateTab(ribbon, PlanTabId); if (docs == null) docs = CreateTab(ribbon, DocsTabId); BuildTab(plan, Plan); BuildTab(docs, Docs); }
        // pastedCompleted is true when no section is current or when the current section has
        // migrated panels; both tabs share that visibility. For a module named X, the titles
        // become "X · attempt" and "X · set". Properties are assigned only when they differ.
        var construction = Sections.Current; var pastedCompleted = construction.Length == 0 || Migrated(construction); var module = Module(construction);
        foreach (var (tab, stage) in new[] { (plan, "attempt"), (docs, "set") }) { var want = module + " · " + stage; if (tab.Title != want) tab.Title = want; if (tab.IsVisible != pastedCompleted) tab.IsVisible = pastedCompleted; }
        // Un panel sin secciones siempre se ve; uno migrado, sólo si cubre la sección actual
        // o, sin sección actual, si su primera sección es la predeterminada.
        var offered = SnapshotParts().ToDictionary(d => d.id, d => d.sections);
        foreach (var id in new[] { PlanTabId, DocsTabId })
            if (Built.TryGetValue(id, out var local))
                foreach (var (partId, panel) in local)
                {
                    // Take a panel with sections ["a","b"]. Current section "b" shows it and "c"
                    // hides it. With no current section, it shows only when OtherPanele() returns
                    // "a". A panel whose id is no longer registered stays visible.
                    bool visible = !offered.TryGetValue(partId, out var sections) || sections.Length == 0 || sections.Contains(construction) || construction.Length == 0 && sections.Length != 0 && sections[0] == OtherPanele();
                    if (panel.IsVisible != visible) panel.IsVisible = visible;
                }
        // The plan tab is returned only when the tabs are shown; every hidden case returns null.
        if (!pastedCompleted) return null;
        return plan;
    }

    internal static bool IsObvovioTab(RibbonTab T)
    {
        // Null-safe: a null tab is never an Obvovio tab.
        return T?.Id == ObvovioRibbon.PlanTabId || T?.Id == ObvovioRibbon.DocsTabId;
    }

    internal static IEnumerable<(RibbonPanel panel, string[] sections)> BuiltPanels()
    {
        // This is a lazy iterator, so the registry snapshot is taken when enumeration starts. Only
        // panels that list at least one section are yielded.
        var offered = SnapshotParts().ToDictionary(d => d.id, d => d.sections);
        foreach (var local in Built.Values)
            foreach (var (partId, panel) in local)
            {
                if (!offered.TryGetValue(partId, out var sections) || sections.Length == 0) continue;
                yield return (panel, sections);
            }
    }


    /// Paneles ya construidos por pestaña.
    static readonly Dictionary<string, List<(string id, RibbonPanel panel)>> Built = new Dictionary<string, List<(string, RibbonPanel)>>();

    static string Module(string construction)
    {
        // Without a current section, the module comes from OtherPanele(). If LicenseModules.Name
        // differs from Norm of the key, that name becomes the title prefix; otherwise
        // ModuleData.Name is used.
        string key = construction.Length > 0 ? Sections.Module(construction) : Sections.Module(OtherPanele());
        string name = Obvovio.Core.Licensing.LicenseModules.Name(key);
        return name != Obvovio.Core.Licensing.LicenseModules.Norm(key) ? name : ModuleData.Name;
    }

    /// Primera sección con paneles migrados; si no hay ninguna, la primera registrada.
    static string OtherPanele() => Sections.Ids.FirstOrDefault(d => Migrated(d)) ?? Sections.Ids.FirstOrDefault() ?? "";

    static RibbonTab CreateTab(RibbonControl ribbon, string id)
    {
        // UpdateTabs replaces this title with the module and stage on the same pass.
        var tab = new RibbonTab { Id = id, Title = ModuleData.Name };
        ribbon.Tabs.Add(tab);
        return tab;
    }

    static void BuildTab(RibbonTab tab, string stage)
    {
        tab.Panels.Clear();
        var local = new List<(string id, RibbonPanel panel)>();
        foreach (var part in SnapshotParts().Where(d => StageMatches(d.stage, stage)))
        {
            try
            {
                // A builder that throws is reported and skipped, and a result that is not a
                // RibbonPanel is dropped. In both cases the remaining panels are still added.
                if (part.build() is RibbonPanel panel) { tab.Panels.Add(panel); local.Add((part.id, panel)); }
            }
            catch (Exception ex) { ErrorJournal.Report("Ribbon." + part.id, ex); }
        }
        // The tab's Built list is replaced as a whole, so UpdateTabs only toggles panels from the
        // latest build.
        Built[tab.Id] = local;
    }

    public static void ActivatePlan()
    {
        try
        {
            var ribbon = Autodesk.Windows.ComponentManager.Ribbon;
            if (ribbon == null) return;
            // Runs the ribbon update synchronously instead of waiting for Idle. It then activates
            // the plan tab only if that update left it visible. Errors are reported, not thrown.
            SectionRibbon.Apply();
            var plan = ribbon.FindTab(PlanTabId);
            if (plan != null && plan.IsVisible) ribbon.ActiveTab = plan;
        }
        catch (Exception ex)
        {
            ErrorJournal.Report("ObvovioRibbon.ActivatePlan", ex);
        }
    }
}
