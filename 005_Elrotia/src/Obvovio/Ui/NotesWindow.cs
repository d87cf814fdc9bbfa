/*
 * Shows catalog note phrases as an editable, checkable list, merged with a previously saved
 * selection and the project facts, next to a live preview of how the checked phrases will appear
 * on the sheet. A change to any row calls UpdatePreview, which rebuilds a NoteSelection through
 * Selection() and passes it to Notes.Compose or Notes.SheetCompose. With no sheet kind the window
 * works on general notes, grouped by catalog topic, and also lists reference documents. With a
 * sheet kind it works on that sheet's notes under a single topic. Both confirming buttons set
 * ToSheet and then DialogResult to true, after which the caller can read Selection().
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

using Obvovio.Core.Sheets;

namespace Obvovio.Ui;

/// <summary>
/// Окно выбора фраз общих указаний. Слева — фразы, сгруппированные по темам:
/// пометить «По проекту» (предложены по данным), отметить нужные, текст фразы исправляется на месте.
/// Справа — как это встанет на лист, с живой подставкой значений. Свои фразы добавляются внизу левой
/// части в выбранную тему. «На лист» запоминает выбор в чертеже и ставит текст; «Сохранить без листа»
/// только запоминает.
/// </summary>
public sealed class NotesWindow : Window
{
    private readonly NoteCatalog _catalog;
    private readonly NoteFacts _facts;
    /// <summary>
    /// Phrase set the rows are built from; Selection() compares each edited row against it to
    /// decide whether a custom text must be stored.
    /// </summary>
    private readonly List<NotePhrase> _library;
    /// <summary>
    /// Null means general-notes mode; otherwise the sheet kind, which switches the layout, the
    /// topic list and how the preview is composed.
    /// </summary>
    private readonly string? _kind;
    private readonly TextBox _preview = new()
    {
        IsReadOnly = true,
        TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        FontSize = 12.5,
        Padding = new Thickness(8),
        VerticalContentAlignment = VerticalAlignment.Top,
    };
    /// <summary>
    /// Reference-document line under the preview; it is added to the layout only in general mode.
    /// </summary>
    private readonly TextBlock _refs = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), FontSize = 12 };
    /// <summary>
    /// Target topic for a new custom phrase; in sheet mode it holds only the sheet kind and is
    /// never shown.
    /// </summary>
    private readonly ComboBox _topic = new() { Width = 170, Margin = new Thickness(0, 0, 6, 0) };
    private readonly TextBox _new = new() { MinWidth = 260, Height = 24 };

    public ObservableCollection<NoteRow> Rows { get; } = new();

    /// <summary>
    /// Meaningful only after DialogResult is true: true for "На лист", false for "Сохранить без
    /// листа"; Escape and Cancel leave it false.
    /// </summary>
    public bool ToSheet { get; private set; }

    public NotesWindow(NoteCatalog catalog, NoteSelection selection, NoteFacts facts, string? sheetKind = null)
    {
        UiTheme.Apply(this);
        _catalog = catalog;
        _facts = facts;
        _kind = sheetKind;
        // In sheet mode only the phrases that Notes.SheetPhrases returns for that kind are
        // offered.
        _library = sheetKind is null ? catalog.Phrases : Notes.SheetPhrases(catalog, sheetKind);
        Title = (sheetKind is null ? "Общие указания" : $"Примечания — {sheetKind.ToLowerInvariant()}") + $" ({catalog.Section})";
        Width = 1180;
        Height = 720;
        MinWidth = 900;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        _preview.Background = UiTheme.Brush("B.Surface");

        // The filter below runs only in general mode and never hides a phrase that is already
        // chosen; When is split on '&' and each part starting with "!" is checked alone, so "x &
        // !y" is skipped if Notes.Holds rejects "!y", whatever "x" gives.
        foreach (var phrase in _library)
        {
            // не предлагаем фразу с «!»-условием, если оно не выполняется
            if (sheetKind is null
                && !selection.Chosen.ContainsKey(phrase.Id)
                && phrase.When.Split('&').Any(p => p.Trim().StartsWith("!", StringComparison.Ordinal) && !Notes.Holds(p, facts)))
            {
                continue;
            }
            // A saved non-null override replaces the catalog text, and a null entry in Chosen
            // keeps the catalog text; On is set for every key present in Chosen; a non-empty Note
            // later decides whether an unchecked row counts as declined.
            var row = new NoteRow
            {
                Id = phrase.Id,
                Topic = phrase.Topic,
                Text = selection.Chosen.TryGetValue(phrase.Id, out var s) && s is not null ? s : phrase.Text,
                On = selection.Chosen.ContainsKey(phrase.Id),
                Note = Notes.Holds(phrase.When, facts) ? "по проекту" : "",
                Facts = facts,
            };
            Rows.Add(row);
        }
        // Saved custom phrases carry no id, so each one gets a fresh GUID on every opening and
        // always starts checked.
        foreach (var c in selection.Custom)
        {
            Rows.Add(new NoteRow { Id = Guid.NewGuid().ToString("N"), Topic = c.Topic, Text = c.Text, On = true, Note = "своя", Custom = true, Facts = facts });
        }

        // Subscribed only after all rows exist; rows added later subscribe in the add handler
        // instead.
        foreach (var r in Rows)
        {
            r.PropertyChanged += (_, _) => UpdatePreview();
        }

        // подсказка фигурной подстановки — ключи каталога
        var subs = catalog.Subs.Count > 0 ? string.Join(", ", catalog.Subs.Keys.Take(10).Select(k => "{" + k + "}")) : "";

        var root = new DockPanel { Margin = new Thickness(14) };
        var hint = new TextBlock
        {
            Text =
                (sheetKind is null
                    ? "Отмеченные фразы попадут на лист общих данных по темам, нумерованным списком. "
                    : "Отмеченные фразы встанут на лист текстом «Примечания:» нумерованным списком. ")
                + (subs.Length > 0 ? $"Подстановки в фигурных скобках — {subs} — заполняются по данным раздела и обновляются при повторном выводе. " : "")
                + "«По проекту» — фраза предложена по данным раздела. Текст фразы правится на месте; свою фразу добавьте внизу.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };
        DockPanel.SetDock(hint, Dock.Top);
        root.Children.Add(hint);

        // нижняя полоса — добавить свою фразу, на лист / без листа
        var bottom = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(bottom, Dock.Bottom);
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        // In sheet mode the combo receives only the sheet kind, so new phrases go under that
        // single topic.
        foreach (var t in sheetKind is null ? catalog.Topics : [sheetKind])
        {
            _topic.Items.Add(t);
        }

        _topic.SelectedIndex = 0;
        if (sheetKind is null)
        {
            left.Children.Add(_topic);
        }
        left.Children.Add(_new);
        var add = Btn("Добавить свою фразу", false, sheetKind is null
            ? "Фраза добавится в выбранную тему; подстановки в фигурных скобках работают и в своих фразах"
            : "Фраза добавится в конец списка; подстановки в фигурных скобках работают и в своих фразах");
        add.Click += (_, _) =>
        {
            // Blank or whitespace input adds nothing.
            if (string.IsNullOrWhiteSpace(_new.Text))
            {
                return;
            }

            var row = new NoteRow
            {
                Id = Guid.NewGuid().ToString("N"),
                Topic = _topic.SelectedItem as string ?? catalog.Topics.FirstOrDefault() ?? "",
                Text = _new.Text.Trim(),
                On = true,
                Note = "своя",
                Custom = true,
                Facts = facts,
            };
            row.PropertyChanged += (_, _) => UpdatePreview();
            Rows.Add(row);
            _new.Text = "";
            // Adding a row raises no row PropertyChanged event, so the preview has to be refreshed
            // explicitly.
            UpdatePreview();
        };
        left.Children.Add(add);
        DockPanel.SetDock(left, Dock.Left);
        bottom.Children.Add(left);

        var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var onSheet = Btn("На лист", true, sheetKind is null
            ? "Запомнить выбор в чертеже и поставить (обновить) текст общих указаний"
            : "Запомнить выбор в чертеже и поставить (обновить) текст примечаний");
        onSheet.Click += (_, _) =>
        {
            // ToSheet must be set before DialogResult, because assigning DialogResult closes the
            // modal window.
            ToSheet = true;
            DialogResult = true;
        };
        var save = Btn("Сохранить без листа", false, "Только запомнить выбор в чертеже");
        save.Click += (_, _) =>
        {
            ToSheet = false;
            DialogResult = true;
        };
        var cancel = new Button
        {
            Content = "Отмена",
            Padding = new Thickness(12, 5, 12, 5),
            MinWidth = 80,
            IsCancel = true,
            Margin = new Thickness(8, 0, 0, 0),
        };
        // Cancel closes through IsCancel with DialogResult false; it only borrows the secondary
        // style when one is found.
        if (TryFindResource("BtnSecondary") is Style secondary)
        {
            cancel.Style = secondary;
        }

        right.Children.Add(onSheet);
        right.Children.Add(save);
        right.Children.Add(cancel);
        bottom.Children.Add(right);
        root.Children.Add(bottom);

        var split = new Grid();
        // The list and the preview share the width 1.35 : 1, with a fixed 12-pixel gap in the
        // middle column.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.35, GridUnitType.Star) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var dg = new DataGrid
        {
            ItemsSource = Rows,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            RowHeaderWidth = 0,
            Background = UiTheme.Brush("B.Surface"),
            HorizontalGridLinesBrush = UiTheme.Brush("B.Border"),
        };
        // Grouping is set on the default view of Rows, which is the view the DataGrid displays; it
        // is applied only in general mode, where rows have differing topics.
        var view = CollectionViewSource.GetDefaultView(Rows);
        if (sheetKind is null)
        {
            view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(NoteRow.Topic)));
            dg.GroupStyle.Add(new GroupStyle { HeaderTemplate = GroupHeader() });
        }

        // On pushes each click to the row at once, so the preview follows every checkbox; Text
        // updates only on LostFocus, so the preview changes when a cell edit is committed.
        dg.Columns.Add(new DataGridCheckBoxColumn { Header = "", Binding = new Binding(nameof(NoteRow.On)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 34 });
        var textCol = new DataGridTextColumn
        {
            Header = "Фраза (правится; {…} — подстановка по данным раздела)",
            Binding = new Binding(nameof(NoteRow.Text)) { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            ElementStyle = new Style(typeof(TextBlock))
            {
                Setters = { new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap) },
            },
            EditingElementStyle = new Style(typeof(TextBox), TryFindResource(typeof(TextBox)) as Style)
            {
                Setters =
                {
                    new Setter(TextBox.TextWrappingProperty, TextWrapping.Wrap),
                    new Setter(TextBox.AcceptsReturnProperty, false),
                },
            },
        };
        dg.Columns.Add(textCol);
        dg.Columns.Add(new DataGridTextColumn { Header = "", Binding = new Binding(nameof(NoteRow.Note)), IsReadOnly = true, Width = 84 });

        // пробел переключает «На листе» у всех выбранных строк; у них — единое значение
        dg.PreviewKeyDown += (_, e) =>
        {
            // Space is left alone while a text cell editor has focus, so spaces can still be typed
            // into a phrase.
            if (e.Key != Key.Space || dg.SelectedItems.Count == 0 || (dg.CurrentCell.Column is DataGridTextColumn && dg.IsKeyboardFocusWithin && Keyboard.FocusedElement is TextBox))
            {
                return;
            }

            // If every selected row is on, all of them are turned off; otherwise all are turned
            // on, so two on and one off become three on.
            var on = !dg.SelectedItems.Cast<NoteRow>().All(r => r.On);
            foreach (NoteRow r in dg.SelectedItems)
            {
                r.On = on;
            }

            // Marking the key handled stops the grid from processing this Space any further.
            e.Handled = true;
        };

        Grid.SetColumn(dg, 0);
        split.Children.Add(dg);

        var previewPanel = new DockPanel();
        var previewLabel = new TextBlock
        {
            Text = "Как будет на листе",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4),
        };
        DockPanel.SetDock(previewLabel, Dock.Top);
        previewPanel.Children.Add(previewLabel);
        // The references line is docked at the bottom before the preview is added, so it keeps its
        // own height.
        if (sheetKind is null)
        {
            DockPanel.SetDock(_refs, Dock.Bottom);
            previewPanel.Children.Add(_refs);
        }

        // Added last so that DockPanel's default LastChildFill gives the preview all the remaining
        // space.
        previewPanel.Children.Add(_preview);
        Grid.SetColumn(previewPanel, 2);
        split.Children.Add(previewPanel);

        root.Children.Add(split);
        Content = root;
        // Escape closes with DialogResult false, which leaves ToSheet false.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
            }
        };
        // Initial preview, built from the rows as loaded.
        UpdatePreview();
    }

    /// <summary>
    /// Group header template; "Name" is the group's key, which here is the Topic value.
    /// </summary>
    private static DataTemplate GroupHeader()
    {
        var tb = new FrameworkElementFactory(typeof(TextBlock));
        tb.SetBinding(TextBlock.TextProperty, new Binding("Name"));
        tb.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        tb.SetValue(MarginProperty, new Thickness(6, 8, 0, 2));
        tb.SetValue(TextBlock.ForegroundProperty, UiTheme.Brush("B.Text2"));
        return new DataTemplate { VisualTree = tb };
    }

    /// <summary>
    /// A primary button becomes IsDefault, so Enter triggers it; the style is applied only if the
    /// resource exists.
    /// </summary>
    private Button Btn(string text, bool primary, string tip)
    {
        var b = new Button
        {
            Content = text,
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(0, 0, 8, 0),
            ToolTip = tip,
            IsDefault = primary,
        };
        if (TryFindResource(primary ? "BtnPrimary" : "BtnSecondary") is Style s)
        {
            b.Style = s;
        }

        return b;
    }

    /// <summary>
    /// Текущий выбор; у отмеченных фраз с текстом, как в каталоге, в <c>Chosen</c> хранится null.
    /// </summary>
    public NoteSelection Selection()
    {
        // Checked custom rows with non-blank text become CustomNote entries; checked catalog rows
        // go to Chosen; unchecked rows marked "по проекту" go to Declined; all other unchecked
        // rows are left out.
        var selection = new NoteSelection();
        // Expects unique Ids in the library, since ToDictionary throws on a duplicate key.
        var orig = _library.ToDictionary(f => f.Id, f => f.Text);
        foreach (NoteRow r in Rows)
        {
            if (r.Custom)
            {
                if (r.On && !string.IsNullOrWhiteSpace(r.Text))
                {
                    selection.Custom.Add(new CustomNote { Topic = r.Topic, Text = r.Text.Trim() });
                }

                continue;
            }

            if (r.On)
            {
                // The comparison is exact and untrimmed: only text identical to the catalog text
                // is stored as null, and any other edit is stored in full.
                selection.Chosen[r.Id] = orig.TryGetValue(r.Id, out var o) && o == r.Text ? null : r.Text;
            }
            else if (r.Note.Length > 0)
            {
                selection.Declined.Add(r.Id);
            }
        }

        return selection;
    }

    private void UpdatePreview()
    {
        var selection = Selection();
        if (_kind is not null)
        {
            var phrases = Notes.SheetCompose(_catalog, _kind, selection, _facts);
            // With no phrases the preview is empty; with one it reads "Примечание. " followed by
            // the text; with two or more it is "Примечания:" followed by lines numbered from 1.
            _preview.Text = phrases.Count == 0
                ? ""
                : phrases.Count == 1
                    ? "Примечание. " + phrases[0]
                    : "Примечания:" + Environment.NewLine + string.Join(Environment.NewLine, phrases.Select((t, i) => $"{i + 1}. {t}"));
            return;
        }

        // Numbering runs on across topics: a topic with two phrases followed by one with a single
        // phrase gives 1, 2, then 3, with each topic heading upper-cased and a blank line between
        // topics.
        var sections = Notes.Compose(_catalog, selection, _facts);
        var sb = new StringBuilder();
        var n = 0;
        foreach (var (topic, texts) in sections)
        {
            sb.Append(topic.ToUpperInvariant()).AppendLine();
            foreach (var t in texts)
            {
                sb.Append(++n).Append(". ").Append(t).AppendLine();
            }

            sb.AppendLine();
        }

        // TrimEnd removes the blank line left after the last topic.
        _preview.Text = sb.ToString().TrimEnd();
        // Only the keys of the references are listed; with none, a fixed message is shown instead.
        var refs = Notes.References(_catalog, selection);
        _refs.Text = refs.Count > 0
            ? "Ссылочные документы (в ведомость): " + string.Join(", ", refs.Select(r => r.Key))
            : "Ссылочных документов нет.";
    }
}
