/*
 * Wraps one domain Panel for the UI and turns its numbers into display strings, most of which are
 * read from the model each time they are asked for. Some values are pushed in from outside
 * instead: cached power and current through Refresh, RTM totals through SetRtm, and bus
 * short-circuit data through SetScBus. User edits to the name, the incoming breaker and the group
 * list all follow the same order: raise BeforeEdit, change the model, raise change notifications,
 * then raise AnyEdited. Both events are static, so a subscriber hears edits from every panel, not
 * just one. Groups are wrapped in PanelGroupViewModel when the object is built, and new groups are
 * added to both the model list and the collection.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Panel = Elrotia.Domain.Models.Panel;

namespace Elrotia.WPF.ViewModels;

public partial class PanelViewModel : ObservableObject
{
    /// <summary>
    /// Most getters below read this object on every call, so after the model changes elsewhere
    /// Refresh must run to tell bindings to read again.
    /// </summary>
    public Panel Model { get; }

    public PanelViewModel(Panel model)
    {
        Model = model;
        // Groups are sorted by number only here; later groups are appended at the end, not
        // inserted by number.
        Groups = new ObservableCollection<PanelGroupViewModel>(
            model.Groups.OrderBy(g => g.GroupNumber).Select(g => new PanelGroupViewModel(g)));
    }

    public string Name
    {
        get => Model.Name;
        set
        {
            // Trims the input; null or blank input is ignored, so the name never becomes empty.
            // For example "  ЩР-1 " is stored as "ЩР-1", and a value equal to the current name
            // after trimming leaves no undo snapshot.
            var value2 = value?.Trim();
            if (!string.IsNullOrWhiteSpace(value2) && value2 != Model.Name)
            {
                BeforeEdit?.Invoke();      // снимок ДО изменения — чтобы Ctrl+Z вернул имя
                Model.Name = value2;
                OnPropertyChanged(nameof(Name));
                OnPropertyChanged(nameof(TabTitle));
                OnPropertyChanged(nameof(TotalsLabel));
                OnPropertyChanged(nameof(HeaderStats));
                AnyEdited?.Invoke();
            }
        }
    }

    // Снимок ДО любого редактирования щита — для отмены (Ctrl+Z).
    public static event Action? BeforeEdit;
    // Любое редактирование свойств щита — в историю вкладки.
    public static event Action? AnyEdited;

    public ObservableCollection<PanelGroupViewModel> Groups { get; }

    [ObservableProperty] private bool _isSelected;
    /// <summary>
    /// TreeLevel 2 with name "ЩР-1" gives "›› ЩР-1"; zero or negative gives the plain name.
    /// </summary>
    public string TabTitle => TreeLevel <= 0 ? Name : new string('›', TreeLevel) + " " + Name;

    // Поясняющая подсказка вкладки: откуда питается + метод + функции по двойному клику.
    public string TabToolTip =>
        (FedFromText == null ? "" : $"Питается от {FedFromText}\n") +
        $"{MethodToolTip}\n" +
        "Двойной клик — переименовать щит";
    /// <summary>
    /// Cached copies of the model totals, filled only by Refresh; the generated setters notify only
    /// their own property, so Refresh raises the summaries built from them.
    /// </summary>
    [ObservableProperty] private double _installedPowerKw;
    [ObservableProperty] private double _calculatedPowerKw;
    [ObservableProperty] private double _calculatedCurrentA;

    /// <summary>
    /// AddGroup sets this to the new group, and AddGroupAsk reads it right afterwards.
    /// </summary>
    [ObservableProperty] private PanelGroupViewModel? _selectedGroup;
    public string MethodBadge => Method == CalculationMethod.Rtm ? "РТМ" : "Кс";

    [ObservableProperty]
    private string? _fedFromText;

    [ObservableProperty]
    private int _treeLevel;

    [ObservableProperty]
    private CalculationMethod _method;

    [ObservableProperty] private string? _mixedText;

    /// <summary>
    /// The generated setters call these hooks only when the value actually changes, keeping
    /// dependent texts in step.
    /// </summary>
    partial void OnFedFromTextChanged(string? value) => OnPropertyChanged(nameof(TabToolTip));

    partial void OnTreeLevelChanged(int value) => OnPropertyChanged(nameof(TabTitle));

    partial void OnMethodChanged(CalculationMethod value)
    {
        OnPropertyChanged(nameof(MethodBadge));
        OnPropertyChanged(nameof(MethodToolTip));
        OnPropertyChanged(nameof(TabToolTip));
    }

    // Поясняющая подсказка к значку «Кс/РТМ» на шапке щита: какой метод и откуда взят.
    public string MethodToolTip =>
        (Method == CalculationMethod.Rtm
            ? "Нагрузки — по РТМ 36.18.32.4-92 (Ки, nэ, Кр)"
            : "Нагрузки — по коэффициенту спроса Кс (СП 4.04.04-2023)")
        + (!Model.Method.HasValue
            ? (FedFromText == null ? ", как в «Параметрах объекта»" : $", как у питающего щита")
            : ", задано у щита")
        + ". Сменить — «Свойства щита» → «Методика расчёта»";
    public string TotalsLabel => $"ИТОГО {Name}:";

    public string InstalledSummary => $"Ру = {InstalledPowerKw:F2} кВт";
    public string CalculatedSummary => $"Рр = {CalculatedPowerKw:F2} кВт   Iр = {CalculatedCurrentA:F1} А";
    // РТМ-итоги этого щита (полная форма: nэ, Ки.гр, Кр, Рр/Qр/Сp/Ip) — null, если щит считался Кс.
    private RtmFormTotal? _rtm;

    /// <summary>
    /// Picks one of two formats depending on whether SetRtm stored totals; the single-phase note is
    /// appended only when RtmNote is set, which SetRtm allows only alongside totals.
    /// </summary>
    public string HeaderStats
    {
        get
        {
            if (_rtm is null)
                return $"Ру: {InstalledPowerKw:F2} кВт   Рр: {CalculatedPowerKw:F2} кВт   " +
                       $"Qр: {Model.CalculatedReactiveKvar:F2} квар   Sр: {Model.CalculatedApparentKva:F2} кВА   Iр: {CalculatedCurrentA:F1} А";

            return $"nэ {_rtm.Neff:F0} · Ки.гр {_rtm.GroupKi:F2} · Кр {_rtm.Kr:F2} · " +
                   $"Рр {_rtm.Pp:F2} кВт · Qр {_rtm.Qp:F2} квар · Iр {_rtm.Ip:F1} А" +
                   (RtmNote == null ? "" : " · 1ф ЭП: 3 × загруженная фаза (РТМ п. 3.2.1.7)");
        }
    }

    public bool HasRtm => _rtm is not null;
    public string? RtmNote { get; private set; }

    /// <summary>
    /// A note passed with null totals is dropped, so HeaderStats never shows the note without RTM
    /// figures.
    /// </summary>
    public void SetRtm(RtmFormTotal? t, string? note = null)
    {
        _rtm = t;
        RtmNote = t is null ? null : note;
        OnPropertyChanged(nameof(HasRtm));
        OnPropertyChanged(nameof(HeaderStats));
    }
    public bool IsThreePhase => Model.IsThreePhase;

    // Загрузка фаз трёхфазного щита: сумма кВт по фазам + небаланс.
    public string PhaseBalanceText =>
        $"L1: {Model.PowerL1:F2}   L2: {Model.PowerL2:F2}   L3: {Model.PowerL3:F2} кВт   ·   {ImbalanceText}";

    // Мощности фаз для мини-диаграммы (масштаб — по наибольшей фазе).
    public double PhaseL1Kw => Model.PowerL1;
    public double PhaseL2Kw => Model.PowerL2;
    public double PhaseL3Kw => Model.PowerL3;

    /// <summary>
    /// The floor keeps the value positive, so a phase divided by it gives 0 rather than NaN when
    /// all three phases are 0.
    /// </summary>
    public double PhaseMaxKw => Math.Max(1e-6, Math.Max(Model.PowerL1, Math.Max(Model.PowerL2, Model.PowerL3)));
    public string ImbalanceText
    {
        get
        {
            // This is the sum of the three phase powers; when it is zero or less the text reports
            // no loaded groups, and the per-phase currents are appended only when
            // SymmetricCurrentA is positive.
            double max = Model.PowerL1 + Model.PowerL2 + Model.PowerL3;
            return max <= 0
                ? "по фазам: нет групп с нагрузкой"
                : $"небаланс {Model.PhaseImbalancePercent:F0} %" +
                  (Model.SymmetricCurrentA > 0
                      ? $" · IL1 {Model.CurrentL1:0.0} · IL2 {Model.CurrentL2:0.0} · IL3 {Model.CurrentL3:0.0} А" : "");
        }
    }

    /// <summary>
    /// Returns a state key, "Warn" or "Ok", rather than display text.
    /// </summary>
    public string ImbalanceState => Model.PhaseImbalanceExceeded ? "Warn" : "Ok";
    public string ImbalanceTip =>
        $"Небаланс фаз по СП 4.04.04-2023 п. 9.6.6 (рекомендация для сетей освещения): " +
        $"(Iмакс − Iмин) / Iмакс по расчётным токам фаз IL1–IL3; база — наибольшая фаза — толкование, в пункте не указана.\n" +
        $"Выделяется больше {Model.PhaseImbalanceLimitPercent:0} % — " +
        (Elrotia.Domain.Calculators.PhaseImbalance.IsHead(Model)
            ? "головной щит (ВРУ, ГРЩ), начало питающих линий."
            : "щиток (в пределах одного щитка; у ВРУ и ГРЩ — 15 %).");

    // Сводка для вкладки «Свойства щита»: вид, фазность, IP, монтаж и токи КЗ на шинах.
    public string PropertiesSummary
    {
        get
        {
            // The short-circuit part is appended only after SetScBus has produced text for it.
            string line = $"{KindText} · {(Model.IsThreePhase ? "3ф" : "1ф")} · {Model.IpRating} · {MountingText}";
            string? kz = ScBusText;
            return kz != null ? line + " · " + kz : line;
        }
    }

    // Расчёт КЗ — строка «токи КЗ» и требование к аппарату (ГОСТ IEC 60947-2).
    public string? ScBusText { get; private set; }

    // bus = null → строка КЗ убирается.
    public void SetScBus(Elrotia.Domain.Calc.ShortCircuit.ScPoint? bus,
        Elrotia.Domain.Calc.ShortCircuit.KudMethod kud, double uV)
    {
        // A null bus clears the text. Iк1 shows "no data" when Ik1Max is null, and the device line
        // shows Icn when RequiredIcnKa returns a value, else Icu from the breaking current. The
        // bus and upstream voltage drop then go to every current group, so groups added later get
        // them only on the next call.
        ScBusText = bus is null ? null
            : $"Iк3 {bus.Ik3Max(uV):0.##} кА · iуд {bus.Iud(kud, uV):0.#} кА" +
              (bus.Ik1Max is double ik1
                  ? $" · Iк1 {ik1:0.##} кА"
                  : " · Iк1 — нет данных") +
              (Elrotia.Domain.Calc.ShortCircuit.Gost28249.RequiredIcnKa(bus.IkBreaking(uV)) is double icu
                  ? $" · аппараты: Icn ≥ {icu:0.#} кА"
                  : $" · аппараты: Icu ≥ {bus.IkBreaking(uV):0.#} кА (ГОСТ IEC 60947-2)");
        // КЗ на шинах и падение напряжения до щита — на каждую строку.
        foreach (var g in Groups) { g.SetScBus(bus, Name); g.SetUpstreamDu(Model.UpstreamVoltageDropPercent, Model.ExternalVoltageDrop); }
        OnPropertyChanged(nameof(ScBusText));
        OnPropertyChanged(nameof(PropertiesSummary));
    }

    public bool HasSelectivityWarning => SelectivityWarning != null;
    /// <summary>
    /// Unknown kinds fall back to the same label as Wall.
    /// </summary>
    public string KindText => Model.Kind switch
    {
        PanelKind.Wall => "ЩР",
        PanelKind.Lighting => "ЩО",
        PanelKind.Main => "ВРУ",
        PanelKind.MainSwitchboard => "ГРЩ",
        PanelKind.Emergency => "ЩАО",
        PanelKind.FireFighting => "ЩУ",
        PanelKind.Elevator => "ЩК",
        _ => "ЩР"
    };
    /// <summary>
    /// Anything other than Recessed or Floor is shown as wall-hung.
    /// </summary>
    public string MountingText => Model.Mounting switch
    {
        PanelMounting.Recessed => "встраиваемый",
        PanelMounting.Floor => "напольный",
        _ => "навесной"
    };

    /// <summary>
    /// SelectivityWarning is computed on each read, so raising the two notifications is enough to
    /// update it.
    /// </summary>
    public void NotifySelectivity()
    {
        OnPropertyChanged(nameof(SelectivityWarning));
        OnPropertyChanged(nameof(HasSelectivityWarning));
    }

    public static IReadOnlyList<int> IncomingRatings => ProtectionSelector.GetStandardCurrents();
    /// <summary>
    /// Turning auto on or off does not change the stored current; only the flag and its tip text
    /// change.
    /// </summary>
    public bool IncomingAuto
    {
        get => Model.IncomingBreakerAuto;
        set
        {
            if (value == Model.IncomingBreakerAuto) return;
            BeforeEdit?.Invoke();
            Model.IncomingBreakerAuto = value;
            OnPropertyChanged(nameof(IncomingAuto));
            OnPropertyChanged(nameof(IncomingTip));
            AnyEdited?.Invoke();
        }
    }

    /// <summary>
    /// 0 means no breaker is set. A value of zero or less stores null, and any manual choice turns
    /// auto off, which is why IncomingAuto is notified too. For example, setting 63 stores 63 and
    /// sets auto to false.
    /// </summary>
    public int IncomingBreaker
    {
        get => Model.IncomingBreakerCurrentA ?? 0;
        set
        {
            if (value == (Model.IncomingBreakerCurrentA ?? 0)) return;
            BeforeEdit?.Invoke();
            Model.IncomingBreakerCurrentA = value <= 0 ? null : value;
            Model.IncomingBreakerAuto = false;              // выбрали вручную — не перезаписываем авторасчётом
            OnPropertyChanged(nameof(IncomingBreaker));
            OnPropertyChanged(nameof(IncomingAuto));
            OnPropertyChanged(nameof(IncomingText));
            OnPropertyChanged(nameof(IncomingTip));
            AnyEdited?.Invoke();
        }
    }

    /// <summary>
    /// Joins the curve letter, the rated current and the pole count; shows "—" when no current is
    /// stored.
    /// </summary>
    public string IncomingText => Model.IncomingBreakerCurrentA is { } a
        ? $"{Elrotia.Domain.Models.TripCurves.Letter(Model.IncomingBreakerCurve)}{a} {Model.IncomingBreakerPoles}P" : "—";

    public string IncomingTip
    {
        get
        {
            // With no calculated current there is nothing to select against, so the tip only says
            // selection comes after calculation.
            if (Model.CalculatedCurrentA <= 0) return "Вводной автомат щита: подбирается после расчёта нагрузок (Iр = 0).";
            // The requirement text is the second item of PickIncoming's result, and it is shown
            // whether the breaker was picked automatically or set by hand.
            return (Model.IncomingBreakerAuto ? "Вводной автомат — подобран автоматически:\n" : "Вводной автомат задан вручную. Требование:\n") +
                   BreakerSelector.PickIncoming(Model, Model.IncomingBreakerCurve, null).Item2;
        }
    }

    public string? SelectivityWarning => BreakerSelector.SelectivityWarning(Model);

    /// <summary>
    /// Copies the cached totals first so the summary notifications below read the new values; it
    /// raises no BeforeEdit or AnyEdited because nothing is edited here.
    /// </summary>
    public void Refresh()
    {
        NotifySelectivity();
        InstalledPowerKw = Model.InstalledPowerKw;
        CalculatedPowerKw = Model.CalculatedPowerKw;
        CalculatedCurrentA = Model.CalculatedCurrentA;
        foreach (var g in Groups) g.RefreshFromModel();
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(TabTitle));
        OnPropertyChanged(nameof(HeaderStats));
        OnPropertyChanged(nameof(InstalledSummary));
        OnPropertyChanged(nameof(CalculatedSummary));
        OnPropertyChanged(nameof(TotalsLabel));
        OnPropertyChanged(nameof(IsThreePhase));
        OnPropertyChanged(nameof(PhaseBalanceText));
        OnPropertyChanged(nameof(PhaseL1Kw));
        OnPropertyChanged(nameof(PhaseL2Kw));
        OnPropertyChanged(nameof(PhaseL3Kw));
        OnPropertyChanged(nameof(PhaseMaxKw));
        OnPropertyChanged(nameof(ImbalanceText));
        OnPropertyChanged(nameof(ImbalanceState));
        OnPropertyChanged(nameof(ImbalanceTip));
        OnPropertyChanged(nameof(PropertiesSummary));
        OnPropertyChanged(nameof(KindText));
        OnPropertyChanged(nameof(MountingText));
        OnPropertyChanged(nameof(IncomingAuto));
        OnPropertyChanged(nameof(IncomingBreaker));
        OnPropertyChanged(nameof(IncomingText));
        OnPropertyChanged(nameof(IncomingTip));
    }

    // Новая группа с заданной фазой — без истории и без выделения; номер — первый свободный.
    public PanelGroupViewModel AddGroupQuiet(PhaseLeg phase)
    {
        // Takes the first number not used by a view-model group: with 1, 2 and 4 taken it picks 3.
        // It raises no events and leaves the selection unchanged.
        int n = 1;
        while (Groups.Any(x => x.GroupNumber == n)) n++;
        // The Id comes from the panel Id and the group number: panel 7, group 3 gives 703.
        var g = new PanelGroup { Id = Model.Id * 100 + n, PanelId = Model.Id, Panel = Model, GroupNumber = n, Phase = phase };
        Model.Groups.Add(g);
        var vm = new PanelGroupViewModel(g);
        Groups.Add(vm);
        return vm;
    }

    // «+ Группа» с вопросом о числе фаз новой группы 3-фазного щита.
    // Вернул null — пользователь отменил.
    public static Func<PanelViewModel, int?>? AskNewGroupPhases { get; set; }

    [RelayCommand]
    private void AddGroupAsk()
    {
        // Single-phase panels, or a missing callback, always give a 1-pole group. An answer of 3
        // gives 3 poles, and any other non-null answer gives 1.
        int poles = 1;
        if (Model.IsThreePhase && AskNewGroupPhases is { } ask)
        {
            if (ask(this) is not { } ph) return;      // отмена
            poles = ph == 3 ? 3 : 1;
        }
        AddGroup();
        // Relies on AddGroup having just selected the new group.
        if (SelectedGroup is { } g && poles == 3) g.BreakerPoles = 3;
    }

    [RelayCommand]
    private void AddGroup()
    {
        // The snapshot is taken before the group exists, so undo removes it.
        BeforeEdit?.Invoke();
        int n = Model.FreeGroupNumber();   // не на 1 больше максимума, а первый свободный (после удаления был «дубль»)
        var g = new PanelGroup { Id = Model.Id * 100 + n, PanelId = Model.Id, Panel = Model, GroupNumber = n };
        Model.Groups.Add(g);
        var vm = new PanelGroupViewModel(g);
        Groups.Add(vm);
        // Selecting after the add lets AddGroupAsk find the new group through SelectedGroup.
        SelectedGroup = vm;
        AnyEdited?.Invoke();
    }
}
