using Elrotia.Domain;
using Elrotia.Domain.Models;

namespace Elrotia.Domain.Network;

/// <summary>
/// Дерево щитов. Группа питает дочерний Panel через
/// <see cref="Panel.SupplyGroupId"/>; из дочерней панели выходят её группы, и так далее по дереву.
/// </summary>
public sealed class PanelTree
{
    public IReadOnlyList<Panel> Panels { get; }
    public IReadOnlyList<NetworkIssue> Issues { get; }

    private readonly Dictionary<int, (PanelGroup Group, Panel Owner)> _groups = new();
    /// <summary>Группа-родитель → все панели, которые в неё включены.</summary>
    private readonly Dictionary<int, List<Panel>> _fed = new();

    private PanelTree(IReadOnlyList<Panel> panels)
    {
        Panels = panels;
        foreach (var p in panels)
            foreach (var g in p.Groups)
                _groups[g.Id] = (g, p);

        var issues = new List<NetworkIssue>();

        foreach (var p in panels)
        {
            if (p.SupplyGroupId is not { } sgid) continue;
            if (!_groups.ContainsKey(sgid))
                issues.Add(new NetworkIssue($"{p.Name}: группы питания удалены — панель потеряна.", p, null));
            else
            {
                if (!_fed.TryGetValue(sgid, out var list)) _fed[sgid] = list = [];
                list.Add(p);
            }
        }

        // Цикл — ошибка модели.
        foreach (var p in panels)
            if (CyclesBackTo(p)) issues.Add(new NetworkIssue($"{p.Name}: цикл в схеме электроснабжения.", p, null));

        foreach (var (gid, feds) in _fed)
        {
            var (g, owner) = _groups[gid];
            if (g.Receivers.Count > 0)
                issues.Add(new NetworkIssue($"{owner.Name}: группа №{g.GroupNumber} питает панель «{feds[0].Name}», однако отмечена для приёмников.", owner, g));

            // Трёхфазная панель на однополюсную группу даст перегруз одной фазы.
            foreach (var p in feds)
                if (p.IsThreePhase && g.BreakerPoles < 3 && g.PhaseCount != 3)
                    issues.Add(new NetworkIssue($"Панель {p.Name} трёхфазная, а питающая её группа рассчитана на 1–2 фазы — {owner.Name}: группа №{g.GroupNumber}", p, g));
        }

        Issues = issues;
    }

    public static PanelTree Build(IEnumerable<Panel> panels) => new(panels.ToList());

    /// <summary>Панели, включённые в группу.</summary>
    public IReadOnlyList<Panel> FedBy(PanelGroup g)
        => _fed.TryGetValue(g.Id, out var l) ? l : [];

    public bool FeedsPanel(PanelGroup g) => _fed.ContainsKey(g.Id);

    /// <summary>Родитель на верхней стороне панели: группа, из которой её питают,
    /// и панель, которой она принадлежит.</summary>
    public (PanelGroup Group, Panel Owner)? Parent(Panel p)
        => p.SupplyGroupId is { } gid && _groups.TryGetValue(gid, out var e) ? e : null;

    /// <summary>Панель относится к пищеблоку сама или через любого из родителей.</summary>
    public bool InCatering(Panel p) => p.Catering || PathToRoot(p).Any(x => x.Owner.Catering);

    /// <summary>От щита к ГРЩ, по одному родителю на уровень.</summary>
    public IReadOnlyList<(PanelGroup Group, Panel Owner)> PathToRoot(Panel p)
    {
        // Отсечка по seen защищает от цикла в схеме.
        var res = new List<(PanelGroup, Panel)>();
        var seen = new HashSet<Panel> { p };
        for (var cur = Parent(p); cur is { } nx; cur = Parent(nx.Owner))
        {
            if (!seen.Add(nx.Owner)) break;
            res.Add(nx);
        }
        return res;
    }

    /// <summary>Все панели, питающиеся от <paramref name="p"/> через любое число групп.</summary>
    public IReadOnlyList<Panel> Descendants(Panel p)
    {
        var res = new List<Panel>();
        var seen = new HashSet<Panel> { p };
        void Walk(Panel d)
        {
            foreach (var g in d.Groups)
                foreach (var f in FedBy(g))
                    if (seen.Add(f)) { res.Add(f); Walk(f); }
        }
        Walk(p);
        return res;
    }

    /// <summary>Приёмники групп панели и всех панелей ниже неё.</summary>
    public IReadOnlyList<ElectricalReceiver> ReceiversBelow(Panel p)
        => p.Groups.SelectMany(g => g.Receivers)
            .Concat(Descendants(p).SelectMany(d => d.Groups.SelectMany(g => g.Receivers)))
            .ToList();

    /// <summary>Приёмники группы; если группа питает панели — приёмники под ними.</summary>
    public IReadOnlyList<ElectricalReceiver> ReceiversBelow(PanelGroup g)
    {
        if (!FeedsPanel(g))
            return g.Receivers.ToList();
        return FedBy(g).SelectMany(p => ReceiversBelow(p)).Distinct().ToList();
    }

    /// <summary>Панель, которой принадлежит группа.</summary>
    public Panel? Owner(PanelGroup g)
    {
        if (_groups.TryGetValue(g.Id, out var e) && ReferenceEquals(e.Group, g))
            return e.Owner;
        return Panels.FirstOrDefault(p => p.Groups.Contains(g));
    }

    /// <summary>Метод расчёта панели: свой, иначе ближайшего родителя, иначе <paramref name="fallback"/>.</summary>
    public CalculationMethod MethodOf(Panel p, CalculationMethod fallback)
    {
        if (p.Method is { } m) return m;
        foreach (var (_, owner) in PathToRoot(p))
            if (owner.Method is { } om) return om;
        return fallback;
    }

    /// <summary>Различные методы расчёта панели и всех панелей ниже неё.</summary>
    public IReadOnlyList<CalculationMethod> MethodsBelow(Panel p, CalculationMethod fallback)
        => new[] { p }.Concat(Descendants(p)).Select(d => MethodOf(d, fallback)).Distinct().ToList();

    /// <summary>Панели без родителя.</summary>
    public IReadOnlyList<Panel> Roots => Panels.Where(p => Parent(p) is null).ToList();

    /// <summary>Возвращается ли цепочка родителей к самой панели.</summary>
    private bool CyclesBackTo(Panel p)
    {
        var seen = new HashSet<Panel> { p };
        for (var cur = Parent(p); cur is { } nx; cur = Parent(nx.Owner))
        {
            if (!seen.Add(nx.Owner)) return nx.Owner == p;
        }
        return false;
    }
}
