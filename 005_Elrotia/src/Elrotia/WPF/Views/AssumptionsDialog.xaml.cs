/*
 * Shows the assumptions and missing-data items in a grid, with missing items first, and a summary
 * line counting both kinds. The constructor keeps the list as given and feeds the grid a sorted
 * projection of display rows, each carrying its status text and brush. The copy button writes all
 * items to the clipboard as tab-separated text. Label is shared with reports, so grid, clipboard
 * and reports use the same status wording.
 */
using System.Windows;
using Clipboard = System.Windows.Clipboard;
using Size = System.Windows.Size;
using Elrotia.Domain.Calculators;
namespace Elrotia.WPF.Views;

/// <summary>
/// Перечень допущений и недостающих данных (п. 7.5, F7 и F16.4; заказчик: «чётко
/// установить недостающую информацию»). Одна строка — ровно одна причина в колонке «Причина».
/// </summary>
public partial class AssumptionsDialog : Window
{
    /// <summary>
    /// Kept in arrival order for the clipboard copy; the grid gets a separately sorted list of
    /// rows.
    /// </summary>
    private readonly IReadOnlyList<Assumption> _items;

    public AssumptionsDialog(IReadOnlyList<Assumption> items)
    {
        InitializeComponent();
        _items = items;
        // Сначала «нет данных» — их надо заполнить; затем допущения. Стабильная
        // сортировка сохраняет порядок поступления внутри группы.
        Grid.ItemsSource = items
            .OrderBy(a => a.Origin == ValueOrigin.Missing ? 0 : 1)
            .Select(a => new Row(Label(a.Origin),
                a.Origin == ValueOrigin.Missing ? MissingBrush : AssumptionBrush,
                a.Where, a.Parameter, a.Value, a.Reason)).ToList();
        // Only Default items count as assumptions and the missing figure is everything else: 5
        // items with 2 Default print (2) and (3).
        int assumptions = items.Count(a => a.Origin == ValueOrigin.Default);
        int missing = items.Count - assumptions;
        TxtSummary.Text = items.Count == 0
            ? "Допущений нет: все значения — из данных проекта и нормативных таблиц."
            : $"ДОПУЩЕНИЕ — значение принято программой по умолчанию ({assumptions}). " +
              $"НЕДОСТАТОЧНО ДАННЫХ — проверка не выполнена ({missing}). " +
              "Уточните данные, чтобы расчёт стал полным.";
    }

    /// <summary>Подпись статуса строки; также используется в отчётах.</summary>
    public static string Label(ValueOrigin o) =>
        o == ValueOrigin.Missing ? "НЕДОСТАТОЧНО ДАННЫХ" : "ДОПУЩЕНИЕ";

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var lines = new List<string> { "Статус\tГде\tПараметр\tПринято\tПричина" };
        lines.AddRange(_items.Select(a =>
            $"{Label(a.Origin)}\t{a.Where}\t{a.Parameter}\t{a.Value}\t{a.Reason}"));
        // Header row plus one tab-separated line per item, in arrival order rather than grid
        // order; any exception from the clipboard call is swallowed, so a failure just does
        // nothing.
        try { Clipboard.SetText(string.Join(Environment.NewLine, lines)); } catch { }
    }

    private static System.Windows.Media.Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        // A frozen brush is unmodifiable, so WPF can share it across threads without tracking
        // changes.
        brush.Freeze();
        return brush;
    }

    private sealed record Row(string Status, System.Windows.Media.Brush StatusBrush,
        string Where, string Parameter, string Value, string Reason)
    {
        public string StatusLower => Status.ToLowerInvariant();
    }

    private static readonly System.Windows.Media.Brush AssumptionBrush =
        ObvovioTheme.Brush("B.Warn");
    private static readonly System.Windows.Media.Brush MissingBrush =
        ObvovioTheme.Brush("B.Text2");
}
