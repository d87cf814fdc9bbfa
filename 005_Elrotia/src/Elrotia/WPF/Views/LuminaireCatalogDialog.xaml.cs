/*
 * Shows the luminaires held in a LuminaireStore as a grid, filtered by search text, a usable-only
 * checkbox and a series or favourites list, and describes the selected one in a card and an info
 * line. Every edit (the favourite toggle on Space, and cos φ and mount diameter from the editor
 * strip) goes through Update, which changes the stored entry, saves the store and rebuilds the
 * grid with the same entry reselected. Refresh builds new rows each time, and FillSeries rebuilds
 * the series list and runs again after an import. In select mode, the select button or a
 * double-click stores the entry in Selected and closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Obvovio.Core.Lighting;

namespace Elrotia.WPF.Views;

/// <summary>
/// Окно «База светильников»: поиск, серии, избранное, карточка, правка cos φ и посадочного
/// диаметра. Правки сохраняются в базе (<see cref="LuminaireStore"/>).
/// В режиме выбора из базы выбирают светильник для расчёта.
/// </summary>
public partial class LuminaireCatalogDialog : Window
{
    private readonly LuminaireStore _store;
    /// <summary>
    /// The two fixed entries at the top of the series list, which Refresh compares by value; real
    /// series appear as "Name (count)" strings.
    /// </summary>
    private const string All = "Все серии";
    private const string Fav = "★ Избранное";

    /// <summary>Выбранный светильник (после ОК).</summary>
    public LuminaireEntry? Selected { get; private set; }

    public LuminaireCatalogDialog(LuminaireStore store, bool selectMode = true)
    {
        InitializeComponent();
        _store = store;
        Card.Store = store;
        BtnSelect.Visibility = selectMode ? Visibility.Visible : Visibility.Collapsed;
        FillSeries();
        Loaded += (_, _) => TxtSearch.Focus();
        SizeChanged += (_, _) =>
        {
            // At 1250 px the layout switches: a 1200 px window gets a 160 px series column and a
            // 250 px card column.
            var narrow = ActualWidth < 1250;
            ColSeries.Width = new GridLength(narrow ? 160 : 230);
            ColCard.Width = new GridLength(narrow ? 250 : 290);
            // полоска «cos phi / посадочный диаметр» начинается сразу за списком серий
            PnlExtra.Margin = new Thickness(ColSeries.Width.Value + 8, 6, 0, 0);
        };
        Grid.PreviewKeyDown += (_, e) =>
        {
            // Space on a selected row toggles the favourite flag; Handled keeps the grid from also
            // acting on the key.
            if (e.Key == System.Windows.Input.Key.Space && Grid.SelectedItem is Row r)
            {
                Update(r.E, x => x.Favorite = !x.Favorite);
                e.Handled = true;
            }
        };
    }

    /// <summary>Найти этот светильник в базе по файлу, поменять поля, сохранить, обновить список.</summary>
    private void Update(LuminaireEntry picked, Action<LuminaireEntry> change)
    {
        // The file path is matched ignoring case; if no stored entry matches, the change is
        // applied to the picked object itself.
        var e = _store.Items.FirstOrDefault(x => string.Equals(x.File, picked.File, StringComparison.OrdinalIgnoreCase)) ?? picked;
        change(e);
        _store.Save();
        Refresh();
        // Refresh has built new Row objects, so the selection is restored by finding the row that
        // wraps the edited entry.
        Grid.SelectedItem = (Grid.ItemsSource as IEnumerable<Row>)?.FirstOrDefault(r => r.E == e);
        if (Grid.SelectedItem != null) Grid.ScrollIntoView(Grid.SelectedItem);
        // Called directly so the editors, card and info line reload even when the selection did
        // not change; the handler never reads its event argument.
        Grid_SelectionChanged(Grid, null!);
    }

    /// <summary>Разбирает число из редактора: пусть с запятой, пусто — «неизвестно». Не число — ошибка.</summary>
    private static bool TryNum(string text, out double? value)
    {
        value = null;
        // A comma becomes a point and parsing uses the invariant culture, so "0,95" and "0.95"
        // both give 0.95; blank text succeeds with null.
        var s = text.Trim().Replace(',', '.');
        if (s.Length == 0) return true;
        if (!double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v))
            return false;
        value = v;
        return true;
    }

    /// <summary>Записать в выбранный светильник cos phi и диапазон установочной ØD (мм).</summary>
    private void SaveExtra_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not Row row) return;
        // A blank field gives null, which matches neither bound, so an unknown cos φ passes and is
        // saved as null.
        if (!TryNum(TxtCos.Text, out var cos) || cos is <= 0 or > 1)
        { MessageBox.Show(this, "cos φ — число больше 0 и не больше 1, например 0,95. Пусто — неизвестен.", Title); TxtCos.Focus(); return; }
        if (!TryNum(TxtMountMin.Text, out var dMin) || dMin is <= 0
            || !TryNum(TxtMountMax.Text, out var dMax) || dMax is <= 0)
        { MessageBox.Show(this, "Посадочный диаметр — число миллиметров больше 0, например 42 и 60. Пусто — неизвестен.", Title); return; }
        // одно число в паре заполняет своё пустое парное: D=60 → 60–60
        dMin ??= dMax;
        dMax ??= dMin;
        // Reversed input is put in order: 60 and 42 are stored as 42–60.
        if (dMin > dMax) (dMin, dMax) = (dMax, dMin);
        Update(row.E, x =>
        {
            x.CosPhi = cos;
            x.MountDiameterMinMm = dMin;
            x.MountDiameterMaxMm = dMax;
        });
    }

    // Вывод чисел — с запятой (115,5 Вт). Не Invariant.
    private static readonly System.Globalization.CultureInfo Ru =
        System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Formats with at most one decimal and a Russian comma: 115.5 gives "115,5", 42.0 gives "42",
    /// null gives an empty string.
    /// </summary>
    internal static string pg(double? v) => v is { } x ? x.ToString("0.#", Ru) : "";

    /// <summary>Строка таблицы с готовым текстом (для сетки и сортировки).</summary>
    private sealed record Row(LuminaireEntry E)
    {
        public string Star => E.Favorite ? "★" : "";
        public string Name => E.Name;
        public string Size => E.Size;
        public double PowerW => E.PowerW;
        public double FluxLm => E.FluxLm;
        public double EfficacyLmPerW => E.EfficacyLmPerW;
        public string Cct => E.ColourTemperature;
        /// <summary>
        /// Up to two decimals, so 0.95 shows as "0,95"; an unknown cos φ shows empty.
        /// </summary>
        public string Cos => E.CosPhi is { } c ? c.ToString("0.##", Ru) : "";
        public string Mount => MountText(E);
        public string Warn => E.Warnings.Count > 0 ? "⚠" : "";  // есть да/нет; описание — в карточке
    }

    // Диапазон посадочного диаметра: «35–45» или «35». Пусто — неизвестен.
    private static string MountText(LuminaireEntry e) =>
        (e.MountDiameterMinMm, e.MountDiameterMaxMm) switch
        {
            (null, null) => "",
            (var min, var max) when min == max => pg(e.MountDiameterMinMm),
            _ => pg(e.MountDiameterMinMm) + "–" + pg(e.MountDiameterMaxMm),
        };

    private void FillSeries()
    {
        // Refresh finds the chosen series by checking that this label starts with the series name
        // followed by " (", so the format must stay in step.
        var series = new List<string> { All, Fav };
        series.AddRange(_store.Items.GroupBy(x => x.Series)
            .OrderBy(g => g.Key).Select(g => $"{g.Key} ({g.Count()})"));
        LstSeries.ItemsSource = series;
        LstSeries.SelectedIndex = 0;
        // The two fixed entries are not series, hence the minus two.
        TxtCount.Text = $"{_store.Items.Count} светильников, серий {series.Count - 2}";
        Refresh();
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // набрали текст — отпускаем серию (иначе вместе они как И)
        if (sender == TxtSearch && TxtSearch.Text.Trim().Length > 0 && LstSeries.SelectedIndex > 0)
        { LstSeries.SelectedIndex = 0; return; }  // само обновит Refresh()
        Refresh();
    }

    private void Refresh()
    {
        // WPF can raise change handlers while InitializeComponent is still running, before these
        // controls are assigned.
        if (Grid == null || LstSeries == null) return;
        var series = LstSeries.SelectedItem as string;
        // The store does the text and usability filtering; the series or favourites filter is
        // added on top.
        IEnumerable<LuminaireEntry> rows = _store.Search(TxtSearch.Text, ChkUsable.IsChecked == true);
        if (series == Fav)
            rows = rows.Where(x => x.Favorite);
        else if (series is not null and not All)
            rows = rows.Where(x => series.StartsWith(x.Series + " (", StringComparison.Ordinal));
        // Rows are ordered by series, then by rising power within a series.
        var list = rows.OrderBy(x => x.Series).ThenBy(x => x.PowerW).Select(x => new Row(x)).ToList();
        Grid.ItemsSource = list;
        TxtInfo.Text = list.Count == 0
            ? "Ничего не найдено" + (ChkUsable.IsChecked == true
                ? " среди пригодных для расчёта — снимите галочку, чтобы увидеть все" : "") + "."
            : "";
        // Checked last so that an empty store replaces the "nothing found" text.
        if (_store.Items.Count == 0)
            TxtInfo.Text = "База пуста. После установки база «Белинтегры» загружается из пакета сама, " +
                "в фоне (до полуминуты) — откройте окно снова. Другая база — «Импорт папки LDT…».";
    }

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With no selection the editors are cleared and disabled and the empty-card hint shows,
        // while the info line is left as it was.
        var row = Grid.SelectedItem as Row;
        PnlExtra.IsEnabled = row != null;
        TxtCos.Text = row?.Cos ?? "";
        TxtMountMin.Text = pg(row?.E.MountDiameterMinMm);
        TxtMountMax.Text = pg(row?.E.MountDiameterMaxMm);
        Card.Entry = row?.E;
        TxtCardEmpty.Visibility = row == null ? Visibility.Visible : Visibility.Collapsed;
        if (row is not { } r) return;
        var x = r.E;
        // Optional parts (variant, colour temperature, Ra, cos φ, mount diameter, warnings) are
        // only added when they have a value.
        TxtInfo.Text = $"{x.Series}{(string.IsNullOrEmpty(x.Variant) ? "" : " · " + x.Variant)} · {x.Name} · {x.Size} мм · " +
            $"{x.PowerW:0.#} Вт · {x.FluxLm:0} лм · {x.EfficacyLmPerW:0} лм/Вт" +
            (x.ColourTemperature.Length > 0 ? " · " + x.ColourTemperature : "") +
            (x.ColourRendering.Length > 0 ? " · Ra " + x.ColourRendering : "") +
            (r.Cos.Length > 0 ? " · cos φ " + r.Cos : "") +
            (r.Mount.Length > 0 ? " · посадочный Ø " + r.Mount + " мм" : "") +
            (x.Warnings.Count > 0 ? "\n⚠ " + string.Join("\n⚠ ", x.Warnings) : "") +
            "\nПробел — в избранное / из избранного.";
    }

    private void Grid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Outside select mode the button is hidden, so a double-click does nothing.
        if (BtnSelect.Visibility == Visibility.Visible) Select_Click(sender, e);
    }

    private void Select_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not Row r)
        { MessageBox.Show(this, "Выберите светильник в списке.", Title); return; }
        // An entry that is not usable needs confirmation; the dialog lists its warnings, and any
        // answer but Yes keeps the window open.
        if (!r.E.Usable && MessageBox.Show(this, "У светильника замечания к данным:\n" +
            string.Join("\n", r.E.Warnings) + "\n\nВсё равно выбрать?", Title, MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        Selected = r.E;
        DialogResult = true;
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Папка с файлами светильников .LDT (с подпапками — серии)" };
        if (dlg.ShowDialog(this) != true) return;
        var folder = dlg.FolderName;
        Mouse.OverrideCursor = Cursors.Wait;
        LuminaireStore.ImportResult r;
        // The finally block restores the cursor even if Import throws; the exception then goes on
        // to the caller and no report is shown.
        try { r = _store.Import(folder, null); }
        finally { Mouse.OverrideCursor = null; }
        MessageBox.Show(this,
            $"Добавлено: {r.Added}, обновлено: {r.Replaced}\nС замечаниями: {r.WithWarnings}" +
            (r.Failed > 0 ? $"\nНе прочитано: {r.Failed}" : ""), "Импорт светильников");
        // Rebuilds the series counts and total, which also resets the list to all series.
        FillSeries();
    }
}
