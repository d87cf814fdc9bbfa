/*
 * Shows short-circuit results for each point in a read-only grid, with rows indented by depth and
 * colored by their check mark. A note repeated on three or more rows is moved into a banner above
 * the grid. The copy button exports the same rows as tab-separated text.
 */
using System.Windows;
using Elrotia.Domain.Calc.ShortCircuit;

namespace Elrotia.WPF.Views;

public partial class KzNetworkDialog : Window
{
    private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
    /// <summary>
    /// Null and infinite values show as a dash; 12.345 shows as "12,35" with the Russian decimal
    /// comma.
    /// </summary>
    internal static string FormatKa(double? v)
        => v is { } d && !double.IsInfinity(d) ? d.ToString("0.##", Ru) : "—";

    private readonly IReadOnlyList<ScRow> _rows;

    public KzNetworkDialog(IReadOnlyList<ScRow> rows, string mode)
    {
        InitializeComponent();
        _rows = rows;
        TxtMode.Text = mode;
        // общий комментарий — повтор ≥3 раз
        var common = rows.Where(r => !string.IsNullOrWhiteSpace(r.Note))
            .GroupBy(r => r.Note!).Where(g => g.Count() >= 3).OrderByDescending(g => g.Count())
            .Select(g => g.Key).FirstOrDefault();
        // On a tie in count, the note seen first in the rows wins.
        if (common is not null)
        {
            // The note is never blank here, so common[0] exists; a one-letter note gives an empty
            // slice.
            TxtCommonNote.Text = "! " + char.ToUpper(common[0]) + common[1..];
            CommonNote.Visibility = Visibility.Visible;
        }
        // Rows carrying the common note show "!" and keep the full text as a tooltip. Indent is
        // four spaces per depth level, and points starting with "шины" are bold.
        Grid.ItemsSource = rows.Select(r => new Row(
            new string(' ', r.Depth * 4) + r.Point, FormatKa(r.Ik3Max), FormatKa(r.Iud), FormatKa(r.Ik1Max), FormatKa(r.Ik1Min),
            r.Check, r.Note == common ? "!" : r.Note, r.Point.StartsWith("шины") ? FontWeights.SemiBold : FontWeights.Normal,
            r.Check.StartsWith("⚠") ? ObvovioTheme.Brush("B.Err")
                : r.Check.StartsWith("✓") ? ObvovioTheme.Brush("B.Ok") : ObvovioTheme.Brush("B.Text"),
            r.Note == common ? ObvovioTheme.Brush("B.Warn") : ObvovioTheme.Brush("B.Text2"),
            r.Note == common ? common : null)).ToList();
    }

    // TSV — вставляется в Excel как есть
    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var lines = new List<string> { "Точка\tIк3max, кА\tiуд, кА\tIк1max, кА\tIк1min, кА\tПроверка\tПримечание" };
        // Export uses two spaces per depth level and the current culture, with no dash
        // substitution, so a null current gives an empty cell.
        lines.AddRange(_rows.Select(r => $"{new string(' ', r.Depth * 2)}{r.Point}\t{r.Ik3Max:0.##}\t{r.Iud:0.##}\t{r.Ik1Max:0.##}\t{r.Ik1Min:0.##}\t{r.Check}\t{r.Note}"));
        // A clipboard failure is ignored, and the copy then does nothing.
        try { Clipboard.SetText(string.Join(Environment.NewLine, lines)); } catch { /* буфер занят */ }
    }

    /// <summary>Строка КЗ-сети для грида.</summary>
    public sealed record Row(string Point, string Ik3, string Iud, string Ik1Max, string Ik1Min,
        string Check, string Note, FontWeight Weight, System.Windows.Media.Brush CheckBrush,
        System.Windows.Media.Brush NoteBrush, string? NoteTip);
}
