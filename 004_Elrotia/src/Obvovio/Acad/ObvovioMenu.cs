/*
 * Builds the plugin's menu as a tree of MenuNode entries and writes that tree in two places: a
 * popup on the AutoCAD menu bar, reached through late-bound COM calls, and a menu button on the
 * quick access toolbar. The tree is made from fixed entries plus the ribbon panels of each
 * section. Those panels come from the live ribbon, from builder functions that sections store in a
 * dictionary held in an AppDomain data slot, or from part factories supplied by ObvovioRibbon.
 * Every rebuild request goes through ScheduleRebuild, which does nothing until Start has run and
 * merges repeated requests into one Idle pass. Menu-bar items that carry an action store an index
 * into Actions, and the ObvovioBarMenu command reads that index back and runs the action.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Obvovio.Core.Support;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
namespace Obvovio.Acad {
    public static class ObvovioMenu {
        /// <summary>
        /// The registry is kept in AppDomain data rather than in a static field, so every assembly
        /// loaded in the domain reads and writes the same dictionary.
        /// </summary>
        const string Slot = "OBVOVIO.ObvovioMenu.Tabs.v1";//пункты меню, собранные секциями
        /// <summary>
        /// Used as the popup's name on the menu bar, and also to leave out ribbon panels with this
        /// title so the menu does not list itself.
        /// </summary>
        const string MenuName = "OBVOVIO";
        /// <summary>
        /// Marks the quick access button, so the one added by the previous rebuild can be found and
        /// removed first.
        /// </summary>
        const string QatId = "OBVOVIO_QAT_MENU";
        const int MenuTriesMax = 5;
        /// <summary>
        /// Becomes true on the first GetMenuPanel call, so the ribbon rebuild hook is registered
        /// only once. It is read and set under the MenuPanels lock.
        /// </summary>
        static bool _partsHooked;
        /// <summary>
        /// Set by Start. Before it is set, ScheduleRebuild ignores all requests, and Start then
        /// schedules the first build itself.
        /// </summary>
        static bool _started;
        /// <summary>
        /// Stays true from scheduling until OnIdle runs, so any number of requests in between lead
        /// to one Idle handler and one rebuild.
        /// </summary>
        static bool _pending;
        /// <summary>
        /// Counts busy failures of the menu-bar write in a row. It is reset to zero after a
        /// successful write.
        /// </summary>
        static int _menuTries;
        /// <summary>
        /// Keeps RetryOnDocumentActivated from subscribing to DocumentActivated a second time while
        /// a retry is already waiting.
        /// </summary>
        static bool _waitDocument;
        // секция заявляет своё составное меню; плагины не знают о существовании друг друга
        public static void RegisterTabs(string section, Func<IEnumerable> build) {
            // The dictionary is created the first time any section registers. Registering the same
            // section key again replaces the earlier builder.
            lock (typeof(AppDomain)) {
                var d = AppDomain.CurrentDomain.GetData(Slot) as Dictionary<string, Func<IEnumerable>>;
                if (d == null) AppDomain.CurrentDomain.SetData(Slot, d = new Dictionary<string, Func<IEnumerable>>());
                d[section] = build;
            }
            // If Start has not run yet, this call does nothing. The builder is still picked up by
            // the first build.
            ScheduleRebuild();//вкладка уже собирается — подключаем без перезапуска
        }
        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate and call builders without
        /// holding the lock. It returns an empty dictionary when nothing has been registered.
        /// </summary>
        static Dictionary<string, Func<IEnumerable>> Builders {
            get {
                lock (typeof(AppDomain)) {
                    var d = AppDomain.CurrentDomain.GetData(Slot) as Dictionary<string, Func<IEnumerable>>;
                    return d != null ? new Dictionary<string, Func<IEnumerable>>(d) : new Dictionary<string, Func<IEnumerable>>();
                }
            }
        }
        /// <summary>
        /// Consumers check a node in this order: Separator, then Children (a submenu), then Command
        /// (command text), then Act. A node with none of these is skipped by FillMenu and turned
        /// into null by ToRibbonItem.
        /// </summary>
        internal sealed class MenuNode {
            public string Text = "", Help = "";
            public Action? Act;
            public string? Command;
            public List<MenuNode>? Children;
            public bool Separator;
        }
        /// <summary>
        /// Keyed by section id. An entry is stored only when its list is not empty, so a section
        /// whose builder returned nothing is tried again on the next build.
        /// </summary>
        static readonly Dictionary<string, List<RibbonPanel>> Panels = new();//кэш меню — с панелями одной загрузки
        /// <summary>
        /// Keyed by part id. It is cleared by the ribbon rebuild hook that GetMenuPanel registers.
        /// </summary>
        static readonly Dictionary<string, RibbonPanel> MenuPanels = new();//панели, собранные для меню
        /// <summary>
        /// An action's position in this list is its index in menu-bar macros. The list is cleared
        /// on every rebuild, so indices restart at zero.
        /// </summary>
        static readonly List<Action> Actions = new();
        /// <summary>
        /// Reports as always executable and never raises CanExecuteChanged. Exceptions thrown by
        /// the action are reported through ErrorJournal and do not reach the ribbon.
        /// </summary>
        sealed class CommandAdapter : ICommand {
            readonly Action _act;
            public CommandAdapter(Action f) { _act = f; }
            public event EventHandler? CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object? parameter) => true;
            public void Execute(object? parameter) {
                try { _act(); }
                catch (System.Exception ex) { ErrorJournal.Report("сборка меню «OBVOVIO»", ex); }
            }
        }
        /// <summary>
        /// When no section is migrated, the menu is fixed items, then one group per section with
        /// one submenu per panel, then more fixed items. Panels and sections that yield no entries
        /// are dropped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static List<MenuNode> BuildMenu() {
            if (ObvovioRibbon.AnyMigrated) return BuildMigratedMenu();
            var t = new List<MenuNode> {
                Item("Вкладки", SectionPalette.Toggle, "Рабочие вкладки — сменная группа кнопок"),
                Item("Помощник", SectionRibbon.Choose, "Состав одного общего рабочего пространства"),
                Item("Проектировать сейчас", ObvovioPanel.ProjectNow, "Проверка и расчёты — по открытому чертежу"),
                Item("Параметры…", ObvovioPanel.Parameters, "Настройки — цветом отмечено расходящееся с нормативным"),
                Item("Библиотека задвижек", ObvovioPanel.Library, "Справочник задвижек, шкафов и кабельной сети"),
                Item("Справочники…", ObvovioPanel.Reference, "Программы зданий, цвета слоёв и расчётные коэффициенты"),
                Item("Панель свойств", PropertyPalette.ShowOrHide, "Свойства — панелью, один вход в обе версии AutoCAD"),
                Item("Замечания и идеи", ObvovioPanel.FeedbackNow, "Почта разработчику — накопленное, ждёт связи"),
                new MenuNode { Separator = true }
            };
            foreach (var id in Obvovio.Core.Support.Sections.Ids) {//одна строка на плагин по собственной вкладке
                // A locked section keeps its place in the menu and only gets a suffix on its name.
                // It is still shown whenever its panels yield entries.
                var grp = new MenuNode { Text = Obvovio.Core.Support.Sections.Description(id) + (Obvovio.Core.Support.Sections.Locked(id) ? " — нет лицензии" : ""), Children = new List<MenuNode>() };
                // GetPanels prefers panels on the live ribbon and falls back to panels made by the
                // section's registered builder.
                foreach (var pnl in GetPanels(id)) {
                    var sub = new MenuNode { Text = CleanText(pnl.Source?.Title), Children = new List<MenuNode>() };
                    AddItems(pnl.Source?.Items, sub.Children);
                    if (sub.Children.Count > 0) grp.Children.Add(sub);
                }
                if (grp.Children.Count > 0) t.Add(grp);
            }
            t.Add(new MenuNode { Separator = true });
            t.Add(Item("Где в версии", ObvovioPanel.KeyNow, "Ключ версии — шина, щит, лоток, гофра"));
            t.Add(Item("Проверить обновление", ObvovioPanel.UpdateNow, "Проверить обновление — припев и окно обмена"));
            t.Add(Item("Окна по умолчанию", ObvovioPanel.DefaultWindows, "Панели — поставить, остальное закрыть"));
            t.Add(Item("Включить обучение", ObvovioPanel.ToggleTraining, "Подсказки пошагово — курсор остаётся на команде"));
            t.Add(Item("О плагине", ObvovioPanel.About, "О программе — что в составе и что предусмотрено"));
            return t;
        }
        // меню собирает плагин, перенёсший окружение: его меню берётся из его сборки, не со старых кнопок
        static List<MenuNode> BuildMigratedMenu() {
            // In the migrated layout, parts that span several sections go at the top level. Parts
            // of a single section go under that section's group, split into stages.
            var t = new List<MenuNode> {
                Item("Вкладки", SectionPalette.Toggle, "Рабочие вкладки — сменная группа кнопок"),
                Item("Панель свойств", PropertyPalette.ShowOrHide, "Свойства — панелью, один вход в обе версии AutoCAD"),
                Item("Проектировать сейчас", ObvovioPanel.ProjectNow, "Проверка и расчёты — по открытому чертежу"),
                Item("Параметры…", ObvovioPanel.Parameters, "Настройки — цветом отмечено расходящееся с нормативным"),
                Item("Библиотека задвижек", ObvovioPanel.Library, "Справочник задвижек, шкафов и кабельной сети"),
                Item("Справочники…", ObvovioPanel.Reference, "Программы зданий, цвета слоёв и расчётные коэффициенты"),
                Item("Замечания и идеи", ObvovioPanel.FeedbackNow, "Почта разработчику — накопленное, ждёт связи"),
                new MenuNode { Separator = true }
            };
            // Parts are sorted by Item4, then by stage: "настройка" comes first, "перечень"
            // second, and any other stage last. Item1 is the part key, Item2 the section ids, and
            // Item5 the panel factory.
            var ordered = ObvovioRibbon.SnapshotParts().OrderBy(p => p.Item4).ThenBy(p => p.Item3 == "настройка" ? 0 : p.Item3 == "перечень" ? 1 : 2).ToList();
            var have = new Dictionary<string, MenuNode>();//меню не повторяет группу, уже вошедшую сверху
            // Parts with exactly one section id are left out here, because they are placed under
            // their section below. Parts with zero ids or two or more ids stay at the top level.
            foreach (var e in ordered.Where(p => p.Item1 != "А8084" && (p.Item2.Length == 0 || p.Item2.Length > 1))) {
                Autodesk.Windows.RibbonPanel mp = GetMenuPanel(e.Item1, e.Item5);
                if (mp != null) {
                    MenuNode grp0 = PanelToNode(mp);
                    // The group name is made from the section ids and the panel title. For
                    // example, ids {"a","b"} with the title "Кабели" give "a · b  Кабели". Groups
                    // with the same name are merged by AddGroup.
                    if (grp0 != null) AddGroup(t, have, string.Join(" · ", e.Item2) + "  " + grp0.Text, grp0);
                }
            }
            t.Add(new MenuNode { Separator = true });
            foreach (var id0 in Obvovio.Core.Support.Sections.Ids) {
                MenuNode grp = new MenuNode { Text = Obvovio.Core.Support.Sections.Description(id0) + (Obvovio.Core.Support.Sections.Locked(id0) ? " — нет лицензии" : ""), Children = new List<MenuNode>() };
                if (ObvovioRibbon.Migrated(id0)) {
                    var skip = new Dictionary<string, MenuNode>();//без повтора группы в каждой стадии
                    // There are two passes. "перечень" parts join the "настройка" pass, and parts
                    // with any other stage do not appear under a migrated section.
                    foreach (string stage in new[] { "настройка", "выполнение" }) {
                        // The separator is added only when the first pass produced entries, so a
                        // group never starts with one.
                        if (stage == "выполнение" && grp.Children.Count > 0) grp.Children.Add(new MenuNode { Separator = true });//границей стадий, как на вкладке
                        foreach (var e in ordered.Where(p => p.Item2.Length == 1 && p.Item2[0] == id0 && (p.Item3 == stage || p.Item3 == "перечень" && stage == "настройка"))) {
                            Autodesk.Windows.RibbonPanel mp = GetMenuPanel(e.Item1, e.Item5);
                            if (mp == null) continue;
                            MenuNode grp1 = PanelToNode(mp);
                            if (grp1 != null) AddGroup(grp.Children, skip, grp1.Text, grp1);
                        }
                    }
                    while (grp.Children.Count > 0 && grp.Children[^1].Separator) grp.Children.RemoveAt(grp.Children.Count - 1);
                } else {
                    // A section that is not migrated still shows its ribbon or builder panels,
                    // except the status panel.
                    foreach (Autodesk.Windows.RibbonPanel pnl in GetPanels(id0).Where(p => p.Source?.Id != "OBVOVIO.Status")) {
                        MenuNode sub = PanelToNode(pnl);
                        if (sub != null) grp.Children.Add(sub);
                    }
                }
                if (grp.Children.Count > 0) t.Add(grp);
            }
            t.Add(new MenuNode { Separator = true });
            t.Add(Item("Где в версии", ObvovioPanel.KeyNow, "Ключ версии — шина, щит, лоток, гофра"));
            t.Add(Item("Проверить обновление", ObvovioPanel.UpdateNow, "Проверить обновление — припев и окно обмена"));
            t.Add(Item("Окна по умолчанию", ObvovioPanel.DefaultWindows, "Окна вкладки А8084 — поставить, остальное закрыть"));
            t.Add(Item("Включить обучение", ObvovioPanel.ToggleTraining, "Подсказки пошагово — курсор остаётся на команде"));
            t.Add(Item("Написать разработчику", ObvovioPanel.ChatNow, "Чат с разработчиком — связь открывается по запросу"));
            t.Add(Item("О плагине", ObvovioPanel.About, "О программе — что в составе и что предусмотрено"));
            return t;
        }
        // группу добавляет сверху; если такая группа уже есть, в неё добавляются кнопки, которых в ней нет
        static void AddGroup(List<MenuNode> t, Dictionary<string, MenuNode> have, string name, MenuNode grp) {
            if (have.TryGetValue(name, out var have2) && have2.Children != null && grp.Children != null) {
                var had = new HashSet<string>();//ключи уже показанных там
                CollectCommands(have2.Children, had);
                var add = grp.Children.Where(x => x.Command == null || !had.Contains(x.Command)).ToList();
                // New entries are appended after a separator, but only when at least one of them
                // is not a separator. For example, [A] merged with [A', B], where A' has A's
                // command, becomes [A, sep, B].
                if (add.Any(x => !x.Separator)) {
                    have2.Children.Add(new MenuNode { Separator = true });
                    have2.Children.AddRange(add);
                }
                // Works from the end so removals do not shift indices still to be visited. For
                // example, [A, sep, sep] loses its last separator, and then the separator that is
                // now last: the result is [A].
                for (int j = have2.Children.Count - 1; j >= 0; j--)
                    if (have2.Children[j].Separator && (j == 0 || j == have2.Children.Count - 1 || have2.Children[j - 1].Separator)) have2.Children.RemoveAt(j);
                return;
            }
            have[name] = grp;
            t.Add(grp);
        }
        // ключи команд, уже занявшие группу, к повторению не шли
        static void CollectCommands(List<MenuNode> items, HashSet<string> have) {
            // Goes into nested submenus, so a command found at any depth counts as already
            // present.
            foreach (var x in items) {
                if (x.Command != null) have.Add(x.Command);
                if (x.Children != null) CollectCommands(x.Children, have);
            }
        }
        // панель ленты в поддерево меню, как и под-меню субкнопок; пустая не берётся
        static MenuNode PanelToNode(Autodesk.Windows.RibbonPanel pnl) {
            var sub = new MenuNode { Text = CleanText(pnl.Source?.Title), Children = new List<MenuNode>() };
            Autodesk.Windows.RibbonItemCollection src = pnl.Source?.Items;
            // A panel with no source items gives null, and callers skip it.
            if (src == null) return null;
            var first = new List<object>();
            var rest = new List<object>();
            bool broken = false;
            // Items before the first RibbonPanelBreak go to the first list. All later items go to
            // the second list, and any further breaks are dropped.
            foreach (object o in src) {
                if (o is Autodesk.Windows.RibbonPanelBreak) broken = true;
                else (broken ? rest : first).Add(o);
            }
            AddItems(first, sub.Children);
            int n = sub.Children.Count;
            AddItems(rest, sub.Children);
            // A separator marks the break, but only when both halves produced entries.
            if (n > 0 && sub.Children.Count > n) sub.Children.Insert(n, new MenuNode { Separator = true });
            return sub.Children.Count > 0 ? sub : null;
        }
        /// <summary>
        /// Part panels are cached by key. The cache and the factory call both run under the lock.
        /// </summary>
        static Autodesk.Windows.RibbonPanel GetMenuPanel(string f, Func<object> g) {
            lock (MenuPanels) {
                if (!ObvovioMenu._partsHooked) {
                    ObvovioMenu._partsHooked = true;
                    // When the ribbon is rebuilt, cached part panels are dropped and the menu is
                    // rebuilt from fresh panels.
                    ObvovioRibbon.RegisterRebuildHook(() => { lock (MenuPanels) MenuPanels.Clear(); ScheduleRebuild(); });//заново собранная лента — заново собранное меню
                }
                if (MenuPanels.TryGetValue(f, out var pnl)) return pnl;
                try {
                    // Only a result that is a RibbonPanel is cached. A factory that throws or
                    // returns anything else gives null and is called again on the next build.
                    if (g() is Autodesk.Windows.RibbonPanel made) { MenuPanels[f] = made; return made; }
                } catch (System.Exception ex) { ErrorJournal.Report("набор панели вкладки " + f, ex); }
                return null;
            }
        }
        static MenuNode Item(string f, Action g, string h = "") {
            return new MenuNode { Text = f, Act = g, Help = h };
        }
        // панели вкладки OBVOVIO, которыми ведает плагин
        static List<Autodesk.Windows.RibbonPanel> GetPanels(string f) {
            // Panels are collected from every ribbon tab that Sections maps to this section. Live
            // panels are returned without caching.
            var live = new List<Autodesk.Windows.RibbonPanel>();
            Autodesk.Windows.RibbonControl rc = Autodesk.Windows.ComponentManager.Ribbon;
            foreach (string tab in Obvovio.Core.Support.Sections.RibbonTabs(f)) {
                Autodesk.Windows.RibbonTab tb0 = rc?.FindTab(tab);
                if (tb0 != null) live.AddRange(tb0.Panels.Where(IsVisiblePanel));
            }
            // вкладки на ленте нет — панели берутся из сборки плагина, иначе меню остаётся без них
            if (live.Count > 0) return live;
            lock (Panels) {
                if (Panels.TryGetValue(f, out var got)) return got;
                got = new List<Autodesk.Windows.RibbonPanel>();
                if (Builders.TryGetValue(f, out var build)) {
                    try {
                        // A builder that returns null counts as an empty result. Only RibbonTab
                        // objects in its result add panels.
                        foreach (object o in build() ?? new object[0]) {
                            if (o is Autodesk.Windows.RibbonTab tb)
                                got.AddRange(tb.Panels.Where(IsVisiblePanel));
                        }
                    } catch (System.Exception ex2) { ErrorJournal.Report("сборка меню плагина " + f, ex2); }
                }
                if (got.Count > 0) Panels[f] = got;
                return got;
            }
        }
        /// <summary>
        /// Leaves out panels with no source, the status panel, and any panel titled with the menu's
        /// own name.
        /// </summary>
        static bool IsVisiblePanel(Autodesk.Windows.RibbonPanel p) => p?.Source != null && p.Source.Id != "OBVOVIO.Status" && p.Source.Title != MenuName;

        static void AddItems(System.Collections.IEnumerable items, List<MenuNode> into) {
            if (items == null) return;
            foreach (object o in items) {
                // Row panels are flattened, so their buttons join the current level.
                if (o is RibbonRowPanel row) { AddItems(row.Items, into); continue; }
                // A list button with no items is not made a submenu; it goes on to the
                // RibbonButton test below.
                if (o is RibbonListButton lb && lb.Items.Count > 0) {
                    var sub = new MenuNode { Text = GetItemText(lb), Children = new List<MenuNode>(), Help = GetTooltipText(lb) };
                    AddItems(lb.Items, sub.Children);
                    if (sub.Children.Count > 0) into.Add(sub);
                } else if (o is RibbonButton b && GetItemText(b).Length > 0) {
                    // A non-blank CommandParameter becomes a command item. Otherwise an ICommand
                    // handler becomes an action item that is run with the button as its parameter.
                    // A button with neither, or with no text, is dropped.
                    if (b.CommandParameter is string cmd && cmd.Trim().Length > 0)
                        into.Add(new MenuNode { Text = GetItemText(b), Command = cmd.Trim(), Help = GetTooltipText(b) });
                    else if (b.CommandHandler is ICommand h)
                        into.Add(new MenuNode { Text = GetItemText(b), Act = () => h.Execute(b), Help = GetTooltipText(b) });
                }
            }
        }
        internal static string GetTooltipText(RibbonItem item) {
            // For a RibbonToolTip, the content is used when it is a non-empty string, and the
            // title otherwise. A plain string is used as it is, and anything else gives an empty
            // string.
            string h = item.ToolTip switch { RibbonToolTip t => (t.Content as string) is { Length: > 0 } c ? c : (t.Title ?? ""), string s => s, _ => "" };
            // Ampersands are removed and runs of whitespace become single spaces, so the help fits
            // on one line.
            return Regex.Replace(h.Replace("&", ""), @"\s+", " ").Trim();
        }

        // текст кнопки — первый абзац
        static string GetItemText(RibbonItem item) {
            string t = CleanText(item.Text);
            // Falls back to the trimmed Name when the cleaned text is empty.
            return t.Length > 0 ? t : (item.Name ?? "").Trim();
        }
        /// <summary>
        /// Keeps only the first line, because each newline match takes the rest of its line. It
        /// also removes ampersands and turns "..." into " …". For example, "Открыть...\nописание"
        /// becomes "Открыть …".
        /// </summary>
        internal static string CleanText(string text) => Regex.Replace((text ?? "").Replace("&", ""), @" *\n.*", "").Replace("...", " …").Replace("  ", " ").Trim();

        internal static void Start() {
            // A second call, or a call in a console session, does nothing, so subscriptions and
            // the command are added at most once.
            if (_started || FirstRun.IsConsole) return;
            // команда нужна для пунктов подменю
            _started = true;
            // Menu-bar macros for action items depend on this command. RunMenuAction reads the
            // action index from the command line. A registration failure is reported, and startup
            // continues.
            try { Autodesk.AutoCAD.Internal.Utils.AddCommand("ObvovioBarMenu", "ObvovioBarMenu", "ObvovioBarMenu", CommandFlags.Modal, RunMenuAction); }
            catch (System.Exception ex) { ErrorJournal.Report("пункт «OBVOVIO» в верхнее меню", ex); }
            // состав меню заключается секциями — новый плагин и плагин, ставший доступным, его принимают, отпавший выходит
            Obvovio.Core.Support.Sections.Subscribe(_ => ScheduleRebuild());
            Obvovio.Core.Support.Sections.SubscribeLocks(ScheduleRebuild);
            ScheduleRebuild();
        }
        static void ScheduleRebuild() {
            // Handles the request only once Start has run and no rebuild is pending, so the Idle
            // handler is attached at most once per pass.
            if (!ObvovioMenu._started || ObvovioMenu._pending) return;
            ObvovioMenu._pending = true;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
        }
        static void OnIdle(object sender, System.EventArgs e) {
            // Detaches first so the pass runs once. Pending is cleared before building, so
            // requests made during the build schedule another pass.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
            ObvovioMenu._pending = false;
            List<MenuNode> items;
            try {
                items = BuildMenu();
                // Actions is cleared only after a successful build, because WriteMenuBar registers
                // the indices again. If the build fails, the pass stops and the previous menu
                // stays.
                lock (ObvovioMenu.Actions) { ObvovioMenu.Actions.Clear(); }
            } catch (System.Exception ex1) { ErrorJournal.Report("сборка меню «OBVOVIO»", ex1); return; }
            try {
                WriteMenuBar(items);
                ObvovioMenu._menuTries = 0;
            } catch (System.Exception ex) when (IsMenuBusy(ex) && ObvovioMenu._menuTries < 5) {
                ObvovioMenu._menuTries++;
                RetryOnDocumentActivated();
            } catch (System.Exception ex2) { ErrorJournal.Report("запись меню «OBVOVIO»", ex2); }
            // The quick access button is written whatever happened to the menu bar.
            try { WriteQuickAccess(items); } catch (System.Exception ex3) { ErrorJournal.Report("запись меню быстрого доступа", ex3); }
        }
        static bool IsMenuBusy(System.Exception e) {//меню ещё занято другим обращением
            // Looks through the whole chain of inner exceptions for a COMException with this error
            // code.
            for (System.Exception cur = e; cur != null; cur = cur.InnerException)
                if (cur is System.Runtime.InteropServices.COMException c && c.ErrorCode == unchecked((int)0x80210045)) return true;
            return false;
        }
        static void RetryOnDocumentActivated() {
            Autodesk.AutoCAD.ApplicationServices.DocumentCollection dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            if (ObvovioMenu._waitDocument) return;
            ObvovioMenu._waitDocument = true;
            Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventHandler h = null;
            // The handler removes itself and clears the flag before scheduling, so a later busy
            // failure can subscribe again.
            h = (s, e) => { dm.DocumentActivated -= h; ObvovioMenu._waitDocument = false; ObvovioMenu.ScheduleRebuild(); };//чертёж есть — попытка хуже не станет
            dm.DocumentActivated += h;
        }
        static void RunMenuAction() {
            try {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // The macro supplies the index as a string without spaces. Input that is cancelled
                // or is not an integer is ignored.
                PromptResult res = doc.Editor.GetString(new PromptStringOptions("") { AllowSpaces = false });
                if (res.Status != PromptStatus.OK || !int.TryParse(res.StringResult, out int idx)) return;
                Action act;
                // An index out of range gives null. The action is run outside the lock.
                lock (ObvovioMenu.Actions) { act = idx >= 0 && idx < ObvovioMenu.Actions.Count ? ObvovioMenu.Actions[idx] : null; }
                if (act != null) act();
            } catch (System.Exception ex) { ErrorJournal.Report("пункт меню «OBVOVIO»", ex); }
        }
        // действие в общий список по индексу; команда строки читает его и выполняет в контексте документа
        static int RegisterAction(Action f) { lock (Actions) { Actions.Add(f); return Actions.Count - 1; } }
        static string GetMacro(MenuNode f) {
            // A command item puts its command text in the macro. An action item registers its
            // action and puts the new index there instead, so the third action registered in a
            // pass gets index 2. Every macro ends with a space.
            return global::Resources.StringTable.StringAt163() + (f.Command != null ? f.Command : global::Resources.StringTable.StringAt164() + RegisterAction(f.Act)) + " ";
        }
        // собственное подменю плагина — иных подменю верхнее меню не трогает
        static void WriteMenuBar(List<MenuNode> f) {
            // Everything goes through late binding on the COM application object. The first menu
            // group is used, and a property of it named in the string table gives the menu
            // collection.
            object ih = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
            if (ih == null) return;
            object root = GetProp(Invoke(GetProp(ih, "MenuGroups"), "Item", 0), global::Resources.StringTable.StringAt167());
            object pop = null;
            // Item throws when no popup has this name. The exception is read as "absent", and the
            // popup is then created.
            try { pop = Invoke(root, "Item", MenuName); } catch { }//ссылок на отсутствующее подменю движок меню не терпит
            if (pop == null) pop = Invoke(root, "Add", MenuName);
            else for (int i = System.Convert.ToInt32(GetProp(pop, "Count")) - 1; i >= 0; i--) Invoke(Invoke(pop, "Item", i), "Delete");
            FillMenu(pop, f);
            // на случай, если подменю ещё не внесено в верхнее меню
            if (!System.Convert.ToBoolean(GetProp(pop, "OnMenuBar"))) Invoke(pop, "InsertInMenuBar", System.Convert.ToInt32(GetProp(GetProp(ih, global::Resources.StringTable.StringAt169()), "Count")));
        }
        static void FillMenu(object m, List<MenuNode> f) {
            // The counter is the insert position of each entry, separators included. Entries that
            // are skipped do not take a position.
            int sep = 0;
            foreach (var x in f)
                if (x.Separator) Invoke(m, "AddSeparator", sep++);
                else if (x.Children != null) FillMenu(Invoke(m, "AddSubMenu", sep++, x.Text), x.Children);
                else if (x.Command != null || x.Act != null) {
                    object it = Invoke(m, "AddMenuItem", sep++, x.Text, GetMacro(x));
                    // Setting the help string is best effort, and a failure leaves the item
                    // without help.
                    if (x.Help.Length > 0) try { it.GetType().InvokeMember("HelpString", BindingFlags.SetProperty, null, it, new object[] { x.Help }); } catch { }
                }
        }
        /// <summary>
        /// Both helpers call members by name on the object's runtime type, so they also work on COM
        /// objects with no compile-time interface.
        /// </summary>
        static object GetProp(object f, string g) => f.GetType().InvokeMember(g, BindingFlags.GetProperty, null, f, null);
        static object Invoke(object f, string g, params object[] args) => f.GetType().InvokeMember(g, BindingFlags.InvokeMethod, null, f, args);
        // кнопка быстрого доступа
        static void WriteQuickAccess(List<MenuNode> f) {
            Autodesk.Windows.ToolBars.QuickAccessToolBarSource qat = Autodesk.Windows.ComponentManager.QuickAccessToolBar;
            if (qat == null) return;
            // ToList takes a snapshot, because items are removed while the loop runs.
            foreach (RibbonItem it in qat.Items.OfType<RibbonItem>().Where(x => x.Id == QatId).ToList())
                try { qat.RemoveStandardItem(it); } catch (System.ArgumentException) { qat.Items.Remove(it); }
            Autodesk.Windows.RibbonMenuButton mb = new Autodesk.Windows.RibbonMenuButton();
            mb.Id = QatId;
            mb.Text = "OBVOVIO";
            mb.ShowText = true;
            mb.ShowImage = false;
            mb.Size = RibbonItemSize.Standard;
            mb.ToolTip = "Меню плагина — откладка, проверки и обращение";
            foreach (MenuNode x in f) {
                RibbonItem it = ToRibbonItem(x);
                if (it != null) mb.Items.Add(it);
            }
            qat.AddStandardItem(mb);
        }
        /// <summary>
        /// Unlike the menu bar, actions here are wrapped in CommandAdapter directly and take no
        /// index. A node that is neither a separator, a submenu, a command nor an action gives
        /// null, and callers drop it.
        /// </summary>
        static RibbonItem ToRibbonItem(MenuNode f) {
            if (f.Separator) return new RibbonSeparator();
            var mi = new RibbonMenuItem();
            mi.Text = f.Text;
            mi.ShowText = true;
            if (f.Help.Length > 0) mi.ToolTip = f.Help;
            // A submenu node returns its menu item even when none of its children could be
            // converted.
            if (f.Children != null) {
                foreach (MenuNode ch in f.Children) {
                    RibbonItem it = ToRibbonItem(ch);
                    if (it != null) mi.Items.Add(it);
                }
                return mi;
            }
            if (f.Command != null) {
                string cmd = f.Command;
                // Sends the command to the active document, activating it and echoing the command.
                // The prefix comes from the string table. When there is no active document,
                // nothing happens.
                mi.CommandHandler = new CommandAdapter(() => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(global::Resources.StringTable.StringAt163() + cmd + " ", true, false, true));
            } else if (f.Act != null) mi.CommandHandler = new CommandAdapter(f.Act);
            else return null;
            return mi;
        }
    }
}
