/*
 * Code-behind of the project palette: it owns a MainViewModel as its DataContext, opens the
 * project's modal dialogs and applies their results back to that view model. Every dialog goes
 * through Show, which picks an owner window and a modal runner, and most entry points first check
 * NeedProject. Edits of existing panels, receivers and intakes take a snapshot before the dialog
 * and hand it to ApplyPropertyEdit afterwards. Shell tab actions arrive as string names in
 * RunAction and are dispatched to the same methods the palette buttons use.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Elrotia.Domain.Calc.ShortCircuit;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.WPF.ViewModels;
using Elrotia.WPF.Views;

namespace Elrotia.WPF;

/// <summary>
/// Палитра проекта: открытый проект (щиты, группы, ЭП) и вход во все окна проекта. Действия вкладок
/// оболочки («ui:…») приходят сюда через <see cref="RunAction"/>.
/// </summary>
public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
        // Each palette creates its own view model; Vm casts DataContext back, so replacing it with
        // another type makes Vm throw.
        DataContext = new MainViewModel();
    }

    public MainViewModel Vm => (MainViewModel)DataContext;

    /// <summary>Окно-хозяин для диалогов, когда палитра не в окне WPF (задаёт хост).</summary>
    public static Func<Window?>? FallbackHost { get; set; }

    /// <summary>Папка файла; null — пути нет или он без папки.</summary>
    public static string? DirOfFile(string? path) =>
        string.IsNullOrWhiteSpace(path) ? null : Path.GetDirectoryName(path) is { Length: > 0 } d ? d : null;

    public void UseObvovioDarkTheme()
    {
        // The dark dictionary is merged only once, and the resource references keep background and
        // text bound to its keys rather than to fixed brushes.
        if (!Resources.MergedDictionaries.Contains(ObvovioTheme.Dark)) Resources.MergedDictionaries.Add(ObvovioTheme.Dark);
        SetResourceReference(BackgroundProperty, "B.Bg");
        SetResourceReference(ForegroundProperty, "B.Text");
    }

    private bool? Show(Window w)
    {
        // An owner set by the caller is kept; otherwise the palette's window is used, then the
        // host fallback, and the dialog may still end up with no owner.
        w.Owner ??= Window.GetWindow(this) ?? FallbackHost?.Invoke();
        if (w.Owner != null) w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The host can replace the modal runner through Ask.ShowModal; without it the plain
        // ShowDialog is used.
        return (Ask.ShowModal ?? (x => x.ShowDialog()))(w);
    }

    private bool NeedProject()
    {
        if (Vm.HasActiveProject) return true;
        Ask.Choice("Проект", "Откройте чертёж с проектом.", "Понятно");
        return false;
    }

    // ── окна проекта ────────────────────────────────────────────────
    public void ShowProjectCard(string? section = null) { if (NeedProject()) Show(new ProjectCardDialog(Vm, section)); }

    public void ShowSupply() { if (NeedProject()) Show(new SupplyDialog(Vm)); }

    public void ShowKzNetwork()
    {
        if (!NeedProject()) return;
        var d = Vm.Design;
        // The report covers all panel models together with the supply chain and the design
        // settings, whose values also form the dialog subtitle.
        var rows = ScReport.Build(Vm.Panels.Select(p => p.Model).ToList(), Vm.Supply, d);
        Show(new KzNetworkDialog(rows, $"Iк3 при {d.Ik3VoltageV:0} В · iуд: {d.Kud} · Iк1: {d.Ik1Method}"));
    }

    public void ShowProtocol()
    {
        if (!NeedProject()) return;
        Show(new ProtocolDialog(Vm.BuildProtocol(), rows =>
        {
            // The default name is the project name with characters that are invalid in file names
            // removed, so "A/B" becomes "Протокол_AB".
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Протокол расчёта в Excel", DefaultExt = ".xlsx", Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = "Протокол_" + string.Concat(Vm.DisplayName.Split(Path.GetInvalidFileNameChars())),
                InitialDirectory = DirOfFile(Vm.ProjectFilePath) ?? "",
            };
            if (dlg.ShowDialog() != true) return;
            // Export runs only after the user confirms a file, and the chosen path is reported in
            // the status bar.
            Elrotia.Excel.ProtocolExporter.Export(Vm.ProjectName, rows, dlg.FileName, Vm.ProjectCode, Vm.ProjectStage);
            Vm.StatusText = "Протокол сохранён: " + dlg.FileName;
        }));
    }

    /// <summary>Перед расчётом, которому нужна питающая сеть: предложить заполнить электроснабжение.</summary>
    public void AskSupplyIfMissing(string context)
    {
        // Nothing is asked without an open project or when the supply chain already holds data;
        // otherwise the user can open the supply dialog right away.
        if (!Vm.HasActiveProject || SupplyChain.HasData(Vm.Supply)) return;
        if (Ask.Confirm("Электроснабжение", context + "\n\nТП и питающая линия не заданы — токи КЗ считаются без них. Заполнить сейчас?",
                "Заполнить", "Позже"))
            ShowSupply();
    }

    public void EditPanelById(int id)
    {
        if (Vm.Panels.FirstOrDefault(p => p.Model.Id == id) is not { } pvm) return;
        Vm.SelectPanelCommand.Execute(pvm);
        // The snapshot is taken after the panel is selected and before the dialog, so
        // ApplyPropertyEdit receives the state prior to the edit; a cancelled dialog applies
        // nothing.
        var before = Vm.CaptureSnapshot();
        var dlg = new PanelPropertiesDialog(pvm.Model, Vm.Panels.Select(p => p.Model).ToList(), Vm.ObjectMethod);
        if (Show(dlg) != true) return;
        // If the dialog chose to feed this panel from a new group of another panel, that host's
        // view model is looked up and the connection is made.
        if (dlg.SupplyNewGroupIn is { } host && Vm.Panels.FirstOrDefault(p => p.Model == host) is { } hvm) Vm.ConnectPanelNewGroup(pvm, hvm);
        // The dialog was given the model itself, so the view model's name is re-read from it.
        pvm.Name = pvm.Model.Name;
        Vm.ApplyPropertyEdit(before, $"{pvm.Name}: свойства щита изменены");
    }

    public void EditReceiverById(int id)
    {
        if (Vm.Receivers.FirstOrDefault(r => r.Model.Id == id) is { } r) EditReceiver(r);
    }

    private void EditReceiver(ReceiverItemViewModel r)
    {
        // Three-phase mode follows the receiver's phase count; the taken positions list leaves out
        // this receiver and blank positions.
        var dlg = new AddReceiverDialog(r.Model.PhaseCount == 3, Vm.AddBaseIsProduction, Vm.ProjectIndustry)
        {
            TakenPositions = Vm.Receivers.Where(x => x != r && !string.IsNullOrWhiteSpace(x.Model.Position)).Select(x => x.Model.Position!).ToArray(),
        };
        dlg.Prefill(r.Model);
        var before = Vm.CaptureSnapshot();
        // A cancelled dialog or a missing result leaves the model untouched.
        if (Show(dlg) != true || dlg.Result is not { } e) return;
        var m = r.Model;
        (m.Position, m.Name, m.PowerKw, m.Quantity, m.PhaseCount) = (e.Position, e.Name, e.PowerKw, e.Quantity, e.PhaseCount);
        (m.PowerFactor, m.UtilizationFactor, m.CategoryId, m.Category) = (e.PowerFactor, e.UtilizationFactor, e.CategoryId, e.Category);
        r.NotifyEdited();
        Vm.ApplyPropertyEdit(before, $"Поз. {m.Position} «{m.Name}» изменён");
    }

    public void RevealReceiver(int id)
    {
        if (Vm.Receivers.FirstOrDefault(r => r.Model.Id == id) is not { } r) return;
        ReceiverList.SelectedItem = r;
        ReceiverList.ScrollIntoView(r);
    }

    /// <summary>Действие вкладки оболочки: имя из тега «ui:…» и аргумент — строка, на которой нажали.</summary>
    public void RunAction(string action, object? arg)
    {
        var vm = Vm;
        switch (action)
        {
            case "projectCard": ShowProjectCard(arg as string); break;
            case "supply": ShowSupply(); break;
            case "kz": ShowKzNetwork(); break;
            case "protocol": ShowProtocol(); break;
            case "recalc": vm.RecalculateAll(); break;
            case "undo": vm.Undo(); break;
            case "redo": vm.Redo(); break;
            // A missing save hook counts as a failed save.
            case "save": if (vm.SaveToHost?.Invoke() != true) vm.StatusText = "Проект не сохранён: нет открытого чертежа"; break;
            case "openRecent":
                if (arg is RecentProjectEntry rp && vm.OpenInHost?.Invoke(rp.Path) != true) vm.StatusText = "Не удалось открыть " + rp.Path;
                break;
            case "epEdit": if (arg is ReceiverItemViewModel r1) EditReceiver(r1); break;
            case "epDup":
                if (arg is ReceiverItemViewModel r2)
                {
                    // The copy keeps the quantity but loses its position and every panel and group
                    // link, so it is added as an unassigned receiver.
                    var copy = r2.Model.CopyWith(r2.Model.Quantity, 0);
                    (copy.Position, copy.PanelId, copy.Panel, copy.PanelGroupId, copy.PanelGroup) = (null, null, null, null, null);
                    vm.AddReceiver(copy, false);
                }
                break;
            case "epDel":
                if (arg is ReceiverItemViewModel r3 && Ask.Confirm("Удалить ЭП", $"Удалить поз. {r3.Position} «{r3.Name}»?", "Удалить", "Отмена"))
                    vm.DeleteReceiver(r3);
                break;
            case "groupDel":
                // The owning panel is found by which panel's group list contains this group; with
                // no owner nothing is deleted.
                if (arg is PanelGroupViewModel g && vm.Panels.FirstOrDefault(p => p.Groups.Contains(g)) is { } owner
                    && Ask.Confirm("Удалить группу", $"Удалить {owner.Name} гр.{g.GroupNumber}? ЭП группы вернутся в пул щита.", "Удалить", "Отмена"))
                    vm.DeleteGroup(owner, g);
                break;
            case "intake": if (arg is PanelViewModel ip) EditIntake(ip); break;
            case "panelProps": if (vm.SelectedPanel is { } sp) EditPanelById(sp.Model.Id); break;
            case "insertReceivers": if (NeedProject()) Show(new InsertReceiversDialog(vm)); break;
            case "productionInsert": if (NeedProject()) Show(new ProductionInsertDialog(vm)); break;
            // Recalculation follows only when the aggregate dialog returns true.
            case "aggregateNodes": if (NeedProject() && Show(new AggregateNodesDialog(vm)) == true) vm.RecalculateAll(); break;
            case "spLoadExport": if (NeedProject()) Show(new SpLoadExportDialog(vm)); break;
            case "replaceCableMark": if (NeedProject()) Show(new ReplaceCableMarkDialog(vm)); break;
            case "autoDistribute": AutoDistribute(); break;
            case "assumptions": if (NeedProject()) Show(new AssumptionsDialog(AssumptionAudit.Collect(vm.Panels.Select(p => p.Model).ToList(), vm.Supply))); break;
            case "typicalReceivers": Show(new TypicalReceiverEditor(vm.AddBaseIsProduction)); break;
            case "luminaires": Show(new LuminaireCatalogDialog(Obvovio.Core.Lighting.LuminaireStore.Shared, false)); break;
            // Without a selected group the dimensions open for ВВГнг; the owner window is passed
            // directly because this dialog does not go through Show.
            case "cableDimensions": CableDimensionsDialog.Show(vm.SelectedGroup?.CableType ?? "ВВГнг", Window.GetWindow(this) ?? FallbackHost?.Invoke()); break;
            case "cableSection":
                // The drawing path is filled only with an open project; a missing project file
                // path is passed as an empty string.
                Show(new CableSectionDialog { ProjectDrawing = vm.HasActiveProject ? vm.BuildProjectForExport().DrawingPathFor(vm.ProjectFilePath ?? "") : null });
                break;
            default:
                // Unknown actions are logged and reported in the status bar instead of throwing.
                Dbg.Log("MainView.RunAction: неизвестное действие " + action);
                vm.StatusText = "Действие недоступно: " + action;
                break;
        }
    }

    private void EditIntake(PanelViewModel p)
    {
        if (!NeedProject()) return;
        var before = Vm.CaptureSnapshot();
        var dlg = new IntakeDialog(p.Model, Vm.Panels.Select(x => x.Model).ToList(), Vm.Supply);
        if (Show(dlg) != true) return;
        // Only a change of the main flag is propagated: making this panel main clears the flag on
        // all others, while unmarking it leaves the others as they were. Example: A is main and B
        // is set main, so B becomes true and A becomes true && !true, which is false.
        if (dlg.IsMain != p.Model.IsMain) foreach (var x in Vm.Panels) x.Model.IsMain = x == p ? dlg.IsMain : x.Model.IsMain && !dlg.IsMain;
        p.Model.Intake = dlg.Setup;
        // Groups with no entry in the dialog's section map keep their current section.
        foreach (var g in p.Model.Groups) if (dlg.Sections.TryGetValue(g.Id, out var s)) g.Section = s;
        Vm.ApplyPropertyEdit(before, $"{p.Name}: ввод и секции изменены");
    }

    /// <summary>Автораспределение пула выбранного щита по новым группам.</summary>
    private void AutoDistribute()
    {
        if (!NeedProject() || Vm.SelectedPanel is not { } sp) return;
        var pool = Vm.PoolReceivers.Select(r => r.Model).ToList();
        // Only the selected panel's pool of receivers without a group is distributed; an empty
        // pool is reported before the options dialog opens.
        if (pool.Count == 0) { Ask.Choice("Автораспределение", $"В пуле щита {sp.Name} нет ЭП без группы.", "Понятно"); return; }
        var dlg = new AutoDistributeDialog();
        if (Show(dlg) != true) return;
        // All added groups and moves form one undo batch, and the finally block closes the batch
        // even if distribution throws.
        Vm.BeginUndoBatch();
        try
        {
            foreach (var dg in GroupAutoDistributor.Distribute(pool, dlg.Options))
            {
                var g = sp.AddGroupQuiet(dg.Phase);
                // Each move skips its own undo batch and recalculation, leaving one full
                // recalculation after the loop.
                Vm.ApplyRedistribution(dg.Receivers.Select(r => new Elrotia.Domain.Plan.EpMove(r, g.Model, "автораспределение")).ToList(),
                    undoBatch: false, recalc: false);
            }
        }
        finally { Vm.EndUndoBatch(); }
        Vm.RecalculateAll();
    }

    // ── палитра ─────────────────────────────────────────────────────
    private void ProjectCard_Click(object sender, RoutedEventArgs e) => ShowProjectCard();
    private void Supply_Click(object sender, RoutedEventArgs e) => ShowSupply();
    private void Kz_Click(object sender, RoutedEventArgs e) => ShowKzNetwork();
    private void Protocol_Click(object sender, RoutedEventArgs e) => ShowProtocol();

    private void Group_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as DataGrid)?.SelectedItem is PanelGroupViewModel g) Vm.SelectGroup(g);
    }

    private void Receiver_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking the receiver list opens the edit dialog for its selected receiver.
        if (ReceiverList.SelectedItem is ReceiverItemViewModel r) EditReceiver(r);
    }
}
