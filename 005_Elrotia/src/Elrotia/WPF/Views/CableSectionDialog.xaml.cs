/*
 * Sizes a cable line: it reads load, network, installation and protection settings from the
 * controls, evaluates every available cross-section under both ampacity standards, and treats the
 * smallest section that passes every check as optimal unless the user has clicked another grid
 * row. Every change handler ends in Recalculate, and each handler returns early while _ready is
 * false, so the control changes made in the constructor and in ApplyMark do not recalculate
 * half-way. Recalculate rebuilds the grid, the tiles, the explanation texts and the _accepted row.
 * AddRow_Click and RemoveRow_Click collect accepted rows in _tableRows, and Acad_Click exports
 * that list either through an in-process command fed by a temp JSON file or through a background
 * call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;

namespace Elrotia.WPF.Views;

/// <summary>
/// Калькулятор сечения и длительно допустимого тока кабеля по ПУЭ-6
/// (таблицы 1.3.4–1.3.7, 1.3.12, 1.3.26, поправки 1.3.3 / 1.3.23) и по
/// ГОСТ 31996-2012 — см. <see cref="CableAmpacityCalculator"/>.
/// </summary>
public partial class CableSectionDialog : Window
{
    /// <summary>
    /// Used only to format output with a decimal comma; input parsing in Num uses the invariant
    /// culture instead.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Путь к чертежу проекта. Задан — таблица добавляется в этот чертёж;
    /// null — таблица создаётся в новом чертеже.
    /// </summary>
    public string? ProjectDrawing { get; set; }

    /// <summary>
    /// First entry of the mark list; selecting it makes SelectedMark return null, which unlocks
    /// material and insulation and makes ΔU use resistivity divided by section instead of catalog
    /// impedance.
    /// </summary>
    private const string ManualMark = "— вручную —";
    /// <summary>
    /// First entry of the breaker rating list; it fails int.TryParse in Recalculate, so the rating
    /// is then chosen from the calculated minimum.
    /// </summary>
    private const string AutoRating = "авто";
    /// <summary>
    /// Reference text that is only displayed in TxtMemo; nothing parses it.
    /// </summary>
    private const string Memo = "СТОЛБЕЦ ТАБЛИЦЫ. ПУЭ различает кабели по числу НАГРУЖЕННЫХ жил (п. 1.3.10): нулевой рабочий проводник трёхфазной 4-проводной сети и защитный PE не учитываются. Однофазная линия (L + N; N несёт полный ток) → «двухжильный»; трёхфазная (кабель 5×…, 4×… или 3×…) → «трёхжильный». «Одножильный» — отдельный кабель на каждую фазу. ГОСТ 31996 для многожильных даёт одно значение без деления на 2/3 жилы.\n\nIдоп = n · Iтабл · kt · kгр · kгрунт · kжил\n\n• kt — температура среды отличается от табличной (воздух +25 °С, земля +15 °С). k = √((θж − θ)/(θж − θ0)) — это и есть ПУЭ табл. 1.3.3. θж: ПУЭ +65 °С; ГОСТ: ПВХ +70 °С, СПЭ +90 °С.\n• kгр — несколько кабелей рядом, включая параллельные этой линии. В земле и в трубах в земле — ПУЭ табл. 1.3.26 (до 6 кабелей, по расстоянию в свету 100/200/300 мм). В коробе/на лотке пучком и вплотную в воздухе — табл. 1.3.12 (отдельные ЭП с Ки ≤ 0,7 — многослойно и пучками; группы ЭП и Ки > 0,7 — однослойно). В воздухе с зазором — снижения нет. Если кабелей больше, чем в таблице, — задайте kгр вручную (напр. по данным завода).\n• kгрунт — только при прокладке в земле, ПУЭ табл. 1.3.23: 0,8 К·м/Вт → 1,05; 1,2 → 1,00; 2,0 → 0,87; 3,0 → 0,75.\n• kжил — ГОСТ 31996: 5-жильные и 4-жильные с нагрузкой во всех жилах ×0,93; ПУЭ: 4-жильные алюминиевые ×0,92 (примечание к табл. 1.3.7).\n• n — число параллельных кабелей линии: Iдоп умножается на n, а сами кабели учитываются в kгр.\n• В трубе в земле — как в воздухе при температуре земли (ПУЭ п. 1.3.16).\n\nΔU — ГОСТ Р 50571.5.52-2011, прил. G: ρ при рабочей температуре (медь 0,0225, алюминий 0,036 Ом·мм²/м), x0 = 0,08 Ом/км, % от линейного (3ф: 400 или 380 В) или фазного (1ф: 230 или 220 В) напряжения — по выбору «Напряжение» (ТКП 339-2022 п. 8.2.1: 400/230 В). Если выбрана марка из базы — R берётся из её таблицы.\nКЗ — наименьшее сечение по термической стойкости Smin = Iкз·√t / C, C по ГОСТ 31996 табл. 23: медь ПВХ 107, алюминий ПВХ 70, медь СПЭ 137, алюминий СПЭ 89 А/мм².\n\nИсточник для РБ: ПУЭ 6-го изд., гл. 1.3 действует — ТКП 339-2022 её не заменяет (см. предисловие ТКП).";
    /// <summary>
    /// False until the constructor has filled the controls; ApplyMark also clears it briefly so its
    /// own radio changes do not re-enter Recalculate.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set while Recalculate replaces the grid rows and selects the accepted one, so
    /// Grid_SelectionChanged does not mistake that programmatic selection for a user pick.
    /// </summary>
    private bool _rebuilding;
    /// <summary>
    /// Section the user clicked in the grid; null means follow the optimal variant. It survives
    /// recalculations; if the section is no longer in the variant list, the optimal variant is
    /// accepted again.
    /// </summary>
    private double? _userSection;
    /// <summary>Принятый вариант — строка для таблицы AutoCAD, собранная
    /// при последнем пересчёте.</summary>
    private CableCalcTableRow? _accepted;
    /// <summary>Защита от повторных/наложенных экспортов в AutoCAD (+ блокировка
    /// кнопки на время процесса).</summary>
    private bool _acadBusy;

    /// <summary>
    /// Order matters: default names use Count + 1, and RemoveRow_Click removes by list index.
    /// </summary>
    private readonly List<CableCalcTableRow> _tableRows = new List<CableCalcTableRow>();

    /// <summary>
    /// All the defaults below are assigned while _ready is false, so the selection events they
    /// raise are ignored. Then ApplyMark runs before the first Recalculate, so the default mark's
    /// material and insulation are set before anything is calculated.
    /// </summary>
    public CableSectionDialog()
    {
        InitializeComponent();

        CmbMark.ItemsSource = new[] { ManualMark }.Concat(CableCatalog.Names()).ToList();
        CmbMark.SelectedItem = "ВВГнг(А)-LS";

        CmbCores.ItemsSource = new[] { 2, 3, 4, 5 };
        CmbCores.SelectedItem = 5;
        CmbParallel.ItemsSource = new[] { 1, 2, 3, 4, 5, 6 };
        // The parallel count is read through Text rather than SelectedItem, so a typed value also
        // works; BuildInput clamps it to 1..100.
        CmbParallel.Text = "1";
        TxtTemp.Text = F0(CableAmpacityCalculator.DefaultAmbientC(InstallationMethod.InAir));

        TxtMemo.Text = Memo;
        // Index 1 means 220 V here and in SelectedMains; any other index means 230 V.
        CmbMains.SelectedIndex = Mains.Current == MainsVoltage.V220 ? 1 : 0;

        CmbBrRating.ItemsSource = new[] { AutoRating }
            .Concat(ProtectionSelector.GetStandardCurrents().Select(x => x.ToString())).ToList();
        CmbBrRating.SelectedIndex = 0;

        _ready = true;
        ApplyMark();
        UpdateVisibility();
        Recalculate();
    }

    // ── реакции ────────────────────────────────────────────────────────

    private void Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        UpdateVisibility();
        Recalculate();
    }

    /// <summary>Переключатель 1ф/3ф сам ведёт жильность: 3 ↔ 5 (потом её
    /// можно задать вручную).</summary>
    private void Phase_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // Forces 5 cores for three-phase and 3 for single-phase; the user can change the core
        // count afterwards.
        CmbCores.SelectedItem = Rb3ph.IsChecked == true ? 5 : 3;
        Changed(sender, e);
    }

    private void Method_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // смена способа прокладки сбрасывает температуру по умолчанию
        TxtTemp.Text = F0(CableAmpacityCalculator.DefaultAmbientC(Method()));
        Changed(sender, e);
    }

    private void Mark_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        ApplyMark();
        Changed(sender, e);
    }

    /// <summary>Марка из базы определяет материал и изоляцию (блок 2).</summary>
    private void ApplyMark()
    {
        var mark = SelectedMark();
        var manual = mark == null;
        // In manual mode the four radios become editable again and keep whatever state they last
        // had.
        RbCu.IsEnabled = RbAl.IsEnabled = RbPvc.IsEnabled = RbXlpe.IsEnabled = manual;
        if (!manual)
        {
            // Clearing _ready keeps the radio events below from recalculating midway; Mark_Changed
            // recalculates once afterwards. Insulation counts as XLPE when its text contains "СПЭ"
            // or "сшит" in any letter case, otherwise as PVC.
            _ready = false;
            (mark!.Material == ConductorMaterial.Aluminium ? RbAl : RbCu).IsChecked = true;
            (mark.Insulation.Contains("СПЭ", StringComparison.OrdinalIgnoreCase)
             || mark.Insulation.Contains("сшит", StringComparison.OrdinalIgnoreCase) ? RbXlpe : RbPvc).IsChecked = true;
            _ready = true;
        }
    }

    private CableMark? SelectedMark()
    {
        // Null means manual mode, either the manual entry or no string selection; otherwise the
        // catalog lookup decides.
        if (CmbMark.SelectedItem is not string name || name == ManualMark) return null;
        return CableCatalog.TryFind(name);
    }

    /// <summary>
    /// Radios are checked in a fixed order; when none of the three is checked, laying in air is
    /// assumed.
    /// </summary>
    private InstallationMethod Method()
    {
        if (RbDuct.IsChecked == true) return InstallationMethod.InDuct;
        if (RbGround.IsChecked == true) return InstallationMethod.InGround;
        if (RbPipeGround.IsChecked == true) return InstallationMethod.InPipeInGround;
        return InstallationMethod.InAir;
    }

    private void UpdateVisibility()
    {
        var method = Method();
        var air = method == InstallationMethod.InAir;
        RowCores.Visibility = Vis(RbMulti.IsChecked == true);
        RowTouching.Visibility = Vis(air);
        // CmbTouching index 1 means "with a gap", matching AirTouching in BuildInput, so the
        // duct-mode row is shown for ducts and for touching cables in air.
        RowDuctMode.Visibility = Vis(method == InstallationMethod.InDuct
                                     || (air && CmbTouching.SelectedIndex != 1)); // только вплотную
        RowSpacing.Visibility = Vis(method is InstallationMethod.InGround or InstallationMethod.InPipeInGround);
        RowSoil.Visibility = Vis(method == InstallationMethod.InGround);
        TxtManualK.IsEnabled = ChkManualK.IsChecked == true;

        PnlBreaker.IsEnabled = ChkBreaker.IsChecked == true;
        // Breaker kinds at index 2 and 3 need the starting multiple; only index 3 also needs a
        // separate motor current.
        RowBrStart.Visibility = Vis(CmbBrKind.SelectedIndex >= 2);
        RowBrMotor.Visibility = Vis(CmbBrKind.SelectedIndex == 3);
        LblLoad.Text = RbByPower.IsChecked == true ? "Pр, кВт" : "Iр, А";
        // Both ground methods label the temperature as ground temperature.
        LblTemp.Text = method == InstallationMethod.InPipeInGround ? "t земли, °С"
                     : method == InstallationMethod.InGround ? "t земли, °С"
                     : "t воздуха, °С";
    }

    private MainsVoltage SelectedMains() => CmbMains.SelectedIndex == 1 ? MainsVoltage.V220 : MainsVoltage.V230;

    // ── входные данные ─────────────────────────────────────────────────

    private AmpacityInput BuildInput()
    {
        var three = Rb3ph.IsChecked == true;
        // Empty or unparsable cores fall back to 5 for three-phase and 3 for single-phase.
        // Parallel and nearby counts are clamped to 1..100: empty or "0" gives 1 and "250" gives
        // 100. Spacing falls back to 100 mm and soil resistivity to 1.2. AmbientC stays null for
        // empty or non-numeric text, and the manual group factor is passed only while its box is
        // checked.
        return new AmpacityInput
        {
            Material = RbAl.IsChecked == true ? ConductorMaterial.Aluminium : ConductorMaterial.Copper,
            Xlpe = RbXlpe.IsChecked == true,
            Construction = RbSingle.IsChecked == true ? CableConstruction.Single : CableConstruction.Multicore,
            Cores = CmbCores.SelectedItem is int c ? c : (three ? 5 : 3),
            ThreePhase = three,
            Method = Method(),
            AmbientC = Num(TxtTemp.Text),
            Parallel = Math.Min(Math.Max(Int(CmbParallel.Text) ?? 1, 1), 100),
            CablesNearby = Math.Min(Math.Max(Int(TxtNearby.Text) ?? 1, 1), 100),
            SpacingMm = CmbSpacing.SelectedIndex switch { 1 => 200, 2 => 300, _ => 100 },
            SoilResistivity = CmbSoil.SelectedIndex switch { 0 => 0.8, 2 => 2.0, 3 => 3.0, _ => 1.2 },
            DuctMode = CmbDuctMode.SelectedIndex == 1 ? DuctLoadMode.SeparateEach : DuctLoadMode.TwoNearest,
            AirTouching = CmbTouching.SelectedIndex != 1,
            GroupFactorOverride = ChkManualK.IsChecked == true ? Num(TxtManualK.Text) : null
        };
    }

    /// <summary>
    /// Derives every output in one pass: current and power, breaker, per-section verdicts, the
    /// accepted variant, grid, tiles, summary, _accepted and hints. Warnings accumulate in order
    /// and are joined at the end.
    /// </summary>
    private void Recalculate()
    {
        var warnings = new List<string>();
        var input = BuildInput();
        var three = input.ThreePhase;
        var mains = SelectedMains();
        var uNominal = Mains.NominalV(three, mains);
        // Radio captions are rewritten on every pass so they follow the selected mains voltage.
        Rb1ph.Content = $"1ф {Mains.PhaseV(mains):0} В";
        Rb3ph.Content = $"3ф {Mains.LineV(mains):0} В";

        // сеть и нагрузка
        var cos = Num(TxtCos.Text) ?? 0;
        // Empty text gives 0, which is out of range, so a missing cos φ also becomes 0.8 with a
        // warning.
        if (cos is <= 0 or > 1) { warnings.Add("cos φ должен быть в пределах (0; 1] — принят 0,8."); cos = 0.8; }
        var load = Num(TxtLoad.Text) ?? 0.0;
        double current, powerKw;
        // In current mode, power is back-calculated as k·U·I·cos/1000 with k = √3 for three-phase.
        // For example, with uNominal 400 V, 10 A and cos 0.8: 1.732·400·10·0.8/1000 ≈ 5.54 kW.
        if (RbByPower.IsChecked == true)
        {
            powerKw = load;
            current = load > 0 ? LoadCalculator.CalculateCurrent(load, cos, three, mains) : 0;
        }
        else
        {
            current = load;
            powerKw = (three ? Math.Sqrt(3) : 1.0) * uNominal * current * cos / 1000.0;
        }
        // The section loop still runs with no current, but every verdict with data is then empty
        // and none is Ok, so there is no optimal variant.
        if (current <= 0) warnings.Add("Задайте расчётный ток или мощность.");

        // автомат
        int? breaker = null;
        string curveLetter = "";
        var curve = TripCurve.C;
        TxtBrBasis.Text = "";
        // Without the checkbox or without current, breaker stays null and the default curve C is
        // never used.
        if (ChkBreaker.IsChecked == true && current > 0)
        {
            var kind = CmbBrKind.SelectedIndex;
            var selectedCurve = RbCurveB.IsChecked == true ? TripCurve.B
                              : RbCurveD.IsChecked == true ? TripCurve.D : TripCurve.C;
            curve = selectedCurve;
            curveLetter = TripCurves.Letter(selectedCurve);
            // The starting multiple is at least 1 and defaults to 6 when the field is empty or
            // unreadable.
            var blockCurrent = Math.Max(1.0, Num(TxtBrStart.Text) ?? 6.0);
            // Kind 3 uses the entered motor current capped at the design current, or the whole
            // current when the entry is empty or not positive. Kind 2 treats the whole current as
            // motor current; the other kinds have none.
            double? motor = kind switch
            {
                3 => Num(TxtBrMotor.Text) is { } m && m > 0 ? Math.Min(m, current) : current,
                2 => current,
                _ => null
            };
            var req = BreakerSelector.Requirement(new BreakerSelector.LoadProfile(
                kind >= 2, kind == 2, kind == 1, false, motor, blockCurrent, null),
                current, selectedCurve);
            // An explicit rating is used as given, even when too small, and only produces a
            // warning. With "авто", SelectRating may return null when the requirement exceeds the
            // series.
            int? chosen = int.TryParse(CmbBrRating.SelectedItem as string, out var rating) ? rating : null;
            breaker = chosen ?? ProtectionSelector.SelectRating(req.MinRatingA, null);
            TxtBrBasis.Text = req.Basis + "\nнаименьший допустимый Iн = " + F1(req.MinRatingA) + " А"
                              + (req.CurveHint == null ? "" : "\n" + req.CurveHint);
            // The 1e-9 tolerance keeps a rating equal to the requirement from being flagged
            // because of floating-point error.
            if (chosen is { } s && s + 1e-9 < req.MinRatingA)
                warnings.Add($"Автомат {s} А меньше требуемого по табл. В.1 ({F1(req.MinRatingA)} А).");
            if (breaker == null)
                warnings.Add("Требуемый номинал " + F1(req.MinRatingA) + " А выше ряда автоматов — нужен аппарат другой серии.");
        }

        // линия и проверки
        var standard = RbGost.IsChecked == true ? AmpacityStandard.Gost31996 : AmpacityStandard.Pue;
        var length = Num(TxtLength.Text) ?? 0;
        var duLimit = Num(TxtDuLimit.Text) ?? 5.0;
        var shortCurrent = Num(TxtIkz.Text) ?? 0;
        var shortTime = Num(TxtTkz.Text) ?? 0;
        // Computed even without fault data; it only affects verdicts and the summary when it is
        // above zero.
        var minSc = CableAmpacityCalculator.MinSectionForShortCircuit(shortCurrent, shortTime, input.Material, input.Xlpe);
        if (shortCurrent > 0 && shortTime > 5)
            warnings.Add("Длительность КЗ более 5 с — вне области ГОСТ 31996 (табл. 23).");
        var mark = SelectedMark();

        // варианты: каждое сечение по ПУЭ и ГОСТ
        var sections = CableAmpacityCalculator.Sections(AmpacityStandard.Pue, input)
            .Concat(CableAmpacityCalculator.Sections(AmpacityStandard.Gost31996, input))
            .Distinct().OrderBy(s => s).ToList();
        var variants = new List<(double Section, AmpacityResult Pue, AmpacityResult Gost, AmpacityResult Selected, double? Du, string Verdict, bool Ok)>();
        foreach (var section in sections)
        {
            var pue = CableAmpacityCalculator.Calculate(AmpacityStandard.Pue, input, section);
            var gost = CableAmpacityCalculator.Calculate(AmpacityStandard.Gost31996, input, section);
            var selected = standard == AmpacityStandard.Pue ? pue : gost;
            double? du = null;
            // ΔU needs both length and current. Without a catalog mark, r is resistivity divided
            // by section: with ρ 0.0225 and 2.5 mm², r = 0.009. With a mark, r and x come from the
            // catalog for that section.
            if (length > 0 && current > 0)
            {
                var (r, x) = mark == null
                    ? (CableCatalog.Resistivity(input.Material) / section, CableCatalog.DefaultReactanceOhmPerKm)
                    : CableCatalog.GetImpedance(mark.Name, section);
                du = LoadCalculator.VoltageDropPercentByCurrent(current, length, r, x, cos, three, input.Parallel, mains);
            }
            // The first failing check sets the verdict, in this order: no data, no load, heating,
            // breaker protection, fault clearing length, ΔU limit, thermal short-circuit minimum.
            // Only a section passing all of them is Ok. Example: Iдоп 40 A, Iр 32 A, breaker 40 A
            // passes protection, because 40 is not below 40.
            var ok = false;
            string verdict;
            if (selected.AllowedA is not { } allowed) verdict = selected.NoData ?? "нет данных";
            else if (current <= 0) verdict = "";
            else if (allowed < current) verdict = "мало по нагреву";
            else if (breaker is { } bk && allowed < bk) verdict = $"не защищён автоматом {bk} А (Iдоп < Iн)";
            else if (breaker is { } bk2 && length > 0
                     && ShortCircuitCalculator.Check(curve, bk2, length, section, input.Material, input.Parallel, Mains.PhaseV(mains)) is { Ok: false } sc)
                verdict = "автомат не отключит КЗ (Lmax " + F0(sc.MaxLengthM) + " м)";
            else if (du is { } d && d > duLimit) verdict = "ΔU > " + F1(duLimit) + " %";
            else if (minSc > 0 && section < minSc) verdict = "не проходит по КЗ";
            else { verdict = "подходит"; ok = true; }
            variants.Add((section, pue, gost, selected, du, verdict, ok));
        }

        // On no match, FirstOrDefault on a tuple gives default with Selected null, which is why
        // hasOptimal tests Selected.
        var optimal = variants.FirstOrDefault(v => v.Ok);
        var hasOptimal = optimal.Selected != null;
        var userPick = _userSection is { } us
            ? variants.FirstOrDefault(v => Same(v.Section, us))
            : default;
        // Manual only when the picked section exists and differs from the optimal one; clicking
        // the optimal row makes manual false again and hides BtnOptimal.
        var manual = userPick.Selected != null && (!hasOptimal || !Same(userPick.Section, optimal.Section));
        // When there is neither a pick nor an optimal variant, accepted is the default tuple and
        // hasAccepted is false.
        var accepted = manual ? userPick : optimal;
        var hasAccepted = accepted.Selected != null;

        // Margin is (Iдоп/Iр − 1)·100 with an explicit sign: Iдоп 50 A at Iр 40 A shows "+25 %".
        var rows = variants.Select(v =>
        {
            var isOptimal = hasOptimal && Same(v.Section, optimal.Section);
            var isAccepted = hasAccepted && Same(v.Section, accepted.Section);
            return new RowVm
            {
                SectionValue = v.Section,
                Section = S(v.Section),
                PueText = v.Pue.AllowedA is { } a1 ? F0(a1) : "—",
                GostText = v.Gost.AllowedA is { } a2 ? F0(a2) : "—",
                DuPercentText = v.Du is { } dd ? F2(dd) : "",
                DuVoltText = v.Du is { } dv ? F1(dv * uNominal / 100) : "",
                MarginText = v.Selected.AllowedA is { } a3 && current > 0 ? $"{((a3 / current) - 1) * 100:+0;-0;0} %" : "",
                Verdict = (isAccepted ? "✔ принято · " : "") + v.Verdict + (isOptimal ? " (оптимальное)" : ""),
                IsOptimal = isOptimal,
                IsAccepted = isAccepted
            };
        }).ToList();
        // Selecting the accepted row here would otherwise reach Grid_SelectionChanged and
        // recalculate again.
        _rebuilding = true;
        ResultGrid.ItemsSource = rows;
        ResultGrid.SelectedItem = rows.FirstOrDefault(r => r.IsAccepted);
        _rebuilding = false;
        BtnOptimal.Visibility = manual ? Visibility.Visible : Visibility.Collapsed;

        // плитки
        TileI.Text = current > 0 ? F1(current) + " А" : "—";
        TileBr.Text = breaker is { } bw ? $"автомат {bw} А «{curveLetter}»" : "";
        TileP.Text = powerKw > 0 ? F2(powerKw) + " кВт" : "—";
        // When nothing is accepted, the factor explanation still uses the first section that has
        // data, so it appears even when no section passes.
        AmpacityResult? shown = hasAccepted
            ? accepted.Selected
            : variants.Select(v => v.Selected).FirstOrDefault(r => r.AllowedA.HasValue);
        // Cleared on every pass, so AddRow_Click cannot pick up a row from an earlier input state.
        _accepted = null;
        if (hasAccepted)
        {
            var sel = accepted.Selected;
            var cableText = CableLabel(mark, input, accepted.Section);
            TileCable.Text = cableText;
            TileIdop.Text = F0(sel.AllowedA!.Value) + " А";
            TileDu.Text = accepted.Du is { } acceptedDu ? F2(acceptedDu) + " %" : "—";
            TileDuV.Text = accepted.Du is { } acceptedDuPct
                ? F1(acceptedDuPct * uNominal / 100) + " В от " + F0(uNominal) + " В"
                : "длина не задана";
            var summary = (manual ? "Принято (выбрано вручную): " : "Принято: ") + cableText
                          + " — Iдоп = " + F0(sel.AllowedA.Value) + " А "
                          + (sel.AllowedA >= current ? "≥" : "<") + " Iр = " + F1(current) + " А";
            if (breaker is { } ab)
                summary += $"; автомат {ab} А «{curveLetter}» — Iдоп " + (sel.AllowedA >= ab ? "≥" : "<") + " Iн";
            if (breaker is { } scBreaker && length > 0)
            {
                var check = ShortCircuitCalculator.Check(curve, scBreaker, length, accepted.Section,
                                                         input.Material, input.Parallel, Mains.PhaseV(mains));
                summary += "; КЗ в конце: Iк(1) ≈ " + F0(check.IkA) + " А " + (check.Ok ? "≥" : "<")
                           + $" {F0(check.RequiredA)} А (Lmax {F0(check.MaxLengthM)} м)";
            }
            if (accepted.Du is { } duValue)
                summary += "; ΔU = " + F2(duValue) + " % " + (duValue <= duLimit ? "≤" : ">") + " " + F1(duLimit) + " %";
            // Margin 100 when there is no current; an Ok variant implies current > 0. Example:
            // Iдоп 41 A at Iр 40 A gives 2.5 %, below 5, so a warning is added.
            var margin = current > 0 ? (sel.AllowedA.Value / current - 1) * 100 : 100;
            if (accepted.Ok && margin < 5)
                warnings.Add($"На границе: Iдоп больше Iр всего на {margin:0.#} % — при небольшом изменении нагрузки, cos φ "
                             + "или напряжения сечение перестанет проходить; рассмотрите следующее сечение.");
            if (minSc > 0) summary += "; по КЗ нужно ≥ " + F1(minSc) + " мм²";
            if (manual && hasOptimal) summary += ". Оптимальное — " + S(optimal.Section) + " мм²";
            TxtVerdict.Text = summary;
            TxtVerdict.Foreground = ObvovioTheme.Brush(accepted.Ok ? "B.Ok" : "B.Err");
            // Only a manual pick can fail here; its failure is put first among the warnings.
            if (!accepted.Ok) warnings.Insert(0, "Выбранное сечение НЕ проходит: " + accepted.Verdict + ".");
            // состояние для фиксации в таблицу AutoCAD
            var tableParallel = Math.Max(input.Parallel, input.CablesNearby);
            _accepted = new CableCalcTableRow
            {
                Line = string.IsNullOrWhiteSpace(TxtLine.Text) ? $"Линия {_tableRows.Count + 1}" : TxtLine.Text.Trim(),
                PowerKw = powerKw, Cos = cos, CurrentA = current,
                Network = three ? $"3ф {Mains.LineV(mains):0} В" : $"1ф {Mains.PhaseV(mains):0} В",
                Mains = mains, Conditions = Conditions(input, tableParallel),
                LengthM = length > 0 ? length : null,
                Cable = cableText,
                TableA = sel.TableA ?? 0, K = sel.K ?? 0, AllowedA = sel.AllowedA.Value,
                DuPercent = accepted.Du, DuVolts = accepted.Du is { } d ? d * uNominal / 100 : null,
                Norm = standard == AmpacityStandard.Pue ? "ПУЭ-6" : "ГОСТ 31996"
            };
        }
        else
        {
            TileCable.Text = "—"; TileIdop.Text = "—"; TileDu.Text = "—"; TileDuV.Text = "";
            // When a load is given, the message means that no section passed any of the checks.
            TxtVerdict.Text = current > 0 ? "Ни одно сечение не проходит. Увеличьте число параллельных кабелей, смените способ прокладки или источник." : "Задайте нагрузку.";
            TxtVerdict.Foreground = ObvovioTheme.Brush("B.Err");
        }

        // пояснения и предупреждения
        TxtBasis.Text = shown != null ? "Таблица: " + shown.Basis : "";
        // Filled only when the shown result has AllowedA, TableA and K.
        TxtFactors.Text = shown is { AllowedA: { } fa, TableA: { } ft, K: { } fk }
            ? $"Iдоп = n·Iтабл·k = {shown.Parallel} × {F0(ft)} × {F2(fk)} = {F0(fa)} А;  k = kt {F2(shown.Kt)} × kгр {F2(shown.Kgroup.Value)} × kгрунт {F2(shown.Ksoil)} × kжил {F2(shown.Kcores)}"
            : "";
        var groupCount = Math.Max(input.Parallel, input.CablesNearby);
        // Precedence: manual factor, then a single cable, then the table factor (in air with a gap
        // it notes there is no reduction). A null factor means the count is beyond the table.
        TxtGroupHint.Text = input.GroupFactorOverride is { } ov ? "kгр = " + F2(ov) + " (задан вручную)"
            : groupCount <= 1 ? "kгр = 1,00 — один кабель, снижения нет"
            : CableAmpacityCalculator.GroupFactor(input, groupCount) is { } kg
                ? (input.Method == InstallationMethod.InAir && !input.AirTouching ? "kгр = " + F2(kg) + " — в воздухе с зазором снижения нет" : $"kгр = {F2(kg)} ({CableAmpacityCalculator.GroupTableName(input.Method)}, кабелей рядом: {groupCount})")
                : $"{groupCount} каб. — вне {CableAmpacityCalculator.GroupTableName(input.Method)}: задайте kгр вручную (блок 5)";
        TxtWarn.Text = string.Join(" ", warnings);
    }

    // ── таблица вариантов ──────────────────────────────────────────────

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made during construction and during Recalculate's own grid rebuild.
        if (!_ready || _rebuilding) return;
        if (ResultGrid.SelectedItem is not RowVm row) return;
        // The pick is kept and the next Recalculate reselects the accepted row, which is this one
        // when it exists.
        _userSection = row.SectionValue;
        Recalculate();
    }

    private void Optimal_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the pick makes the optimal variant the accepted one again.
        _userSection = null;
        Recalculate();
    }

    // ── таблица для AutoCAD ────────────────────────────────────────────

    private void AddRow_Click(object sender, RoutedEventArgs e)
    {
        if (_accepted == null)
        {
            MessageBox.Show(this, "Нет принятого варианта — задайте нагрузку и выберите сечение.",
                            "Таблица для AutoCAD", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var lineName = string.IsNullOrWhiteSpace(TxtLine.Text) ? $"Линия {_tableRows.Count + 1}" : TxtLine.Text.Trim();
        // A record copy with the current name; _accepted itself stays unchanged, so the same
        // calculation can be added again under another name.
        _tableRows.Add(_accepted with { Line = lineName });
        RefreshTableList();
        // Clearing the name lets the next row get the default numbering.
        TxtLine.Text = "";
    }

    private void RemoveRow_Click(object sender, RoutedEventArgs e)
    {
        var index = LstRows.SelectedIndex;
        // With no list selection, the last row is removed; an empty list does nothing.
        if (index < 0 && _tableRows.Count > 0) index = _tableRows.Count - 1;
        if (index < 0) return;
        _tableRows.RemoveAt(index);
        RefreshTableList();
    }

    private void RefreshTableList()
    {
        // Display numbering follows list position, so it shifts after a removal.
        LstRows.ItemsSource = _tableRows.Select((r, i) => $"{i + 1}. {r.Line} — {r.Cable}, Iдоп {F0(r.AllowedA)} А"
                              + (r.DuPercent is { } d ? ", ΔU " + F2(d) + " %" : "")
                              + " (" + r.Norm + ")").ToList();
        TxtTableTitle.Text = $"Таблица для AutoCAD — строк: {_tableRows.Count}";
    }

    // ── интеграция с AutoCAD ───────────────────────────────────────────

    private async void Acad_Click(object sender, RoutedEventArgs e)
    {
        // Re-entry guard; the flag is set only for the background path below.
        if (_acadBusy) return;
        // An empty table with an accepted variant gets that variant as its first line, so one
        // calculation can be exported without pressing Add.
        if (_tableRows.Count == 0 && _accepted is { } accepted)
        {
            var firstLine = string.IsNullOrWhiteSpace(TxtLine.Text) ? "Линия 1" : TxtLine.Text.Trim();
            _tableRows.Add(accepted with { Line = firstLine });
            RefreshTableList();
        }
        if (_tableRows.Count == 0)
        {
            MessageBox.Show(this, "Таблица пуста — добавьте хотя бы один расчёт.", "Таблица в AutoCAD", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A new list, so adding or removing rows while the background export runs does not change
        // what is exported.
        var table = new CableCalcTable
        {
            Rows = new List<CableCalcTableRow>(_tableRows),
            Footnote = CableCalcTable.BuildFootnote(_tableRows.Select(r => r.Norm), _tableRows.Select(r => r.Mains))
        };

        // In-process path: the table is serialised to a temp JSON file with a millisecond-stamped
        // name, the path is passed through a process environment variable, and the command is
        // invoked by name. The file is not deleted here.
        if (AcadIntegration.IsInProcess)
        {
            var dir = Path.Combine(Path.GetTempPath(), "OBVOVIO");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, $"cablecalc_{DateTime.Now:yyyyMMdd_HHmmss_fff}.json");
            File.WriteAllText(path, JsonSerializer.Serialize(table));
            Environment.SetEnvironmentVariable("ELROTIA_CABLECALC", path);
            AcadIntegration.InProcessCommand.Invoke("EL_CABLECALC");
            MessageBox.Show(this, "Таблица добавляется в текущий чертёж AutoCAD (справа от нарисованного). Сохраните чертёж, когда будете готовы.",
                            "Таблица в AutoCAD", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!AcadIntegration.IsAvailable)
        {
            MessageBox.Show(this, "AutoCAD-интеграция недоступна:\n\n" + AcadIntegration.Diagnose(),
                            "Таблица в AutoCAD", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The flag, disabled button and wait cursor are restored in finally, including the early
        // return in the live branch and failures.
        _acadBusy = true;
        BtnAcad.IsEnabled = false;
        Cursor = Cursors.Wait;
        try
        {
            // Captured once, so the export call and the message header see the same value.
            var target = ProjectDrawing;
            var result = await Task.Run(() => AcadIntegration.GenerateCableCalcTable(table, target));
            // Read after the await, once the background call has finished.
            if (AcadIntegration.LastRunLive)
            {
                MessageBox.Show(this, "Таблица добавлена прямо в открытый чертёж AutoCAD:\n" + result + "\n\nЧертёж ещё не сохранён — сохраните его в AutoCAD.",
                                "Таблица в AutoCAD", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var header = target == null ? "Чертёж с таблицей создан" : "Таблица добавлена в чертёж проекта";
            if (MessageBox.Show(this, header + ":\n" + result + "\n\nОткрыть в AutoCAD?",
                                "Таблица в AutoCAD", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                AcadIntegration.OpenInAcad(result);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Не удалось сформировать таблицу в AutoCAD:\n\n" + ex.Message,
                            "Таблица в AutoCAD", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _acadBusy = false;
            BtnAcad.IsEnabled = true;
            Cursor = null;
        }
    }

    // ── вспомогательное ────────────────────────────────────────────────

    private static string Conditions(AmpacityInput inp, int count)
    {
        // Method short name, then temperature (the method default when AmbientC is null), the
        // cable count with touching, gap or spacing only when above 1, soil resistivity only in
        // ground, and a manual factor when set.
        var parts = new List<string> { InstallationMethodText.Short(inp.Method) };
        parts.Add(F0(inp.AmbientC ?? CableAmpacityCalculator.DefaultAmbientC(inp.Method)) + " °С");
        if (count > 1)
        {
            parts.Add(inp.Method switch
            {
                InstallationMethod.InAir => $"{count} каб. {(inp.AirTouching ? "вплотную" : "с зазором")}",
                InstallationMethod.InGround or InstallationMethod.InPipeInGround => $"{count} каб. / {inp.SpacingMm} мм",
                _ => $"{count} каб."
            });
        }
        if (inp.Method == InstallationMethod.InGround) parts.Add("грунт " + F1(inp.SoilResistivity));
        if (inp.GroupFactorOverride is { } k) parts.Add("kгр " + F2(k) + " вручную");
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Sections from different sources are compared with a tolerance rather than ==.
    /// </summary>
    private static bool Same(double a, double b) => Math.Abs(a - b) < 1e-9;

    private static string CableLabel(CableMark? mark, AmpacityInput inp, double s)
    {
        // Without a mark, the name is built from material and insulation, e.g. "Cu/ПВХ".
        // Single-core lines are labelled per phase, and multicore labels come from
        // CableCatalog.Label.
        var name = mark?.Name
                   ?? (inp.Material == ConductorMaterial.Aluminium ? "Al" : "Cu") + "/" + (inp.Xlpe ? "СПЭ" : "ПВХ");
        if (inp.Construction == CableConstruction.Single)
            return inp.Parallel <= 1
                ? name + " 1×" + S(s) + " на фазу"
                : $"{inp.Parallel}×({name} 1×{S(s)}) на фазу";
        return CableCatalog.Label(name, inp.Cores, S(s), inp.Parallel);
    }

    private static Visibility Vis(bool v) => v ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Drops trailing zeros: 2.5 → "2,5", 16 → "16".
    /// </summary>
    private static string S(double s) => s.ToString("0.##", Ru);
    private static string F0(double v) => v.ToString("0", Ru);
    private static string F1(double v) => v.ToString("0.0", Ru);
    private static string F2(double v) => v.ToString("0.00", Ru);

    private static double? Num(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // A comma is turned into a point before invariant parsing, so "1,5" gives 1.5; "1,000.5"
        // becomes "1.000.5", fails and gives null.
        return double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v
            : null;
    }

    /// <summary>
    /// Rounds to the nearest integer: 2.6 gives 3. Values below 1, such as 0.5 or a negative, give
    /// null.
    /// </summary>
    private static int? Int(string s)
        => Num(s) is { } v && v >= 1 ? (int)Math.Round(v) : null;

    /// <summary>
    /// Grid row model: SectionValue carries the exact section for matching a click, and Section is
    /// its formatted text.
    /// </summary>
    public sealed class RowVm
    {
        public double SectionValue { get; init; }
        public bool IsOptimal { get; init; }
        public bool IsAccepted { get; init; }
        public string Section { get; init; } = "";
        public string PueText { get; init; } = "";
        public string GostText { get; init; } = "";
        public string DuPercentText { get; init; } = "";
        public string DuVoltText { get; init; } = "";
        public string MarginText { get; init; } = "";
        public string Verdict { get; init; } = "";
    }
}
