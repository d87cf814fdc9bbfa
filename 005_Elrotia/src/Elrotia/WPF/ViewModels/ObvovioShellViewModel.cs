/*
 * Wraps a MainViewModel and a PlanInsertViewModel, re-raising the main model's property changes as
 * the shell's own bindable properties and turning action tags into tab switches or host callbacks.
 * Each Main.ProjectDataChanged restarts two debounce timers. The 1.5 s timer refreshes Checks. The
 * 300 ms timer rebuilds the plan, re-announces the network issue count and rebuilds the power
 * summary. Setting Tab raises every IsXxx flag and ShowStart, then refreshes or loads the page
 * being opened before telling the host through TabChanged.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Threading;
using Obvovio.Core.Lighting;
using CommunityToolkit.Mvvm.ComponentModel;
using Elrotia.Data;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;

namespace Elrotia.WPF.ViewModels;

/// <summary>Оболочка «С Шиной»: шелл с левой рейкой меню и служебная обвязка полноэкранных
/// страниц. Отвечает за навигацию, действия (<see cref="Act"/> разбирает cmd:/tab:/ui:), выбор
/// и подсказку «что дальше». Бизнес-логика остаётся за MainViewModel.</summary>
public partial class ObvovioShellViewModel : ObservableObject
{
    [ObservableProperty]
    private SelectionInfo? _selection;

    private readonly DispatcherTimer _checksTimer;
    /// <summary>
    /// Becomes true on the first switch to the Routes tab, so Plan.CalcRoutes runs only once per
    /// shell instance.
    /// </summary>
    private bool _routesShown;
    private readonly DispatcherTimer _planTimer;

    public MainViewModel Main { get; }
    public PlanInsertViewModel Plan { get; }
    public ChecksViewModel Checks { get; }

    /// <summary>
    /// The host sets these callbacks; they are invoked with ?., so an unset one silently drops the
    /// request.
    /// </summary>
    public Action<string>? CommandRequested { get; set; }
    public Action<string, object?>? ActionRequested { get; set; }
    public Action<string, long>? RoomActionRequested { get; set; }
    public Action<ObvovioTab>? TabChanged { get; set; }
    public Action<string, long>? SelectionActionRequested { get; set; }

    public bool NextVisible => NextText.Length > 0;

    public void ShowNext(string title, string text)
    {
        // TrimEnd strips every trailing … and . character, so the title "Открыть…" gives "После
        // «Открыть»"; an empty title gives an empty heading.
        NextTitle = title.Length > 0 ? "После «" + title.TrimEnd('…', '.') + "»" : "";
        NextText = text;
    }

    /// <summary>
    /// Clearing NextText alone hides the hint, because NextVisible depends only on its length;
    /// NextTitle keeps its old value.
    /// </summary>
    public void HideNext() => NextText = "";

    public RoomsViewModel Rooms { get; } = new RoomsViewModel();
    /// <summary>
    /// Built with a null argument; its data is loaded only when the Library tab is opened, via
    /// EnsureLoaded.
    /// </summary>
    public LibraryViewModel Library { get; } = new LibraryViewModel(null);

    [ObservableProperty]
    private ObvovioTab _tab = ObvovioTab.Panels;

    [ObservableProperty]
    private bool _showRail = true;

    [ObservableProperty]
    private bool _propsOpen = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NextVisible))]
    private string _nextText = "";

    [ObservableProperty]
    private string _nextTitle = "";

    /// <summary>
    /// RefreshPower replaces the whole list rather than mutating it, so bindings rely on the change
    /// notifications raised there.
    /// </summary>
    public IReadOnlyList<PowerIntakeView> PowerIntakes { get; private set; } = Array.Empty<PowerIntakeView>();

    /// <summary>Сеть щитов для вкладки «Питание»: кто от какой группы питается.</summary>
    public List<PanelTreeNodeViewModel> PowerTree { get; private set; } = new();

    public ObservableCollection<FloorRow> Floors { get; } = new ObservableCollection<FloorRow>();

    public bool FloorFramesVisible { get; private set; } = true;

    public ObvovioShellViewModel(MainViewModel main, PlanInsertViewModel plan)
    {
        Main = main;
        Plan = plan;
        Checks = new ChecksViewModel(main);
        Main.PropertyChanged += OnMainChanged;

        // Правка проекта перечитывает проверки с задержкой, чтобы серия правок
        // дала один пересчёт.
        _checksTimer = new() { Interval = TimeSpan.FromSeconds(1.5) };
        // Stopping first makes each burst of edits produce a single Refresh; DispatcherTimer ticks
        // on the UI thread, so the view models are touched there.
        _checksTimer.Tick += (_, _) => { _checksTimer.Stop(); Checks.Refresh(); };
        // План, счётчик замечаний сети и «Питание» следуют за данными проекта
        // с меньшей задержкой.
        _planTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
        _planTimer.Tick += (_, _) =>
        {
            _planTimer.Stop();
            Plan.RebuildIfChanged();
            OnPropertyChanged(nameof(NetIssueCount));
            RefreshPower();     // «Питание» следует за группами/вводами
        };
        // Stop then Start restarts both countdowns on every edit. With edits arriving once a
        // second, the 300 ms timer fires after each edit, but the 1.5 s checks timer waits until
        // edits pause for 1.5 s.
        Main.ProjectDataChanged += () =>
        {
            _checksTimer.Stop(); _checksTimer.Start();
            _planTimer.Stop(); _planTimer.Start();
        };
    }

    /// <summary>
    /// Read live from Main, but change notification for it is raised only from the plan timer tick.
    /// </summary>
    public int NetIssueCount => Main.NetworkIssues.Count;

    public bool PowerHasTu => PowerIntakes.Count > 0;

    public bool PowerNoTu => !PowerHasTu;

    public string PowerTu
    {
        get
        {
            var note = Main.Supply.SourceNote;
            if (string.IsNullOrEmpty(note))
                return "";
            return "ТУ: " + note;
        }
    }

    /// <summary>
    /// Builds one PowerIntakeView per supply input, using SupplyChain over the current panel models
    /// and design. It then always re-announces all four power properties.
    /// </summary>
    public void RefreshPower()
    {
        var intakes = new List<PowerIntakeView>();
        try
        {
            var supply = Main.Supply;
            // With no active project, or when SupplyChain.HasData is false, the list stays empty,
            // so PowerHasTu is false and PowerNoTu is true.
            if (Main.HasActiveProject && SupplyChain.HasData(supply))
            {
                var panels = Main.Panels.Select(p => p.Model).ToList();
                for (int i = 0; i < supply.Inputs.Count; i++)
                {
                    var chain = SupplyChain.Build(supply, i, panels, Main.Design);
                    // The boolean flag is true only for the first link of each chain (index 0).
                    var links = chain.Links
                        .Select((l, k) => new PowerLinkView(l.Title, l.Sub, l.Result, k == 0))
                        .ToList();
                    // Keeps only summary lines beginning with these exact prefixes, compared
                    // ordinally, and joins them with newlines.
                    var notes = chain.Summary.Where(x =>
                        x.StartsWith("Шины", StringComparison.Ordinal) ||
                        x.StartsWith("ΔU", StringComparison.Ordinal) ||
                        x.StartsWith("Автомат ТУ", StringComparison.Ordinal) ||
                        x.StartsWith("Ошибка", StringComparison.Ordinal));
                    // With two inputs the titles are "Ввод 1 — <panel>" and "Ввод 2 — <panel>"; a
                    // single input gives "Ввод — <panel>".
                    var title = supply.Inputs.Count > 1
                        ? $"Ввод {i + 1} — {chain.PanelName}"
                        : "Ввод — " + chain.PanelName;
                    intakes.Add(new PowerIntakeView(title, links, string.Join("\n", notes)));
                }
            }
        }
        catch (Exception ex)
        {
            // An exception ends the loop, but intakes built before it stay in the list, because
            // the assignment below runs after the catch.
            Dbg.Error("«Питание»: цепочка ввода", ex);
        }
        PowerIntakes = intakes;
        PowerTree = Main.HasActiveProject ? PanelTreeNodeViewModel.Build(Main.Panels, Main.Supply) : new();
        OnPropertyChanged(nameof(PowerTree));
        OnPropertyChanged(nameof(PowerIntakes));
        OnPropertyChanged(nameof(PowerHasTu));
        OnPropertyChanged(nameof(PowerNoTu));
        OnPropertyChanged(nameof(PowerTu));
    }

    /// <summary>
    /// Matches Main's property names as string literals, so they must equal Main's names exactly;
    /// unlisted names are ignored.
    /// </summary>
    private void OnMainChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case "ProjectName":
            case "ProjectHostName":
            case "HasActiveProject":
                OnPropertyChanged(nameof(ProjectTitle));
                OnPropertyChanged(nameof(HasProject));
                OnPropertyChanged(nameof(NoProject));
                OnPropertyChanged(nameof(ShowStart));
                OnPropertyChanged(nameof(Recent));
                // Only a change of HasActiveProject refreshes checks and power at once, without
                // waiting for the debounce timers.
                if (e.PropertyName == "HasActiveProject")
                {
                    Checks.Refresh();
                    RefreshPower();
                }
                break;
            case "Supply":
                RefreshPower();
                break;
            case "IsDirty":
                OnPropertyChanged(nameof(Dirty));
                break;
            case "SelectedPanel":
            case "SelectedGroup":
                OnPropertyChanged(nameof(ContextText));
                OnPropertyChanged(nameof(ContextBrush));
                break;
            case "StatusText":
                OnPropertyChanged(nameof(StatusLine));
                break;
            case "CanUndo":
            case "CanRedo":
                OnPropertyChanged(nameof(CanUndo));
                OnPropertyChanged(nameof(CanRedo));
                break;
        }
    }

    public bool HasProject => Main.HasActiveProject;

    public bool NoProject => !Main.HasActiveProject;

    public string ProjectTitle => Main.HasActiveProject ? Main.DisplayName : "Нет чертежа";

    public bool Dirty => Main.IsDirty;

    public bool CanUndo => Main.CanUndo;

    public bool CanRedo => Main.CanRedo;

    public string StatusLine => Main.StatusText;

    /// <summary>Стартовая страница вместо вкладок, которым нужен открытый проект.</summary>
    public bool ShowStart => NoProject && Tab is ObvovioTab.Ep or ObvovioTab.Panels or ObvovioTab.Routes
                                                 or ObvovioTab.Docs or ObvovioTab.Checks or ObvovioTab.Power;

    public IReadOnlyList<RecentProjectEntry> Recent => Main.RecentProjects;

    /// <summary>
    /// With panel "P1" and its group number 3 selected, the text is "P1 · гр.3"; with no group
    /// selected it is just "P1".
    /// </summary>
    public string ContextText
    {
        get
        {
            var panel = Main.SelectedPanel;
            if (panel is null)
                return "щит не выбран";
            var group = Main.SelectedGroup;
            // A selected group that is not in the selected panel's Groups is ignored, and only the
            // panel name is shown.
            if (group is null || !panel.Groups.Contains(group))
                return panel.Name;
            return $"{panel.Name} · гр.{group.GroupNumber}";
        }
    }

    public Brush ContextBrush
    {
        get
        {
            var group = Main.SelectedGroup;
            if (group is not null)
            {
                // Looks up the group's route colour by reference equality between the row's Group
                // and the group's Model; no group or no matching row gives SlateGray.
                var row = Plan.RouteRows.FirstOrDefault(r => ReferenceEquals(r.Group, group.Model));
                if (row is not null)
                    return row.ColorBrush;
            }
            return Brushes.SlateGray;
        }
    }

    /// <summary>
    /// Setters act only on true: setting a flag to false never changes Tab, so Tab always names
    /// exactly one page.
    /// </summary>
    public bool IsEp { get => Tab == ObvovioTab.Ep; set { if (value) Tab = ObvovioTab.Ep; } }
    public bool IsPanels { get => Tab == ObvovioTab.Panels; set { if (value) Tab = ObvovioTab.Panels; } }
    public bool IsPlan { get => Tab == ObvovioTab.Plan; set { if (value) Tab = ObvovioTab.Plan; } }
    public bool IsRoutes { get => Tab == ObvovioTab.Routes; set { if (value) Tab = ObvovioTab.Routes; } }
    public bool IsRooms { get => Tab == ObvovioTab.Rooms; set { if (value) Tab = ObvovioTab.Rooms; } }
    public bool IsDocs { get => Tab == ObvovioTab.Docs; set { if (value) Tab = ObvovioTab.Docs; } }
    public bool IsChecks { get => Tab == ObvovioTab.Checks; set { if (value) Tab = ObvovioTab.Checks; } }
    public bool IsBases { get => Tab == ObvovioTab.Bases; set { if (value) Tab = ObvovioTab.Bases; } }
    public bool IsService { get => Tab == ObvovioTab.Service; set { if (value) Tab = ObvovioTab.Service; } }
    public bool IsLibrary { get => Tab == ObvovioTab.Library; set { if (value) Tab = ObvovioTab.Library; } }
    public bool IsPower { get => Tab == ObvovioTab.Power; set { if (value) Tab = ObvovioTab.Power; } }

    /// <summary>Разбирает тег действия: cmd:… — команда, ui:… — действие интерфейса, tab:… — вкладка.</summary>
    public void Act(string tag, object? arg = null)
    {
        // "cmd:Save" calls CommandRequested("Save"), "ui:x" passes "x" and arg to ActionRequested,
        // and "tab:Plan" sets Tab. Enum.TryParse is case-sensitive here and also accepts numeric
        // names. An unknown prefix or an unparsable name does nothing.
        if (string.IsNullOrEmpty(tag))
            return;
        if (tag.StartsWith("cmd:", StringComparison.Ordinal))
        {
            CommandRequested?.Invoke(tag.Substring(4));
            return;
        }
        if (tag.StartsWith("ui:", StringComparison.Ordinal))
        {
            ActionRequested?.Invoke(tag.Substring(3), arg);
            return;
        }
        if (tag.StartsWith("tab:", StringComparison.Ordinal) &&
            Enum.TryParse<ObvovioTab>(tag.Substring(4), out var tab))
            Tab = tab;
    }

    public bool HasFloors => Floors.Count > 0;

    /// <summary>
    /// Refills the existing collection instead of replacing it, so bindings stay attached;
    /// HasFloors and FloorFramesVisible have no automatic notification, so they are raised here.
    /// </summary>
    public void SetFloors(IEnumerable<FloorRow> rows, bool framesVisible = true)
    {
        Floors.Clear();
        foreach (var row in rows)
            Floors.Add(row);
        FloorFramesVisible = framesVisible;
        OnPropertyChanged(nameof(HasFloors));
        OnPropertyChanged(nameof(FloorFramesVisible));
    }

    /// <summary>
    /// Raises the context properties after delegating, so the header updates even if Main reports
    /// no SelectedGroup change.
    /// </summary>
    public void SelectGroup(PanelGroupViewModel g)
    {
        Main.SelectGroup(g);
        OnPropertyChanged(nameof(ContextText));
        OnPropertyChanged(nameof(ContextBrush));
    }

    /// <summary>
    /// Runs after Tab is stored. Refreshes happen before TabChanged, so the host sees an up-to-date
    /// page. On the Routes tab, RebuildIfChanged runs before the one-time CalcRoutes.
    /// </summary>
    partial void OnTabChanged(ObvovioTab value)
    {
        foreach (var name in new[] { nameof(IsEp), nameof(IsPanels), nameof(IsPlan), nameof(IsRoutes),
                                     nameof(IsRooms), nameof(IsDocs), nameof(IsChecks), nameof(IsBases),
                                     nameof(IsService), nameof(IsLibrary), nameof(IsPower) })
            OnPropertyChanged(name);
        OnPropertyChanged(nameof(ShowStart));
        if (value == ObvovioTab.Power)
            RefreshPower();
        if (value == ObvovioTab.Checks)
            Checks.Refresh();
        if (value == ObvovioTab.Library)
            Library.EnsureLoaded();
        if (value is ObvovioTab.Plan or ObvovioTab.Routes)
            Plan.RebuildIfChanged();
        // The first visit to Routes computes routes; later visits only rebuild the plan if it
        // changed.
        if (value == ObvovioTab.Routes && !_routesShown)
        {
            _routesShown = true;
            Plan.CalcRoutes();
        }
        TabChanged?.Invoke(value);
    }
}
