/*
 * Shows a dockable AutoCAD palette that lists properties of the current pick-first selection and
 * writes edits back to the drawing. RegisterCommands adds two commands and hooks each document, so
 * selection changes and finished commands call Changed. Changed defers the refresh to the next
 * idle tick, and PropertyView then rebuilds its editors from the rows that PropertyHost supplies.
 * An edit is never applied from the UI event itself: it is stored through QueueJob and run by the
 * second command, which refreshes the palette once it finishes. The palette set and a notice
 * callback are kept in AppDomain data, so later lookups reuse that one instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Forms = System.Windows.Forms;
using Obvovio.Core.Support;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using Visibility = System.Windows.Visibility;
using StringTable = global::Resources.StringTable;

namespace Obvovio.Acad;

/// <summary>
/// Paleta vlastností vybraných prvků výkresu.
/// </summary>
public static class PropertyPalette
{
    private const string Slot = "OBVOVIO.PropertyPalette.v1";
    private const string OwnerSlot = "OBVOVIO.PropertyPalette.Owner.v1";
    private const string Toggle = "OBVOVIO_PROPS";
    private const string Apply = "OBVOVIO_PROPSET";

    /// <summary>
    /// The identifier passed to the PaletteSet constructor.
    /// </summary>
    private static readonly Guid PaletteId = new(StringTable.StringAt78());
    /// <summary>
    /// Set once by RegisterCommands; while it is false, ShowOrHide may forward to the command
    /// registered under the shared AppDomain flag.
    /// </summary>
    private static bool _started;

    /// <summary>
    /// Holds at most one pending edit; a second QueueJob before the command runs replaces the
    /// first.
    /// </summary>
    private static Action? _job;

    /// <summary>
    /// True while an Idle handler is attached, so bursts of events collapse into one refresh.
    /// </summary>
    private static bool _pending;

    /// <summary>
    /// Created together with the palette set; it stays null until the palette has been shown once,
    /// and every use is null-conditional.
    /// </summary>
    private static PropertyView? _view;

    /// <summary>
    /// Tracks the documents already subscribed, so a document seen both at startup and on
    /// activation gets only one set of handlers.
    /// </summary>
    private static readonly HashSet<Document> Hooked = [];

    /// <summary>
    /// Runs once per session and does nothing in console mode; the AppDomain flag is set before the
    /// commands are added, so ShowOrHide can find it even if registration then fails.
    /// </summary>
    internal static void RegisterCommands()
    {
        if (_started || FirstRun.IsConsole)
            return;
        _started = true;

        AppDomain.CurrentDomain.SetData(StringTable.StringAt64(), true);
        try
        {
            // The toggle command is modal; the second command runs queued edits and is registered
            // with the Redraw flag.
            Autodesk.AutoCAD.Internal.Utils.AddCommand(
                StringTable.StringAt65(), StringTable.StringAt66(), StringTable.StringAt66(), CommandFlags.Modal,
                ShowOrHide);

            Autodesk.AutoCAD.Internal.Utils.AddCommand(
                StringTable.StringAt65(), StringTable.StringAt67(), StringTable.StringAt67(), CommandFlags.Redraw,
                () => Job());

            // Activating a document hooks it lazily and refreshes the palette for that document's
            // selection.
            Application.DocumentManager.DocumentActivated += (_, e) =>
            {
                Hook(e.Document);
                Changed();
            };

            // Documents already open at registration time are hooked here, because
            // DocumentActivated fires only for later activations.
            foreach (Document document in Application.DocumentManager)
                Hook(document);
        }
        catch (Exception crash)
        {
            ErrorJournal.Report(StringTable.StringAt68(), crash);
        }
    }

    /// <summary>
    /// Null documents and duplicates are ignored through the Add result; the close handler removes
    /// the entry so the set does not keep closed documents.
    /// </summary>
    private static void Hook(Document d)
    {
        if (d == null || !Hooked.Add(d))
            return;
        d.ImpliedSelectionChanged += (_, _) => Changed();
        d.CommandEnded += (_, _) => Changed();
        d.BeginDocumentClose += (_, _) => Hooked.Remove(d);
    }

    /// <summary>
    /// Toggles palette visibility, creating the palette set on first use; a palette that has just
    /// become visible is filled straight away through Changed.
    /// </summary>
    public static void ShowOrHide()
    {
        if (FirstRun.IsConsole)
            return;
        // When this class has not registered its own commands but the shared AppDomain flag is
        // true, the request goes out as a command string to the active document, and no second
        // palette is built here.
        if (!_started)
        {
            object? flag = AppDomain.CurrentDomain.GetData(StringTable.StringAt64());
            if (flag is true)
            {
                Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(StringTable.StringAt69(), true, false, false);
                return;
            }
        }

        try
        {
            Autodesk.AutoCAD.Windows.PaletteSet? paletteSet = CreatePaletteSet();
            if (paletteSet == null)
                return;
            paletteSet.Visible = !paletteSet.Visible;

            if (paletteSet.Visible)
                Changed();
        }
        catch (Exception crash)
        {
            ErrorJournal.Report(StringTable.StringAt70(), crash);
        }
    }

    /// <summary>
    /// The refresh is skipped while one is already queued or while the palette, looked up in
    /// AppDomain data, is missing or hidden.
    /// </summary>
    private static void Changed()
    {
        if (_pending)
            return;
        PaletteSet? paletteSet = AppDomain.CurrentDomain.GetData(StringTable.StringAt71()) as PaletteSet;
        if (paletteSet == null || !paletteSet.Visible)
            return;
        _pending = true;
        // Waiting for Idle runs the refresh outside the event that triggered it, once AutoCAD has
        // finished its current work.
        Application.Idle += OnIdle;
    }

    private static void OnIdle(object? sender, EventArgs e)
    {
        // The handler detaches and clears the flag before refreshing, so a change raised during
        // Refresh can queue the next pass.
        Application.Idle -= OnIdle;
        _pending = false;
        try
        {
            _view?.Refresh(SelectedIds());
        }
        catch (Exception crash)
        {
            ErrorJournal.Report(StringTable.StringAt72(), crash);
        }
    }

    /// <summary>
    /// Returns the pick-first selection of the active document; a missing document or any status
    /// other than OK gives an empty list, which Refresh treats as no selection.
    /// </summary>
    private static List<ObjectId> SelectedIds()
    {
        Document d = Application.DocumentManager.MdiActiveDocument;
        if (d == null)
            return [];
        PromptSelectionResult r = d.Editor.SelectImplied();
        if (r.Status != PromptStatus.OK)
            return [];
        return r.Value.GetObjectIds().ToList();
    }

    /// <summary>
    /// Only the action is stored; sending the command string makes it run later inside a command,
    /// through Job.
    /// </summary>
    internal static void QueueJob(Action job)
    {
        _job = job;
        Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(StringTable.StringAt73(), true, false, false);
    }

    /// <summary>
    /// The action is taken and cleared before it runs, so a failing job is not repeated, and a
    /// QueueJob called during the run is kept for the next command.
    /// </summary>
    private static void Job()
    {
        Action? job = _job;
        _job = null;
        try
        {
            // The job runs inside the drawing-style scope of the active document's database; the
            // scope is disposed even when the job throws.
            using (Drawing.DrawingStyle.Scope(Application.DocumentManager.MdiActiveDocument?.Database))
            {
                job?.Invoke();
            }
        }
        catch (Exception crash)
        {
            ErrorJournal.Report(StringTable.StringAt74(), crash);
            // A failure is written to the error journal and also shown in the palette as a
            // persistent warning notice.
            _view?.ShowNotice(StringTable.StringAt75() + crash.Message, warn: true);
        }
        // Refreshes after success and after failure alike, so the rows reflect whatever the job
        // changed.
        Changed();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static PaletteSet? CreatePaletteSet()
    {
        // Creation is serialized by a lock and checked again in AppDomain data, so concurrent or
        // repeated callers get the same palette set.
        lock (typeof(AppDomain))
        {
            if (AppDomain.CurrentDomain.GetData(StringTable.StringAt71()) is PaletteSet existing)
                return existing;

            var paletteSet = new PaletteSet(StringTable.StringAt76(), PaletteId)
            {
                Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowCloseButton,
                MinimumSize = new System.Drawing.Size(260, 300),
                KeepFocus = false
            };

            _view = new PropertyView();

            // Publishes a callback that lets other code post a notice; it returns false when there
            // is no view or the palette is hidden, and true after dispatching ShowNotice to the
            // view's UI thread.
            AppDomain.CurrentDomain.SetData(StringTable.StringAt55(), new Func<string, bool, bool>((text, warn) =>
            {
                if (_view == null || !paletteSet.Visible)
                    return false;
                _view.Dispatcher.Invoke(() => _view.ShowNotice(text, warn));
                return true;
            }));

            // The WPF view is hosted in a WinForms ElementHost, because the palette set accepts
            // WinForms controls.
            var host = new Forms.Integration.ElementHost { Dock = Forms.DockStyle.Fill, Child = _view };
            paletteSet.Add(StringTable.StringAt77(), host);
            // Focus handlers are wired here, and PaletteFocus is given the call that returns focus
            // to the drawing view.
            SectionPalette.AttachFocusHandlers(paletteSet, _view);

            Obvovio.Ui.PaletteFocus.ToDrawing = Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView;
            Obvovio.Ui.PaletteFocus.Attach(_view);

            // A floating palette narrower than 200 pixels is given a usable size of 340 by 640.
            if (paletteSet.Dock == DockSides.None)
            {
                if (paletteSet.Size.Width < 200)
                    paletteSet.Size = new System.Drawing.Size(340, 640);
            }

            // The instance is stored only after it is fully built, so Changed and later calls
            // never see a half-initialized palette.
            AppDomain.CurrentDomain.SetData(StringTable.StringAt71(), paletteSet);
            return paletteSet;
        }
    }

    /// <summary>
    /// The palette content: a kind selector at the top, scrolling property sections in the middle,
    /// and help and status text at the bottom.
    /// </summary>
    private sealed class PropertyView : UserControl
    {
        private readonly ComboBox _kinds = new()
        {
            Margin = new Thickness(6, 6, 6, 4), MinHeight = 24
        };

        private readonly StackPanel _rows = new();
        private readonly TextBlock _help = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4, 8, 2), FontSize = 11.5 };
        private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 2, 8, 6), FontSize = 11.5 };

        /// <summary>
        /// One entry per kind, in order of first appearance in the selection, each with the ids of
        /// that kind.
        /// </summary>
        private List<(string Kind, List<ObjectId> Ids)> _groups = [];
        /// <summary>
        /// Suppresses the selector's SelectionChanged while Refresh repopulates it, so Rebuild runs
        /// only once per refresh.
        /// </summary>
        private bool _loading;

        /// <summary>
        /// A message from the last job, kept so the Refresh that follows the job can show it again
        /// instead of resetting the status.
        /// </summary>
        private (string Text, bool Warn)? _notice;

        public PropertyView()
        {
            Resources.MergedDictionaries.Add(Obvovio.Ui.UiTheme.Dark);
            SetResourceReference(BackgroundProperty, StringTable.arP());
            SetResourceReference(ForegroundProperty, StringTable.arp());
            UseLayoutRounding = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display); // Ostře
            _help.SetResourceReference(TextBlock.ForegroundProperty, StringTable.arQ());

            var r = new DockPanel();
            DockPanel.SetDock(_kinds, Dock.Top);
            r.Children.Add(_kinds);
            var bottom = new StackPanel();
            bottom.Children.Add(_help);
            bottom.Children.Add(_status);
            DockPanel.SetDock(bottom, Dock.Bottom);
            r.Children.Add(bottom);
            // Added last, the scroll viewer fills the space left between the top selector and the
            // bottom panel.
            r.Children.Add(new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
            Content = r;

            // A user's choice of kind rebuilds the rows for that group only.
            _kinds.SelectionChanged += (_, _) =>
            {
                if (!_loading)
                    Rebuild();
            };
        }

        /// <summary>
        /// Updates the status line only; the next Refresh clears it unless a notice is pending.
        /// </summary>
        public void ShowStatus(string text, bool warn)
        {
            _status.Text = text;
            _status.SetResourceReference(TextBlock.ForegroundProperty, warn ? StringTable.arR() : StringTable.arq());
        }

        public void ShowNotice(string text, bool warn)
        {
            _notice = (text, warn);
            ShowStatus(text, warn);
        }

        /// <summary>
        /// Groups the selected ids by the kind that PropertyHost.Find reports; ids it returns null
        /// for are counted as other and get no editor. For example, three ids of one kind and one
        /// unknown id give a single group with count 3, and other is 1.
        /// </summary>
        public void Refresh(List<ObjectId> ids)
        {
            // The selected kind is read before the items are rebuilt, so the same kind stays
            // selected after the refresh when it is still present.
            string? was = (_kinds.SelectedItem as ComboBoxItem)?.Tag as string;

            _groups = [];
            int other = 0;
            foreach (ObjectId id in ids)
            {
                var part = PropertyHost.Find(id);
                if (part == null)
                {
                    other++;
                    continue;
                }
                int at = _groups.FindIndex(g => g.Kind == part.Value.Item2);
                if (at < 0)
                    _groups.Add((part.Value.Item2, [id]));
                else
                    _groups[at].Ids.Add(id);
            }

            _loading = true;
            _kinds.Items.Clear();
            // Entries with more than one id show the count next to the kind; the Tag keeps the
            // plain kind for matching.
            foreach ((string Kind, List<ObjectId> Ids) g in _groups)
                _kinds.Items.Add(new ComboBoxItem
                {
                    Content = g.Ids.Count == 1 ? g.Kind : $"{g.Kind}{StringTable.CachedString703()}{g.Ids.Count}{StringTable.StringAt364()}",
                    Tag = g.Kind
                });

            // Falls back to the first group when the previous kind is gone; with no groups the
            // selection becomes null.
            _kinds.SelectedItem = _kinds.Items.Cast<ComboBoxItem>()
                                       .FirstOrDefault(i => (string?)i.Tag == was)
                                  ?? _kinds.Items.Cast<ComboBoxItem>().FirstOrDefault();

            _kinds.Visibility = _groups.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            _loading = false;

            _status.Text = StringTable.StringAt23();
            // A pending notice is shown exactly once and then dropped.
            if (_notice is { } notice)
            {
                ShowStatus(notice.Text, notice.Warn);
                _notice = null;
            }

            // With no editable group, the help text tells an empty selection apart from a
            // selection whose items are all unsupported.
            if (_groups.Count == 0)
            {
                _rows.Children.Clear();
                _help.Text = ids.Count == 0
                    ? StringTable.arS()
                    : StringTable.aDL() + ids.Count + StringTable.arr();
                return;
            }

            // The count of unsupported items goes into the help text before Rebuild, which keeps
            // help text that starts with the prefix checked there.
            if (other > 0)
                _help.Text = StringTable.ars() + other + StringTable.arT();
            Rebuild();
        }

        /// <summary>
        /// FirstOrDefault on the tuple list yields a default tuple with null Ids when nothing
        /// matches, so the fallback gives an empty list.
        /// </summary>
        private List<ObjectId> Current => _groups.FirstOrDefault(g => g.Kind == (_kinds.SelectedItem as ComboBoxItem)?.Tag as string).Ids
                                          ?? [];

        /// <summary>
        /// Rebuilds all editors for the selected group from PropertyHost.Common; rows of one kind
        /// become buttons, and all other rows become labelled editors grouped into collapsible
        /// sections.
        /// </summary>
        private void Rebuild()
        {
            _rows.Children.Clear();
            List<ObjectId> ids = Current;
            if (ids.Count == 0)
                return;

            List<Dictionary<string, object?>> rows = PropertyHost.Common(ids);
            // Help text starting with the checked prefix is kept; otherwise it is reset to the
            // hint for several items or cleared for one.
            if (_help.Text.Length == 0 || !_help.Text.StartsWith(StringTable.art(), StringComparison.Ordinal))
                _help.Text = ids.Count > 1 ? StringTable.arU() : StringTable.StringAt23();

            var actions = new WrapPanel { Margin = new Thickness(6, 6, 6, 4) };

            // Rows are split by their section key in order of first appearance; each section
            // becomes a two-column grid with roughly 44 and 56 percent star widths.
            foreach (IGrouping<string, Dictionary<string, object?>> section in rows
                                                                            .Where(r => Text(r, StringTable.qQ()) != StringTable.qT())
                                                                            .GroupBy(r => Text(r, StringTable.StringAt34())))
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56, GridUnitType.Star) });

                foreach (Dictionary<string, object?> r in section)
                {
                    string help = Text(r, StringTable.StringAt233());
                    // Each row is appended as an auto-height grid row; the label goes in column 0
                    // and the editor in column 1.
                    int row = grid.RowDefinitions.Count;
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                    var label = new TextBlock
                    {
                        Text = Text(r, StringTable.StringAt60()),
                        Margin = new Thickness(8, 3, 6, 3),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        VerticalAlignment = VerticalAlignment.Center,
                        ToolTip = help
                    };
                    label.SetResourceReference(TextBlock.ForegroundProperty, StringTable.aru());
                    Grid.SetRow(label, row);
                    grid.Children.Add(label);

                    FrameworkElement control = Editor(r, ids);
                    Grid.SetRow(control, row);
                    Grid.SetColumn(control, 1);
                    grid.Children.Add(control);

                    // Focusing an editor or clicking its label shows that row's help text, when it
                    // has any.
                    control.GotKeyboardFocus += (_, _) =>
                    {
                        if (help.Length > 0)
                            _help.Text = help;
                    };
                    label.MouseLeftButtonDown += (_, _) =>
                    {
                        if (help.Length > 0)
                            _help.Text = help;
                    };
                }

                var expander = new Expander
                {
                    Header = section.Key.Length > 0 ? section.Key : StringTable.StringAt77(),
                    IsExpanded = true,
                    Content = grid,
                    Margin = new Thickness(0, 2, 0, 0),
                    FontWeight = FontWeights.SemiBold
                };
                // The expander header is semibold; the grid resets the inherited weight and
                // foreground so its rows render normally.
                grid.SetValue(System.Windows.Documents.TextElement.FontWeightProperty, FontWeights.Normal);
                expander.SetResourceReference(Control.ForegroundProperty, StringTable.arV());
                grid.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, StringTable.arp());
                _rows.Children.Add(expander);
            }

            // Action rows become buttons only when they carry an Action<ObjectId[]>; other rows of
            // that kind are skipped.
            foreach (Dictionary<string, object?> r in rows.Where(r => Text(r, StringTable.qQ()) == StringTable.qT()))
            {
                if (!r.TryGetValue(StringTable.StringAt39(), out object? a) || a is not Action<ObjectId[]> act)
                    continue;

                var button = new Button
                {
                    Content = Text(r, StringTable.StringAt60()),
                    Margin = new Thickness(0, 0, 6, 6),
                    Padding = new Thickness(10, 2, 10, 2),
                    MinHeight = 24,
                    ToolTip = Text(r, StringTable.StringAt233())
                };
                // The ids are copied when the button is built, so the action runs on the selection
                // shown at that moment.
                ObjectId[] arr = ids.ToArray();
                button.Click += (_, _) =>
                {
                    try
                    {
                        // The action runs right away in the click handler and does not go through
                        // QueueJob; its errors are logged and shown only in the status line.
                        act(arr);
                    }
                    catch (Exception crash)
                    {
                        ErrorJournal.Report(StringTable.avI(), crash);
                        ShowStatus(StringTable.StringAt75() + crash.Message, true);
                    }
                };
                actions.Children.Add(button);
            }

            if (actions.Children.Count > 0)
                _rows.Children.Add(actions);
        }

        /// <summary>
        /// Builds the editor that fits a row: a read-only label, a check box, a choice list, or a
        /// text box, optionally followed by a unit badge.
        /// </summary>
        private FrameworkElement Editor(Dictionary<string, object?> r, List<ObjectId> ids)
        {
            string kind = Text(r, StringTable.qQ());
            string unit = Text(r, StringTable.qq());
            bool varies = r.TryGetValue(StringTable.StringAt62(), out object? v0) && v0 is true;
            bool locked = r.TryGetValue(StringTable.qR(), out object? rl) && rl is true;
            object? current = r.TryGetValue(StringTable.StringAt61(), out object? v1) ? v1 : null;

            // A row is read-only when it is locked, when its kind is the fixed display kind, or
            // when it lacks a setter of type Func<ObjectId, object?, string?>.
            if (locked || kind == StringTable.StringAt262() || !r.TryGetValue(StringTable.qS(), out object? f) || f is not Func<ObjectId, object?, string?> set)
            {
                var fixedLabel = new TextBlock
                {
                    Text = varies ? StringTable.sK() : Text(current) + (unit.Length > 0 && !varies ? StringTable.StringAt46() + unit : StringTable.StringAt23()),
                    Margin = new Thickness(6, 3, 6, 3),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = Text(current)
                };
                fixedLabel.SetResourceReference(TextBlock.ForegroundProperty, varies ? StringTable.arR() : StringTable.arQ());
                if (varies)
                    fixedLabel.FontStyle = FontStyles.Italic;
                return fixedLabel;
            }

            if (kind == StringTable.GetString1082())
            {
                // A three-state box whose value is null represents mixed values; a click writes
                // only when the box ends up definitely checked or unchecked.
                var cb = new CheckBox { IsThreeState = varies, IsChecked = varies ? null : current is true, Margin = new Thickness(6, 3, 6, 3), VerticalAlignment = VerticalAlignment.Center };
                cb.Click += (_, _) =>
                {
                    if (cb.IsChecked != null)
                        Job(ids, set, cb.IsChecked.Value);
                };
                return cb;
            }

            if (kind == StringTable.rq())
            {
                // A missing or mistyped options entry gives an empty list; mixed values show the
                // placeholder as read-only editable text.
                string[] options = r.TryGetValue(StringTable.qr(), out object? o) && o is string[] s ? s : [];
                var box = new ComboBox { ItemsSource = options, Margin = new Thickness(2, 1, 6, 1), MinHeight = 22 };
                if (varies)
                {
                    box.IsEditable = true;
                    box.IsReadOnly = true;
                    box.Text = StringTable.sK();
                }
                else
                    box.SelectedItem = options.FirstOrDefault(a => a == current?.ToString());

                // Setting SelectedItem before the box is loaded raises SelectionChanged; the ready
                // flag keeps that initial event from writing the value back.
                bool ready = false;
                box.Loaded += (_, _) => { ready = true; };
                box.SelectionChanged += (_, _) =>
                {
                    if (ready && box.SelectedItem is string s0)
                        Job(ids, set, s0);
                };
                return box;
            }

            // Text boxes for mixed values start empty and carry the placeholder in Tag, with an
            // explanatory tooltip.
            string start = varies ? StringTable.StringAt23() : Text(current);
            var text = new TextBox { Text = start, Margin = new Thickness(2, 1, 6, 1), MinHeight = 22, VerticalContentAlignment = VerticalAlignment.Center };
            if (varies)
            {
                text.Tag = StringTable.sK();
                text.ToolTip = StringTable.arv();
            }

            // Writes only when the text differs from the last committed text; start is updated
            // before the job is queued, so the focus loss that follows Enter does not queue the
            // same value twice.
            void Commit()
            {
                if (text.Text == start)
                    return;

                object value = text.Text;
                // Numeric rows have '.' replaced by ',' before parsing with the Ru culture; text
                // that still fails to parse is rejected with a warning and the box reverts.
                if (kind == StringTable.Rj())
                {
                    if (!double.TryParse(text.Text.Replace('.', ','), NumberStyles.Float, Ru, out double udělant))
                    {
                        ShowStatus(StringTable.avi() + text.Text, warn: true);
                        text.Text = start;
                        return;
                    }
                    value = udělant;
                }

                start = text.Text;
                Job(ids, set, value);
            }

            // Enter commits, Escape reverts to the last committed text, and losing keyboard focus
            // also commits.
            text.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    Commit();
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    text.Text = start;
                    e.Handled = true;
                }
            };
            text.LostKeyboardFocus += (_, _) => Commit();

            // A unit is docked to the right of the text box so that the box takes the remaining
            // width.
            if (unit.Length == 0)
                return text;
            var row = new DockPanel();
            var badge = new TextBlock { Text = unit, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            badge.SetResourceReference(TextBlock.ForegroundProperty, StringTable.arQ());
            DockPanel.SetDock(badge, Dock.Right);
            row.Children.Add(badge);
            row.Children.Add(text);
            return row;
        }

        /// <summary>
        /// Queues a write of one value to every id in the group and reports the result through a
        /// notice, which survives the refresh that Job triggers afterwards.
        /// </summary>
        private void Job(List<ObjectId> ids, Func<ObjectId, object?, string?> set, object? value)
        {
            ObjectId[] arr = ids.ToArray();
            QueueJob(() =>
            {
                var fails = new List<string>();
                foreach (ObjectId id in arr)
                {
                    // Each id goes through PropertyHost.Current, which the code treats as a remap
                    // of replaced objects; any non-empty return is a failure message for that id.
                    string? why = set(PropertyHost.Current(id), value);
                    if (!string.IsNullOrEmpty(why))
                        fails.Add(why);
                }

                // The ids are mapped again after the writes, and null or erased results are
                // dropped; if the list differs from the original, the pick-first selection is
                // replaced so it follows the new objects.
                ObjectId[] selAfter = arr.Select(PropertyHost.Current).Where(a => !a.IsNull && !a.IsErased).ToArray();
                PropertyHost.ForgetReplaced();
                if (!selAfter.SequenceEqual(arr))
                {
                    try
                    {
                        // Failure to set the selection is ignored, so the notice below is still
                        // shown.
                        Application.DocumentManager.MdiActiveDocument?.Editor.SetImpliedSelection(selAfter);
                    }
                    catch
                    {
                    }
                }
                // Repeated failure messages are shown once each; when everything succeeds, the
                // message includes the item count for more than one item.
                ShowNotice(fails.Count > 0 ? string.Join(StringTable.StringAt46(), fails.Distinct())
                        : arr.Length > 1 ? StringTable.avj() + arr.Length + StringTable.StringAt196() : StringTable.avJ(),
                    warn: fails.Count > 0);
            });
        }

        private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo(StringTable.StringAt333());

        /// <summary>
        /// A missing key or a null value gives the fallback string, so callers never receive null.
        /// </summary>
        private static string Text(Dictionary<string, object?> r, string key) =>
            r.TryGetValue(key, out object? v) ? v?.ToString() ?? StringTable.StringAt23() : StringTable.StringAt23();

        /// <summary>
        /// Doubles and floats are formatted with a fixed format in the Ru culture, booleans map to
        /// two fixed texts, and anything else uses ToString with the same null fallback.
        /// </summary>
        private static string Text(object? v) => v switch
        {
            double d => d.ToString(StringTable.CachedString509(), Ru),
            float f => f.ToString(StringTable.CachedString509(), Ru),
            bool b => b ? StringTable.CachedString513() : StringTable.CachedString515(),
            _ => v?.ToString() ?? StringTable.StringAt23()
        };
    }
}
