/*
 * Builds a palette frame in WPF code. A header holds the brand, the build label and a section
 * button. Below it sit a row of section chips and a body with a scrolling icon rail and a content
 * area. Notices from Sections and from PalettePages do not redraw directly: they go through Later,
 * which queues one Refresh on the dispatcher. Refresh rebuilds the chips and the rail from scratch
 * and changes the content only when a different object is due. A rail click calls
 * PalettePages.Select, which records the item and raises Changed, and that in turn reaches Later
 * again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Obvovio.Core.Support;
using Obvovio.Ui.Controls;

namespace Obvovio.Ui;

/// <summary>Контейнер палитры: левая полоса иконок + область пункта, над ними заголовок и вкладки разделов.</summary>
public sealed class PaletteFrame : Border
{
    /// <summary>Ширина полосы с иконками.</summary>
    public const double RailWidth = 72;

    /// <summary>
    /// Run by the section button; whatever it throws is sent to ErrorJournal and does not leave the
    /// click handler.
    /// </summary>
    private readonly System.Action _choose;
    private readonly WrapPanel _chips = new() { Margin = new Thickness(8, 0, 8, 6) };
    private readonly Button _section;
    private readonly StackPanel _rail = new() { Margin = new Thickness(3, 6, 3, 6) };
    private readonly ContentControl _content = new() { Focusable = false };
    private readonly TextBlock _build = new()
    {
        FontSize = 10.5,
        TextTrimming = TextTrimming.CharacterEllipsis,
        Margin = new Thickness(0, 1, 6, 0),
        ToolTip = "Какая сборка раздела загружена в AutoCAD. После обновления и перезапуска AutoCAD дата и время меняются.",
    };
    /// <summary>
    /// True while a Refresh is queued on the dispatcher, so a burst of notices adds only one more
    /// queued call.
    /// </summary>
    private bool _pending;
    /// <summary>
    /// The cached locked page and the section, reason and request state it was built for. While the
    /// stamp matches, the same instance stays in the content area.
    /// </summary>
    private LockedPage? _locked;
    private string _lockStamp = "";

    public PaletteFrame(System.Action choose)
    {
        _choose = choose;
        // The merged theme supplies the keys such as B.Bg and B.Border that the resource
        // references below resolve against.
        Resources.MergedDictionaries.Add(UiTheme.Dark);
        SetResourceReference(BackgroundProperty, "B.Bg");
        TextElement.SetForeground(this, UiTheme.Brush("B.Text"));
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        // There are three rows: the header and the chips size to their content, and the body takes
        // the remaining height.
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var head = new DockPanel { Margin = new Thickness(10, 7, 8, 6), LastChildFill = true };
        _section = new Button { Content = "Раздел…", Padding = new Thickness(8, 2, 8, 2), Focusable = false,
            ToolTip = "Открыть другой раздел — например, начать кабельную линию в чертеже с ВЛИ. Разделы, чьи объекты есть в чертеже, показываются сами." };
        // The small button style is applied only when the theme holds a Style under that key;
        // otherwise the button keeps its default look.
        if (UiTheme.Dark["BtnSm"] is Style sm)
            _section.Style = sm;
        _section.Click += (_, _) => { try { _choose(); } catch (System.Exception ex) { ErrorJournal.Report("палитра: выбор раздела", ex); } };
        // The button is docked right before the brand is added, so with LastChildFill the brand
        // fills what is left.
        DockPanel.SetDock(_section, Dock.Right);
        head.Children.Add(_section);

        var brand = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        brand.Children.Add(new TextBlock { Text = "OBVOVIO", FontWeight = FontWeights.SemiBold, FontSize = 13 });
        _build.SetResourceReference(TextBlock.ForegroundProperty, "B.Muted");
        brand.Children.Add(_build);
        head.Children.Add(brand);
        Grid.SetRow(head, 0);
        grid.Children.Add(head);

        var chipsBar = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Child = _chips };
        chipsBar.SetResourceReference(Border.BorderBrushProperty, "B.Border");
        Grid.SetRow(chipsBar, 1);
        grid.Children.Add(chipsBar);

        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Horizontal scrolling is off, so the rail only scrolls vertically. The 66-wide items plus
        // the rail's 3 px side margins give 72, the RailWidth value.
        var railBox = new Border { BorderThickness = new Thickness(0, 0, 1, 0),
                Child = new ScrollViewer { Content = _rail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false } };
        railBox.SetResourceReference(Border.BorderBrushProperty, "B.Border");
        Grid.SetColumn(railBox, 0);
        body.Children.Add(railBox);
        Grid.SetColumn(_content, 1);
        body.Children.Add(_content);
        Grid.SetRow(body, 2);
        grid.Children.Add(body);
        Child = grid;

        // The argument Sections passes is ignored. The direct Refresh fills the frame before any
        // notice arrives.
        Sections.Subscribe(_ => Later());
        Sections.SubscribeLocks(Later);
        PalettePages.Subscribe(Later);
        Refresh();
    }

    /// <summary>
    /// Five PalettePages.Add calls in a row each raise Changed, yet only one Refresh runs. The flag
    /// is cleared before Refresh, so a notice raised during that Refresh queues another one.
    /// </summary>
    private void Later()
    {
        if (_pending)
            return;
        _pending = true;
        Dispatcher.BeginInvoke(new System.Action(() => { _pending = false; Refresh(); }));
    }

    /// <summary>
    /// With Visible = [a, b] and pages only under b, the result is [b]. If no visible section has
    /// pages, every section in Ids that has pages is used, and the list can still be empty.
    /// </summary>
    private static List<string> Shown()
    {
        // Вкладки разделов — только тех, для которых есть пункты; если среди видимых таких нет — из всех разделов.
        var have = Sections.Visible.Where(s => PalettePages.Of(s).Count > 0).ToList();
        return have.Count > 0 ? have : Sections.Ids.Where(s => PalettePages.Of(s).Count > 0).ToList();
    }

    /// <summary>Раздел, чей экран сейчас показан, — для тех, кто хочет пункт подсветить или открыть.</summary>
    public static string Primary()
    {
        // The current section wins only if it is in the shown list; otherwise the first shown
        // section is used, or "" when none is shown.
        var shown = Shown();
        var cur = Sections.Current;
        return shown.Contains(cur) ? cur : shown.FirstOrDefault() ?? "";
    }

    public void Refresh()
    {
        // Any failure is reported to ErrorJournal, and the frame keeps whatever was built before
        // the throw.
        try
        {
            var shown = Shown();
            var section = Primary();

            _section.Content = "Раздел…";
            // The build label is collapsed when no section is shown or that section reports an
            // empty build.
            var build = section.Length > 0 ? Sections.Build(section) : "";
            _build.Text = build.Length > 0 ? Sections.Title(section) + " · " + build : "";
            _build.Visibility = build.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Old chips and their handlers are dropped together with the elements.
            _chips.Children.Clear();
            foreach (var s in shown)
                _chips.Children.Add(Chip(s, s == section, shown));

            _rail.Children.Clear();
            // Пункты «Общее, для всех» и пункты раздела — две группы в одной полосе: глаз видит, что первые повторяются в каждом.
            var common = PalettePages.CommonShown;
            // When a common item was last chosen, the highlight follows the selection stored under
            // "". Selected falls back to the first item if the remembered one is gone.
            var selected = common ? PalettePages.Selected("") : (section.Length > 0 ? PalettePages.Selected(section) : "");
            // Items of a locked section are dimmed to 0.45 opacity but keep their click handlers.
            var muted = section.Length > 0 && Sections.Locked(section);
            if (section.Length > 0)
            foreach (var id in PalettePages.Of(section))
            {
                var item = RailItem(id, id == selected);
                if (muted)
                {
                    item.Opacity = 0.45;
                    // The check is needed because ToolTip is a FrameworkElement member and
                    // RailItem returns a UIElement.
                    if (item is FrameworkElement fe)
                        fe.ToolTip = PalettePages.Caption(id) + " — раздел закрыт ключом";
                }
                _rail.Children.Add(item);
            }
            // The separator and common items are added only when at least one common item exists.
            var common2 = PalettePages.Of("");
            if (common2.Count > 0)
            {
                var line = new Border { Height = 1, Margin = new Thickness(6, 4, 6, 6) };
                line.SetResourceReference(Border.BackgroundProperty, "B.Border");
                _rail.Children.Add(line);
                foreach (var id in common2)
                    _rail.Children.Add(RailItem(id, id == selected));
            }

            object? content;
            // A locked section's page is replaced by the lock page only when a section item is in
            // view; common items stay reachable.
            if (!common && section.Length > 0 && Sections.Locked(section))
            {
                // For example, "x|reason|True": a change in the reason or in CanRequest forces a
                // new LockedPage.
                var stamp = section + "|" + Sections.LockReason(section) + "|" + Sections.CanRequest(section);
                if (_locked == null || stamp != _lockStamp)
                {
                    _locked = new LockedPage(section);
                    _lockStamp = stamp;
                }
                content = _locked;
            }
            else
            {
                // PalettePages.View builds the screen once and caches it. It returns null for an
                // unknown id or a factory that throws, and the area is then left empty.
                content = selected.Length > 0 ? PalettePages.View(selected) : (object?)null;
            }
            // Content is reassigned only when it is a different object, so a refresh that keeps
            // the same screen does not set it again.
            if (!ReferenceEquals(_content.Content, content))
                _content.Content = content;
        }
        catch (System.Exception ex) { ErrorJournal.Report("палитра: перестроить", ex); }
    }

    /// <summary>
    /// Only inactive chips get hover and click handlers, so clicking the current section's chip
    /// does nothing.
    /// </summary>
    private UIElement Chip(string section, bool on, List<string> shown)
    {
        var locked = Sections.Locked(section);
        var label = new TextBlock { Text = Sections.Title(section), FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
        label.SetResourceReference(TextBlock.ForegroundProperty, on ? "B.Text" : "B.Text2");
        // Закрытый раздел — вкладка есть, с замком: палитра видна, щелчок объяснит и даст запросить доступ.
        var content = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(7, 3, 7, 3) };
        if (locked)
        {
            var lk = new Ico { Kind = "lock", Size = 11, Margin = new Thickness(0, 0, 3, 0) };
            lk.SetResourceReference(Ico.ForegroundProperty, "B.Warn");
            content.Children.Add(lk);
        }
        content.Children.Add(label);
        var chip = new Border
        {
            Child = content,
            CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 0, 3, 0), Cursor = Cursors.Hand,
            ToolTip = Sections.Description(section) + (locked ? ": закрыт ключом — щелчок покажет почему" : ": пункты слева, вкладки на ленте"),
        };
        chip.SetResourceReference(Border.BackgroundProperty, on ? "B.AccentSoft" : "B.Bg");
        if (!on)
        {
            chip.MouseEnter += (_, _) => chip.SetResourceReference(Border.BackgroundProperty, "B.Hover");
            chip.MouseLeave += (_, _) => chip.SetResourceReference(Border.BackgroundProperty, "B.Bg");
            chip.MouseLeftButtonUp += (_, _) =>
            {
                // The visible list is passed when there is one; otherwise the shown list built in
                // this Refresh is used.
                try { Sections.Show(Sections.Visible.Count > 0 ? Sections.Visible.ToList() : shown, section); }
                catch (System.Exception ex) { ErrorJournal.Report("палитра: раздел", ex); }
            };
        }
        return chip;
    }

    /// <summary>Кнопка в полосе: иконка, подпись под ней и, если есть, счётчик в углу.</summary>
    private UIElement RailItem(string id, bool on)
    {
        var icon = new Ico { Kind = PalettePages.Icon(id), Size = 20, HorizontalAlignment = HorizontalAlignment.Center };
        icon.SetResourceReference(Ico.ForegroundProperty, on ? "B.Accent" : "B.Muted");
        var label = new TextBlock { Text = PalettePages.Caption(id), FontSize = 10, TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        label.SetResourceReference(TextBlock.ForegroundProperty, on ? "B.Text" : "B.Text2");
        var stack = new StackPanel { Margin = new Thickness(2, 5, 2, 5) };
        // Количество в углу иконки, как счётчик на плитке меню: сразу видно, пуст пункт или его работа ещё ждёт.
        var badge = PalettePages.Badge(id);
        // An empty badge means no pill. Otherwise the icon and the pill share one grid cell, and
        // the pill sits top-right with a −3 top margin.
        if (badge.Length > 0)
        {
            var pill = new Border
            {
                CornerRadius = new CornerRadius(7), MinWidth = 14, Height = 14, Padding = new Thickness(3, 0, 3, 0),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -3, 8, 0),
                Child = new TextBlock
                {
                    Text = badge, FontSize = 9, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            pill.SetResourceReference(Border.BackgroundProperty, "B.Err");
            var grid = new Grid();
            grid.Children.Add(icon);
            grid.Children.Add(pill);
            stack.Children.Add(grid);
        }
        else stack.Children.Add(icon);
        stack.Children.Add(label);
        var item = new Border
        {
            Child = stack, CornerRadius = new CornerRadius(4), Width = 66, Margin = new Thickness(0, 0, 0, 2), Cursor = Cursors.Hand,
            ToolTip = PalettePages.Caption(id),
        };
        item.SetResourceReference(Border.BackgroundProperty, on ? "B.AccentSoft" : "B.Bg");
        if (!on)
        {
            item.MouseEnter += (_, _) => item.SetResourceReference(Border.BackgroundProperty, "B.Hover");
            item.MouseLeave += (_, _) => item.SetResourceReference(Border.BackgroundProperty, "B.Bg");
            // Select stores the id under the item's section and sets the common flag when that
            // section is "". It then runs the item's action and raises Changed, which reaches this
            // frame through Later.
            item.MouseLeftButtonUp += (_, _) => PalettePages.Select(id);
        }
        return item;
    }
}
