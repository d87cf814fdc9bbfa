/*
 * Edits one electrical panel in a WPF dialog and writes the result back into the same Panel object
 * only when OK is pressed. The constructor fills every control from the panel. FillSupply must run
 * before FillMethod, because the label of the inherited method depends on the chosen supply panel.
 * FillEquipment and ReadEquipment convert the equipment fields in opposite directions, using Num
 * to format numbers and Parse to read them. Ok_Click asks about a method change, checks Ку, and
 * only then writes the fields. The supply choice is exposed through two properties for the caller
 * to use.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Elrotia.Data.Norms;
using Elrotia.Domain.Calculators;
using static Elrotia.Domain.Calculators.HierarchicalLoads;
using Elrotia.Domain.Models;
using Elrotia.Domain.Network;
using Elrotia.Domain.Reference;
using Obvovio.Ui;
using Panel = Elrotia.Domain.Models.Panel;

namespace Elrotia.WPF.Views;

// Свойства щита — диалог вокруг Panel.
public partial class PanelPropertiesDialog : Window
{
    // Выбранный в списке «Куда подключить» — за пределами полей Panel.
    public PanelGroup? SupplyGroup { get; private set; }
    /// <summary>
    /// Set only in Ok_Click, and only when the supply list is enabled. It is the panel to create a
    /// new group in when the "new group" item was chosen, and null otherwise. SupplyGroup is null
    /// in that case.
    /// </summary>
    public Panel? SupplyNewGroupIn { get; private set; }

    // Пункт списка «Куда подключить»: группа щита или новая группа в нём.
    private sealed record SupplyItem(Panel? Panel, PanelGroup? Group, bool NewGroup, string Label)
    {
        /// <summary>
        /// The combo boxes show list items through ToString, so this decides the visible text.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// Pairs a value with its visible caption. The dialog reads the value back from SelectedItem by
    /// casting to the matching Item&lt;T&gt;.
    /// </summary>
    private record Item<T>(T Value, string Label)
    {
        public override string ToString() => Label;
    }

    public PanelPropertiesDialog(Panel panel,
        IReadOnlyList<Panel>? allPanels = null, CalculationMethod objectMethod = CalculationMethod.Kc, MixedNode? mixed = null)
    {
        // Must come first, because every later statement uses the named controls it creates.
        InitializeComponent();
        _panel = panel;
        _all = allPanels;
        _objectMethod = objectMethod;
        _mixed = mixed;
        // The fields are assigned before the Fill calls because those methods read _panel, _all,
        // _objectMethod and _mixed.
        FillSupply(allPanels);
        FillMethod();
        FillCoincidence();

        // Общепит: «общий ввод» доступен только при отмеченном общепите.
        ChkCatering.IsChecked = panel.Catering;
        ChkCateringCommon.IsChecked = panel.CateringCommonInput;
        // Called directly to set the enabled state of the common-input box, because setting
        // IsChecked above happens before the state is synced. The event arguments are not used.
        Catering_Changed(this, null!);

        TxtTitle.Text = $"Свойства щита {panel.Name}";
        CmbKind.ItemsSource = new[]
        {
            new Item<PanelKind>(PanelKind.SwitchboardMain, "ЩР — распределительный"),
            new Item<PanelKind>(PanelKind.Lighting, "ЩО — освещения"),
            new Item<PanelKind>(PanelKind.Vru, "ВРУ — вводно-распределительное"),
            new Item<PanelKind>(PanelKind.Ggu, "ГРЩ — главный распределительный"),
            new Item<PanelKind>(PanelKind.EmergencyLighting, "ЩАО — аварийного освещения"),
            new Item<PanelKind>(PanelKind.Meter, "ЩУ — учёта"),
            new Item<PanelKind>(PanelKind.Apartment, "ЩК — квартирный")
        };
        // The selected index is the enum's numeric value, so the entries above must stay in the
        // same order as PanelKind's values. The same rule holds for phases, mounting, material,
        // earthing, curve and busbar lists below.
        CmbKind.SelectedIndex = (int)panel.Kind;
        CmbPhases.ItemsSource = new[]
        {
            new Item<PanelPhases>(PanelPhases.Single, "Однофазный (1ф)"),
            new Item<PanelPhases>(PanelPhases.Three, "Трёхфазный (3ф)")
        };
        CmbPhases.SelectedIndex = (int)panel.Phases;
        CmbIp.ItemsSource = new[] { "IP20", "IP31", "IP41", "IP54", "IP65" };
        CmbIp.Text = panel.IpRating;
        CmbMounting.ItemsSource = new[]
        {
            new Item<PanelMounting>(PanelMounting.Wall, "Навесной"),
            new Item<PanelMounting>(PanelMounting.Flush, "Встраиваемый"),
            new Item<PanelMounting>(PanelMounting.Floor, "Напольный")
        };
        CmbMounting.SelectedIndex = (int)panel.Mounting;
        CmbMaterial.ItemsSource = new[]
        {
            new Item<EnclosureMaterial>(EnclosureMaterial.Metal, "Металл"),
            new Item<EnclosureMaterial>(EnclosureMaterial.Plastic, "Пластик")
        };
        CmbMaterial.SelectedIndex = (int)panel.Material;
        CmbEarthing.ItemsSource = new[]
        {
            new Item<EarthingSystem>(EarthingSystem.TNCS, "TN-C-S"),
            new Item<EarthingSystem>(EarthingSystem.TNS, "TN-S"),
            new Item<EarthingSystem>(EarthingSystem.TT, "TT"),
            new Item<EarthingSystem>(EarthingSystem.TNC, "TN-C (участок ТП – ВРУ)")
        };
        CmbEarthing.SelectedIndex = (int)panel.Earthing;
        CmbClimatic.ItemsSource = new[] { "УХЛ4", "УХЛ3.1", "УХЛ2", "У1" };
        CmbClimatic.Text = panel.ClimaticVersion;
        TxtName.Text = panel.Name;
        TxtLocation.Text = panel.Location ?? string.Empty;
        // Вводной автомат — стандартный ряд номиналов.
        CmbIncomingBreaker.ItemsSource = ProtectionSelector.GetStandardCurrents();
        // A missing rating shows as an empty field, which Ok_Click reads back as null in manual
        // mode.
        CmbIncomingBreaker.Text = panel.IncomingBreakerCurrentA?.ToString() ?? string.Empty;
        ChkIncomingAuto.IsChecked = panel.IncomingBreakerAuto;
        // In auto mode the rating is picked by calculation, so the field is locked.
        CmbIncomingBreaker.IsEnabled = !panel.IncomingBreakerAuto;
        CmbIncomingPoles.ItemsSource = new[]
        {
            new Item<int>(1, "1P"),
            new Item<int>(3, "3P")
        };
        // A pole count of 1 selects "1P". Any other stored value selects "3P".
        CmbIncomingPoles.SelectedIndex = panel.IncomingBreakerPoles == 1 ? 0 : 1;
        ChkMetering.IsChecked = panel.HasMetering;
        FillEquipment(panel);
    }

    private readonly Panel _panel;
    private readonly IReadOnlyList<Panel>? _all;
    private readonly CalculationMethod _objectMethod;
    private readonly MixedNode? _mixed;
    // Подсказка Ку первоисточника (РД 34.20.178-82 прил.6) → в поле — по кнопке.
    private double? _kuHint;

    /// <summary>
    /// Null gives an empty string. Otherwise it keeps at most three decimals with a Russian comma,
    /// for example 1.23456 gives "1,235" and 0.9 gives "0,9".
    /// </summary>
    private static string Num(double? v) =>
        v is not { } x ? "" : x.ToString("0.###", CultureInfo.GetCultureInfo("ru-RU"));

    // Ряд отключающей способности, кА.
    private static readonly string[] IcnSeries = ["", "4,5", "6", "10", "20", "25", "36", "50", "70"];

    // Отключающая способность из поля: число «36» или ряд «откл» — ключ серии.
    private static string WithSeries(double? ka, string? series)
    {
        var s = BreakerCatalog.Find(series);
        // The series label is shown only when the stored kA still equals that series' breaking
        // capacity, to within 1e-9. A hand-edited value that differs is shown as a plain number,
        // and the series key is lost on the next save.
        return s != null && ka is { } v && Math.Abs(v - s.BreakingKa) < 1e-9 ? s.Label : Num(ka);
    }

    private static (double? Ka, string? Series) ParseSeries(string? text)
    {
        // A label from the catalogue wins and restores both the kA value and the series key.
        var s = BreakerCatalog.ByLabel(text);
        if (s != null) return (s.BreakingKa, s.Key);
        // Otherwise only the leading number is taken, so "36 кА" reads as 36 with no series. If
        // there is no digit at the start, the whole text goes to Parse, which usually returns
        // null.
        var m = System.Text.RegularExpressions.Regex.Match(text ?? "", @"^\s*[\d.,]+");
        return (Parse(m.Success ? m.Value : text), null);
    }

    private static double? Parse(string? s)
    {
        // A comma is accepted as the decimal mark. Anything that fails to parse, and any value of
        // zero or below, gives null, so "0" and "-1" both read as empty.
        s = (s ?? "").Trim().Replace(',', '.');
        return double.TryParse(s, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0 ? v : null;
    }

    /// <summary>Ку меньшей части — только у смешанного узла (Кс + РТМ).</summary>
    private void FillCoincidence()
    {
        var mixed = _mixed is not null;
        foreach (var e in new FrameworkElement[] { LblCoincidence, TxtCoincidence, TxtCoincidenceNote })
            e.Visibility = mixed ? Visibility.Visible : Visibility.Collapsed;
        // An empty coincidence factor is shown as an empty field.
        TxtCoincidence.Text = Num(_panel.CoincidenceFactor);
        TxtCoincidenceNote.Text = _mixed?.Line ?? "";
        FillKuHint(mixed);
    }

    /// <summary>Panel.Equipment — в поля (обратное ReadEquipment).</summary>
    private void FillEquipment(Panel panel)
    {
        var eq = panel.Equipment;
        // The curve list follows the enum order, so the index cast on the next line matches the
        // list.
        CmbIncomingCurve.ItemsSource = Enum.GetValues<TripCurve>().Select(c => new Item<TripCurve>(c, c.ToString())).ToList();
        CmbIncomingCurve.SelectedIndex = (int)panel.IncomingBreakerCurve;
        // Both breaking-capacity boxes share one list: the plain kA values first, then every
        // catalogue series label.
        var series = IcnSeries.Concat(BreakerCatalog.All.Select(b => b.Label)).ToList();
        CmbIncomingIcu.ItemsSource = series;
        CmbIncomingIcu.Text = WithSeries(eq.IncomingIcuKa, eq.IncomingSeries);
        CmbGroupIcn.ItemsSource = series;
        CmbGroupIcn.Text = WithSeries(eq.GroupBreakersIcnKa, eq.GroupBreakersSeries);
        TxtI2t.Text = Num(eq.GroupBreakersI2tA2s);
        TxtInA.Text = Num(eq.RatedCurrentA);
        TxtIcw.Text = Num(eq.IcwKa);
        TxtIpk.Text = Num(eq.IpkKa);
        var b = eq.Busbar;
        CmbBusMat.ItemsSource = Enum.GetValues<BusbarMaterial>().Select(m => new Item<BusbarMaterial>(m, m == BusbarMaterial.Copper ? "Медь" : m.ToString())).ToList();
        // When there is no busbar record, the defaults shown are copper, three or more spans, one
        // strip per phase, mounted on edge, and empty size fields.
        CmbBusMat.SelectedIndex = (int)(b?.Material ?? BusbarMaterial.Copper);
        CmbBusSupport.ItemsSource = Enum.GetValues<BusbarSupport>().Select(m => new Item<BusbarSupport>(m, m switch
        {
            BusbarSupport.OneSpanHinged => "1 пролёт, шарнирно", BusbarSupport.OneSpanFixed => "1 пролёт, жёстко",
            BusbarSupport.TwoSpans => "2 пролёта", _ => "3 пролёта и более",
        })).ToList();
        CmbBusSupport.SelectedIndex = (int)(b?.Support ?? BusbarSupport.ThreeOrMoreSpans);
        // The size is shown as "width×thickness", for example "60×6". ReadEquipment splits it back
        // apart.
        TxtBusSize.Text = b is null ? "" : $"{Num(b.WidthMm)}×{Num(b.ThicknessMm)}";
        TxtBusStrips.Text = (b?.StripsPerPhase ?? 1).ToString(CultureInfo.InvariantCulture);
        ChkBusEdge.IsChecked = b?.OnEdge ?? true;
        // A span or phase spacing of zero or less is shown as empty. ReadEquipment stores an empty
        // field back as 0, so the round trip stays stable.
        TxtBusSpan.Text = Num(b?.SpanM is > 0 ? b.SpanM : null);
        TxtBusA.Text = Num(b?.PhaseSpacingM is > 0 ? b.PhaseSpacingM : null);
        TxtBusFr.Text = Num(b?.InsulatorBreakingN);
    }

    /// <summary>Эквип из полей назад в Panel.Equipment.</summary>
    private void ReadEquipment()
    {
        var eq = _panel.Equipment;
        // The incoming curve lives on Panel itself, not on Equipment, but it is edited on the same
        // tab.
        _panel.IncomingBreakerCurve = ((Item<TripCurve>)CmbIncomingCurve.SelectedItem).Value;
        (eq.IncomingIcuKa, eq.IncomingSeries) = ParseSeries(CmbIncomingIcu.Text);
        (eq.GroupBreakersIcnKa, eq.GroupBreakersSeries) = ParseSeries(CmbGroupIcn.Text);
        eq.GroupBreakersI2tA2s = Parse(TxtI2t.Text);
        eq.RatedCurrentA = Parse(TxtInA.Text);
        eq.IcwKa = Parse(TxtIcw.Text);
        eq.IpkKa = Parse(TxtIpk.Text);
        // Several separators are accepted: the multiplication sign, Latin and Cyrillic x, capital
        // X, and an asterisk.
        var bsize = (TxtBusSize.Text ?? "").Split('×', 'x', 'х', 'X', '*');
        // Exactly two parts are required. "60×6" gives 60 and 6, but "60×6×2" or a single number
        // gives null.
        double? bw = bsize.Length == 2 ? Parse(bsize[0]) : null, bt = bsize.Length == 2 ? Parse(bsize[1]) : null;
        // Without both a valid width and thickness, the whole busbar record is dropped. Clearing
        // the size field therefore erases all other busbar inputs too.
        eq.Busbar = bw is double w && bt is double t ? new BusbarData
        {
            Material = ((Item<BusbarMaterial>)CmbBusMat.SelectedItem).Value,
            WidthMm = w,
            ThicknessMm = t,
            StripsPerPhase = int.TryParse(TxtBusStrips.Text, out var s) && s > 0 ? s : 1,
            OnEdge = ChkBusEdge.IsChecked == true,
            SpanM = Parse(TxtBusSpan.Text) ?? 0,
            PhaseSpacingM = Parse(TxtBusA.Text) ?? 0,
            Support = ((Item<BusbarSupport>)CmbBusSupport.SelectedItem).Value,
            InsulatorBreakingN = Parse(TxtBusFr.Text)
        } : null;
    }

    private void FillSupply(IReadOnlyList<Panel>? all)
    {
        // With no panel list the supply target cannot be changed. Ok_Click then leaves
        // SupplyGroupId as it is.
        if (all is null) { CmbSupply.IsEnabled = false; return; }
        var tree = PanelTree.Build(all);
        // The panel itself and everything below it are excluded, so the panel cannot be fed from
        // its own subtree.
        var below = new HashSet<Panel>(tree.Descendants(_panel)) { _panel };
        var list = new List<SupplyItem>
        {
            new(null, null, false, "— от ТП / ввод (корень дерева)")
        };
        // ВРУ and ГРЩ panels come first, then the rest by name.
        foreach (var p in all.Where(x => !below.Contains(x))
            .OrderBy(x => x.Kind is PanelKind.Vru or PanelKind.Ggu ? 0 : 1).ThenBy(x => x.Name))
        {
            // A group is offered if it is the current supply, or if it has no receivers and
            // nothing is fed from it. This keeps occupied groups out of the list.
            foreach (var g in p.Groups.OrderBy(x => x.GroupNumber))
                if (_panel.SupplyGroupId == g.Id || (g.Receivers.Count == 0 && tree.FedBy(g).Count == 0))
                {
                    // The breaker suffix appears only when the group has a rated current, for
                    // example "ЩР1 · гр.3 · " followed by the curve letter, 16 and "3P".
                    var aut = g.BreakerCurrentA is { } a
                        ? $" · {TripCurves.Letter(g.BreakerCurve)}{a} {g.BreakerPoles}P" : "";
                    list.Add(new(p, g, false, $"{p.Name} · гр.{g.GroupNumber}{aut}"));
                }
            // Every eligible panel also gets a "new group" item, even when it has no free group.
            list.Add(new(p, null, true, $"{p.Name} · ＋ новая группа"));
        }
        CmbSupply.ItemsSource = list;
        // Falls back to the root item when the current supply group is not in the list, or when
        // there is none.
        CmbSupply.SelectedItem = list.FirstOrDefault(i => i.Group is not null && i.Group.Id == _panel.SupplyGroupId) ?? list[0];
    }

    public static string MethodName(CalculationMethod m) => m == CalculationMethod.Rtm ? "РТМ" : "Кс";
    private static string MethodLong(CalculationMethod m) =>
        m == CalculationMethod.Rtm ? "РТМ — производство (РТМ 36.18.32.4-92)" : "Кс — здания (СП 4.04.04-2023)";

    /// <summary>«Как у питающего щита»; корень — объектный; от корня до объектного — Кс.</summary>
    private CalculationMethod InheritedMethod()
    {
        // With no panel list, or with the root item selected, the method comes from the object
        // settings.
        if (_all is null || (CmbSupply.SelectedItem as SupplyItem)?.Panel is not { } up)
            return _objectMethod;
        return PanelTree.Build(_all).MethodOf(up, _objectMethod);
    }

    private void FillMethod()
    {
        var inherited = InheritedMethod();
        // The null option means "inherit". Its caption names the method it would resolve to right
        // now.
        Item<CalculationMethod?>[] opts =
        [
            new(null, (CmbSupply.SelectedItem as SupplyItem)?.Panel is null
                ? $"как в «Параметрах объекта» ({MethodName(inherited)})"
                : $"как у питающего щита ({MethodName(inherited)})"),
            new(CalculationMethod.Kc, MethodLong(CalculationMethod.Kc)),
            new(CalculationMethod.Rtm, MethodLong(CalculationMethod.Rtm))
        ];
        // Keeps the user's current choice when the list is rebuilt after a supply change. On the
        // first fill, the panel's stored method is used instead.
        var sel = (CmbMethod.SelectedItem as Item<CalculationMethod?>)?.Value ?? _panel.Method;
        CmbMethod.ItemsSource = opts;
        CmbMethod.SelectedItem = opts.First(i => i.Value == sel);
        ShowMethodNote();
    }

    /// <summary>Текущий ВЫБОР методики щита (не унаследованный).</summary>
    private CalculationMethod? ChosenMethod => (CmbMethod.SelectedItem as Item<CalculationMethod?>)?.Value;

    /// <summary>
    /// Resolves the inherit option to a concrete method, so the note and the change check always
    /// compare real methods.
    /// </summary>
    private CalculationMethod EffectiveChosen => ChosenMethod ?? InheritedMethod();

    private void ShowMethodNote()
    {
        // Guards against a selection event that arrives before the note text block exists.
        if (TxtMethodNote is null) return;
        TxtMethodNote.Text = EffectiveChosen == CalculationMethod.Rtm
            ? "Группы — узлы РТМ по Ки ЭП, полюса аппарата — по фазности ЭП, форма Ф636-92"
            : "Группы — по коэффициенту спроса Кс характерных групп ЭП";
    }

    // Меньшая часть — цех (Кс производства, коэффициент участия Ki, на его основе — Ку) при большем здании: подсказка.
    private void FillKuHint(bool mixed)
    {
        // Without a mixed node the hint panel stays hidden and _kuHint stays null.
        if (!mixed || _mixed is not { } m) return;
        PnlKuHint.Visibility = Visibility.Visible;
        // A numeric suggestion exists only when the Кс part is the larger one and the
        // participation table returns an entry for the РТМ part's calculated kW. Only then does
        // the button appear.
        if (m.KcIsLarger && ShopParticipation.For(m.Rtm.CalculatedKw) is { } h)
        {
            _kuHint = h.Ki;
            TxtKuHint.Text = $"Меньшая часть — цех (РТМ), Рр {Num(m.Rtm.CalculatedKw)} кВт: по {h.Source} (сельские сети, как аналог) — {Num(h.Ki)} (строка «{h.RangeLabel}» кВт). Дробные кВт — по верхней границе диапазона (наше прочтение "
            + "разрывов таблицы). В первоисточнике (РД 34.20.178-82) аргумент — меньшая нагрузка.";
            BtnKuHint.Visibility = Visibility.Visible;
        }
        else
        {
            // In the opposite case no number is offered, and _kuHint stays null, so the button
            // would do nothing.
            TxtKuHint.Text = "Меньшая часть — Кс (здание при большем цехе): числа Ку в нормах нет — см. СП 4.04.04-2023 табл. 7.18, СТП 33240.20.178-20 табл. 5.4. Задаёт проектировщик.";
            BtnKuHint.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Подсказка Ку первоисточника (участие цеха РД) в поле — по кнопке.</summary>
    private void KuHint_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no hint was computed.
        if (_kuHint is not { } k) return;
        TxtCoincidence.Text = Num(k);
    }

    // При смене переключателя подсказка от вышестоящего щита может обновиться —
    // но только если её уже рисовали (список заполнен); до первого показа нечего обновлять.
    private void Supply_Changed(object sender, SelectionChangedEventArgs e)
    { if (CmbMethod?.ItemsSource != null) FillMethod(); }

    /// <summary>
    /// Changing the method only refreshes the note. The change is confirmed in Ok_Click.
    /// </summary>
    private void Method_Changed(object sender, SelectionChangedEventArgs e) => ShowMethodNote();

    /// <summary>
    /// Подтверждение смены методики: щит и потомки, наследующие его методику,
    /// и число ЭП в их группах. Если ЭП не затронуты — без диалога.
    /// </summary>
    private bool ConfirmMethodChange()
    {
        // Without a panel list the effect cannot be judged, so the change is accepted silently.
        if (_all is null) return true;
        var tree = PanelTree.Build(_all);
        // The method now in force is compared with the method chosen in the dialog, with "inherit"
        // resolved against the selected supply. This can differ from a plain comparison of the
        // stored values.
        var before = tree.MethodOf(_panel, _objectMethod);
        var after = EffectiveChosen;
        if (before == after) return true;
        var affected = new List<Panel> { _panel };
        // A descendant counts as affected only if its own Method is null and every path element up
        // to this panel has an owner with a null Method. Any descendant with an explicit method,
        // or below one, keeps its method.
        foreach (var d in tree.Descendants(_panel))
            if (tree.PathToRoot(d).TakeWhile(x => x.Owner != _panel)
                    .All(x => x.Owner.Method is null) && d.Method is null)
                affected.Add(d);
        // Receivers are counted over all groups of all affected panels. For example, 5 and 3
        // receivers give "ЭП в группах: 8".
        var equip = affected.Sum(p => p.Groups.Sum(g => g.Receivers.Count));
        // If no receivers are affected, nothing is recalculated in a visible way, so no question
        // is asked.
        if (equip == 0) return true;
        var names = string.Join(", ", affected.Select(p => p.Name));
        var body = $"Методика щита {_panel.Name}: {MethodLong(before)} → {MethodLong(after)}.\n\n" +
                   $"Затронет: {names} — ЭП в группах: {equip}.\n\nЧто изменится:\n" +
                   (after == CalculationMethod.Rtm
                       ? "• нагрузки групп и щита — методом упорядоченных диаграмм (Ки, nэ, Кр) вместо коэффициента спроса Кс;\n• полюса автоматов групп — по фазности ЭП;\n• у ЭП без Ки расчёт примет 0,5 — это будет видно во вкладке «Проверки» (уточните Ки).\n"
                       : "• нагрузки групп и щита — по коэффициенту спроса Кс (СП 4.04.04-2023) вместо РТМ;\n• ток трёхфазного щита — по наиболее загруженной фазе;\n• у ЭП без характерной группы расчёт примет Кс = 1 — это будет видно во вкладке «Проверки».\n") +
                   "\nЭП и аппараты остаются как есть, нагрузки будут пересчитаны. Смену можно отменить кнопкой «Отменить» палитры.";
        return Ask.Confirm("Сменить методику щита", body, "Сменить", "Оставить прежнюю");
    }

    // Авто — номинал вводного подбирается по расчёту, поле недоступно;
    // в ручном режиме поле активно.
    private void IncomingAuto_Changed(object sender, RoutedEventArgs e)
    {
        // The checkbox can fire during InitializeComponent, before these members are set.
        if (CmbIncomingBreaker is null || _panel is null) return;
        var auto = ChkIncomingAuto.IsChecked == true;
        CmbIncomingBreaker.IsEnabled = !auto;
        // A rating is filled in only when a calculated current exists. The picked rating uses the
        // panel's currently stored curve.
        if (auto && _panel.CalculatedCurrentA > 0)
        {
            // Подобранный номинал — в поле.
            if (BreakerSelector.PickIncoming(_panel, _panel.IncomingBreakerCurve, null).Item1 is { } val)
            {
                CmbIncomingBreaker.Text = val.ToString();
            }
        }
    }

    private void AutoPickIncoming_Click(object sender, RoutedEventArgs e)
    {
        // Without a calculated current there is nothing to size the breaker from.
        if (_panel.CalculatedCurrentA <= 0)
        {
            MessageBox.Show(this, "Ток щита ещё не рассчитан (Iр=0). Сначала распределите ЭП по группам и «Пересчитать нагрузки».",
                "Автоподбор вводного автомата", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Подбор вводного по характеристике C; если номинал выше ряда — предупреждение.
        var (num, text) = BreakerSelector.PickIncoming(_panel, TripCurve.C, null);
        // A null rating from the picker means the needed rating is above the largest standard one.
        // The field is then left unchanged.
        if (num is not { } norm)
        {
            MessageBox.Show(this, $"Требуемый номинал вводного выше ряда автоматов (>{ProtectionSelector.MaxCurrent} А) — " +
                "нужен другой аппарат или деление на вводы.\n\n" + text,
                "Автоподбор вводного автомата", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        CmbIncomingBreaker.Text = norm.ToString();
        MessageBox.Show(this, $"Вводной автомат: {norm} А\n\n{text}",
            "Автоподбор вводного автомата", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Catering_Changed(object sender, RoutedEventArgs e)
    {
        // Also covers the direct call from the constructor.
        if (ChkCateringCommon == null) return;   // из InitializeComponent событие идёт раньше контролов
        ChkCateringCommon.IsEnabled = ChkCatering.IsChecked == true;
    }

    // Confirm «Сменить методику?» BEFORE записью — decline отменяет сохранение.
    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The check runs before any field is written, so declining leaves the panel untouched. The
        // method list is reset to the stored choice, and the dialog stays open.
        if (!ConfirmMethodChange())
        {
            CmbMethod.SelectedItem = ((IEnumerable<Item<CalculationMethod?>>)CmbMethod.ItemsSource)
                .First(i => i.Value == _panel.Method);
            return;
        }
        // An empty field means no factor (null). Any other text must give a value above 0 and up
        // to 1, so "0,9" passes and "1,2" is rejected before anything is saved.
        var ku = Parse(TxtCoincidence.Text);
        if (!string.IsNullOrWhiteSpace(TxtCoincidence.Text) && (ku is not { } kuV || kuV <= 0 || kuV > 1))
        {
            global::Obvovio.Ui.Ask.Info("Свойства щита", "Ку меньшей части — число больше 0 и не больше 1 (например 0,9). Пусто — Ку = 1, простая сумма частей.");
            TxtCoincidence.Focus();
            return;
        }
        _panel.CoincidenceFactor = ku;
        _panel.Catering = ChkCatering.IsChecked == true;
        // The common input can be true only together with catering, whatever the state of the
        // disabled checkbox.
        _panel.CateringCommonInput = _panel.Catering && ChkCateringCommon.IsChecked == true;
        // The raw choice is stored, so null keeps the panel inheriting.
        _panel.Method = ChosenMethod;
        _panel.Kind = ((Item<PanelKind>)CmbKind.SelectedItem).Value;
        _panel.Phases = ((Item<PanelPhases>)CmbPhases.SelectedItem).Value;
        // An empty IP or climatic field falls back to a default instead of being stored as blank.
        _panel.IpRating = string.IsNullOrWhiteSpace(CmbIp.Text) ? "IP31" : CmbIp.Text.Trim();
        _panel.Mounting = ((Item<PanelMounting>)CmbMounting.SelectedItem).Value;
        _panel.Material = ((Item<EnclosureMaterial>)CmbMaterial.SelectedItem).Value;
        _panel.Earthing = ((Item<EarthingSystem>)CmbEarthing.SelectedItem).Value;
        _panel.ClimaticVersion = string.IsNullOrWhiteSpace(CmbClimatic.Text) ? "УХЛ4" : CmbClimatic.Text.Trim();
        _panel.Location = string.IsNullOrWhiteSpace(TxtLocation.Text) ? null : TxtLocation.Text.Trim();
        // A blank name keeps the old one.
        if (!string.IsNullOrWhiteSpace(TxtName.Text))
            _panel.Name = TxtName.Text.Trim();
        var incomingText = (CmbIncomingBreaker.Text ?? string.Empty).Trim();
        _panel.IncomingBreakerAuto = ChkIncomingAuto.IsChecked == true;
        // In auto mode the stored rating is left as it is. Only manual mode writes the field, and
        // text that is not a positive integer becomes null.
        if (!_panel.IncomingBreakerAuto)
        {
            _panel.IncomingBreakerCurrentA = int.TryParse(incomingText, out var v) && v > 0 ? v : null;
        }
        _panel.IncomingBreakerPoles = ((Item<int>)CmbIncomingPoles.SelectedItem).Value;
        _panel.HasMetering = ChkMetering.IsChecked == true;
        ReadEquipment();
        // The dialog writes only SupplyGroupId. The caller must use the two properties, above all
        // to create a new group.
        if (CmbSupply.IsEnabled)
        {
            if (CmbSupply.SelectedItem is SupplyItem si)
            {
                SupplyGroup = si.Group;
                SupplyNewGroupIn = si.NewGroup ? si.Panel : null;
                // For a new group, SupplyGroupId is not changed here. For the root item it becomes
                // null.
                if (!si.NewGroup) _panel.SupplyGroupId = si.Group?.Id;
            }
        }
        // Setting DialogResult closes the dialog and reports success to ShowDialog.
        DialogResult = true;
    }
}
