/*
 * Edits the project's power-supply data in a window: the 10/0.4 kV substation and source fields,
 * plus a list of inputs, each with a chain of cable or overhead-line segments running from the
 * source to a panel. The constructor copies the view model's inputs into a draft list and fills
 * the fields while `_loading` is set, so field events do not write back. After that, every field
 * edit goes through Changed, which calls Store to write the fields into the active input and its
 * selected segment, then restarts a 200 ms timer. The timer's tick calls Refresh, which builds
 * supply data from clones of the drafts, runs SupplyChain.Build for the active input and redraws
 * the chain and the result text. Switching input or segment calls Store before LoadInput or
 * LoadRun, so edits are kept. Only Ok_Click validates the drafts and replaces the view model's
 * supply data.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Calc.Impedance;
using Elrotia.Domain.Calc.ShortCircuit;
using Elrotia.Domain.Models;
using Elrotia.Domain.Network;
using Elrotia.Domain.Reference;
using Elrotia.WPF.ViewModels;
using MediaBrush = System.Windows.Media.Brush;
using Panel = Elrotia.Domain.Models.Panel;

namespace Elrotia.WPF.Views;

/// <summary>
/// Диалог электроснабжения: данные ТП 10/0,4 кВ и питающей сети, вводы и цепочки
/// участков (кабель / провод ВЛ) от источника до щита с пересчётом итогов.
/// </summary>
public partial class SupplyDialog : Window
{
    /// <summary>
    /// Used both to format and to parse numbers, so fields show a decimal comma; Num also turns
    /// dots into commas, so either separator is accepted.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
    /// <summary>
    /// Suggested sizes shared by the phase and PE section combos; any typed value is still parsed
    /// by Store.
    /// </summary>
    private static readonly string[] Sections = ["16", "25", "35", "50", "70", "95", "120", "150", "185", "240", "300"];

    /// <summary>Строка ручного ввода трансформатора (по паспорту), а не запись справочника.</summary>
    private const string ManualTransformer = "— вручную (по паспорту) —";

    /// <summary>
    /// Source of the initial supply data, panels and design settings, and the target written on OK.
    /// </summary>
    private readonly MainViewModel _vm;
    /// <summary>
    /// Snapshot of the panel models taken when the window opens; intake combo index k maps to
    /// `_panels[k - 1]`.
    /// </summary>
    private readonly List<Panel> _panels;
    /// <summary>
    /// Draft inputs edited in place; the view model sees them only in Ok_Click.
    /// </summary>
    private readonly List<SupplyInput> _inputs;
    /// <summary>
    /// `_cur` indexes `_inputs`; `_sel` indexes the current input's Segments and is -1 when nothing
    /// is selected.
    /// </summary>
    private int _cur, _sel = -1;     // активный ввод; выбранный участок внутри него
    /// <summary>Пока поля заполняются из данных — события полей отключены.</summary>
    private bool _loading = true, _fillingTr;
    /// <summary>
    /// Technical conditions as read at open; Ok_Click writes back only when the text differs from
    /// this.
    /// </summary>
    private readonly string? _tuWas;

    /// <summary>
    /// Debounce: each edit restarts the timer, so Refresh runs once, 200 ms after the last change.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };

    public SupplyDialog(MainViewModel vm)
    {
        InitializeComponent();
        DarkChrome.Apply(this);    // тёмная шапка окна
        _vm = vm;
        // The panel list is copied once; SupplyInput refers to panels by Id.
        _panels = vm.Panels.Select(p => p.Model).ToList();
        var sp = vm.Supply;
        // Inputs are deep-copied, and their Runs become the draft's Segments.
        _inputs = sp.Inputs.Select(Clone).ToList();   // черновик: закрытие без «ОК» ничего не меняет

        // Category 1..3 maps to index 0..2 and is clamped: category 0 gives index 0, category 5
        // gives index 2.
        CmbCategory.SelectedIndex = Math.Max(0, Math.Min(2, sp.ReliabilityCategory - 1));
        // Enum values are used directly as combo indices, so the combo items must follow the enum
        // order.
        CmbEarthing.SelectedIndex = (int)sp.Earthing;
        CmbSource.SelectedIndex = (int)sp.SourceKind;
        TxtSourceValue.Text = sp.SourceValue?.ToString("0.###", Ru) ?? "";
        // ТУ — общие для чертежа: читаются из «Проекта», на «ОК» пишутся обратно.
        _tuWas = AcadIntegration.ReadTechConditions?.Invoke();
        // A non-empty project value wins; otherwise the supply's own SourceNote is shown.
        TxtSourceNote.Text = _tuWas is { Length: > 0 } ? _tuWas : sp.SourceNote ?? "";
        // The label and tooltip change only when a project reader is available.
        if (AcadIntegration.ReadTechConditions != null)
        {
            LblTu.Text = "Технические условия — номер, дата, кем выданы (общие для чертежа: окно «Проект»)";
            TxtSourceNote.ToolTip = "Поле «Проекта» — одно на чертёж для всех разделов; здесь и в «Проекте» одно и то же";
        }

        // Справочник трансформаторов; первая строка — ручной ввод по паспорту.
        var catalog = new List<object> { ManualTransformer };
        // Entries are sorted by insulation, series, rating and primary voltage. The list mixes the
        // manual string with Entry objects, and the code tells them apart by type.
        catalog.AddRange(TransformerCatalog.All.OrderBy(e => e.Insulation).ThenBy(e => e.Series).ThenBy(e => e.SnKva).ThenBy(e => e.U1Kv));
        CmbTransformer.ItemsSource = catalog;
        var t = sp.Transformer;
        // The stored transformer is shown as its catalog entry when Find matches it; otherwise the
        // manual row is selected.
        CmbTransformer.SelectedItem = t == null ? ManualTransformer : TransformerCatalog.Find(t) ?? (object)ManualTransformer;
        // Manual case only: the Sn/uk/Pk fields are filled from the stored data. These text
        // handlers are attached below, so they do not fire here.
        if (t != null && CmbTransformer.SelectedItem is string) FillTr(t);
        // At least one transformer is shown even if the stored count is 0.
        TxtTrCount.Text = Math.Max(1, sp.TransformerCount).ToString();
        TxtR0.Text = t?.R0mOhm?.ToString("0.###", Ru) ?? "";
        TxtX0.Text = t?.X0mOhm?.ToString("0.###", Ru) ?? "";
        // Правка Sн/uк/Pк при ручном вводе — сразу пересчёт Zт.
        foreach (var b in new[] { TxtSn, TxtUk, TxtPk })
            b.TextChanged += (_, _) =>
            {
                // Catalog entries have read-only fields and are filled by FillTr, so only manual
                // edits recompute.
                if (_fillingTr || CmbTransformer.SelectedItem is TransformerCatalog.Entry) return;
                // Needs both Sn and uk to parse. Pk is optional and without it only Z is shown.
                if (Num(TxtSn.Text) is { } sn && Num(TxtUk.Text) is { } uk)
                    ShowZ(new TransformerData { SnKva = sn, UkPercent = uk, PkW = Num(TxtPk.Text), Connection = CmbConnection.Text });
            };
        // Index 0 is a placeholder meaning "no explicit panel"; LoadInput and Store shift indices
        // by one around it.
        CmbIntake.ItemsSource = new[] { "— корень дерева —" }.Concat(_panels.Select(p => p.Name)).ToList();
        // Overhead-line marks come first, then cable names, in one editable list.
        CmbMark.ItemsSource = Elrotia.Domain.Reference.OverheadLines.Marks()
            .Concat(Elrotia.Domain.Reference.CableCatalog.Names()).ToList();
        CmbS.ItemsSource = CmbPe.ItemsSource = Sections;
        CmbTuA.ItemsSource = TuRatings;

        // Любая правка поля — пересчёт с задержкой.
        foreach (var ctrl in new UIElement[] { SecTp, SecInput })
        {
            // Routed events bubble from any child of these two sections, so fields added inside
            // them are covered without separate handlers.
            ctrl.AddHandler(TextBoxBase.TextChangedEvent, (TextChangedEventHandler)((_, _) => Changed()));
            ctrl.AddHandler(Selector.SelectionChangedEvent, (SelectionChangedEventHandler)((_, _) => Changed()));
            ctrl.AddHandler(ToggleButton.CheckedEvent,   (RoutedEventHandler)((_, _) => Changed()));
            ctrl.AddHandler(ToggleButton.UncheckedEvent, (RoutedEventHandler)((_, _) => Changed()));
        }
        // One-shot use: the timer stops itself before recalculating.
        _timer.Tick += (_, _) => { _timer.Stop(); Refresh(); };
        // After close, late events hit the `_loading` guard and do not touch the drafts.
        Closed += (_, _) => { _timer.Stop(); _loading = true; };

        // Loaded while `_loading` is still true from its initializer. The flag is cleared next,
        // because ShowSourceUnit and Refresh return early while it is set.
        LoadInput(0);
        _loading = false;
        ShowSourceUnit();
        Refresh();
    }

    // ---- Вводы: кнопки выбора сверху ----

    private void BuildChips()
    {
        // Rebuilt from scratch on every LoadInput, so captions and the checked chip follow `_cur`.
        InputChips.Children.Clear();
        for (var i = 0; i < _inputs.Count; i++)
        {
            // A per-iteration copy, so each chip's handler selects its own input.
            var idx = i;
            var n = new RadioButton
            {
                Style = (Style)FindResource("Chip"), GroupName = "inputs",
                IsChecked = i == _cur, Content = $"Ввод {i + 1} — {PanelName(_inputs[i]) ?? "щит не выбран"}",
                Margin = new Thickness(0, 0, 6, 4),
            };
            // IsChecked is set before this handler is attached, so creating the chip does not
            // trigger it. Store saves the current input before the switch.
            n.Checked += (_, _) => { if (!_loading) { Store(); LoadInput(idx); Refresh(); } };
            InputChips.Children.Add(n);
        }
        var add = new Button { Style = (Style)FindResource("BtnSmQ"), Content = "+ ввод",
            Margin = new Thickness(0, 0, 0, 4),
            ToolTip = "Ещё ввод: вторая секция ГРЩ (у каждой свой ввод) или второй ВРУ" };
        // Saves the current input, appends an empty one and switches to it; LoadInput rebuilds the
        // chips, including the new one.
        add.Click += (_, _) =>
        {
            Store();
            _inputs.Add(new SupplyInput());
            LoadInput(_inputs.Count - 1);
            Refresh();
        };
        InputChips.Children.Add(add);
    }

    /// <summary>
    /// An explicit PanelId gives that panel's name, or null if the panel is gone. When no input has
    /// a PanelId and panels exist, the first root of the panel tree is named; otherwise null.
    /// </summary>
    private string? PanelName(SupplyInput inp) =>
        inp.PanelId is { } id ? _panels.FirstOrDefault(p => p.Id == id)?.Name
        : _panels.Count > 0 && !_inputs.Any(x => x.PanelId is not null)
            ? PanelTree.Build(_panels).Roots.FirstOrDefault()?.Name   // старый проект без выбора
            : null;

    private void LoadInput(int i)
    {
        // The outer flag is restored rather than cleared, so nesting inside another loading block
        // keeps suppression on.
        var was = _loading;
        _loading = true;
        _cur = i;
        var inp = _inputs[i];
        TxtInputTitle.Text = $"Ввод {i + 1}";
        // The first input cannot be deleted, matching the guard in DelInput_Click.
        BtnDelInput.Visibility = i > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Example: a PanelId matching `_panels[2]` selects index 3; an unset or missing panel
        // selects the placeholder at 0.
        CmbIntake.SelectedIndex = inp.PanelId is { } id && _panels.FindIndex(p => p.Id == id) is var ix && ix >= 0 ? ix + 1 : 0;
        RbFromPoint.IsChecked = inp.Point != null;
        RbFromTp.IsChecked = inp.Point == null;
        TxtPointName.Text = inp.Point?.Name ?? "";
        TxtPointIk3.Text = inp.Point?.Ik3Ka?.ToString("0.###", Ru) ?? "";
        TxtPointIk1.Text = inp.Point?.Ik1Ka?.ToString("0.###", Ru) ?? "";
        TxtPointLoop.Text = inp.Point?.LoopOhm?.ToString("0.###", Ru) ?? "";
        TxtPointNote.Text = inp.Point?.Note ?? "";
        CmbTuA.Text = inp.TuBreakerA?.ToString() ?? "";
        // Enum value used directly as a combo index.
        CmbTuCurve.SelectedIndex = (int)inp.TuBreakerCurve;
        RbDropSeg.IsChecked = inp.Drop == ExternalDrop.ComputeSegmentMethod;
        RbDropFrom.IsChecked = inp.Drop == ExternalDrop.AlreadyFromSource;
        RbDropGiven.IsChecked = inp.Drop == ExternalDrop.Given;
        TxtDropGiven.Text = inp.DropGivenPercent?.ToString("0.##", Ru) ?? "";
        // Switching input selects its first segment, or none when the chain is empty.
        _sel = inp.Segments.Count > 0 ? 0 : -1;
        LoadRun();
        ShowSourceMode();
        BuildChips();
        _loading = was;
    }

    /// <summary>
    /// Deleting always returns to input 0, the one that cannot be removed.
    /// </summary>
    private void DelInput_Click(object sender, RoutedEventArgs e)
    {
        if (_cur == 0) return;
        if (!global::Obvovio.Ui.Ask.Confirm("Удалить ввод",
            $"Удалить ввод {_cur + 1} ({PanelName(_inputs[_cur]) ?? "щит не выбран"}) вместе с его линией?",
            "Удалить", "Оставить")) return;
        _inputs.RemoveAt(_cur);
        LoadInput(0);
        Refresh();
    }

    // ---- Участки цепочки выбранного ввода ----

    /// <summary>Выбранный участок внутри выбранного ввода; null — ничего не выбрано.</summary>
    private CableRun? SelRun =>
        _sel >= 0 && _sel < _inputs[_cur].Segments.Count ? _inputs[_cur].Segments[_sel] : null;

    /// <summary>
    /// Fills the segment editor from SelRun, with `_loading` set so the writes do not come back
    /// through Changed.
    /// </summary>
    private void LoadRun()
    {
        var was = _loading;
        _loading = true;
        var s = SelRun;
        Editor.Visibility = s == null ? Visibility.Collapsed : Visibility.Visible;
        if (s != null)
        {
            var n = _inputs[_cur].Segments.Count;
            TxtEditTitle.Text = $"Участок {_sel + 1} из {n}";
            // Arrows are enabled only where Move has a neighbour to swap with.
            BtnLeft.IsEnabled = _sel > 0;
            BtnRight.IsEnabled = _sel < n - 1;

            RbWire.IsChecked = s.Kind == RunKind.OverheadLine;
            RbCable.IsChecked = s.Kind == RunKind.Cable;
            // Марка — название кабеля или провода ВЛ.
            CmbMark.Text = s.Mark;
            // The same mark goes to both the cable combo and the wire-name box; Store reads the
            // one that matches the kind.
            TxtWireName.Text = s.Mark;
            // Any layout beginning "3L+N+PE" (including a refined one) selects index 1; everything
            // else selects index 0.
            CmbLayout.SelectedIndex = s.Layout.StartsWith("3L+N+PE") ? 1 : 0;
            CmbS.Text = s.SectionMm2?.ToString("0.##", Ru) ?? "";
            CmbPe.Text = s.PeSectionMm2?.ToString("0.##", Ru) ?? "";
            TxtR0w.Text = s.R0OhmKm?.ToString("0.###", Ru) ?? "";
            TxtX0w.Text = s.X0OhmKm?.ToString("0.###", Ru) ?? "";
            TxtR0n.Text = s.R0NeutralOhmKm?.ToString("0.###", Ru) ?? "";
            // Parallel count is shown as at least 1.
            TxtN.Text = Math.Max(1, s.Parallel).ToString();
            TxtL.Text = s.LengthM?.ToString("0.#", Ru) ?? "";
            TxtRoute.Text = s.Route ?? "";
            ChkRes.IsChecked = s.ResNetwork;
            ChkSpec.IsChecked = s.InSpec ?? false;
            ShowKind();
        }
        _loading = was;
    }

    private void ShowKind()
    {
        var wire = RbWire.IsChecked == true;
        PnlCable.Visibility = wire ? Visibility.Collapsed : Visibility.Visible;
        PnlWire.Visibility = wire ? Visibility.Visible : Visibility.Collapsed;
        ShowRef();
    }

    private void ShowRef()
    {
        // Reference lookup for the selected segment; null hides the reference panel.
        var p = SelRun is { } run ? Elrotia.Domain.Reference.OverheadLines.Pick(run) : null;
        PnlRef.Visibility = p == null ? Visibility.Collapsed : Visibility.Visible;
        // The convert button is offered when the lookup reports an incomplete match or finds no
        // conductor.
        BtnToWire.Visibility = p?.Incomplete != null || (p != null && p.Conductor == null)
            ? Visibility.Visible : Visibility.Collapsed;
        TxtRunRef.Text = p is { Conductor: { } c }
            ? $"Справочник проводов ВЛ: {Elrotia.Domain.Reference.OverheadLines.Text(c)}; x0 — значение завода «Электрокабель»"
              + (p.NeutralNote is { } nn ? ". " + nn : "")
            : p?.Problem ?? "";
        // Muted only when there is nothing to show, or a full conductor with no neutral note; any
        // other outcome uses the warning colour.
        TxtRunRef.Foreground = p is null or { Conductor: not null, NeutralNote: null }
            ? (MediaBrush)FindResource("B.Muted")
            : (MediaBrush)FindResource("B.Warn");
    }

    /// <summary>Переводит участок в провод ВЛ: имя и r0 — из справочника, x0 вводит пользователь.</summary>
    private void ToWire_Click(object sender, RoutedEventArgs e)
    {
        // Needs both a selected segment and a reference result.
        if (SelRun is not { } s || Elrotia.Domain.Reference.OverheadLines.Pick(s) is not { } p) return;
        // Field writes are suppressed; the radio is checked only after the flag is cleared, so its
        // change event is not suppressed.
        _loading = true;
        TxtWireName.Text = p.Incomplete?.Title ?? s.Mark.Trim();
        // Without an incomplete entry, both resistances are left empty.
        TxtR0w.Text = p.Incomplete?.R20OhmPerKm.ToString("0.###", Ru) ?? "";
        TxtR0n.Text = p.Incomplete?.R20NeutralOhmPerKm.ToString("0.###", Ru) ?? "";
        TxtX0w.Text = "";   // x0 вводит пользователь
        _loading = false;
        RbWire.IsChecked = true;
        TxtX0w.Focus();
    }

    private void ShowSourceMode()
    {
        var byPoint = RbFromPoint.IsChecked == true;
        PnlPoint.Visibility = byPoint ? Visibility.Visible : Visibility.Collapsed;
        // The segment method is disabled for a network-point source; a checked segment method
        // moves to "already from source".
        RbDropSeg.IsEnabled = !byPoint;
        // От точки сети падение по участкам не считается — берём «уже от источника».
        if (byPoint && RbDropSeg.IsChecked == true) RbDropFrom.IsChecked = true;
    }

    /// <summary>Новый участок: первый — СИП-4 сети РЭС, следующие — с маркой предыдущего.</summary>
    private void AddRun()
    {
        var segs = _inputs[_cur].Segments;
        // The first segment of an input fed from the substation gets network-owned SIP-4 defaults,
        // outside the specification and laid in air. Later ones copy the previous mark and are
        // included in the specification.
        bool firstEver = segs.Count == 0 && _inputs[_cur].Point is null;
        segs.Add(firstEver
            ? new CableRun { Mark = "СИП-4", ResNetwork = true, InSpec = false, Method = InstallationMethod.Air }
            : new CableRun { Mark = segs.LastOrDefault()?.Mark ?? "", InSpec = true });
        // The new segment becomes selected, so the editor opens on it.
        _sel = segs.Count - 1;
        LoadRun();
        Refresh();
    }

    private void DelRun_Click(object sender, RoutedEventArgs e)
    {
        if (SelRun is not { } s) return;
        if (!global::Obvovio.Ui.Ask.Confirm("Удалить участок",
            $"Удалить участок {_sel + 1} «{(s.Title.Length > 0 ? s.Title : "не задан")}»?",
            "Удалить", "Оставить")) return;
        _inputs[_cur].Segments.RemoveAt(_sel);
        // Example: three segments, delete index 2 gives `_sel = min(2, 1) = 1`. Deleting the only
        // segment gives -1, which hides the editor.
        _sel = Math.Min(_sel, _inputs[_cur].Segments.Count - 1);
        LoadRun();
        Refresh();
    }

    /// <summary>Сдвиг выбранного участка по цепочке влево/вправо.</summary>
    private void MoveLeft_Click(object sender, RoutedEventArgs e) => Move(-1);
    private void MoveRight_Click(object sender, RoutedEventArgs e) => Move(+1);

    private void Move(int d)
    {
        var segs = _inputs[_cur].Segments;
        var j = _sel + d;
        // Also rejects moves past either end of the chain.
        if (SelRun == null || j < 0 || j >= segs.Count) return;
        // Saves field edits into the segment before it changes position.
        Store();
        (segs[_sel], segs[j]) = (segs[j], segs[_sel]);
        // The selection follows the moved segment.
        _sel = j;
        LoadRun();
        Refresh();
    }

    // Любое изменение поля: сохранить и перезапустить таймер пересчёта
    private void Changed()
    {
        if (_loading) return;
        // Data and visibility update at once; only the chain calculation is deferred.
        Store(); ShowKind(); ShowSourceMode(); _timer.Stop(); _timer.Start();
    }

    /// <summary>Поля диалога → активный ввод и его выбранный участок.</summary>
    private void Store()
    {
        var inp = _inputs[_cur];
        // Undoes the placeholder offset of the intake combo; index 0 or out of range gives no
        // panel.
        inp.PanelId = CmbIntake.SelectedIndex > 0 && CmbIntake.SelectedIndex - 1 < _panels.Count
            ? _panels[CmbIntake.SelectedIndex - 1].Id : null;
        // A new point is built from the fields on every Store. Choosing the substation drops the
        // point from the model, although its text stays in the fields.
        inp.Point = RbFromPoint.IsChecked == true
            ? new NetworkPoint
            {
                Name = TxtPointName.Text.Trim(),
                Ik3Ka = Pos(TxtPointIk3.Text), Ik1Ka = Pos(TxtPointIk1.Text),
                LoopOhm = Pos(TxtPointLoop.Text),
                Note = string.IsNullOrWhiteSpace(TxtPointNote.Text) ? null : TxtPointNote.Text.Trim(),
            }
            : null;
        // Non-numeric, zero or negative ratings become null.
        inp.TuBreakerA = int.TryParse(CmbTuA.Text.Trim(), out var ta) && ta > 0 ? ta : null;
        // No selection (-1) is clamped to the first curve.
        inp.TuBreakerCurve = (TripCurve)Math.Max(0, CmbTuCurve.SelectedIndex);
        // Priority is "from source", then "given", then the segment method as the default.
        inp.Drop = RbDropFrom.IsChecked == true ? ExternalDrop.AlreadyFromSource
            : RbDropGiven.IsChecked == true ? ExternalDrop.Given
            : ExternalDrop.ComputeSegmentMethod;
        // Unlike Pos, zero is allowed here; negatives and unparsable text become null.
        inp.DropGivenPercent = Num(TxtDropGiven.Text) is { } d && d >= 0 ? d : null;

        // Without a selected segment, only the input-level fields are stored.
        if (SelRun is not { } s) return;
        s.Kind = RbWire.IsChecked == true ? RunKind.OverheadLine : RunKind.Cable;
        s.Mark = (s.Kind == RunKind.OverheadLine ? TxtWireName.Text : CmbMark.Text).Trim();
        // Index 1 keeps a refined layout such as "3L+N+PE …" and writes plain "3L+N+PE" otherwise;
        // index 0 always gives "3L+PEN".
        s.Layout = CmbLayout.SelectedIndex == 1
            ? (s.Layout.StartsWith("3L+N+PE") ? s.Layout : "3L+N+PE")   // не сбивать уточнённую схему
            : "3L+PEN";
        s.SectionMm2 = Pos(CmbS.Text);
        s.PeSectionMm2 = Pos(CmbPe.Text);
        s.R0OhmKm = Pos(TxtR0w.Text);
        s.X0OhmKm = Pos(TxtX0w.Text);
        s.R0NeutralOhmKm = Pos(TxtR0n.Text);
        // Non-numeric or non-positive counts default to 1.
        s.Parallel = int.TryParse(TxtN.Text.Trim(), out var n) && n > 0 ? n : 1;
        s.LengthM = Pos(TxtL.Text);
        s.Route = string.IsNullOrWhiteSpace(TxtRoute.Text) ? null : TxtRoute.Text.Trim();
        var inNet = ChkRes.IsChecked == true;
        var spec = ChkSpec.IsChecked == true;
        // When network ownership changes, the spec flag is reset: network segments go out of the
        // specification and own segments go in. A spec checkbox change made in the same pass is
        // overridden.
        if (inNet != s.ResNetwork) spec = !inNet;   // сменилась принадлежность к сети РЭС — отметка по умолчанию
        s.ResNetwork = inNet;
        s.InSpec = spec;
        // Writes the reset flag and the mirrored mark back without re-entering Changed.
        _loading = true;
        ChkSpec.IsChecked = spec;
        if (s.Kind == RunKind.OverheadLine) CmbMark.Text = s.Mark; else TxtWireName.Text = s.Mark;
        _loading = false;
    }

    // ---- ТП 10/0,4 кВ ----

    private static readonly string[] TuRatings = ["16", "20", "25", "32", "40", "50", "63", "80", "100", "125", "160", "200", "250", "315", "400"];

    private void FillTr(TransformerData t)
    {
        // Blocks the Sn/uk/Pk handlers during the three writes; ShowZ runs once at the end.
        _fillingTr = true;
        TxtSn.Text = t.SnKva.ToString("0.##", Ru);
        TxtUk.Text = t.UkPercent.ToString("0.##", Ru);
        TxtPk.Text = t.PkW?.ToString("0", Ru) ?? "";
        CmbConnection.Text = t.Connection ?? "";
        _fillingTr = false;
        ShowZ(t);
    }

    /// <summary>Сопротивления трансформатора, приведённые к 400 В (ГОСТ 28249), —
    /// справка под полями Sн/uк/Pк.</summary>
    private void ShowZ(TransformerData t)
    {
        try
        {
            // Referred to 400 V. The catch below treats an ArgumentException as missing Sn or uk.
            var z = TransformerImpedance.Compute(t, 400);
            TxtTrZ.Text = $"Zт = {z.Z.ToString("0.##", Ru)} мОм" +
                (z.R is { } r ? $", Rт = {r.ToString("0.##", Ru)}, Xт = {z.X!.Value.ToString("0.##", Ru)} мОм" : ", Rт/Xт — нет Pк") +
                " (приведено к 400 В, ГОСТ 28249)" +
                (string.IsNullOrWhiteSpace(t.Connection) ? " · схема не задана — принята Y/Yн-0, уточните в РЭС" : "");
        }
        catch (ArgumentException) { TxtTrZ.Text = "Задайте Sн и uк"; }
    }

    private void Transformer_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Choosing a catalog entry overwrites the fields with its data.
        if (CmbTransformer.SelectedItem is TransformerCatalog.Entry c) FillTr(c.ToData());
        // Запись справочника правится только выбором; ручной ввод — по паспорту.
        var cat = CmbTransformer.SelectedItem is TransformerCatalog.Entry;
        // Catalog data is read-only; only the manual row allows editing.
        TxtSn.IsReadOnly = TxtUk.IsReadOnly = TxtPk.IsReadOnly = cat;
        CmbConnection.IsEnabled = !cat;
    }

    /// <summary>Сменился вид источника — обновить единицу его величины.</summary>
    private void Source_Changed(object sender, SelectionChangedEventArgs e) => ShowSourceUnit();

    private void ShowSourceUnit()
    {
        // Skipped during loading; the constructor calls it again after clearing the flag.
        if (_loading) return;                         // набор окна — не пользователь
        var k = Math.Max(0, CmbSource.SelectedIndex);
        // Index 1 takes power in MVA, indices 2 and 3 take current in kA, and index 0 has no
        // value.
        TxtSourceUnit.Text = k switch { 1 => "МВ·А", 2 or 3 => "кА", _ => "" };
        TxtSourceValue.IsEnabled = k > 0;              // есть — по нему считаем
    }

    // ---- Сопротивления нулевой последовательности ТП ----

    /// <summary>Поля R0/X0 видны для схемы Y/Yн или когда уже заполнены; подсказка —
    /// справочные значения для мощности или их отсутствие.</summary>
    private void ShowZ0()
    {
        // Spaces are removed, so "Y / Yн-0" matches. An empty scheme counts as Y/Yn, matching the
        // assumption ShowZ reports.
        var dyn = (CmbConnection.Text ?? "").Replace(" ", "");
        var yyn = dyn.Length == 0 || dyn.StartsWith("Y/Y", StringComparison.OrdinalIgnoreCase);
        // Any text in R0 or X0 counts as the user's own values, and they take priority.
        var own = TxtR0.Text.Trim().Length > 0 || TxtX0.Text.Trim().Length > 0;
        PnlZ0.Visibility = yyn || own ? Visibility.Visible : Visibility.Collapsed;
        var sn = Num(TxtSn.Text); var uk = Num(TxtUk.Text);
        // Reference zero-sequence values come from ScNetwork and require both Sn and uk.
        var r = sn is { } s && uk is { } u ? ScNetwork.YynZ0(s, u) : null;
        // Three messages: own values are in use, reference values would be used, or none exist and
        // single-phase fault current cannot be computed.
        TxtZ0Ref.Text = own
            ? "Введены свои значения (паспорт / протокол испытаний) — расчёт берёт их."
            : r is { } z
                ? $"Пусто — справочные для {sn:0} кВ·А: R0 = {z.R.ToString("0.#", Ru)}, X0 = {z.X.ToString("0.#", Ru)} мОм " +
                  "(Беляев 2008 табл. 2.4). Есть паспорт — впишите свои."
                : $"Для {(sn is { } sv ? sv.ToString("0", Ru) + " кВ·А" : "этой мощности")} справочных нет " +
                  "(есть для 100–1600 кВ·А" + (sn is { } sn2 && ScNetwork.YynZ0Searched(sn2) != null ? "; искали 02.11.2026: каталоги МЭТЗ, ГОСТ 28249, ЦБНТИ 1986, Беляев, ТПУ" : "") + ") — впишите из паспорта, иначе Iк1 не считается.";
    }
    // ---- Сборка данных электроснабжения ----

    /// <summary>Данные электроснабжения из полей диалога и переданных вводов.</summary>
    private SupplyData ReadSupply(IReadOnlyList<SupplyInput> inputs)
    {
        // A new object on every call; the availability flag starts from the stored supply.
        var s = new SupplyData
        {
            ExternalDataAvailable = _vm.Supply.ExternalDataAvailable,
            SourceKind = (SourceKind)Math.Max(0, CmbSource.SelectedIndex),
            SourceValue = Num(TxtSourceValue.Text),
            SourceNote = string.IsNullOrWhiteSpace(TxtSourceNote.Text) ? null : TxtSourceNote.Text.Trim(),
            TransformerCount = int.TryParse(TxtTrCount.Text.Trim(), out var trn) && trn > 0 ? trn : 1,
            Earthing = (EarthingSystem)Math.Max(0, CmbEarthing.SelectedIndex),
            ReliabilityCategory = Math.Max(0, CmbCategory.SelectedIndex) + 1,
        };
        // A catalog entry is converted; manual data needs positive Sn and uk, otherwise there is
        // no transformer.
        s.Transformer = CmbTransformer.SelectedItem is TransformerCatalog.Entry e
            ? e.ToData()
            : Num(TxtSn.Text) is { } sn && sn > 0 && Num(TxtUk.Text) is { } uk && uk > 0
                ? new TransformerData
                {
                    Type = "ручной ввод",
                    SnKva = sn, UkPercent = uk, PkW = Num(TxtPk.Text),
                    Connection = string.IsNullOrWhiteSpace(CmbConnection.Text) ? null : CmbConnection.Text.Trim(),
                    Confirmed = true, Source = "паспорт / опросный лист (ввод пользователя)",
                }
                : null;
        // User R0/X0 values apply to both catalog and manual transformers.
        if (s.Transformer is { } tr)
        {
            tr.R0mOhm = Pos(TxtR0.Text);
            tr.X0mOhm = Pos(TxtX0.Text);
        }
        s.SetInputs(inputs);
        // The flag is only raised here, never cleared.
        if (s.Transformer != null || s.Inputs.Any(i => i.Runs.Count > 0 || i.Point != null))
            s.ExternalDataAvailable = true;     // данные появились в диалоге
        return s;
    }

    private void Refresh()
    {
        if (_loading) return;
        ShowZ0();
        var inp = _inputs[_cur];
        // Works on clones, so whatever Build does with the data leaves the drafts alone; `_cur`
        // selects which input's chain is returned.
        var res = SupplyChain.Build(ReadSupply(_inputs.Select(Clone).ToList()), _cur, _panels, _vm.Design);
        BuildChain(res);
        TxtResult.Text = string.Join("\n", res.Summary) +
            (res.Notes.Count > 0 ? "\n" + string.Join("\n", res.Notes.Select(n => "• " + n)) : "");
        // Подпись кнопки текущего ввода: щит мог только что смениться.
        if (InputChips.Children.Count > _cur && InputChips.Children[_cur] is RadioButton v)
            v.Content = $"Ввод {_cur + 1} — {PanelName(inp) ?? "щит не выбран"}";
    }

    /// <summary>Схема цепочки: источник → участки → щит. Клик по узлу участка — к его
    /// редактированию; «+ участок» — в конец цепочки.</summary>
    private void BuildChain(SupplyChainResult res)
    {
        ChainPanel.Children.Clear();
        for (var i = 0; i < res.Links.Count; i++)
        {
            var l = res.Links[i];
            // Before the last link, an arrow and the add button are inserted, giving "… → +
            // участок → last node".
            if (i == res.Links.Count - 1)
            {
                ChainPanel.Children.Add(Arrow());
                var add = new Button { Style = (Style)FindResource("BtnSmQ"), Content = "+ участок",
                    VerticalAlignment = VerticalAlignment.Top,
                    ToolTip = "Добавить участок в конец цепочки: ВЛ до опоры присоединения (сеть РЭС), ответвление, кабельный ввод" };
                add.Click += (_, _) => { Store(); AddRun(); };
                ChainPanel.Children.Add(add);
            }
            // The arrow before the last link follows the button, so the last link is preceded by
            // two arrows.
            if (i > 0) ChainPanel.Children.Add(Arrow());
            // Only links tied to a segment are clickable; a click stores the fields, selects that
            // segment and recalculates.
            Action? click = l.SegmentIndex is { } idx
                ? () => { Store(); _sel = idx; LoadRun(); Refresh(); }
                : null;
            // A link with no segment index compares null with `_sel` and is never highlighted.
            ChainPanel.Children.Add(Node(l.Title, l.Sub, l.Result, l.SegmentIndex == _sel, click));
        }
    }

    private TextBlock Arrow() => new()
    {
        Text = "→", FontSize = 16, VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(4, 0, 4, 6), Foreground = (MediaBrush)FindResource("B.Muted"),
    };

    /// <summary>
    /// A fixed-width card with title, subtitle and result. The accent brushes mark the selected
    /// segment; a hand cursor and tooltip are added only when clickable.
    /// </summary>
    private Border Node(string title, string sub, string res, bool selected, Action? click)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = title, FontSize = 11, Foreground = (MediaBrush)FindResource("B.Text2"), TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(new TextBlock { Text = sub, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(new TextBlock { Text = res, FontSize = 11, Foreground = (MediaBrush)FindResource("B.Muted"), TextWrapping = TextWrapping.Wrap });
        var b = new Border
        {
            Child = stack, Width = 150, Padding = new Thickness(8, 6, 8, 6), CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(1),
            BorderBrush = (MediaBrush)FindResource(selected ? "B.Accent" : "B.Border2"),
            Background = (MediaBrush)FindResource(selected ? "B.AccentSoft" : "B.Surface"),
            Margin = new Thickness(0, 0, 0, 6),
        };
        if (click != null)
        {
            b.Cursor = System.Windows.Input.Cursors.Hand;
            b.ToolTip = "Щёлкните, чтобы править участок";
            b.MouseLeftButtonUp += (_, _) => click();
        }
        return b;
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // Нормы правятся в карточке проекта, раздел «Нормы».
        new ProjectCardDialog(_vm, "SecNorms") { Owner = this }.ShowDialog();
        // Recalculates after the modal card closes, so changed norms take effect.
        Refresh();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Saves the fields of the visible input before validating all of them.
        Store();
        for (var i = 0; i < _inputs.Count; i++)
        {
            // With several inputs, each needs a panel. A panel already used by an earlier input is
            // reported on the later one: inputs 1 and 3 on the same panel flag input 3.
            var problem = _inputs.Count > 1 && _inputs[i].PanelId is null ? "не выбран щит"
                : _inputs[i].PanelId is { } id && _inputs.Take(i).Any(x => x.PanelId == id)
                    ? "этот щит уже питается от другого ввода" : null;
            if (problem != null)
            {
                MessageBox.Show(this, $"Ввод {i + 1}: {problem}.", "Электроснабжение",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                ((RadioButton)InputChips.Children[i]).IsChecked = true;     // в проблемный ввод
                // The window stays open and nothing is written.
                return;
            }
        }
        // ТУ → общее поле «Проекта»
        var tu = TxtSourceNote.Text.Trim();
        // Written only when the text differs from what was read at open. A failure is logged and
        // the save continues.
        if (AcadIntegration.WriteTechConditions is { } put && tu != (_tuWas ?? "").Trim())
            try { put(tu); } catch (Exception ex) { Dbg.Error("ТУ → «Проект»", ex); }
        // The drafts themselves, not clones, become the model's inputs.
        _vm.Supply = ReadSupply(_inputs);
        _vm.IsDirty = true;
        _vm.RecalculateAllCommand.Execute(null);
        // Setting DialogResult closes the modal window.
        DialogResult = true;
    }

    /// <summary>
    /// Dots are turned into the ru-RU comma: "1.5" becomes "1,5" and parses to 1.5. Null or
    /// unparsable text gives null.
    /// </summary>
    private static double? Num(string s) =>
        double.TryParse((s ?? "").Trim().Replace('.', ','), System.Globalization.NumberStyles.Float, Ru, out var v) ? v : null;

    /// <summary>
    /// Only strictly positive numbers: "0" or "-2" give null.
    /// </summary>
    private static double? Pos(string s) => Num(s) is > 0 and var v ? v : null;

    /// <summary>Копия ввода — правки в диалоге не трогают данные до «ОК».</summary>
    private static SupplyInput Clone(SupplyInput i) => new()
    {
        PanelId = i.PanelId,
        Segments = i.Runs.Select(Clone).ToList(),
        Point = i.Point is { } x ? new NetworkPoint
        {
            Name = x.Name, Ik3Ka = x.Ik3Ka, Ik1Ka = x.Ik1Ka, LoopOhm = x.LoopOhm, Note = x.Note,
        } : null,
        TuBreakerA = i.TuBreakerA, TuBreakerCurve = i.TuBreakerCurve,
        Drop = i.Drop, DropGivenPercent = i.DropGivenPercent,
    };

    /// <summary>
    /// Field-by-field copy, so draft segments are separate objects from the model's runs.
    /// </summary>
    private static CableRun Clone(CableRun r) => new()
    {
        Kind = r.Kind, Mark = r.Mark, Layout = r.Layout, SectionMm2 = r.SectionMm2,
        PeSectionMm2 = r.PeSectionMm2, Parallel = r.Parallel, LengthM = r.LengthM, Method = r.Method,
        R0OhmKm = r.R0OhmKm, X0OhmKm = r.X0OhmKm, R0NeutralOhmKm = r.R0NeutralOhmKm,
        ResNetwork = r.ResNetwork, InSpec = r.InSpec, Route = r.Route,
    };
}
