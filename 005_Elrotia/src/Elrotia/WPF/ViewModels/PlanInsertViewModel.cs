/*
 * Drives a two-tab plan window. The first tab is a tree of panels, their numbered groups,
 * ungrouped receivers and unassigned receivers by category, each with placed/needed counts. The
 * second tab is a list of per-group route results whose cable lengths can be accepted into the
 * project. User actions are forwarded through nullable Action/Func properties that the hosting
 * window assigns, so this class never draws on the plan itself. Expansion, marks and selection
 * survive Rebuild by node Key, and RebuildIfChanged compares a text signature of the project to
 * skip needless rebuilds. Route results arrive through SetRouteResults, which may auto-accept
 * fully connected routes; the two overlay toggles switch each other off.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;

namespace Elrotia.WPF.ViewModels;

/// <summary>
/// Окно вывода ЭП на план: слева — щиты и их ЭП (распределение), справа — схема помещения.
/// Одиночное выделение ведёт на чертеж (видны в щите + выявлены); Ctrl/Shift — выделить
/// несколько и «Вставить выделенное».
/// </summary>
public partial class PlanInsertViewModel : ObservableObject
{
    /// <summary>
    /// Used only to format the panel power subtitle, so the decimal separator follows Russian
    /// conventions, e.g. 4.3 becomes "4,3".
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Set only inside SetScaleSilently, so OnScaleChanged skips the ScaleChanged callback for that
    /// one assignment.
    /// </summary>
    private bool _suppressScale;

    /// <summary>
    /// Every change triggers Rebuild through OnFilterChanged; the value is trimmed and lower-cased
    /// before matching.
    /// </summary>
    [ObservableProperty] private string _filter = "";
    /// <summary>
    /// The single tree selection; Rebuild re-resolves it by Key because all nodes are recreated.
    /// </summary>
    [ObservableProperty] private PlanNode? _selected;
    /// <summary>
    /// Defaults to 100, one of the values offered in Scales.
    /// </summary>
    [ObservableProperty] private int _scale = 100;
    /// <summary>
    /// Signature of the project taken at the last Rebuild; RebuildIfChanged compares against it.
    /// </summary>
    private string _signature = "";

    public MainViewModel Main { get; }
    public ObservableCollection<PlanNode> Nodes { get; } = new();
    public int[] Scales { get; } = { 50, 100, 200 };
    /// <summary>
    /// The bool is the row flag passed unchanged from Insert.
    /// </summary>
    public Action<PlanNode, bool>? InsertRequested { get; set; }
    public Action<PlanNode>? ShowRequested { get; set; }
    public Action? CheckRequested { get; set; }
    public Action? ToggleLabelsRequested { get; set; }
    public Action<int>? ScaleChanged { get; set; }
    /// <summary>
    /// Ids of panels already placed on the plan; SetPanelsOnPlan replaces the whole set. It only
    /// affects each panel node's "щит ✓/—" status.
    /// </summary>
    private HashSet<int> _panelsOnPlan = new();

    /// <summary>Правая вкладка — схемы (прокладка трасс и коробки щита).</summary>
    public ObservableCollection<RouteRow> RouteRows { get; } = new();
    /// <summary>
    /// The active group of the routes tab. Changing it refreshes the derived texts and may request
    /// highlighting (OnSelectedRouteChanged).
    /// </summary>
    [ObservableProperty] private RouteRow? _selectedRoute;
    /// <summary>
    /// Assigning a panel clears RouteRows and asks the host to recalculate; results come back
    /// through SetRouteResults.
    /// </summary>
    [ObservableProperty] private PanelViewModel? _routePanel;
    /// <summary>
    /// One shared status line that most route actions overwrite.
    /// </summary>
    [ObservableProperty] private string _routeStatus = "Выберите щит и нажмите «Пересчитать»";
    /// <summary>
    /// Toggling redraws or clears the active-group highlight, except while the group map is on.
    /// </summary>
    [ObservableProperty] private bool _highlightGroup;

    /// <summary>Есть активный проект.</summary>
    public bool HasProject => Main.HasActiveProject;
    /// <summary>Заголовок окна (без прочерков).</summary>
    public string ProjectTitle => Main.HasActiveProject ? Main.DisplayName : "Нет чертежа";
    /// <summary>
    /// Kept current by the Main subscription in the constructor and by the explicit notification in
    /// Rebuild.
    /// </summary>
    public string Summary => Main.PlanSummaryText;

    public PlanInsertViewModel(MainViewModel main)
    {
        Main = main;
        // Re-raises change notifications for this view model's derived properties whenever the
        // matching MainViewModel property changes.
        Main.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.PlanSummaryText)) OnPropertyChanged(nameof(Summary));
            if (e.PropertyName == nameof(MainViewModel.HasActiveProject))
            {
                OnPropertyChanged(nameof(HasProject));
                OnPropertyChanged(nameof(ProjectTitle));
            }
        };
    }

    /// <summary>Отмеченные на плане строки (Ctrl/Shift-клик).</summary>
    public IReadOnlyList<PlanNode> Marked => All(Nodes).Where(static n => n.IsMarked).ToList();

    /// <summary>Что вставлять: одиночный узел или объединение отмеченных.</summary>
    public PlanNode? Target
    {
        get
        {
            var m = Marked;
            // With zero or one marked node, the target is that marked node, or otherwise the
            // current selection.
            if (m.Count <= 1) return m.FirstOrDefault() ?? Selected;
            // Объединение: уникальные ЭП отмеченных узлов.
            var eps = m.SelectMany(static n => n.Receivers)
                       .GroupBy(static r => r.Id).Select(static x => x.First()).ToList();
            // With several marked nodes, a throwaway Category node is built outside Nodes, with
            // one Receiver child per distinct receiver Id. For example, marked nodes reporting ids
            // {1,2,3} and {3,4} give four children and the title "выделено: 4 ЭП".
            var node = new PlanNode { Kind = PlanNodeKind.Category, Title = $"выделено: {eps.Count} ЭП" };
            foreach (var ep in eps) node.Children.Add(new PlanNode { Kind = PlanNodeKind.Receiver, Receiver = ep });
            return node;
        }
    }

    /// <summary>
    /// Without add, every existing mark is cleared first. InsertText and CanInsert depend on
    /// Marked, so both are re-announced.
    /// </summary>
    public void Mark(IEnumerable<PlanNode> nodes, bool add = false)
    {
        if (!add) foreach (var n in All(Nodes)) n.IsMarked = false;
        foreach (var n in nodes) n.IsMarked = true;
        OnPropertyChanged(nameof(InsertText));
        OnPropertyChanged(nameof(CanInsert));
    }
    /// <summary>
    /// Flips a single mark and re-announces the same two dependent properties as Mark.
    /// </summary>
    public void ToggleMark(PlanNode n) { n.IsMarked = !n.IsMarked; OnPropertyChanged(nameof(InsertText)); OnPropertyChanged(nameof(CanInsert)); }
    /// <summary>
    /// Pre-order walk that descends only into expanded nodes, giving the rows the tree currently
    /// shows, top to bottom.
    /// </summary>
    public IReadOnlyList<PlanNode> Visible()
    {
        var list = new List<PlanNode>();
        void Walk(IEnumerable<PlanNode> ns)
        {
            foreach (var x in ns) { list.Add(x); if (x.IsExpanded) Walk(x.Children); }
        }
        Walk(Nodes);
        return list;
    }
    /// <summary>Перетащить отмеченное/выбранное на чертёж: щит или свою группу.</summary>
    public Action<PlanNode>? DragRequested { get; set; }
    /// <summary>
    /// Only a panel, or a node that reports receivers, is passed on; any other target is silently
    /// ignored.
    /// </summary>
    public void Drag()
    {
        var t = Target;
        // Щит или узел с ЭП — можно нести на чертёж.
        if (t is not null && (t.Kind == PlanNodeKind.Panel || t.Receivers.Count > 0)) DragRequested?.Invoke(t);
    }

    /// <summary>ЭП из правого списка («На план»).</summary>
    public Action<IReadOnlyList<ElectricalReceiver>, string>? DragReceiversRequested { get; set; }
    /// <summary>
    /// An empty list is ignored, so the host never receives a drag without receivers.
    /// </summary>
    public void DragReceivers(IReadOnlyList<ElectricalReceiver> eps, string title)
    {
        if (eps.Count > 0) DragReceiversRequested?.Invoke(eps, title);
    }

    /// <summary>Подпись кнопки: с числом ЭП для группы/выделения.</summary>
    public string InsertText => Marked.Count > 1 ? $"Вставить выделенное ({Target!.Receivers.Count} ЭП)"
        : Selected?.Kind switch
        {
            PlanNodeKind.Panel    => "Вставить щит",
            PlanNodeKind.Group    => "Вставить группу",
            PlanNodeKind.Receiver => "Вставить ЭП",
            PlanNodeKind.Pool or PlanNodeKind.Unassigned or PlanNodeKind.Category
                => $"Вставить ЭП ({Selected!.Receivers.Count})",
            _ => "Вставить",
        };
    /// <summary>
    /// Same rule as Drag. With several marks, each read of Target builds a fresh union node.
    /// </summary>
    public bool CanInsert => Target is not null && (Target.Kind == PlanNodeKind.Panel || Target.Receivers.Count > 0);

    /// <summary>Задать масштаб, не сообщая о нём через ScaleChanged.</summary>
    public void SetScaleSilently(int value)
    {
        // The flag is cleared in finally, so an exception from a change handler cannot leave
        // ScaleChanged muted.
        _suppressScale = true;
        try { Scale = value; }
        finally { _suppressScale = false; }
    }

    /// <summary>Вставить отмеченное/выбранное на чертёж.</summary>
    public void Insert(bool row)
    {
        // The row flag is passed through untouched; nothing is invoked unless CanInsert holds.
        var target = Target;
        if (target is not null && CanInsert) InsertRequested?.Invoke(target, row);
    }
    /// <summary>
    /// Uses only the single selection and ignores marks.
    /// </summary>
    public void Show() { if (Selected is not null) ShowRequested?.Invoke(Selected); }

    /// <summary>Проверка плана.</summary>
    public void Check() => CheckRequested?.Invoke();

    /// <summary>
    /// Rebuilds unconditionally because the panels-on-plan set is not part of Signature.
    /// </summary>
    public void SetPanelsOnPlan(IEnumerable<int> ids) { _panelsOnPlan = new HashSet<int>(ids); Rebuild(); }

    /// <summary>
    /// Cheap check for hosts that poll: the tree is rebuilt only when the signature text differs
    /// from the one stored by the last Rebuild.
    /// </summary>
    public void RebuildIfChanged() { if (Signature() != _signature) Rebuild(); }

    private string Signature()
    {
        // With no project the signature is empty, matching what Rebuild stores then, so repeated
        // checks without a project do nothing.
        if (!Main.HasActiveProject) return "";
        // Starts with the project title so switching projects changes it. It then appends panel
        // id, name and group count, and each receiver's id, panel, group, quantity, name, power
        // and placed count. Only these fields are compared; other changes need a direct Rebuild.
        var sb = new System.Text.StringBuilder(ProjectTitle);
        foreach (var p in Main.Panels)
            sb.Append('|').Append(p.Model.Id).Append(p.Model.Name).Append(':').Append(p.Model.Groups.Count);
        foreach (var ep in Main.Receivers)
            // PlanPlaced: после вставки плана дерево не перестраивается автоматически,
            // а чекбоксы должны отметиться сразу — сигнатура обязана смениться вместе с ним.
            sb.Append(';').Append(ep.Model.Id).Append(',').Append(ep.Model.PanelId).Append(',').Append(ep.Model.PanelGroupId)
              .Append(',').Append(ep.Model.Quantity).Append(',').Append(ep.Model.Name).Append(',').Append(ep.Model.PowerKw)
              .Append(',').Append(ep.PlanPlaced);
        return sb.ToString();
    }

    public void Rebuild()
    {
        // UI state is captured by Key before clearing, because every node is recreated below.
        var expanded = new HashSet<string>(All(Nodes).Where(static n => n.IsExpanded).Select(static n => n.Key));
        var marked = new HashSet<string>(All(Nodes).Where(static n => n.IsMarked).Select(static n => n.Key));
        var selKey = Selected?.Key;
        // An empty tree means a first build, which allows the one-time auto-expansion of panels
        // further down.
        var firstBuild = Nodes.Count == 0;
        // Stored before the early return, so the no-project state is also remembered.
        _signature = Signature();
        Nodes.Clear();
        OnPropertyChanged(nameof(ProjectTitle));
        OnPropertyChanged(nameof(Summary));
        // Without a project the tree stays empty and the selection is cleared.
        if (!Main.HasActiveProject) { Selected = null; return; }

        // Placed count per receiver id, with null read as 0. ToDictionary requires unique ids in
        // Main.Receivers and throws on a duplicate.
        var placed = Main.Receivers.ToDictionary(static r => r.Model.Id, static r => r.PlanPlaced ?? 0);
        // A receiver matches when the filter is empty, its lower-cased name contains the filter,
        // or its position equals the filter exactly.
        var f = (Filter ?? "").Trim().ToLowerInvariant();
        // Фильтр: по вхождению в имя или по точному совпадению позиции.
        bool Match(ElectricalReceiver r) => f.Length == 0
            || (r.Name ?? "").ToLowerInvariant().Contains(f)
            || PlanLinker.PositionOf(r).ToLowerInvariant() == f;

        // Панели со своими группами.
        foreach (var p in Main.Panels)
        {
            // Группы в порядке номеров (гр.1, гр.2, …) — на плане они идут линиями 1, 2, 3.
            var branches = new List<PlanNode>();
            // A group is shown only if at least one of its receivers matches, so groups with no
            // receivers are hidden even without a filter.
            foreach (var g in p.Model.Groups.OrderBy(static g => g.GroupNumber))
            {
                var eps = g.Receivers.Where(Match).ToList();
                // The title is built from all receivers of the group, not just the filtered ones.
                if (eps.Count > 0) branches.Add(Branch(PlanNodeKind.Group, GroupTitle(g), "", eps, placed, p.Model, g));
            }
            // ЭП щита без группы — отдельной веткой.
            var ownerless = Main.Receivers.Select(static r => r.Model)
                                .Where(r => r.PanelId == p.Model.Id && r.PanelGroupId == null && Match(r)).ToList();
            // Receivers bound to this panel but to no group get their own Pool branch.
            if (ownerless.Count > 0)
                branches.Add(Branch(PlanNodeKind.Pool, "без группы", "", ownerless, placed, p.Model, null));
            // A panel with no branches is hidden only while filtering; without a filter, empty
            // panels still appear.
            if (branches.Count == 0 && f.Length > 0) continue;
            var pOnPlan = _panelsOnPlan.Contains(p.Model.Id);
            // Counted over the receivers the branches report, deduplicated by Id; the result goes
            // into the tooltip, not into Status.
            var (pOn, pTot) = Count(branches.SelectMany(static k => k.Receivers), placed);
            // Power comes from CalculatedPowerKw when positive, otherwise from the sum of the
            // groups' installed power. For example, 0 calculated with groups of 1.2 and 3.1 kW
            // gives "4,3 кВт".
            var panel = new PlanNode { Kind = PlanNodeKind.Panel, Panel = p.Model, Title = p.Model.Name,
                Subtitle = (p.Model.CalculatedPowerKw > 0
                                ? p.Model.CalculatedPowerKw
                                : p.Model.Groups.Sum(static g => g.InstalledPowerKw)).ToString("0.#", Ru) + " кВт",
                Status = pOnPlan ? "щит ✓" : "щит —", State = pOnPlan ? "ok" : "none",
                StatusTip = $"ЭП щита на плане: {pOn} из {pTot}" };
            foreach (var b in branches) panel.Children.Add(b);
            Nodes.Add(panel);
        }

        // Нераспределённые — по категориям.
        var remain = Main.Receivers.Select(static r => r.Model)
                           .Where(r => r.PanelId == null && r.PanelGroupId == null && Match(r)).ToList();
        // Receivers with neither a panel nor a group.
        if (remain.Count > 0)
        {
            var catGroups = remain.GroupBy(static r => r.Category?.Name ?? "без категории")
                                  .OrderBy(static x => x.Key).ToList();
            // Several categories get an Unassigned parent with one Category branch each. A single
            // category collapses into one Unassigned branch that holds the receivers directly.
            if (catGroups.Count > 1)
            {
                var (comp, total) = Count(remain, placed);
                var unass = new PlanNode { Kind = PlanNodeKind.Unassigned, Title = "не распределены по щитам",
                    Status = $"{comp}/{total}", State = comp >= total ? "ok" : comp > 0 ? "part" : "none" };
                foreach (var g in catGroups)
                    unass.Children.Add(Branch(PlanNodeKind.Category, g.Key, "", g.ToList(), placed, null, null));
                Nodes.Add(unass);
            }
            else
            {
                Nodes.Add(Branch(PlanNodeKind.Unassigned, "не распределены по щитам", "", remain, placed, null, null));
            }
        }

        // While filtering, every node except receiver leaves is expanded. Otherwise previously
        // expanded keys are restored. On a first build, panels also open when there are at most
        // three top-level nodes, the unassigned node included.
        foreach (var n in All(Nodes))
            n.IsExpanded = f.Length > 0 ? n.Kind != PlanNodeKind.Receiver
                         : expanded.Contains(n.Key) || (firstBuild && n.Kind == PlanNodeKind.Panel && Nodes.Count <= 3);

        // Marks come back by Key; nodes whose key no longer exists stay unmarked.
        foreach (var n in All(Nodes)) n.IsMarked = marked.Contains(n.Key);
        // If the selected key vanished, Selected becomes null; otherwise IsSelected is set so the
        // tree shows it.
        Selected = selKey is null ? null : All(Nodes).FirstOrDefault(n => n.Key == selKey);
        if (Selected is not null) Selected.IsSelected = true;
    }

    /// <summary>«Гр.1 · имя первого ЭП +2» — номер группы, первый ЭП и число остальных.</summary>
    private static string GroupTitle(PanelGroup g)
    {
        // For group 2 with receivers A, B, C the title is "Гр.2 · A +2"; with no receivers it is
        // "Гр.2 · ".
        var main = g.Receivers.FirstOrDefault()?.Name ?? "";
        var more = g.Receivers.Count - 1;
        return $"Гр.{g.GroupNumber} · {main}" + (more > 0 ? $" +{more}" : "");
    }

    /// <summary>
    /// Builds a branch whose Status sums its receivers, plus one leaf per receiver with its own
    /// placed/needed count.
    /// </summary>
    private static PlanNode Branch(PlanNodeKind kind, string title, string sub, List<ElectricalReceiver> eps,
                                   Dictionary<int, int> placed, Panel? p, PanelGroup? g)
    {
        var (on, tot) = Count(eps, placed);
        var node = new PlanNode { Kind = kind, Title = title, Subtitle = sub, Panel = p, Group = g,
            Status = $"{on}/{tot}", State = on >= tot ? "ok" : on > 0 ? "part" : "none" };
        foreach (var ep in eps)
        {
            // A quantity of 0 or less counts as one needed instance.
            var need = Math.Max(1, ep.Quantity);
            // Placements are capped at need: quantity 3 with 5 placed shows "3/3" (ok), and with 1
            // placed shows "1/3" (part).
            var on1 = Math.Min(placed.TryGetValue(ep.Id, out var n) ? n : 0, need);
            node.Children.Add(new PlanNode { Kind = PlanNodeKind.Receiver, Receiver = ep, Panel = p, Group = g,
                Title = PlanLinker.PositionOf(ep) + "  " + ep.Name + (need > 1 ? $" ×{need}" : ""),
                Subtitle = PlanLinker.Label(ep), Status = $"{on1}/{need}", State = on1 >= need ? "ok" : on1 > 0 ? "part" : "none" });
        }
        return node;
    }

    /// <summary>
    /// The list A(qty 2, placed 1), B(qty 0), A again gives total 3 and on 1. The repeated A is
    /// skipped, and B counts as one needed and none placed.
    /// </summary>
    private static (int on, int total) Count(IEnumerable<ElectricalReceiver> eps, Dictionary<int, int> placed)
    {
        int on = 0, total = 0;
        // Один и тот же ЭП (по Id) считается один раз; экземпляры ×N — суммой.
        foreach (var ep in eps.GroupBy(static r => r.Id).Select(static x => x.First()))
        {
            var need = Math.Max(1, ep.Quantity);
            total += need;
            on += Math.Min(placed.TryGetValue(ep.Id, out var n) ? n : 0, need);
        }
        return (on, total);
    }

    /// <summary>
    /// Lazy, recursive pre-order over every node regardless of expansion; each enumeration walks
    /// the tree again.
    /// </summary>
    private static IEnumerable<PlanNode> All(IEnumerable<PlanNode> nodes)
        => nodes.SelectMany(n => new[] { n }.Concat(All(n.Children)));

    // ----- вкладка «Трассы» -----
    public Action<IReadOnlyList<PanelGroup>>? AssignRoutesRequested { get; set; }
    public Action<IReadOnlyList<PanelGroup>>? UnassignRoutesRequested { get; set; }
    public Action<Panel>? CalcRoutesRequested { get; set; }
    public Action<PanelGroup>? RayRequested { get; set; }
    public Action? PlaceBoxesRequested { get; set; }
    public Action? SegmentLabelsRequested { get; set; }
    public Action? RouteTagRequested { get; set; }
    public Action<Panel, IReadOnlyList<PanelGroup>>? AutoBoxesRequested { get; set; }
    public Action<bool>? NewEpRequested { get; set; }
    public Action? DefineEpRequested { get; set; }
    public Action? ExtraBoxesRequested { get; set; }

    /// <summary>
    /// Empty when no group is active.
    /// </summary>
    public string SelectedRouteDetails => SelectedRoute?.Details ?? "";

    public Action<RouteRow?>? HighlightRequested { get; set; }
    /// <summary>Выбрана активная группа.</summary>
    public bool HasActiveGroup => SelectedRoute != null;
    /// <summary>
    /// Lists distinct positions of the group's receivers, at most eight, followed by " …" when
    /// there are more; ten positions show eight.
    /// </summary>
    public string ActiveGroupText
    {
        get
        {
            var row = SelectedRoute;
            if (row is null) return "Активная группа не выбрана — щёлкните строку группы ниже";
            var g = row.Group;
            var reached = g.Receivers.Select(PlanLinker.PositionOf).Distinct().ToList();
            var eps = reached.Count == 0 ? "нет ЭП" :
                "поз. " + string.Join(", ", reached.Take(8)) + (reached.Count > 8 ? " …" : "");
            return $"гр.{g.GroupNumber}" + (string.IsNullOrWhiteSpace(g.Description) ? "" : " " + g.Description)
                 + $" · {eps} · подключено {row.ConnectedText}";
        }
    }
    /// <summary>Цвет активной группы — чтобы не ошибиться, какая подсвечена на плане.</summary>
    public System.Windows.Media.Brush ActiveGroupBrush =>
        SelectedRoute?.ColorBrush ?? System.Windows.Media.Brushes.Transparent;
    /// <summary>Подключить ЭП с привязанными сегментами — в активную группу.</summary>
    public Action<PanelGroup, bool>? ConnectRequested { get; set; }
    public Action<PanelGroup>? CutRequested { get; set; }
    /// <summary>
    /// Without an active group it only writes a prompt to the status and requests nothing; free is
    /// passed through.
    /// </summary>
    public void Connect(bool free)
    {
        var row = SelectedRoute;
        if (row is null) { RouteStatus = "Выберите группу (строку списка) — она станет активной"; return; }
        ConnectRequested?.Invoke(row.Group, free);
    }
    /// <summary>Отцепить ЭП этой группы от её линии (он становится свободным).</summary>
    public void Cut()
    {
        var row = SelectedRoute;
        if (row is null) { RouteStatus = "Выберите группу (строку списка) — она станет активной"; return; }
        CutRequested?.Invoke(row.Group);
    }
    /// <summary>Авто-трасса в активную группу.</summary>
    public Action<PanelGroup, bool>? AutoRouteRequested { get; set; }
    /// <summary>
    /// Same guard as Connect; panel is forwarded to the host unchanged.
    /// </summary>
    public void AutoRoute(bool panel = false)
    {
        var row = SelectedRoute;
        if (row is null) { RouteStatus = "Выберите группу (строку списка) — она станет активной"; return; }
        AutoRouteRequested?.Invoke(row.Group, panel);
    }

    /// <summary>
    /// Inverse of SessionActive, re-announced by OnSessionActiveChanged.
    /// </summary>
    public bool ModesVisible => !SessionActive;

    /// <summary>Клавиша режима сеанса из списка кнопок — то же, что хоткей в чертеже.</summary>
    public Action<string>? SessionKeyRequested { get; set; }
    /// <summary>
    /// Forwards the keyword as-is to the host.
    /// </summary>
    public void SessionKey(string keyword) => SessionKeyRequested?.Invoke(keyword);
    /// <summary>Перерисовать подсветку активной группы на чертеже.</summary>
    public void HighlightActive()
    {
        // Карта групп и «Неподключённые» сами раскрашивают план — подсветку не трогаем.
        if (HighlightGroup && !GroupMapOn && !UnconnectedOn) HighlightRequested?.Invoke(SelectedRoute);
    }

    // ----- карта групп: все щита сразу -----
    [ObservableProperty] private bool _groupMapOn;

    /// <summary>Линии щита в цветах их групп — проверить разводку.</summary>
    public Func<Panel, bool, string>? GroupMapRequested { get; set; }
    /// <summary>
    /// Re-announced from OnGroupMapOnChanged.
    /// </summary>
    public string GroupMapText => GroupMapOn ? "Скрыть карту" : "Карта групп";

    /// <summary>
    /// Does nothing until a route panel exists. Turning the map on switches the unconnected view
    /// off, saves the current status and shows the text the host returns. Turning it off restores
    /// the saved status and redraws the active-group highlight if enabled.
    /// </summary>
    public void ToggleGroupMap()
    {
        if (RoutePanel == null) return;
        var on = !GroupMapOn;
        GroupMapOn = on;                     // set → OnGroupMapOnChanged: подпись кнопки
        if (on) UnconnectedOn = false;
        var status = GroupMapRequested?.Invoke(RoutePanel.Model, on) ?? "";
        // The saved status is read before being overwritten, so turning the map off returns
        // exactly this message.
        if (on) { _statusBeforeMap = RouteStatus; RouteStatus = status; }
        else
        {
            // Вернуть предыдущее сообщение.
            if (_statusBeforeMap != null) RouteStatus = _statusBeforeMap;
            // The map repainted the lines, so the active group's highlight is requested again.
            if (HighlightGroup) HighlightRequested?.Invoke(SelectedRoute);
        }
    }

    // ----- неподключённые участки и свободные ЭП -----
    [ObservableProperty] private bool _unconnectedOn;

    /// <summary>Показать на плане недостижимые участки трасс (сегмент, вершина) и свободные ЭП щита.</summary>
    public Func<Panel, IReadOnlyList<(int SegmentId, int UnreachedVertex)>, IReadOnlyList<int>, string>? UnconnectedRequested { get; set; }
    public string UnconnectedText => UnconnectedOn ? "Скрыть неподключённые" : "Неподключённые";

    /// <summary>
    /// Does nothing until a route panel exists. Turning off clears the highlight, then re-requests
    /// the active group when highlighting is on and the map is off. Turning on sends the host the
    /// unreached segment/vertex pairs of all rows and the ids of free receivers.
    /// </summary>
    public void ToggleUnconnected()
    {
        if (RoutePanel == null) return;
        if (UnconnectedOn) { UnconnectedOn = false; HighlightRequested?.Invoke(null);
                             if (HighlightGroup && !GroupMapOn) HighlightRequested?.Invoke(SelectedRoute); return; }
        var p = RoutePanel.Model;
        // Taken from the current RouteRows, so it is empty until routes have been calculated.
        var gap = RouteRows.SelectMany(static r => r.Result.Unreached).ToList();
        // Свободные ЭП: без группы — в этом щите или ни в каком.
        var free = Main.Receivers.Select(static r => r.Model)
            .Where(r => r.PanelGroupId is null && r.PanelGroup is null && (r.PanelId is null || r.PanelId == p.Id))
            .Select(static r => r.Id).ToList();
        var status = UnconnectedRequested?.Invoke(p, gap, free) ?? "";
        // The flag is set before GroupMapOn is cleared, and the host's text then replaces the
        // status.
        UnconnectedOn = true;                // set → OnUnconnectedOnChanged: подпись кнопки
        GroupMapOn = false;
        RouteStatus = status;
    }

    public string AcceptText
    {
        // Counts rows that are both flagged and acceptable. It is re-announced from each row's
        // Accept change, hooked in SetRouteResults.
        get { var n = RouteRows.Count(static r => r.Accept && r.CanAccept);
              return n > 0 ? $"✓ Принять в проект ({n})" : "✓ Принять в проект"; }
    }

    /// <summary>Статус до включения карты групп — возвращается при её выключении.</summary>
    private string? _statusBeforeMap;

    /// <summary>Принять одну строку из сетки.</summary>
    public void AcceptOnly(RouteRow row)
    {
        // A row that cannot be accepted only shows its formula in the status.
        if (!row.CanAccept)
        {
            RouteStatus = $"гр.{row.Group.GroupNumber}: длину с плана принять нельзя — {row.Result.Formula}";
            return;
        }
        // Leaves only this row flagged, so AcceptRoutes applies just this group.
        foreach (var r in RouteRows) r.Accept = ReferenceEquals(r, row);
        AcceptRoutes();
    }
    /// <summary>Перейти в «Трассы» к строке группы.</summary>
    public void SelectRouteForGroup(PanelGroup g)
    {
        // Finds the panel owning the group. Switching RoutePanel triggers recalculation through
        // OnRoutePanelChanged; on the same panel with no rows, CalcRoutes is called directly.
        var p = Main.Panels.FirstOrDefault(p => p.Model.Groups.Contains(g));
        if (p != null && p != RoutePanel) RoutePanel = p;
        else if (RouteRows.Count == 0) CalcRoutes();
        // If no row for the group exists yet, the previous selection stays.
        SelectedRoute = RouteRows.FirstOrDefault(r => r.Group == g) ?? SelectedRoute;
    }

    /// <summary>Где у ЭП его линия: щит, группа, свободен (из «Найти» в сетке).</summary>
    public void SelectRouteForReceiver(int receiverId)
    {
        // Only reports where the receiver lives; the active group is not changed.
        var ep = Main.Receivers.Select(r => r.Model).FirstOrDefault(r => r.Id == receiverId);
        if (ep == null) return;
        var p = Main.Panels.FirstOrDefault(p => p.Model.Groups.Any(g => g.Receivers.Contains(ep)));
        var g = p?.Model.Groups.FirstOrDefault(g => g.Receivers.Contains(ep));
        // Group membership is checked first, then PanelId for a panel without a group, otherwise
        // "не распределён".
        var where = g != null ? $"{p!.Name} гр.{g.GroupNumber}"
                  : ep.PanelId is { } pid && Main.Panels.FirstOrDefault(p => p.Model.Id == pid) is { } p2
                      ? "в щите " + p2.Name + ", без группы"
                      : "не распределён";
        RouteStatus = $"поз.{PlanLinker.PositionOf(ep)} — {where}" +
            (SelectedRoute != null && g != null && ReferenceEquals(SelectedRoute.Group, g)
                ? " (активная группа)" : g == null ? "" : " · сделать активной — строка в списке");
    }

    /// <summary>
    /// Falls back to the main selected panel, then the first panel. With no panels nothing is
    /// requested.
    /// </summary>
    public void CalcRoutes()
    {
        RoutePanel ??= Main.SelectedPanel ?? Main.Panels.FirstOrDefault();
        if (RoutePanel != null) CalcRoutesRequested?.Invoke(RoutePanel.Model);
    }

    // ----- чужие ЭП на трассах: перераспределение -----
    public Action? GroupFromRouteRequested { get; set; }
    /// <summary>
    /// Receives the whole batch of moves built by Redistribute or RedistributeClicked.
    /// </summary>
    public Action<IReadOnlyList<EpMove>>? RedistributeRequested { get; set; }

    /// <summary>На трассах есть ЭП других групп.</summary>
    public bool HasForeign => RouteRows.Any(static r => r.Result.Foreign.Count > 0);

    /// <summary>Перенести чужие ЭП в группы, по трассам которых они стоят (все или одной группы).</summary>
    public void Redistribute(PanelGroup? only = null)
    {
        // Deduplicated by Id with the first entry kept, so duplicate ids do not throw here.
        var byId = Main.Receivers.Select(static r => r.Model)
            .GroupBy(static r => r.Id).ToDictionary(static x => x.Key, static x => x.First());
        var moves = new List<EpMove>();
        // only restricts the scan to one group's row; null scans all rows.
        foreach (var row in RouteRows.Where(r => only == null || r.Group == only))
        {
            // Hits are (receiver id, point) pairs grouped per receiver. A receiver already queued
            // by an earlier row is skipped, so the first row wins.
            foreach (var hit in row.Result.Foreign.GroupBy(static f => f.Item1))
            {
                if (!byId.TryGetValue(hit.Key, out var ep) || moves.Any(m => m.Receiver == ep)) continue;
                var points = hit.Select(static f => f.Item2).Distinct().OrderBy(static i => i).ToList();
                // null moves the whole receiver; otherwise only the hit points move. Quantity 4
                // hit at points {2,5} gives 2, quantity 3 hit at 3 points gives null, and quantity
                // 1 always gives null.
                int? count = ep.Quantity <= 1 || points.Count >= ep.Quantity ? null : points.Count;
                moves.Add(new EpMove(ep, row.Group, $"стоит на трассе гр.{row.Group.GroupNumber}", null, count, points));
            }
        }
        // With nothing to move, the status says so and the host is not called.
        if (moves.Count == 0) { RouteStatus = "Чужих ЭП на трассах нет"; return; }
        RedistributeRequested?.Invoke(moves);
    }

    /// <summary>Перенести в группу ЭП, подключённые её линией щелчком на плане.</summary>
    public void RedistributeClicked(PanelGroup to, IEnumerable<(int, int)> clicked)
    {
        var byId = Main.Receivers.Select(static r => r.Model)
            .GroupBy(static r => r.Id).ToDictionary(static x => x.Key, static x => x.First());
        var moves = new List<EpMove>();
        foreach (var hit in clicked.GroupBy(static c => c.Item1))
        {
            // Receivers already in the target group, compared by reference, are skipped.
            if (!byId.TryGetValue(hit.Key, out var ep) || ep.PanelGroup == to) continue;
            var points = hit.Select(static f => f.Item2).Distinct().OrderBy(static i => i).ToList();
            int? count = ep.Quantity <= 1 || points.Count >= ep.Quantity ? null : points.Count;
            moves.Add(new EpMove(ep, to, $"подключён линией гр.{to.GroupNumber}", null, count, points));
        }
        if (moves.Count == 0) { RouteStatus = "Подключённые ЭП уже в этой группе"; return; }
        RedistributeRequested?.Invoke(moves);
    }

    /// <summary>
    /// Replaces all rows with new results while trying to keep the same active group by group Id.
    /// </summary>
    public void SetRouteResults(Panel panel, IEnumerable<(PanelGroup Group, GroupRouteResult Result)> results)
    {
        // Пересчёт не сбрасывает выбранную группу.
        var keep = SelectedRoute?.Group.Id;
        RouteRows.Clear();
        // Имена «чужих» ЭП — для перераспределения: чтобы распознать ряд, узнать исходную
        // группу и вписать действие в журнал.
        var byId = Main.Receivers.Select(static r => r.Model)
            .GroupBy(static r => r.Id).ToDictionary(static x => x.Key, static x => x.First());
        // ForeignName is static and shared by all rows, so each call re-points it at the current
        // receivers. Unknown ids show as "id N".
        RouteRow.ForeignName = id => byId.TryGetValue(id, out var e)
            ? $"поз.{PlanLinker.PositionOf(e)} ({(e.PanelGroup is { } pg0 ? $"гр.{pg0.GroupNumber}" : "не распр.")})"
            : $"id {id}";
        foreach (var (group, result) in results)
        {
            var row = new RouteRow(group, result);
            // Перекраска статусной кнопки при ручном вкл/выкл флажка — через PropertyChanged.
            row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(RouteRow.Accept)) OnPropertyChanged(nameof(AcceptText)); };
            RouteRows.Add(row);
        }
        OnPropertyChanged(nameof(HasForeign));
        OnPropertyChanged(nameof(AcceptText));
        // Falls back to the first row with a warning or an Accept flag, else null.
        SelectedRoute = RouteRows.FirstOrDefault(x => x.Group.Id == keep) ?? RouteRows.FirstOrDefault(x => x.HasWarning || x.Accept);
        OnPropertyChanged(nameof(ActiveGroupText));
        // For 5 rows with 4 acceptable, 2 flagged and 1 warning the status reads "групп 5, с
        // трассой 4, отличается от проекта 2, с замечаниями 1".
        var ok = RouteRows.Count(static x => x.CanAccept);
        var diff = RouteRows.Count(static x => x.Accept);
        var warn = RouteRows.Count(static x => x.HasWarning);
        RouteStatus = $"Щит {panel.Name}: групп {RouteRows.Count}, с трассой {ok}, отличается от проекта {diff}" +
            (warn > 0 ? $", с замечаниями {warn}" : "");
        // AcceptRoutes ends with CalcRoutes. If the host answers synchronously, this method
        // re-enters while the flag is set, and auto-accept is not run again.
        if (!_autoAccepting) AutoAccept();
    }

    /// <summary>
    /// True only while AutoAccept is inside AcceptRoutes.
    /// </summary>
    private bool _autoAccepting;
    /// <summary>Группы, где пользователь оставил введённые вручную длины — не переспрашивать.</summary>
    private readonly HashSet<int> _keepManual = new();

    /// <summary>Полностью подключённые трассы — длины в проект ставятся без уточнения (Ctrl+Z отменяет).</summary>
    private void AutoAccept()
    {
        // Ready rows are flagged and acceptable, fully connected with no unreached vertices, and
        // not in a group where the user chose to keep manual lengths.
        var ready = RouteRows.Where(r => r.Accept && r.CanAccept
                                          && r.ConnectedState == "ok" && r.Result.Unreached.Count == 0
                                          && !_keepManual.Contains(r.Group.Id)).ToList();
        if (ready.Count == 0) return;
        // Длины, введённые в проекте вручную, без разрешения не заменяются.
        var manual = ready.Where(static r => !r.FromPlan && r.Group.CableLengthM is > 0).ToList();
        if (manual.Count > 0)
        {
            var stale = string.Join(", ", manual.Select(static r => $"гр.{r.Group.GroupNumber}: {r.ProjectText} → {r.PlanText} м"));
            // Any answer other than 0 keeps the manual lengths: those groups are remembered and
            // left out, and if nothing remains, nothing is accepted.
            if (Elrotia.WPF.Views.Ask.Choice("Длины с плана",
                    $"Трассы готовы ({stale}), но длины в проекте введены вручную. " +
                    "Заменить их длинами с плана (дерево участков с коробками, ΔU, схема)?",
                    "Заменить длинами с плана", "Оставить ручные") != 0)
            {
                foreach (var r in manual) _keepManual.Add(r.Group.Id);
                ready = ready.Except(manual).ToList();
                if (ready.Count == 0) return;
            }
        }
        // Flags are rewritten so only ready rows are accepted; flags set by hand on other rows are
        // cleared.
        foreach (var r in RouteRows) r.Accept = ready.Contains(r);
        var names = string.Join(", ", ready.Select(static r => "гр." + r.Group.GroupNumber));
        // Guards the re-entry into SetRouteResults described above.
        _autoAccepting = true;
        try { AcceptRoutes(); }
        finally { _autoAccepting = false; }
        // Prepended to whatever status the accept left behind.
        RouteStatus = $"Длины с плана — в проекте автоматически: {names} (трассы подключены полностью; Ctrl+Z — отменить). " + RouteStatus;
    }

    public void AcceptRoutes()
    {
        // Each flagged, acceptable row yields its group, route tree, maximum length and formula.
        var sel = RouteRows.Where(static r => r.Accept && r.CanAccept)
            .Select(static r => (r.Group, r.Result.Tree, r.Result.LmaxM, r.Result.Formula)).ToList();
        // With no flagged rows, only a prompt is shown.
        if (sel.Count == 0) { RouteStatus = "Отметьте строки, которые принять"; return; }
        // Also passes each group's packed laying method, taken from the first row of that group. n
        // is the count returned by ApplyRouteLengths.
        var n = Main.ApplyRouteLengths(sel, RouteRows.Where(static r => r.Accept && r.CanAccept).GroupBy(static r => r.Group)
            .ToDictionary(static x => x.Key, static x => Elrotia.Domain.Plan.LayingMethods.Pack(x.First().Result.Laying)));
        RouteStatus = $"Принято в проект: групп {n} (Ctrl+Z в палитре — отменить)";
        CalcRoutes(); // перестроить, чтобы флажок слетел у принятых групп
    }

    /// <summary>
    /// Both insert properties depend on Selected.
    /// </summary>
    partial void OnSelectedChanged(PlanNode? value)
    {
        OnPropertyChanged(nameof(InsertText)); OnPropertyChanged(nameof(CanInsert));
    }
    /// <summary>
    /// Rebuilds on every filter change.
    /// </summary>
    partial void OnFilterChanged(string value) => Rebuild();
    /// <summary>
    /// Forwards the new scale unless SetScaleSilently is running.
    /// </summary>
    partial void OnScaleChanged(int value) { if (!_suppressScale) ScaleChanged?.Invoke(value); }

    /// <summary>
    /// Active-group changes refresh the details, text, brush and flag.
    /// </summary>
    partial void OnSelectedRouteChanged(RouteRow? value)
    {
        OnPropertyChanged(nameof(SelectedRouteDetails)); OnPropertyChanged(nameof(ActiveGroupText));
        OnPropertyChanged(nameof(ActiveGroupBrush)); OnPropertyChanged(nameof(HasActiveGroup));
        // Выбор группы в списке делает её активной; пока включены карта групп или
        // «Неподключённые», подсветка не перерисовывается — только подсказка в статусе.
        if (HighlightGroup && !GroupMapOn && !UnconnectedOn) HighlightRequested?.Invoke(value);
        else if (value != null && (GroupMapOn || UnconnectedOn))
            RouteStatus = $"Активная гр.{value.Group.GroupNumber}. Сейчас на плане — «" +
                (GroupMapOn ? "Карта групп" : "Неподключённые") + "»; кольца этой группы появятся после выключения («На плане ▾»)";
    }
    /// <summary>
    /// Old rows are dropped at once; fresh ones arrive through SetRouteResults.
    /// </summary>
    partial void OnRoutePanelChanged(PanelViewModel? value)
    {
        RouteRows.Clear();
        if (value != null) CalcRoutesRequested?.Invoke(value.Model);
    }
    /// <summary>
    /// Turning highlighting off sends null to clear it.
    /// </summary>
    partial void OnHighlightGroupChanged(bool value)
    {
        if (GroupMapOn) return; // карта групп имеет право перекрашивать линии
        HighlightRequested?.Invoke(value ? SelectedRoute : null);
    }
    /// <summary>
    /// Keeps the button caption in step with the flag.
    /// </summary>
    partial void OnGroupMapOnChanged(bool value) => OnPropertyChanged(nameof(GroupMapText));

    // ----- сессия раскладки -----
    /// <summary>Сессия активна (чертёж показывает подсказку и жест).</summary>
    [ObservableProperty] private bool _sessionActive;
    /// <summary>Экран сессии: что нужно сейчас сделать (варианты ввода).</summary>
    [ObservableProperty] private string _sessionText = "";
    /// <summary>Идёт рисование в сессии.</summary>
    [ObservableProperty] private bool _sessionDrawing;
    /// <summary>Показан экран стен.</summary>
    [ObservableProperty] private bool _sessionWallsVisible;
    /// <summary>Текст экрана стен.</summary>
    [ObservableProperty] private string _sessionWallsText = "";

    /// <summary>
    /// Mode buttons are shown only outside a session.
    /// </summary>
    partial void OnSessionActiveChanged(bool value) => OnPropertyChanged(nameof(ModesVisible));
    /// <summary>
    /// Keeps the button caption in step with the flag.
    /// </summary>
    partial void OnUnconnectedOnChanged(bool value) => OnPropertyChanged(nameof(UnconnectedText));
}
