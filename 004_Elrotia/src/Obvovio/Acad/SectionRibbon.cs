/*
 * Runs a ribbon button that switches the current section, and keeps the section ribbon tabs in
 * step with Sections: which tabs show, which tab is active, and whether button images are dimmed
 * for locked sections. Start wires everything once per AppDomain: it subscribes to Sections
 * changes and to document activation, document creation and command-end events, and adds a
 * one-shot Idle handler. Each drawing is re-primed through PrimeDocument, which merges the
 * drawing's claims with its remembered picks (Added) and its last choice (Chosen) through
 * Sections.Arrange. Sync sets tab visibility and the active tab, then LockedGlyph dims or restores
 * images. Per-drawing state and the image cache sit in AppDomain data under a lock on
 * typeof(AppDomain), so every loaded copy shares them. The user reaches Choose and Pick through
 * ChooseCommand.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Resources;
using Obvovio.Core.Support;
using Obvovio.Ui;
using Obvovio.Ui.Controls;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using DocApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Obvovio.Acad
{
    /// <summary>One ribbon button — the section switcher.</summary>
    /// <remarks>
    ///   Titles come from <see cref="Sections.Title"/>; the tabs named
    ///   by <see cref="Sections.RibbonTabs"/> follow the choice.
    /// </remarks>
    public static partial class SectionRibbon
    {
        /// <summary>
        /// Per-copy flag. A second loaded copy of the assembly has its own, so the AppDomain slot
        /// checked below guards the shared wiring.
        /// </summary>
        static bool _started;

        /// <summary>
        /// Marker placed in the AppDomain slot; only its presence is ever checked.
        /// </summary>
        static readonly object Token = new();

        /// <summary>
        ///   Idempotent. Subscribes once, even when the assembly is loaded a
        ///   second time.
        /// </summary>
        public static void Start()
        {
            if (_started || FirstRun.IsConsole)
            {
                return;
            }

            _started = true;
            // Subscribed before the AppDomain check, so each loaded copy keeps the captions of its
            // own buttons current even when another copy did the rest of the wiring.
            Sections.Subscribe(SetCaption);
            lock (typeof(AppDomain))
            {
                if (AppDomain.CurrentDomain.GetData(StringTable.StringAt84()) is not null)
                {
                    return;
                }

                AppDomain.CurrentDomain.SetData(StringTable.StringAt84(), Token);
            }

            // Section changes re-sync the ribbon and are then recorded as the active drawing's
            // choice.
            Sections.Subscribe(_ => Apply());
            Sections.Subscribe(Prime);
            ObvovioPanel.RegisterPalettePages();
            ObvovioRibbon.Initialize();
            ObjectActions.Start();
            ObvovioMenu.Start();
            PropertyPalette.RegisterCommands();
            var ui = Dispatcher.CurrentDispatcher;
            // Lock changes are marshalled onto the dispatcher captured here before Apply runs.
            Sections.SubscribeLocks(() => ui.BeginInvoke(Apply));
            var dm = DocApp.DocumentManager;
            dm.DocumentActivated += delegate (object _, DocumentCollectionEventArgs e)
            {
                PrimeDocument(e.Document, StringTable.ActivatedCommand());
            };
            // Drawings already open get the command hook now, and drawings opened later get it
            // through DocumentCreated.
            foreach (Document existing in dm)
            {
                existing.CommandEnded += OnCommandEnded;
            }

            dm.DocumentCreated += delegate (object _, DocumentCollectionEventArgs e)
            {
                if (e.Document is not null)
                {
                    e.Document.CommandEnded += OnCommandEnded;
                }
            };
            DocApp.Idle += OnIdle; // once
        }

        /// <summary>
        /// Unsubscribes on its first run, so the active drawing is primed and the ribbon synced
        /// exactly once on the first idle.
        /// </summary>
        static void OnIdle(object? sender, EventArgs e)
        {
            DocApp.Idle -= OnIdle;
            PrimeDocument(DocApp.DocumentManager.MdiActiveDocument, StringTable.StringAt85());
            Apply();
        }

        /// <summary>The sections each open drawing has picked.</summary>
        static Dictionary<string, List<string>> Added =>
            Per<List<string>>(StringTable.StringAt86());

        /// <summary>The section this drawing asked for last.</summary>
        static Dictionary<string, string> Chosen =>
            Per<string>(StringTable.StringAt87());

        /// <summary>
        /// Returns the dictionary stored under slot inside one shared AppDomain map. A missing or
        /// wrong-typed map or entry is replaced by an empty one. Callers lock again around the
        /// result, which Monitor allows because the lock is re-entrant.
        /// </summary>
        static Dictionary<string, T> Per<T>(string slot)
        {
            lock (typeof(AppDomain))
            {
                if (AppDomain.CurrentDomain.GetData(StringTable.StringAt88()) is not Dictionary<string, object> all)
                {
                    AppDomain.CurrentDomain.SetData(StringTable.StringAt88(), all = []);
                }

                if (!all.TryGetValue(slot, out var one) || one is not Dictionary<string, T> entry)
                {
                    all[slot] = entry = [];
                }

                return entry;
            }
        }

        /// <summary>
        /// Records a section change as the active drawing's choice. No drawing or an empty name is
        /// ignored, and failures are swallowed.
        /// </summary>
        static void Prime(string name)
        {
            try
            {
                var doc = DocApp.DocumentManager.MdiActiveDocument;
                if (doc is null || string.IsNullOrEmpty(name))
                {
                    return;
                }

                lock (typeof(AppDomain))
                {
                    Chosen[doc.Name] = name;
                }
            }
            catch
            {
                // Benign.
            }
        }

        static void OnCommandEnded(object sender, CommandEventArgs e)
        {
            // Only commands in the active drawing re-prime the ribbon.
            if (sender is not Document doc || doc != DocApp.DocumentManager.MdiActiveDocument)
            {
                return;
            }

            PrimeDocument(doc, StringTable.StringAt89() + e.GlobalCommandName, flipWhenUnset: true);
        }

        static void PrimeDocument(Document? doc, string command, bool flipWhenUnset = false)
        {
            try
            {
                // With no drawing, the string table's fallback name keys the per-drawing state.
                var name = doc?.Name ?? StringTable.StringAt23();
                var claims = Sections.Claims(doc?.Database);
                List<string>? added;
                string chosen;
                lock (typeof(AppDomain))
                {
                    Added.TryGetValue(name, out added);
                    Chosen.TryGetValue(name, out chosen!);
                }

                // When called after a command, a drawing with no recorded choice passes the
                // current section instead of nothing.
                if (flipWhenUnset && string.IsNullOrEmpty(chosen))
                {
                    chosen = Sections.Current;
                }

                Sections.Arrange(claims, added, chosen, out var ids, out var active);
                // After a command the result is logged only if Show reports a change. Activation
                // and idle priming always log.
                if (Sections.Show(ids, active) || !flipWhenUnset)
                {
                    Sections.Log(name, claims, ids, active, command);
                }
            }
            catch (Exception ex)
            {
                ErrorJournal.Report(StringTable.StringAt90(), ex);
            }
        }

        public static void Apply()
        {
            if (FirstRun.IsConsole)
            {
                return;
            }

            try
            {
                Sync(false);
            }
            catch (Exception ex)
            {
                ErrorJournal.Report(StringTable.StringAt91(), ex);
            }
        }

        /// <summary>
        /// activate asks Sync to move the ribbon onto the section's tab unless one of this
        /// plug-in's visible tabs is already active.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Sync(bool activate)
        {
            var ribbon = Autodesk.Windows.ComponentManager.Ribbon;
            if (ribbon is null)
            {
                return;
            }

            var visible = Sections.Visible;
            var current = Sections.Current;

            // UpdateTabs may return a tab to activate. If it returns null, the first shown tab of
            // the current section is used instead.
            var own = ObvovioRibbon.UpdateTabs(ribbon);
            foreach (var id in Sections.Ids)
            {
                foreach (var name in Sections.RibbonTabs(id))
                {
                    var tab = ribbon.FindTab(name);
                    if (tab is null)
                    {
                        continue;
                    }

                    // An empty visible set shows every non-migrated section. For example, with
                    // visible = {A}, tabs of A show and tabs of B are hidden.
                    var show = !ObvovioRibbon.Migrated(id)
                        && (visible.Count == 0 || visible.Contains(id));
                    if (tab.IsVisible != show)
                    {
                        tab.IsVisible = show;
                    }

                    if (show && id == current && own is null)
                    {
                        own = tab;
                    }
                }
            }

            // keep is true when the active tab and own are both this plug-in's tabs and the active
            // tab is visible. In that case even Pick's activate leaves the active tab alone.
            var keep = ObvovioRibbon.IsObvovioTab(ribbon.ActiveTab)
                && ribbon.ActiveTab.IsVisible
                && ObvovioRibbon.IsObvovioTab(own);
            // Without keep, own is activated when asked to, or when no tab or only a hidden tab is
            // active.
            if (own is not null && !keep && (activate || ribbon.ActiveTab is null || !ribbon.ActiveTab.IsVisible))
            {
                ribbon.ActiveTab = own;
            }

            LockedGlyph(ribbon);
        }

        /// <remarks>
        ///   The small glyphs dim too, with each button's original images
        ///   parked beside it and put back the moment the lock lifts. Lock
        ///   state is per section (<see cref="Sections.Locked"/>).
        /// </remarks>
        static System.Runtime.CompilerServices.ConditionalWeakTable<object, object?[]> Originals
        {
            // Weak-keyed, so an entry disappears with its button. Each value holds the button's
            // small and large images in that order.
            get
            {
                lock (typeof(AppDomain))
                {
                    if (AppDomain.CurrentDomain.GetData(StringTable.StringAt92()) is System.Runtime.CompilerServices.ConditionalWeakTable<object, object?[]> table)
                    {
                        return table;
                    }

                    table = new System.Runtime.CompilerServices.ConditionalWeakTable<object, object?[]>();
                    AppDomain.CurrentDomain.SetData(StringTable.StringAt92(), table);
                    return table;
                }
            }
        }

        static void LockedGlyph(Autodesk.Windows.RibbonControl ribbon)
        {
            foreach (var id in Sections.Ids)
            {
                var locked = Sections.Locked(id);
                foreach (var name in Sections.RibbonTabs(id))
                {
                    var tab = ribbon.FindTab(name);
                    if (tab is null)
                    {
                        continue;
                    }
                    foreach (var panel in tab.Panels)
                    {
                        var source = panel?.Source;
                        // Panels whose id or title match these string-table entries are never
                        // dimmed.
                        if (source is null || source.Id == StringTable.StringAt93() || source.Title == StringTable.StringAt43())
                        {
                            continue;
                        }
                        Dim(source.Items, locked);
                    }
                }
            }

            // Each built panel serves several sections. It follows the current section's lock if
            // that section is in its list, and otherwise the first listed one. Example: names [X,
            // Y] follow Y while Y is current and X while Z is current.
            var watch = Sections.Current;
            foreach (var (panel, names) in ObvovioRibbon.BuiltPanels())
            {
                var source = panel?.Source;
                if (source is not null)
                {
                    Dim(source.Items, Sections.Locked(Array.Exists(names, n => n == watch) ? watch : names[0]));
                }
            }
        }

        /// <summary>
        /// Recurses into list buttons and row panels and skips every other item type.
        /// </summary>
        static void Dim(System.Collections.IEnumerable? items, bool locked)
        {
            if (items is null)
            {
                return;
            }

            foreach (var item in items)
            {
                switch (item)
                {
                    case Autodesk.Windows.RibbonButton b:
                        DimButton(b, locked);
                        if (b is Autodesk.Windows.RibbonListButton lb)
                        {
                            Dim(lb.Items, locked);
                        }

                        break;
                    case Autodesk.Windows.RibbonRowPanel row:
                        Dim(row.Items, locked);
                        break;
                }
            }
        }

        static void DimButton(Autodesk.Windows.RibbonButton b, bool locked)
        {
            try
            {
                var originals = Originals;
                lock (originals)
                {
                    // Dims only a button with no stored images and restores only one that has
                    // them, so repeated calls never dim twice or restore twice.
                    var have = originals.TryGetValue(b, out var kept);
                    if (locked && !have)
                    {
                        originals.Add(b, [b.Image, b.LargeImage]);
                        // When LockedIcon.Make returns null, the original image stays in place.
                        b.Image = LockedIcon.Make(b.Image, 16) ?? b.Image;
                        b.LargeImage = LockedIcon.Make(b.LargeImage, 32) ?? b.LargeImage;
                    }
                    else if (!locked && have && kept is { Length: 2 })
                    {
                        b.Image = kept[0] as System.Windows.Media.ImageSource;
                        b.LargeImage = kept[1] as System.Windows.Media.ImageSource;
                        originals.Remove(b);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorJournal.Report(StringTable.StringAt94(), ex);
            }
        }

        /// <summary>
        /// Every button made by Button() is kept here so SetCaption can retitle it. Buttons are
        /// never removed.
        /// </summary>
        static readonly List<Autodesk.Windows.RibbonButton> MyButtons = [];

        /// <summary>The switcher's picture, icons/sections_32x32.png beside the plug-in.</summary>
        static System.Windows.Media.ImageSource Glyph(int size) => ObvovioPanel.IconFor("icons/sections_32x32.png", size);

        /// <summary>One fresh button. Its text follows the switcher.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Autodesk.Windows.RibbonButton Button()
        {
            // Each call makes a new button that shares the single ChooseCommand and starts
            // captioned for the current section.
            var button = new Autodesk.Windows.RibbonButton
            {
                Text = Caption(Sections.Current),
                ShowText = true,
                ShowImage = true,
                Size = Autodesk.Windows.RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                Image = Glyph(16),
                LargeImage = Glyph(32),
                CommandHandler = ChooseCommand.Instance,
                ToolTip = new Autodesk.Windows.RibbonToolTip
                {
                    Title = StringTable.StringAt95(),
                    Content = StringTable.StringAt96(),
                },
            };
            lock (MyButtons)
            {
                MyButtons.Add(button);
            }

            return button;
        }

        /// <summary>
        /// An empty id gets the tooltip title. Any other id gets a prefix plus its short label.
        /// </summary>
        static string Caption(string id)
            => id.Length == 0 ? StringTable.StringAt95() : StringTable.StringAt97() + ShortLabel(id);

        /// <summary>
        ///   Short ribbon labels for the sections whose titles are too long
        ///   for the bar.
        /// </summary>
        static string ShortLabel(string id)
        {
            // Four ids from the string table get fixed short labels, and any other id falls back
            // to its full title.
            if (id == StringTable.StringAt98())
            {
                return StringTable.StringAt102();
            }

            if (id == StringTable.StringAt99())
            {
                return StringTable.StringAt103();
            }

            if (id == StringTable.StringAt100())
            {
                return StringTable.StringAt104();
            }

            if (id == StringTable.StringAt101())
            {
                return StringTable.StringAt105();
            }

            return Sections.Title(id);
        }

        static void SetCaption(string id)
        {
            try
            {
                lock (MyButtons)
                {
                    foreach (var b in MyButtons)
                    {
                        b.Text = Caption(id);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorJournal.Report(StringTable.StringAt106(), ex);
            }
        }

        /// <summary>Asks which section to make current.</summary>
        public static void Choose()
        {
            // Each label is the description plus a current or visible mark, and a lock mark for
            // locked sections.
            var ids = Sections.Ids;
            if (ids.Count == 0)
            {
                return;
            }

            var current = Sections.Current;
            var viewed = Sections.Visible;
            var labels = ids.Select(id => Sections.Description(id)
                + (id == current ? StringTable.CurrentMark() : viewed.Contains(id) ? StringTable.VisibleMark() : StringTable.StringAt23())
                + (Sections.Locked(id) ? StringTable.StringAt126() : StringTable.StringAt23())).ToArray();
            var picked = Ask.Choice(StringTable.StringAt107(), StringTable.StringAt108(), labels);
            // A cancelled or out-of-range answer leaves everything unchanged.
            if (picked is not { } i || i < 0 || i >= ids.Count)
            {
                return;
            }

            Pick(ids[i]);
        }

        /// <summary>Makes a section current, inside the drawing that asked.</summary>
        /// <remarks>
        ///   The pick is remembered for the active drawing and applied. A pick
        ///   only ever ADDS a tab — what came with the drawing stays.
        /// </remarks>
        public static void Pick(string id)
        {
            // Unknown ids are ignored. Otherwise the id is added once to this drawing's picks and
            // becomes its choice, before the switch is logged and synced.
            if (!Sections.Ids.Contains(id))
            {
                return;
            }

            var doc = DocApp.DocumentManager.MdiActiveDocument;
            var name = doc?.Name ?? StringTable.StringAt23();
            lock (typeof(AppDomain))
            {
                if (!Added.TryGetValue(name, out var mine))
                {
                    Added[name] = mine = [];
                }

                if (!mine.Contains(id))
                {
                    mine.Add(id);
                }

                Chosen[name] = id;
            }
            Sections.Switch(id);
            Sections.Log(name, Sections.Claims(doc?.Database), Sections.Visible, id, StringTable.StringAt109());
            try
            {
                // Sync errors are reported here because Pick, unlike Apply, calls Sync directly.
                Sync(activate: true); // a picked section takes the ribbon with it
            }
            catch (Exception ex)
            {
                ErrorJournal.Report(StringTable.StringAt91(), ex);
            }
        }

        /// <summary>
        /// The command behind every switcher button. It is always executable, so CanExecuteChanged
        /// has empty accessors.
        /// </summary>
        sealed class ChooseCommand : System.Windows.Input.ICommand
        {
            public static readonly ChooseCommand Instance = new();

            public event EventHandler? CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object? parameter) => true;

            public void Execute(object? parameter)
            {
                try
                {
                    Choose();
                }
                catch (Exception ex)
                {
                    ErrorJournal.Report(StringTable.ChooseCommandError(), ex);
                }
            }
        }
    }
}
