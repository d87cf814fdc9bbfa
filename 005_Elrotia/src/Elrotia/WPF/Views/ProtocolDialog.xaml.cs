using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Elrotia.Domain.Calculators;

namespace Elrotia.WPF.Views;

/// <summary>Протокол проверки модели расчёта (этап 2.3). Фильтры по статусу,
/// копирование в буфер. Данные готовит <see cref="Protocol"/> в домене.</summary>
public partial class ProtocolDialog : Window
{
    readonly IReadOnlyList<CheckRow> _rows;
    readonly Action<IReadOnlyList<CheckRow>>? _excel;

    public ProtocolDialog(IReadOnlyList<CheckRow> rows, Action<IReadOnlyList<CheckRow>>? excel = null)
    {
        InitializeComponent();
        _rows = rows;
        _excel = excel;
        TxtSummary.Text = "Итог: " + Protocol.Summary(rows);
        Apply();
    }

    /// <summary>Цвет строки протокола — каноническая палитра из B.* (см. ObvovioDesign.md).</summary>
    public static Brush BrushOf(CheckStatus s) => s switch
    {
        CheckStatus.Ok => Frozen(30, 138, 74),
        CheckStatus.Error => Frozen(192, 57, 43),
        CheckStatus.Skipped => Frozen(138, 138, 138),
        CheckStatus.Warning => Frozen(176, 122, 16),
        _ => Frozen(58, 110, 165)
    };

    /// <summary>Строка протокола: домайн + готовые тексты и кисти. Так вьюха не парсит
    /// форматированный текст (цвет мог бы сломаться, если русское слово статуса сменится).</summary>
    public sealed record Row(CheckRow Source, string StatusText, Brush Brush)
    {
        public string Level => Source.Level;
        public string Object => Source.Object;
        public string Check => Source.Check;
        public string Value => Source.Value;
        public string Requirement => Source.Requirement;
        public string Norm => Source.Norm;
        public string Note => Source.Note;

        /// <summary>Знак значка — по <see cref="CheckStatus"/>, не по русскому слову.</summary>
        public string Mark => Source.Status switch
        {
            CheckStatus.Ok => "✓",
            CheckStatus.Error => "✕",
            CheckStatus.Warning => "!",
            CheckStatus.Skipped => "—",
            _ => "·"
        };

        /// <summary>Триггер стиля строки — нижний регистр фиксированного домена меток.</summary>
        public string StatusLower => StatusText.ToLowerInvariant();

        // Раскраска строки и значка — через резиновые токены, понижение до литералов тоже здесь
        // (правило ObvovioDesign.md: карта статус→токен живёт в строитель данных вьюхи).
        public Brush MarkBrush => Source.Status switch
        {
            CheckStatus.Ok => ObvovioTheme.Brush("B.Ok"),
            CheckStatus.Error => Brushes.White,
            CheckStatus.Warning => ObvovioTheme.Brush("B.Warn"),
            _ => ObvovioTheme.Brush("B.Muted")
        };

        public Brush TextBrush => Source.Status switch
        {
            CheckStatus.Error => Brushes.White,
            CheckStatus.Warning => ObvovioTheme.Brush("B.Warn"),
            CheckStatus.Ok or CheckStatus.Skipped => ObvovioTheme.Brush("B.Text2"),
            _ => ObvovioTheme.Brush("B.Muted")
        };

        public Brush Fill => Source.Status switch
        {
            CheckStatus.Error => ObvovioTheme.Brush("B.Err"),
            _ => Brushes.Transparent
        };

        public Brush Edge => Source.Status switch
        {
            CheckStatus.Skipped => ObvovioTheme.Brush("B.Border2"),
            CheckStatus.Warning => ObvovioTheme.Brush("B.Warn"),
            _ => Brushes.Transparent
        };
    }

    void Apply()
    {
        var filter = CmbFilter?.SelectedIndex ?? 0;
        var rows = _rows
            .Where(r => filter switch
            {
                1 => r.Status == CheckStatus.Error,
                2 => r.Status is CheckStatus.Error or CheckStatus.Warning or CheckStatus.Skipped,
                3 => r.Status != CheckStatus.Info,
                _ => true
            })
            .Select(r => new Row(r, CheckRow.StatusText(r.Status), BrushOf(r.Status)))
            .ToList();
        var view = new System.Windows.Data.ListCollectionView(rows);
        view.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("Level"));
        Grid.ItemsSource = view;
    }

    void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded) Apply();
    }

    // Копирование протокола в буфер (табуляция — как разделяет Excel).
    void Copy_Click(object sender, RoutedEventArgs e)
    {
        var lines = new List<string> { "№\tРаздел\tОбъект\tПроверка\tЗначение\tТребование\tСтатус\tНорма\tПримечание" };
        lines.AddRange(_rows.Select(r => $"{r.Order}\t{r.Level}\t{r.Object}\t{r.Check}\t{r.Value}\t{r.Requirement}\t{CheckRow.StatusText(r.Status)}\t{r.Norm}\t{r.Note}"));
        try { Clipboard.SetText(string.Join(Environment.NewLine, lines)); } catch { }
    }

    /// <summary>Отчёт Excel — файл собирает обработчик, переданный вызывающим.</summary>
    void Excel_Click(object sender, RoutedEventArgs e) => _excel?.Invoke(_rows);

    static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
