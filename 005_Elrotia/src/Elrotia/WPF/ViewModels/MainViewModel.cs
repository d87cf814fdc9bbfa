/*
 * Holds the palette's open project and keeps its view-model wrappers, calculation results, undo
 * history and host-drawing link in step. Most edits follow one path: PushUndoSnapshot stores the
 * project as JSON before the change, the model is changed, and MarkChanged sets IsDirty and runs
 * RecalculateAll. RecalculateAll refreshes each PanelViewModel and raises ProjectDataChanged for
 * the host. Undo and Redo reload the project from such snapshots, rebuild Panels and Receivers,
 * and replay any drawing change attached with AttachPlanChange. The host supplies SaveToHost and
 * OpenInHost and reports drawing events through the public methods.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elrotia.Data.Serialization;
using Elrotia.Domain.Calc.ShortCircuit;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Domain.Network;
using Elrotia.Domain.Plan;
using Elrotia.Domain.Reference;
using Elrotia.Domain.Sheets;
using Obvovio.Core.Sheets;
using Panel = Elrotia.Domain.Models.Panel;

namespace Elrotia.WPF.ViewModels;

/// <summary>
/// Открытый проект палитры: щиты, группы и ЭП в обёртках для окон, расчёт проекта доменными
/// калькуляторами, правки с отменой (снимок проекта в JSON до правки), связь с чертежом-хозяином
/// (хранение проекта в чертеже, недавние чертежи) и данные для диалогов.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Null means no project is open; most methods then return without doing anything.
    /// </summary>
    private Project? _project;
    /// <summary>
    /// Each entry holds the project JSON from before a step plus an optional drawing state replayed
    /// on undo or redo; the newest entry is last.
    /// </summary>
    private readonly List<(string Json, object? Plan)> _undo = new(), _redo = new();
    /// <summary>
    /// 0 outside a batch; BeginUndoBatch sets 1 and its own snapshot normally raises it to 2, after
    /// which further snapshots are skipped until EndUndoBatch.
    /// </summary>
    private int _batch;
    /// <summary>
    /// Push drops the oldest entry once a list exceeds 50.
    /// </summary>
    private const int UndoLimit = 50;
    private const string RecentFile = "recent.txt";

    public MainViewModel()
    {
        // Static panel events: any panel edit pushes a snapshot before it and recalculates the
        // project after it.
        PanelViewModel.BeforeEdit += PushUndoSnapshot;
        PanelViewModel.AnyEdited += () => MarkChanged(null);
        _recent = LoadRecent();
    }

    public ObservableCollection<PanelViewModel> Panels { get; } = new();
    public ObservableCollection<ReceiverItemViewModel> Receivers { get; } = new();

    [ObservableProperty] private PanelViewModel? _selectedPanel;
    [ObservableProperty] private PanelGroupViewModel? _selectedGroup;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _isDirty;
    [ObservableProperty] private string? _projectHostName;
    [ObservableProperty] private string _planSummaryText = "";
    [ObservableProperty] private IReadOnlyList<NetworkIssue> _networkIssues = Array.Empty<NetworkIssue>();

    /// <summary>Правка данных проекта (расчёт, назначения, карточка) — для отложенных обновлений окон и чертежа.</summary>
    public event Action? ProjectDataChanged;
    /// <summary>Отмена/повтор шага, к которому приложено изменение чертежа: (состояние, повтор?).</summary>
    public event Action<object, bool>? PlanChangeReplay;

    /// <summary>Сохранить проект в чертёж-хозяин; задаёт хост.</summary>
    public Func<bool>? SaveToHost { get; set; }
    /// <summary>Открыть чертёж (или файл проекта) в хосте; задаёт хост.</summary>
    public Func<string, bool>? OpenInHost { get; set; }

    public bool HasActiveProject => _project != null;
    public string? ProjectFilePath { get; private set; }
    /// <summary>
    /// Falls back from the project name to the host drawing's or project file's name without
    /// extension, then to a fixed placeholder.
    /// </summary>
    public string DisplayName => !HasActiveProject ? "" : ProjectName.Length > 0 ? ProjectName
        : Path.GetFileNameWithoutExtension(ProjectHostName ?? ProjectFilePath ?? "") is { Length: > 0 } n ? n : "Без имени";

    // ── карточка объекта ─────────────────────────────────────────────
    private string Get(Func<Project, string?> get) => _project is { } p ? get(p) ?? "" : "";
    /// <summary>
    /// CallerMemberName passes the calling property's name, so each setter notifies itself and
    /// DisplayName; with no project the change is dropped. These setters take no undo snapshot, do
    /// not mark the project dirty and do not recalculate.
    /// </summary>
    private void Set(Action<Project> set, [CallerMemberName] string? name = null)
    {
        if (_project is not { } p) return;
        set(p);
        OnPropertyChanged(name);
        OnPropertyChanged(nameof(DisplayName));
    }

    public string ProjectName { get => Get(p => p.Name); set => Set(p => p.Name = value ?? ""); }
    public string ProjectAddress { get => Get(p => p.Address); set => Set(p => p.Address = value ?? ""); }
    public string ProjectCode { get => Get(p => p.Code); set => Set(p => p.Code = value); }
    public string ProjectStage { get => Get(p => p.Stage); set => Set(p => p.Stage = value); }
    public string ProjectCustomer { get => Get(p => p.Customer); set => Set(p => p.Customer = value); }
    public string ProjectBuilding { get => Get(p => p.Building); set => Set(p => p.Building = value); }
    public string ProjectOrganization { get => Get(p => p.Organization); set => Set(p => p.Organization = value); }
    public string ProjectStampDate { get => Get(p => p.StampDate); set => Set(p => p.StampDate = value); }
    public string ProjectDesigner { get => Get(p => p.Designer); set => Set(p => p.Designer = value); }
    public string ProjectChecker { get => Get(p => p.Checker); set => Set(p => p.Checker = value); }
    public string ProjectChiefEngineer { get => Get(p => p.ChiefEngineer); set => Set(p => p.ChiefEngineer = value); }
    public string ProjectNormController { get => Get(p => p.NormController); set => Set(p => p.NormController = value); }
    public string ProjectApprover { get => Get(p => p.Approver); set => Set(p => p.Approver = value); }
    public string ProjectIndustry { get => Get(p => p.Industry); set => Set(p => p.Industry = value); }
    /// <summary>
    /// Blank or whitespace input is stored as null.
    /// </summary>
    public string? ProjectDrawingFile { get => _project?.DrawingFile; set => Set(p => p.DrawingFile = string.IsNullOrWhiteSpace(value) ? null : value); }

    public MainsVoltage MainsVoltage { get => _project?.MainsVoltage ?? default; set => Set(p => p.MainsVoltage = value); }
    /// <summary>
    /// Without a project these getters return a fresh object each time, so changes made to it are
    /// not kept.
    /// </summary>
    public RouteSettings RouteSettings { get => _project?.Routes ?? new RouteSettings(); set => Set(p => p.Routes = value); }
    public DesignSettings Design { get => _project?.Design ?? new DesignSettings(); set => Set(p => p.Design = value); }
    public SupplyData Supply { get => _project?.Supply ?? new SupplyData(); set => Set(p => p.Supply = value); }
    public List<AggregateLoadNode> AggregateNodes => _project?.AggregateNodes ?? new List<AggregateLoadNode>();
    /// <summary>
    /// Index 1 means the detailed scheme; any other value stores false, e.g. setting 2.
    /// </summary>
    public int SchemeModeIndex { get => _project?.SchemeDetailed == true ? 1 : 0; set => Set(p => p.SchemeDetailed = value == 1); }

    /// <summary>Методика объекта: Кс (общественное здание) или РТМ (производство).</summary>
    public CalculationMethod ObjectMethod => _project?.CalculationMethod ?? CalculationMethod.Kc;
    public bool? IsProductionMode => _project is { } p ? p.CalculationMethod == CalculationMethod.Rtm : null;
    public bool AddBaseIsProduction => IsProductionMode == true;

    public void ChangeCalculationMethod(bool industrial)
    {
        var method = industrial ? CalculationMethod.Rtm : CalculationMethod.Kc;
        // Nothing happens when no project is open or the method is unchanged.
        if (_project is not { } p || p.CalculationMethod == method) return;
        PushUndoSnapshot();
        p.CalculationMethod = method;
        OnPropertyChanged(nameof(IsProductionMode));
        OnPropertyChanged(nameof(ObjectMethod));
        MarkChanged(industrial ? "Тип объекта: производство (РТМ 36.18.32.4-92)" : "Тип объекта: общественное здание (Кс)");
    }

    public Dictionary<string, string> ProjectCardFields() => _project is { } p ? ProjectCardMap.Fields(p) : new();

    public StampData StampFields() => Obvovio.Core.Sheets.StampFields.FromDict(ProjectCardFields());

    /// <summary>Карточка проекта из чертежа (поля штампа) — в проект.</summary>
    public void ApplyProjectCard(IReadOnlyDictionary<string, string> card)
    {
        // Parsed stamp fields always overwrite the project, while address, customer and supply
        // note change only if their keys are in the card. No snapshot is taken and no
        // recalculation runs.
        if (_project is not { } p) return;
        var d = Obvovio.Core.Sheets.StampFields.FromDict(card);
        string? V(string key) => card.TryGetValue(key, out var v) ? v : null;
        p.Name = d.Object; p.Building = d.Building; p.Code = d.Code; p.Stage = d.Stage; p.Organization = d.Organization;
        p.StampDate = d.Date; p.ChiefEngineer = d.ChiefEngineer; p.Designer = d.Designer; p.Checker = d.Checker;
        p.NormController = d.NormController; p.Approver = d.Approver;
        if (V(Obvovio.Core.Sheets.StampFields.Address) is { } a) p.Address = a;
        if (V(Obvovio.Core.Sheets.StampFields.Customer) is { } c) p.Customer = c;
        if (V(Obvovio.Core.Sheets.StampFields.TechConditions) is { } tu) p.Supply.SourceNote = tu;
        RaiseProject();
        IsDirty = true;
    }

    // ── проект и чертёж-хозяин ──────────────────────────────────────
    private void Open(Project? project, string? filePath, string? host, string status)
    {
        // Replaces the whole project: undo history, batch state, last splits and last added
        // receivers belong to the old one and are cleared.
        _project = project;
        ProjectFilePath = filePath;
        ProjectHostName = host;
        _undo.Clear(); _redo.Clear(); _batch = 0;
        LastSplits.Clear();
        LastAddedReceivers = Array.Empty<ElectricalReceiver>();
        Rebuild();
        IsDirty = false;
        StatusText = status;
        RaiseProject();
        // RecalculateAll raises ProjectDataChanged itself, but returns early with no project, so
        // the event is raised here directly.
        if (project != null) RecalculateAll();
        else { NetworkIssues = Array.Empty<NetworkIssue>(); ProjectDataChanged?.Invoke(); }
    }

    /// <summary>Чертёж без сохранённого проекта — новый пустой проект для него.</summary>
    public void StartForDrawing(string drawingName) =>
        Open(new Project { Name = Path.GetFileNameWithoutExtension(drawingName) }, null, drawingName, "Новый проект для чертежа " + drawingName);

    public void LoadProjectFromJson(string json, string drawingName) =>
        Open(ProjectSerializer.LoadFromString(json), null, drawingName, "Проект из чертежа " + drawingName);

    public void OpenProjectFromFile(string path)
    {
        Open(ProjectSerializer.Load(path), path, null, "Проект открыт: " + path);
        // Open clears IsDirty, so it is set again afterwards.
        IsDirty = true;   // в чертеже его ещё нет — сохранится с чертежом
    }

    public void CloseProject(string drawingName) => Open(null, null, null, drawingName.Length > 0 ? "Проект закрыт: " + drawingName : "");

    public void MarkSavedToHost(string drawingName)
    {
        ProjectHostName = drawingName;
        IsDirty = false;
        StatusText = "Проект сохранён в чертеже " + drawingName;
    }

    /// <summary>
    /// With no project an empty Project is serialized, so snapshots and exports never get null.
    /// </summary>
    public Project BuildProjectForExport() => _project ?? new Project();
    public string BuildProjectJson() => ProjectSerializer.SaveToString(BuildProjectForExport());
    public string CaptureSnapshot() => BuildProjectJson();

    private IReadOnlyList<RecentProjectEntry> _recent;
    public IReadOnlyList<RecentProjectEntry> RecentProjects => _recent;

    public void TouchRecentDrawing(string path)
    {
        // Newest first, any older entry for the same path dropped ignoring case, at most 10 kept;
        // the file stores one ticks|path line per entry.
        _recent = new[] { new RecentProjectEntry(path, DateTime.Now) }
            .Concat(_recent.Where(r => !string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase))).Take(10).ToList();
        Obvovio.Core.Support.ModuleData.Write(RecentFile, string.Join("\n", _recent.Select(r => r.LastUsed.Ticks + "|" + r.Path)));
        OnPropertyChanged(nameof(RecentProjects));
    }

    /// <summary>
    /// Each line is split at its first '|' only, so a path containing '|' stays whole; lines
    /// without a numeric tick count are skipped.
    /// </summary>
    private static List<RecentProjectEntry> LoadRecent() => Obvovio.Core.Support.ModuleData.Read(RecentFile)
        .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('|', 2))
        .Where(x => x.Length == 2 && long.TryParse(x[0], out _)).Select(x => new RecentProjectEntry(x[1].Trim(), new DateTime(long.Parse(x[0])))).ToList();

    /// <summary>Проект сменился целиком: имена, на которые подписаны окна, и затем все свойства.</summary>
    private void RaiseProject()
    {
        // The names windows listen to are raised first; the empty name then tells WPF bindings
        // that every property may have changed.
        foreach (var n in new[] { nameof(HasActiveProject), nameof(ProjectName), nameof(DisplayName), nameof(Supply), nameof(IsProductionMode),
                                  nameof(CanUndo), nameof(CanRedo), nameof(RecentProjects) })
            OnPropertyChanged(n);
        OnPropertyChanged(string.Empty);
    }

    private void Rebuild()
    {
        // Wrappers are recreated, so the selection is restored by panel Id, else the first panel
        // is taken; the group selection is always cleared.
        var selPanel = SelectedPanel?.Model.Id;
        Panels.Clear(); Receivers.Clear();
        if (_project is { } p)
        {
            foreach (var pn in p.Panels) Panels.Add(new PanelViewModel(pn));
            foreach (var r in p.Receivers) Receivers.Add(new ReceiverItemViewModel(r));
        }
        SelectedPanel = Panels.FirstOrDefault(x => x.Model.Id == selPanel) ?? Panels.FirstOrDefault();
        SelectedGroup = null;
    }

    // ── выбор ───────────────────────────────────────────────────────
    [RelayCommand]
    private void SelectPanel(PanelViewModel? panel)
    {
        if (panel is null) return;
        // Only the chosen panel keeps IsSelected set.
        foreach (var p in Panels) p.IsSelected = ReferenceEquals(p, panel);
        SelectedPanel = panel;
    }

    partial void OnSelectedPanelChanged(PanelViewModel? value)
    {
        // A selected group that does not belong to the new panel is dropped; the pool depends on
        // the panel, so it is announced again.
        if (SelectedGroup != null && value?.Groups.Contains(SelectedGroup) != true) SelectedGroup = null;
        OnPropertyChanged(nameof(PoolReceivers));
    }

    public void SelectGroup(PanelGroupViewModel g)
    {
        var owner = Panels.FirstOrDefault(p => p.Groups.Contains(g));
        // The owning panel is selected first, which drops any group from another panel; the
        // panel's own SelectedGroup is then set as well.
        if (owner != null && !ReferenceEquals(owner, SelectedPanel)) SelectPanel(owner);
        SelectedGroup = g;
        if (owner != null) owner.SelectedGroup = g;
    }

    /// <summary>Пул выбранного щита: ЭП щита без группы.</summary>
    public IReadOnlyList<ReceiverItemViewModel> PoolReceivers => SelectedPanel is { } sp
        ? Receivers.Where(r => r.Model.PanelId == sp.Model.Id && r.Model.PanelGroupId == null).ToList() : Array.Empty<ReceiverItemViewModel>();

    /// <summary>ЭП, отмеченные в списке.</summary>
    public IReadOnlyList<ElectricalReceiver> SelectedReceiverModels => Receivers.Where(r => r.IsSelected).Select(r => r.Model).ToList();

    // ── расчёт ──────────────────────────────────────────────────────
    [RelayCommand]
    public void RecalculateAll()
    {
        if (_project is not { } p) return;
        try
        {
            // Receivers carrying only a CategoryId get their catalogue category before
            // calculation.
            foreach (var r in p.Receivers)
                if (r.Category is null && r.CategoryId > 0) r.Category = Catalogs.ById(r.CategoryId);
            // All calculation below runs inside the project's CalcContext scope, released at the
            // end of the using block.
            using (CalcContext.Of(p).Use())
            {
                var res = RtmProjectCalculator.Recalculate(p);
                VoltageDropFromTp.Apply(p.Panels, p.Supply);
                // Stage errors from the calculator are logged and do not stop the refresh.
                foreach (var (stage, error) in res.Calc?.Errors ?? Array.Empty<(string, Exception)>())
                    Dbg.Error("calc.error." + stage, error);
                // Issues come from the calculator when it produced them, else from a direct
                // topology check.
                NetworkIssues = res.Calc?.Issues ?? NetworkTopology.Check(p.Panels, p.Supply);
                ScNetwork? sc = null;
                // A short-circuit build failure is logged and leaves sc null, so panels get no bus
                // data while everything else still updates.
                try { sc = ScNetwork.Build(p.Panels, p.Supply); } catch (Exception ex) { Dbg.Error("Расчёт КЗ сети", ex); }
                var tree = PanelTree.Build(p.Panels);
                foreach (var pvm in Panels)
                {
                    var m = pvm.Model;
                    pvm.Method = tree.MethodOf(m, p.CalculationMethod);
                    // Names the feeding panel and group when the tree finds a parent, else null;
                    // TreeLevel counts the path from this panel to the root.
                    pvm.FedFromText = tree.Parent(m) is { } up ? $"{up.Owner.Name} гр.{up.Group.GroupNumber}" : null;
                    pvm.TreeLevel = tree.PathToRoot(m).Count;
                    pvm.SetRtm(res.Panels.TryGetValue(m.Id, out var t) ? t : null, res.PanelNotes.TryGetValue(m.Id, out var note) ? note : null);
                    pvm.SetScBus(sc != null && sc.Buses.TryGetValue(m.Id, out var bus) ? bus : null, p.Design.Kud, p.Design.Ik3VoltageV);
                    pvm.Refresh();
                }
            }
        }
        catch (Exception ex)
        {
            // Any other failure is logged and shown in the status line; the receiver notifications
            // and ProjectDataChanged below still run.
            Dbg.Error("Пересчёт проекта", ex);
            StatusText = "Ошибка расчёта: " + ex.Message;
        }
        foreach (var r in Receivers) { r.NotifyEdited(); r.NotifyAssigned(); }
        OnPropertyChanged(nameof(PoolReceivers));
        ProjectDataChanged?.Invoke();
    }

    /// <summary>Детальный протокол проверок расчёта открытого проекта.</summary>
    public IReadOnlyList<CheckRow> BuildProtocol() => _project is { } p
        ? Protocol.Build(p.Panels, p.Supply, p.Design, p.Receivers, p.CalculationMethod) : Array.Empty<CheckRow>();

    /// <summary>Правка проекта: пометить несохранённой, пересчитать, сообщить.</summary>
    private void MarkChanged(string? status)
    {
        IsDirty = true;
        if (status != null) StatusText = status;
        // Every change recalculates the whole project.
        RecalculateAll();
    }

    // ── отмена ──────────────────────────────────────────────────────
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>Снимок ДО правки — шаг отмены; внутри пакета правок — только первый.</summary>
    public void PushUndoSnapshot()
    {
        // Skipped when no project is open or the batch already has its snapshot; the first
        // snapshot in a batch moves _batch from 1 to 2. Each pushed step clears redo.
        if (_project == null || _batch > 1) return;
        if (_batch == 1) _batch = 2;
        Push(_undo, (CaptureSnapshot(), null));
        _redo.Clear();
        OnUndoChanged();
    }

    public void BeginUndoBatch() { if (_batch == 0) { _batch = 1; PushUndoSnapshot(); } }
    public void EndUndoBatch() => _batch = 0;

    /// <summary>Изменение чертежа, отменяемое вместе с последним шагом проекта.</summary>
    public void AttachPlanChange(object state)
    {
        // Ties a drawing state to the newest undo step by replacing its entry; does nothing when
        // there is no step.
        if (_undo.Count > 0) _undo[^1] = (_undo[^1].Json, state);
    }

    /// <summary>Правка свойств из палитры свойств AutoCAD: before — снимок до пакета (null — уже записан).</summary>
    public void ApplyPropertyEdit(string? before, string text)
    {
        // A non-null snapshot is pushed directly, bypassing the batch check; null means the caller
        // has recorded it already.
        if (before != null) { Push(_undo, (before, null)); _redo.Clear(); OnUndoChanged(); }
        MarkChanged(text);
    }

    [RelayCommand] public void Undo() => Step(_undo, _redo, false);
    [RelayCommand] public void Redo() => Step(_redo, _undo, true);

    private void Step(List<(string Json, object? Plan)> from, List<(string Json, object? Plan)> to, bool redo)
    {
        // Trace: an edit pushes S0 and the project becomes S1. Undo pops S0, pushes S1 with S0's
        // drawing state onto redo and loads S0; Redo pops S1, pushes S0 back onto undo and loads
        // S1.
        if (from.Count == 0 || _project == null) return;
        var (json, plan) = from[^1];
        from.RemoveAt(from.Count - 1);
        to.Add((CaptureSnapshot(), plan));
        // File path and host name are not part of the snapshot, so they are saved and restored
        // around the reload.
        var keep = (ProjectFilePath, ProjectHostName);
        _project = ProjectSerializer.LoadFromString(json);
        (ProjectFilePath, ProjectHostName) = keep;
        Rebuild();
        RaiseProject();
        // The drawing state travels with its step in both directions, and the flag tells the
        // handler whether this is a redo.
        if (plan != null) PlanChangeReplay?.Invoke(plan, redo);
        // The project is left dirty and recalculated after every undo or redo.
        MarkChanged(redo ? "Повторено" : "Отменено");
        OnUndoChanged();
    }

    private static void Push(List<(string, object?)> stack, (string, object?) e)
    {
        stack.Add(e);
        // Removing index 0 drops the oldest step.
        if (stack.Count > UndoLimit) stack.RemoveAt(0);
    }

    private void OnUndoChanged() { OnPropertyChanged(nameof(CanUndo)); OnPropertyChanged(nameof(CanRedo)); }

    // ── ЭП ──────────────────────────────────────────────────────────
    public IReadOnlyList<ElectricalReceiver> LastAddedReceivers { get; private set; } = Array.Empty<ElectricalReceiver>();
    /// <summary>Разделения последнего переноса: (исходный ЭП, отделённый ЭП, экземпляры на плане).</summary>
    public List<(int SourceId, int NewId, IReadOnlyList<int>? Instances)> LastSplits { get; } = new();

    /// <summary>
    /// One more than the largest Id, or 1 when there are none; e.g. Ids 3 and 7 give 8.
    /// </summary>
    private int NextReceiverId() => (_project?.Receivers.Count > 0 ? _project.Receivers.Max(r => r.Id) : 0) + 1;

    private string NextPosition()
    {
        // Finds the smallest positive number not used as a position; e.g. 1, 2 and 4 in use give
        // 3. Receivers grows inside the AddModels loop, so receivers added together get different
        // positions.
        var used = Receivers.Select(r => r.Model.Position).Where(x => x != null).ToHashSet();
        int n = 1;
        while (used.Contains(n.ToString())) n++;
        return n.ToString();
    }

    private void AddModels(IEnumerable<ElectricalReceiver> eps, string status)
    {
        if (_project is not { } p) return;
        // One snapshot covers the whole set of added receivers.
        PushUndoSnapshot();
        var added = new List<ElectricalReceiver>();
        foreach (var ep in eps)
        {
            ep.Id = NextReceiverId();
            if (string.IsNullOrWhiteSpace(ep.Position)) ep.Position = NextPosition();
            if (ep.Category is null && ep.CategoryId > 0) ep.Category = Catalogs.ById(ep.CategoryId);
            p.Receivers.Add(ep);
            Receivers.Add(new ReceiverItemViewModel(ep));
            added.Add(ep);
        }
        LastAddedReceivers = added;
        MarkChanged(status);
    }

    public void AddReceiver(ElectricalReceiver ep, bool openPanelDialogOnPanelNeeded = true)
    {
        // The panel flag only decides whether a hint about missing panels is appended to the
        // status.
        AddModels(new[] { ep }, $"Добавлен ЭП поз. {ep.Position} «{ep.Name}»");
        if (openPanelDialogOnPanelNeeded && Panels.Count == 0)
            StatusText += " — в проекте нет щитов: добавьте щит, чтобы распределить ЭП по группам";
    }

    /// <summary>
    /// Template rows with a count of zero or less are skipped.
    /// </summary>
    public void AddReceiversFromTemplates(IEnumerable<(TypicalReceiver Tpl, int Count)> rows) =>
        AddModels(rows.Where(x => x.Count > 0).Select(x => new ElectricalReceiver
        {
            Name = x.Tpl.Name, PowerKw = x.Tpl.PowerKw, Quantity = x.Count, PhaseCount = x.Tpl.Phase,
            PowerFactor = x.Tpl.Cos, UtilizationFactor = x.Tpl.Ki, CategoryId = x.Tpl.CategoryId, IsTypical = true,
        }).ToList(), "Добавлены ЭП из базы типовых");

    /// <summary>
    /// Quantity is at least 1 for catalogue items.
    /// </summary>
    public void AddSpravochnikReceivers(IEnumerable<(SpravochnikRecord Rec, double Power, int Phase, int Count)> items) =>
        AddModels(items.Select(x => new ElectricalReceiver
        {
            Name = x.Rec.Equipment, PowerKw = x.Power, Quantity = Math.Max(1, x.Count), PhaseCount = x.Phase,
            PowerFactor = x.Rec.Cos, UtilizationFactor = x.Rec.Ki,
        }).ToList(), "Добавлены ЭП из справочника оборудования");

    public void ApplyReceiverEdit(ReceiverItemViewModel r, string? status)
    {
        // No snapshot here; callers that change the model push one first, as
        // RenamePositionFromPlan does.
        r.NotifyEdited();
        MarkChanged(status);
    }

    public bool DeleteReceiver(ReceiverItemViewModel r)
    {
        if (_project is not { } p || !p.Receivers.Contains(r.Model)) return false;
        PushUndoSnapshot();
        // The receiver leaves its group first, then the project and the list.
        r.Model.PanelGroup?.Receivers.Remove(r.Model);
        p.Receivers.Remove(r.Model);
        Receivers.Remove(r);
        MarkChanged($"Удалён ЭП поз. {r.Position} «{r.Name}»");
        return true;
    }

    /// <summary>Переименование ЭП по позиции с плана (подпись на чертеже).</summary>
    public string RenamePositionFromPlan(string position, string name)
    {
        var r = Receivers.FirstOrDefault(x => x.Model.Position == position);
        if (r is null) return $"Поз. {position} в проекте нет";
        name = (name ?? "").Trim();
        // Returns empty text when the new name is blank or unchanged, a message when the position
        // is unknown, otherwise the resulting status.
        if (name.Length == 0 || name == r.Model.Name) return "";
        PushUndoSnapshot();
        r.Model.Name = name;
        ApplyReceiverEdit(r, $"Поз. {position}: «{name}»");
        return StatusText;
    }

    /// <summary>Итоги проверки плана: сколько экземпляров каждого ЭП стоит на плане.</summary>
    public void SetPlanStatus(IReadOnlyDictionary<int, int> placed, int problems)
    {
        foreach (var r in Receivers) r.SetPlanPlaced(placed.TryGetValue(r.Model.Id, out var n) ? n : 0);
        // Each receiver counts its Quantity, at least 1, and placed copies beyond that are
        // ignored; e.g. Quantity 3 with 5 placed counts 3 of 3, Quantity 0 with none placed counts
        // 0 of 1.
        int total = Receivers.Sum(r => Math.Max(1, r.Model.Quantity));
        int onPlan = Receivers.Sum(r => Math.Min(Math.Max(1, r.Model.Quantity), r.PlanPlaced ?? 0));
        PlanSummaryText = $"на плане {onPlan} из {total} ЭП" + (problems > 0 ? $", замечаний {problems}" : ", замечаний нет");
    }

    // ── щиты и группы ───────────────────────────────────────────────
    private PanelViewModel? VmOf(Panel p) => Panels.FirstOrDefault(x => ReferenceEquals(x.Model, p));
    private PanelGroupViewModel? VmOf(PanelGroup g) => Panels.SelectMany(x => x.Groups).FirstOrDefault(x => ReferenceEquals(x.Model, g));

    /// <summary>
    /// Returns null if the panel has no wrapper; takes no snapshot itself.
    /// </summary>
    public PanelGroup? CreateGroup(Panel panel) => VmOf(panel)?.AddGroupQuiet(default).Model;

    public void DeleteGroup(PanelViewModel panel, PanelGroupViewModel group)
    {
        PushUndoSnapshot();
        // Receivers lose only their group and keep their panel, so they land in that panel's pool;
        // panels fed from the group lose their supply.
        foreach (var r in group.Model.Receivers.ToList()) { r.PanelGroup = null; r.PanelGroupId = null; }
        group.Model.Receivers.Clear();
        foreach (var fed in (_project?.Panels ?? new()).Where(x => x.SupplyGroupId == group.Model.Id)) fed.SupplyGroupId = null;
        panel.Model.Groups.Remove(group.Model);
        panel.Groups.Remove(group);
        if (ReferenceEquals(SelectedGroup, group)) SelectedGroup = null;
        MarkChanged($"{panel.Name}: удалена гр.{group.GroupNumber}");
    }

    private static void Place(ElectricalReceiver r, PanelGroup? to, Panel? panel)
    {
        // Moves a receiver out of its old group, then into group to with that group's panel, or
        // into the pool of panel when to is null; both null frees it entirely.
        r.PanelGroup?.Receivers.Remove(r);
        r.PanelGroup = to; r.PanelGroupId = to?.Id;
        r.Panel = to?.Panel ?? panel; r.PanelId = (to?.Panel ?? panel)?.Id;
        // Socket protection is checked whenever a receiver enters a group.
        if (to != null) { to.Receivers.Add(r); SocketProtection.OnReceiverAdded(to, r); }
    }

    /// <summary>Переносы ЭП между группами (или в новую группу щита); частичный перенос отделяет часть ЭП.</summary>
    public int ApplyRedistribution(IReadOnlyList<EpMove> moves, bool deleteEmpty = false, bool autoPick = false,
        bool undoBatch = true, bool recalc = true)
    {
        // Returns how many moves were applied, skipping moves with no target group. With undoBatch
        // false the caller owns the snapshot; with recalc false no recalculation or
        // ProjectDataChanged follows.
        if (_project is not { } p || moves.Count == 0) return 0;
        if (undoBatch) PushUndoSnapshot();
        LastSplits.Clear();
        var fresh = new Dictionary<Panel, PanelGroup>();
        var from = new HashSet<PanelGroup>();
        var touched = new HashSet<PanelGroup>();
        int n = 0;
        foreach (var m in moves)
        {
            var to = m.To;
            // Moves into a new group of the same panel share one group created on first use; e.g.
            // three such moves for one panel create a single group.
            if (to == null && m.NewGroupIn is { } np && !fresh.TryGetValue(np, out to))
                fresh[np] = to = CreateGroup(np);
            if (to == null) continue;
            var r = m.Receiver;
            // A partial move splits off a copy with Count items and a new Id, lowers the source
            // quantity by Count and moves the copy; e.g. 5 items with Count 2 leave 3 behind.
            if (m.IsPartial && m.Count is { } c)
            {
                var part = r.CopyWith(c, NextReceiverId());
                r.Quantity -= c;
                p.Receivers.Add(part);
                Receivers.Add(new ReceiverItemViewModel(part));
                LastSplits.Add((r.Id, part.Id, m.Instances));
                r = part;
            }
            if (r.PanelGroup is { } old) from.Add(old);
            Place(r, to, null);
            touched.Add(to);
            n++;
        }
        // Automatic cable sizing is switched on for both target and source groups.
        if (autoPick) foreach (var g in touched.Concat(from)) g.CableSectionAuto = true;
        // Only source groups left empty that feed no panel are deleted, and only when both of
        // their wrappers are found.
        if (deleteEmpty)
            foreach (var g in from.Where(g => g.Receivers.Count == 0 && !p.Panels.Any(x => x.SupplyGroupId == g.Id)))
                if (VmOf(g.Panel) is { } pvm && VmOf(g) is { } gvm) { g.Panel.Groups.Remove(g); pvm.Groups.Remove(gvm); }
        foreach (var pvm in Panels) foreach (var g in pvm.Groups) g.RefreshFromModel();
        IsDirty = true;
        StatusText = $"Перенесено ЭП: {n}" + (LastSplits.Count > 0 ? $", разделено: {LastSplits.Count}" : "");
        if (recalc) RecalculateAll();
        return n;
    }

    public void AssignEpToGroup(ReceiverItemViewModel r, PanelGroupViewModel g) =>
        ApplyRedistribution(new[] { new EpMove(r.Model, g.Model, $"в гр.{g.GroupNumber}") });

    /// <summary>Отмеченные ЭП — в пул выбранного щита (без группы).</summary>
    [RelayCommand(CanExecute = nameof(CanAssignToPanel))]
    private void AssignToPanel()
    {
        if (SelectedPanel is not { } sp) return;
        var picked = Receivers.Where(r => r.IsSelected).ToList();
        PushUndoSnapshot();
        // Selected receivers leave any group and go to the selected panel's pool.
        foreach (var r in picked) { Place(r.Model, null, sp.Model); r.NotifyAssigned(); }
        MarkChanged($"В пул щита {sp.Name}: {picked.Count} ЭП");
    }

    private bool CanAssignToPanel() => SelectedPanel != null && Receivers.Any(r => r.IsSelected);

    [RelayCommand]
    private void RemoveFromGroup(ElectricalReceiver? r)
    {
        if (r?.PanelGroup is not { } g) return;
        PushUndoSnapshot();
        // The receiver stays on the group's panel, in its pool.
        Place(r, null, g.Panel);
        VmOf(g)?.RefreshFromModel();
        MarkChanged($"Поз. {r.Position} — из гр.{g.GroupNumber} в пул щита");
    }

    [RelayCommand]
    private void ReturnToFreeList(ReceiverItemViewModel? r)
    {
        // Nothing to do when the receiver has neither panel nor group.
        if (r is null || r.Model.PanelId is null && r.Model.PanelGroupId is null) return;
        PushUndoSnapshot();
        Place(r.Model, null, null);
        r.NotifyAssigned();
        MarkChanged($"Поз. {r.Position} — в свободные ЭП");
    }

    [RelayCommand]
    private void RebalancePhases()
    {
        if (SelectedPanel is not { } sp || !sp.Model.IsThreePhase) return;
        PushUndoSnapshot();
        // Only three-phase panels are rebalanced.
        PhaseBalancer.Balance(sp.Model);
        MarkChanged($"{sp.Name}: фазы распределены заново");
    }

    /// <summary>Группы общего УЗО — рядом, после правки его параметров.</summary>
    public void ArrangeRcdGroups(PanelViewModel panel, string status)
    {
        CommonRcd.Cleanup(panel.Model);
        CommonRcd.Arrange(panel.Model);
        // The wrapper list is rebuilt in the model's new order; every model group must have a
        // wrapper in panel.Groups, or First throws. No snapshot is taken here.
        var order = panel.Model.Groups.Select(g => panel.Groups.First(x => ReferenceEquals(x.Model, g))).ToList();
        panel.Groups.Clear();
        foreach (var g in order) panel.Groups.Add(g);
        MarkChanged(status);
    }

    /// <summary>Розетки без УЗО: группам ставится дифавтомат. Возвращает затронутые группы.</summary>
    public List<string> EnsureSocketRcd(IEnumerable<ElectricalReceiver> receivers)
    {
        var res = new List<string>();
        // Each group is checked once, however many of its receivers are passed; recalculation runs
        // only if some group changed, and no snapshot is taken.
        foreach (var g in receivers.Select(r => r.PanelGroup).OfType<PanelGroup>().Distinct())
            if (SocketProtection.OnGroupFilled(g)) res.Add($"{g.Panel?.Name} гр.{g.GroupNumber}");
        if (res.Count > 0) RecalculateAll();
        return res;
    }

    public (int Changed, int Repicked) ReplaceCableMark(string? from, string to, PanelViewModel? scope, bool repick)
    {
        // A null from matches every cable type; groups already on the target type are left out,
        // and without a scope every panel is searched.
        var groups = (scope?.Groups ?? Panels.SelectMany(x => x.Groups))
            .Where(g => (from is null || g.CableType == from) && g.CableType != to).ToList();
        if (groups.Count == 0) return (0, 0);
        PushUndoSnapshot();
        int repicked = 0;
        foreach (var g in groups)
        {
            g.Model.CableType = to;
            // With repick, groups on a fixed section are switched to automatic and counted.
            if (repick && !g.Model.CableSectionAuto) { g.Model.CableSectionAuto = true; repicked++; }
        }
        MarkChanged($"Марка кабеля → {to}: групп {groups.Count}");
        return (groups.Count, repicked);
    }

    public int ApplyRouteLengths(IEnumerable<(PanelGroup Group, IReadOnlyList<LineSegment> Tree, double LmaxM, string Formula)> routes,
        IReadOnlyDictionary<PanelGroup, string>? laying = null)
    {
        var list = routes.ToList();
        if (list.Count == 0) return 0;
        PushUndoSnapshot();
        foreach (var (g, tree, lmax, formula) in list)
        {
            g.RouteTree = tree.ToList();
            // Length is rounded to 0.1 m, e.g. 23.46 becomes 23.5, and the stale mark is cleared.
            g.CableLengthM = Math.Round(lmax, 1);
            g.RouteFormula = formula;
            g.RouteStale = null;
            if (laying != null && laying.TryGetValue(g, out var l)) g.RouteLaying = l;
        }
        MarkChanged($"Длины с плана приняты: групп {list.Count}");
        return list.Count;
    }

    // ── питание щитов ───────────────────────────────────────────────
    /// <summary>Почему щит нельзя запитать от группы; null — можно.</summary>
    public string? CannotConnect(PanelViewModel child, PanelGroup group)
    {
        // Checks run in order and the first reason is returned: group without panel, own group,
        // the group's panel fed from the child, group with receivers, group already feeding
        // another panel.
        if (group.Panel is not { } owner) return "группа без щита";
        if (ReferenceEquals(owner, child.Model)) return "своя группа";
        var tree = PanelTree.Build(Panels.Select(p => p.Model));
        if (tree.Descendants(child.Model).Contains(owner)) return "щит питается от этого щита";
        if (group.Receivers.Count > 0) return "в группе есть ЭП";
        if (Panels.Any(p => p.Model != child.Model && p.Model.SupplyGroupId == group.Id)) return "группа уже питает другой щит";
        return null;
    }

    public string? ConnectPanel(PanelViewModel child, PanelGroup? group)
    {
        // A null group disconnects the panel without any check.
        if (group != null && CannotConnect(child, group) is { } why) return why;
        PushUndoSnapshot();
        child.Model.SupplyGroupId = group?.Id;
        MarkChanged(group == null ? $"{child.Name} отключён" : $"{child.Name} питается от {group.Panel.Name} гр.{group.GroupNumber}");
        return null;
    }

    public string? ConnectPanelNewGroup(PanelViewModel child, PanelViewModel panel)
    {
        if (ReferenceEquals(child, panel)) return "своя группа";
        // The batch makes the first snapshot cover both the new group and the connection, so one
        // undo reverts both; EndUndoBatch runs even if connecting fails.
        BeginUndoBatch();
        try
        {
            var g = panel.AddGroupQuiet(default);
            // Three poles for a three-phase child, otherwise one.
            g.BreakerPoles = child.Model.IsThreePhase ? 3 : 1;
            return ConnectPanel(child, g.Model);
        }
        finally { EndUndoBatch(); }
    }

    public void SetMainPanel(PanelViewModel panel, bool main)
    {
        PushUndoSnapshot();
        // Making a panel main clears the flag on all others; clearing it touches only this panel.
        foreach (var p in Panels) if (main && p != panel) p.Model.IsMain = false;
        panel.Model.IsMain = main;
        MarkChanged(main ? $"{panel.Name} — главный щит" : $"{panel.Name} — не главный щит");
    }

    // ── документы ───────────────────────────────────────────────────
    /// <summary>Формы расчёта нагрузок по Кс в xlsx: по щиту на лист или свод отмеченных щитов.</summary>
    public void ExportSpLoadToFile(IReadOnlyList<PanelViewModel> panels, bool combined, string label, string path)
    {
        if (_project is not { } p) return;
        var loads = new HierarchicalLoads(p.Panels, p.Receivers);
        // Phase loads and limits come from the panel; without one they are 0, with a 15 %
        // imbalance limit and no catering.
        SpLoadResult Form(string name, IEnumerable<ElectricalReceiver> eps, Panel? pn) => SpLoadFormBuilder.Build(name, eps,
            pn?.PowerL1 ?? 0, pn?.PowerL2 ?? 0, pn?.PowerL3 ?? 0, pn?.PhaseImbalanceLimitPercent ?? 15, pn?.ThreePhaseSharePerPhaseKw ?? 0, pn?.Catering ?? false);
        using (CalcContext.Of(p).Use())
        {
            // Combined builds one form from the distinct receivers of all chosen panels; otherwise
            // each panel gets its own form.
            var forms = combined
                ? new List<SpLoadResult> { Form(label, panels.SelectMany(x => loads.NodeReceivers(x.Model)).Distinct(), null) }
                : panels.Select(x => Form(x.Name, loads.NodeReceivers(x.Model), x.Model)).ToList();
            // A single form goes through Export, several through ExportMany.
            if (forms.Count == 1) Elrotia.Excel.SpLoadFormExporter.Export(forms[0], path, p.Name, p.Code, p.Stage);
            else Elrotia.Excel.SpLoadFormExporter.ExportMany(forms, path, p.Name, p.Code, p.Stage);
        }
        StatusText = "Расчёт нагрузок сохранён: " + path;
    }
}
