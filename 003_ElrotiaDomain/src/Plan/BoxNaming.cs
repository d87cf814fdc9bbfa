using System;
using System.Collections.Generic;
using System.Linq;
using Elrotia.Domain.Models;

namespace Elrotia.Domain.Plan;

/// <summary>
/// Номер коробки в цепи группы: назначается по факту, в порядке
/// удаленности (имя не зависит от формы коробки — само ее представление в плане выбирается отдельно, <see cref="BoxVisual"/>):
/// <c>&lt;номер группы&gt;.&lt;номер коробки&gt;</c>.
/// Выключатель, попавший в цепь, подписывается <see cref="SwitchNode"/> (он общий для всех групп).
/// </summary>
public static class BoxNaming
{
    /// <summary>Подпись выключателя вместо номера коробки (§3.2, §13.3.2).</summary>
    public const string SwitchNode = "выкл.";

    /// <summary>Имя коробки №<paramref name="n"/> (счет с 1) группы №<paramref name="groupNumber"/>.</summary>
    public static string Name(int groupNumber, int n) => $"{groupNumber}.{n}";

    /// <summary>
    /// Назначает коробкам имена по всему плану (<c>(группа, ее маршрут)</c>). Группы обходятся по
    /// возрастанию номера; коробку, общую для нескольких цепей, нумерует первая по номеру группа,
    /// выключатели получают <see cref="SwitchNode"/>. Узлы деревьев маршрутов переименовываются по
    /// назначенным именам.
    /// </summary>
    public static (IReadOnlyDictionary<int, string> Names, List<(PanelGroup Group, GroupRouteResult Result)> Items) Assign(
        IEnumerable<(PanelGroup Group, GroupRouteResult Result)> items, IReadOnlyCollection<int>? switches = null)
    {
        var all = items.ToList();
        var owner = new Dictionary<int, PanelGroup>();                // первая по номеру группа хозяина коробки
        foreach (var (group, result) in all)
            foreach (var (nodeId, _) in result.BoxOrder)
                if (!owner.TryGetValue(nodeId, out var first) || group.GroupNumber < first.GroupNumber)
                    owner[nodeId] = group;
        var names = new Dictionary<int, string>();
        foreach (var (group, result) in all.OrderBy(x => x.Group.GroupNumber))
        {
            var n = 0;
            foreach (var (nodeId, _) in result.BoxOrder)
            {
                if (names.ContainsKey(nodeId)) continue;              // та же коробка у нескольких цепей — один номер (§6.7)
                if (switches != null && switches.Contains(nodeId)) names[nodeId] = SwitchNode;
                else if (ReferenceEquals(owner[nodeId], group)) names[nodeId] = Name(group.GroupNumber, ++n);
            }
        }
        var renamed = all.Select(x =>
        {
            var bySeg = x.Result.BoxOrder.ToDictionary(t => t.Instance, t => names[t.Id]);
            var tree = x.Result.Tree.Select(b => bySeg.TryGetValue(b.Id, out var name) ? b with { Node = name } : b).ToList();
            return (x.Group, x.Result with { Tree = tree });
        }).ToList();
        return (names, renamed);
    }
}
