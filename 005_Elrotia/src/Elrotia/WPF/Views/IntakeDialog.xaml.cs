/*
 * A dialog that edits whether a panel is the main one and how it is fed: up to two inputs, the
 * switching mode, one or two bus sections with an optional tie, and the section of each group. The
 * constructor builds InputRow and GroupRow view models and gives each one Refresh as its change
 * callback. Refresh reads the controls into a fresh IntakeSetup, updates which parts are enabled
 * or visible, and shows the summary. It also runs NetworkTopology.Check on a temporary copy of the
 * panel and lists the issues found for it. On OK the results are placed in IsMain, Setup and
 * Sections, and the panel itself is not modified here.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Elrotia.Domain.Models;
using Elrotia.Domain.Network;
using Panel = Elrotia.Domain.Models.Panel;

namespace Elrotia.WPF.Views;

/// <summary>
/// Главный щит и его ввод. Тумблер «Главный щит» здесь же.
/// </summary>
public partial class IntakeDialog : Window
{
    /// <summary><c>true</c>, если щит остаётся/становится главным.</summary>
    public bool IsMain { get; private set; }

    /// <summary>Описание ввода.</summary>
    public IntakeSetup Setup { get; private set; } = new();

    /// <summary>Секции шин: id группы → секция (1/2).</summary>
    public Dictionary<int, int> Sections { get; } = new();

    private readonly Panel _panel;
    private readonly IReadOnlyList<Panel> _all;
    private readonly SupplyData _supply;
    private readonly List<InputRow> _inputs = new();
    private readonly List<GroupRow> _groups;
    /// <summary>
    /// Stays false until the constructor has finished, so handlers that fire while controls are
    /// initialised or pre-set do not run Refresh on a half-built dialog.
    /// </summary>
    private bool _ready;

    /// <summary>Строка нагрузки для раскладки по секциям.</summary>
    public abstract class Row : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>Изменения.</summary>
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>Сообщить об изменении.</summary>
        protected void Changed([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }

    /// <summary>Строка ввода.</summary>
    public sealed class InputRow : Row
    {
        /// <summary>Заголовок.</summary>
        public string Title { get; }

        /// <summary>Подпись линии питания ввода.</summary>
        public string LineText { get; }

        /// <summary>Способы отключения ввода.</summary>
        public string[] Disconnectors { get; } =
        {
            "нет (только вводной автомат)",
            "рубильник", "выключатель-разъединитель", "автоматический выключатель",
        };

        /// <summary>УЗИП.</summary>
        public string[] SpdItems { get; } = { "нет", "тип 1", "тип 1+2", "тип 2" };

        /// <summary>Учёт.</summary>
        public string[] MeteringItems { get; } = { "нет", "прямого включения", "через ТТ" };

        /// <summary>Номиналы аппарата управления, А.</summary>
        public string[] Ratings { get; } = { "63", "100", "125", "160", "250", "400", "630", "800", "1000", "1250", "1600" };

        /// <summary>Коэффициенты трансформации ТТ.</summary>
        public string[] CtRatios { get; } =
            { "50/5", "75/5", "100/5", "150/5", "200/5", "250/5", "300/5", "400/5", "500/5", "600/5", "800/5", "1000/5" };

        /// <summary>
        /// The dialog's Refresh callback. The index setters call it after raising PropertyChanged,
        /// so the summary and the issues are recomputed.
        /// </summary>
        private readonly Action _changed;
        private int _disc;
        private int _spd;
        private int _met;
        private string _rating;
        private string _ct;

        /// <summary>Строка по модели.</summary>
        public InputRow(int index, IntakeInput m, string line, Action changed)
        {
            _changed = changed;
            Title = $"Ввод {index + 1}";
            LineText = line;
            // The enum values are stored as integer indices into the item arrays above, and
            // ToModel casts them back. ShowCt relies on index 2 meaning metering through a CT.
            _disc = (int)m.Disconnector;
            _spd = (int)m.Spd;
            _met = (int)m.Metering;
            // The rating is formatted with the ru-RU culture so that ToModel parses it back the
            // same way; a null rating becomes an empty string.
            _rating = m.DisconnectorA?.ToString(Ru) ?? "";
            _ct = m.CtRatio ?? "";
            Note = m.Note;
        }

        /// <summary>Примечание ввода, переносится в модель.</summary>
        public string? Note { get; }

        /// <summary>Индекс аппарата управления.</summary>
        public int DisconnectorIndex { get => _disc; set { _disc = value; Changed(); _changed(); } }

        /// <summary>Индекс УЗИП.</summary>
        public int SpdIndex { get => _spd; set { _spd = value; Changed(); _changed(); } }

        /// <summary>Индекс учёта.</summary>
        public int MeteringIndex { get => _met; set { _met = value; Changed(); Changed(nameof(ShowCt)); _changed(); } }

        /// <summary>Поле коэффициента ТТ видно только при учёте через ТТ.</summary>
        public bool ShowCt => _met == 2;

        /// <summary>Номинал аппарата управления текстом.</summary>
        public string RatingText { get => _rating; set { _rating = value ?? ""; Changed(); } }

        /// <summary>Коэффициент ТТ.</summary>
        public string CtRatio { get => _ct; set { _ct = value ?? ""; Changed(); } }

        /// <summary>В модель.</summary>
        public IntakeInput ToModel() => new()
        {
            Disconnector = (IntakeDisconnector)Math.Max(0, _disc),
            DisconnectorA = int.TryParse(_rating.Trim(), NumberStyles.Integer, Ru, out var a) && a > 0 ? a : null,
            Spd = (SpdClass)Math.Max(0, _spd),
            Metering = (MeteringKind)Math.Max(0, _met),
            CtRatio = _met == 2 && !string.IsNullOrWhiteSpace(_ct) ? _ct.Trim() : null,
            Note = Note
        };
    }

    /// <summary>Строка группы в раскладке.</summary>
    public sealed class GroupRow : Row
    {
        /// <summary>Группа.</summary>
        public PanelGroup Group { get; }

        /// <summary>Название в списке: №, описание или приёмники.</summary>
        public string Text { get; }

        /// <summary>Секция 1/2.</summary>
        public int Section => _sec + 1;

        /// <summary>Секция (0/1).</summary>
        public int SectionIndex
        {
            get => _sec;
            // Clamps to 0..1, so 5 becomes 1 and -1 becomes 0.
            set { _sec = Math.Max(0, Math.Min(1, value)); Changed(); _changed(); }
        }

        private readonly Action _changed;
        private int _sec;

        /// <summary>Строка.</summary>
        public GroupRow(PanelGroup g, Action changed)
        {
            Group = g;
            _changed = changed;
            // The model's section is 1-based and the index is 0-based, so Section 2 gives index 1.
            // A section of 0 or below gives 0.
            _sec = Math.Max(0, g.Section - 1);
            var d = g.Description;
            // The description is used when it is non-empty. Otherwise the first two receiver names
            // are used, and if there are no receivers the text is empty.
            var t = d is { Length: > 0 } ? d
                : g.Receivers.Count > 0 ? string.Join(", ", g.Receivers.Take(2).Select(r => r.Name)) : "";
            // For group 3 with no description and receivers A, B and C, the text is "гр.3  A, B".
            Text = $"гр.{g.GroupNumber}" + (t.Length > 0 ? "  " + t : "");
        }
    }

    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    public IntakeDialog(Panel panel, IReadOnlyList<Panel> all, SupplyData supply)
    {
        InitializeComponent();
        DarkChrome.Apply(this);

        _panel = panel;
        _all = all;
        _supply = supply;
        TxtTitle.Text = $"Главный щит и ввод — {panel.Name}";
        // The initial state of the checkbox comes from the topology check rather than from a
        // stored flag.
        ChkMain.IsChecked = NetworkTopology.IsMain(panel, all, supply);

        // Rows are ordered by group number. Each row calls Refresh when its section changes.
        _groups = panel.Groups.OrderBy(g => g.GroupNumber)
            .Select(g => new GroupRow(g, Refresh)).ToList();

        // Edits are made on the result of Clone, or on a new setup when the panel has none, and
        // not on panel.Intake itself.
        var setup = panel.Intake?.Clone() ?? new IntakeSetup();
        // At most two inputs are loaded. Read builds Inputs only from these rows, so any further
        // model inputs are dropped on OK.
        for (var i = 0; i < setup.Inputs.Count && i < 2; i++)
            _inputs.Add(new InputRow(i, setup.Inputs[i], LineText(i), Refresh));

        (setup.Inputs.Count >= 2 ? Rb2 : Rb1).IsChecked = true;
        // The Switching enum value is used directly as the combo index.
        CmbSwitching.SelectedIndex = (int)setup.Switching;
        (setup.Sections >= 2 ? RbS2 : RbS1).IsChecked = true;
        ChkTie.IsChecked = setup.SectionTie;
        Groups.ItemsSource = _groups;
        Inputs.ItemsSource = _inputs;

        _ready = true;
        // The first real refresh runs once every control and row is in place.
        Refresh();
    }

    /// <summary>Подпись линии питания ввода.</summary>
    private string LineText(int i)
    {
        // Supply inputs are matched to intake inputs by position. A missing position gives null
        // and the "not set" text.
        var inp = i < _supply.Inputs.Count ? _supply.Inputs[i] : null;
        // If the linked panel id is found, its name is used. An unknown id gives "?", and no id
        // gives the "not linked" text.
        var feed = inp?.PanelId is { } pid ? _all.FirstOrDefault(p => p.Id == pid)?.Name ?? "?" : "щит не привязан";
        return inp is { Runs.Count: > 0 }
            ? $"Питание ввода {i + 1} → {feed}: {string.Join(" → ", inp.Runs.Select(r => r.Title))}"
            : $"Линия от ТП для ввода {i + 1} не задана — «Электроснабжение»";
    }

    /// <summary>
    /// The tie flag is set only when two sections are chosen, so a checked tie box is ignored while
    /// one section is selected.
    /// </summary>
    private IntakeSetup Read() => new()
    {
        Inputs = _inputs.Select(r => r.ToModel()).ToList(),
        Switching = (IntakeSwitching)Math.Max(0, CmbSwitching.SelectedIndex),
        Sections = RbS2.IsChecked == true ? 2 : 1,
        SectionTie = RbS2.IsChecked == true && ChkTie.IsChecked == true
    };

    private void Refresh()
    {
        if (!_ready) return;
        var main = ChkMain.IsChecked == true;
        PnlBody.IsEnabled = main;
        PnlBody.Opacity = main ? 1 : 0.5;
        // A switching mode only applies when there are two inputs.
        CmbSwitching.IsEnabled = _inputs.Count >= 2;
        ChkTie.IsEnabled = RbS2.IsChecked == true;
        SecGroups.Visibility = RbS2.IsChecked == true && _groups.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        var setup = Read();
        // The summary of a non-main panel ignores the setup and says that the panel is fed from
        // another panel's group.
        TxtSummary.Text = main ? setup.Summary : "не главный — питается от группы другого щита («Питается от»)";

        // временная копия щита с тумблером и раскладкой — проверка цепочки питания
        var temp = new Panel
        {
            Id = _panel.Id, Name = _panel.Name,
            IsMain = main, Intake = setup,
            SupplyGroupId = main ? null : _panel.SupplyGroupId
        };
        // The groups are copied with only their id, number, panel id and current section. First
        // always finds a row, because _groups was built from these same groups.
        foreach (var g in _panel.Groups)
            temp.Groups.Add(new PanelGroup
            {
                Id = g.Id, GroupNumber = g.GroupNumber, PanelId = g.PanelId,
                Section = _groups.First(x => x.Group == g).Section, Panel = temp
            });
        // The original panel is excluded by reference and the temporary copy is added in its
        // place. Only issues attached to the copy are kept.
        var others = _all.Where(p => p != _panel).ToList();
        // A panel that is not main gets no check and an empty issue list.
        var issues = main
            ? NetworkTopology.Check(others.Append(temp).ToList(), _supply)
                .Where(i => i.Panel == temp).Select(i => i.Message).ToList()
            : new System.Collections.Generic.List<string>();
        SecIssues.Visibility = issues.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        TxtIssues.Text = string.Join("\n", issues.Select(x => "⚠ " + x));
    }

    private void Main_Changed(object sender, RoutedEventArgs e) => Refresh();
    /// <summary>
    /// Shared handler for the other controls; it only recomputes the state.
    /// </summary>
    private void Any_Changed(object sender, RoutedEventArgs e) => Refresh();

    private void Count_Changed(object sender, RoutedEventArgs e)
    {
        // The handler returns early only while the dialog is not ready and no rows exist. Once
        // rows exist, it pads or trims them to the selected count, even during construction.
        if (!_ready && _inputs.Count == 0) return;
        // New rows start from a default IntakeInput and take the supply line for their position.
        var n = Rb2.IsChecked == true ? 2 : 1;
        while (_inputs.Count < n) _inputs.Add(new InputRow(_inputs.Count, new IntakeInput(), LineText(_inputs.Count), Refresh));
        while (_inputs.Count > n) _inputs.RemoveAt(_inputs.Count - 1);
        // With a single input the switching selection is reset to the first option.
        if (n == 1) CmbSwitching.SelectedIndex = 0;
        // List<T> raises no collection-change notifications, so the source is detached and
        // reattached to make the list show added or removed rows.
        Inputs.ItemsSource = null;
        Inputs.ItemsSource = _inputs;
        Refresh();
    }

    private void Sections_Changed(object sender, RoutedEventArgs e)
    {
        // Choosing one section moves every group to section index 0. Each setter also calls
        // Refresh.
        if (RbS1.IsChecked == true)
            foreach (var g in _groups) g.SectionIndex = 0;
        Refresh();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        IsMain = ChkMain.IsChecked == true;
        Setup = Read();
        // Keys are group ids. With one section every group maps to 1; with two, a row at index 1
        // maps to 2.
        foreach (var g in _groups) Sections[g.Group.Id] = Setup.Sections > 1 ? g.Section : 1;
        // Setting DialogResult to true closes a dialog opened with ShowDialog and reports
        // acceptance.
        DialogResult = true;
    }
}
