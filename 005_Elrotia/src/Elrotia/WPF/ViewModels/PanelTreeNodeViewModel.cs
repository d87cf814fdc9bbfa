using Elrotia.Domain.Models;
using Elrotia.Domain.Network;

namespace Elrotia.WPF.ViewModels;

/// <summary>
/// Узел иерархии щитов слева: щит + его группы, к которым подключены другие щиты
/// (крепятся рекурсивно — иерархия вглубь). Над главными щитами — ТП и строки вводов,
/// в конце дерева — щиты без питания.
/// </summary>
public sealed class PanelTreeNodeViewModel
{
    /// <summary>Подпись строки (щит / группа).</summary>
    public string Title { get; init; } = "";
    /// <summary>Подзаголовок: кабель+сечение+длина для группы; номиналы для щита.</summary>
    public string? Details { get; init; }
    /// <summary>Иконка: ◆/▣ щит, ↳ группа, ⇣ ввод, ⏚ ТП, ⚠ щиты без подключения.</summary>
    public string Icon { get; init; } = "";
    /// <summary>Векторное лекало: «panel», «cable», «bolt», «info».</summary>
    public string Glyph { get; init; } = "panel";
    /// <summary>Щит строки; у строки группы — щит, которому она принадлежит.</summary>
    public PanelViewModel? Panel { get; init; }
    /// <summary>Группа — null у щита.</summary>
    public PanelGroup? Group { get; init; }
    /// <summary>Главный щит отмечен особо.</summary>
    public bool IsMain { get; init; }
    /// <summary>Щит без питания в схеме — в конце дерева.</summary>
    public bool IsUnconnected { get; init; }
    /// <summary>Текст проблемы; null — без проблем.</summary>
    public string? Issue { get; init; }
    public bool HasIssue => Issue is not null;
    /// <summary>Для триггера шаблона — взаимоисключающие условия не выражаются.</summary>
    public string Kind =>
        IsMain ? "main" : HasIssue ? "issue" : IsUnconnected ? "off" : "plain";
    public List<PanelTreeNodeViewModel> Children { get; } = new();
    /// <summary>Дерево начинается раскрытым.</summary>
    public bool IsExpanded => true;

    /// <summary>Собирает дерево: ТП (если задан) → вводы → главные щиты → группы → подключённые к ним щиты; затем щиты без питания.</summary>
    public static List<PanelTreeNodeViewModel> Build(IReadOnlyList<PanelViewModel> panels, SupplyData? supply)
    {
        var models = panels.Select(p => p.Model).ToList();
        var tree = Elrotia.Domain.Network.PanelTree.Build(models);
        var vmOf = panels.ToDictionary(p => p.Model);
        // Проблемы топологии: из дерева щитов и общей проверки сети.
        var issues = tree.Issues.Concat(NetworkTopology.Check(models, supply)).ToList();
        var mains = NetworkTopology.Mains(models, supply);

        var seen = new HashSet<Panel>();
        PanelTreeNodeViewModel From(Panel p)
        {
            seen.Add(p);
            var isMain = mains.Contains(p);
            var node = new PanelTreeNodeViewModel
            {
                Icon = isMain ? "◆" : "▣", Glyph = isMain ? "bolt" : "panel",
                Title = isMain ? $"{p.Name}  · главный" : p.Name,
                Panel = vmOf[p], IsMain = isMain,
                Details = (isMain ? (p.Intake ?? new IntakeSetup()).Summary + " · " : "")
                          + $"Рр {p.CalculatedPowerKw:0.##} кВт · Iр {p.CalculatedCurrentA:0.#} А"
                          + (p.IncomingBreakerCurrentA is { } inB ? $" · ввод {inB} А" : ""),
                Issue = string.Join("; ", issues.Where(i => i.Panel == p && i.Group is null)
                                                .Select(i => i.Message)) is { Length: > 0 } iss ? iss : null,
            };
            var ghosts = isMain ? Math.Max(1, (p.Intake ?? new IntakeSetup()).Sections) : 1;
            foreach (var g in p.Groups.OrderBy(g => g.Section).ThenBy(g => g.GroupNumber))
            {
                var fed = tree.FedBy(g);
                if (fed.Count == 0) continue;                       // подключённых нет — группу не дублируем
                var kids = new PanelTreeNodeViewModel
                {
                    Icon = "↳", Glyph = "cable", Group = g, Panel = vmOf[p],
                    Title = $"{(ghosts > 1 ? $"с.{g.Section} " : "")}гр.{g.GroupNumber}",
                    Details = (g.BreakerCurrentA is { } br ? $"{br} А · " : "")
                            + (g.CableSectionMm2 is { } sec ? $"{g.CableType} {sec:0.#} мм² · " : "")
                            + (g.CableLengthM is { } len ? $"{len:0.#} м · " : "")
                            + $"Iр {g.CalculatedCurrentA:0.#} А"
                            + (g.VoltageDropPercent is { } dv ? $" · ΔU {dv:0.##} %" : ""),
                };
                foreach (var child in fed.Where(c => !seen.Contains(c)))
                    kids.Children.Add(From(child));
                node.Children.Add(kids);
            }
            return node;
        }

        // Главные щиты — под строкой своего ввода от ТП (если ввод задан).
        var feedRoots = new List<PanelTreeNodeViewModel>();
        var inputs = supply?.Inputs ?? Array.Empty<SupplyInput>();
        foreach (var m in mains)
        {
            var mine = inputs.Select((x, i) => (x, i))
                             .Where(t => t.x.PanelId == m.Id || (t.x.PanelId == null && t.i == 0 && mains.Count == 1))
                             .ToList();
            var node = From(m);
            if (mine.Count == 0) { feedRoots.Add(node); continue; }
            var lines = string.Join("; ", mine.Select(t => $"ввод {t.i + 1}: "
                + (t.x.Runs.Count > 0 ? string.Join(" → ", t.x.Runs.Select(r => r.Title)) : "линия не задана")));
            // Ввод-линия — группирующая строка: главный щит подвешен под ней.
            var link = new PanelTreeNodeViewModel
            {
                Icon = "⇣", Glyph = "cable",
                Title = mine.Count > 1 ? "вводы от ТП" : "ввод от ТП",
                Details = lines,
            };
            link.Children.Add(node);
            feedRoots.Add(link);
        }

        // Щиты, не вошедшие в иерархию от главных: корни дерева и щиты без родителя.
        var off = tree.Roots.Where(r => !seen.Contains(r) && !mains.Contains(r)).ToList();
        foreach (var p in models.Where(p => !seen.Contains(p) && !off.Contains(p)
                                 && tree.Parent(p) is null && !mains.Contains(p)))
            off.Add(p);

        // Щиты, которых никто не питает (не главный), — в конец дерева.
        var offNodes = new List<PanelTreeNodeViewModel>();
        foreach (var p in off)
        {
            var inner = From(p);
            offNodes.Add(new PanelTreeNodeViewModel
            {
                Icon = inner.Icon, Glyph = inner.Glyph, Title = inner.Title, Details = inner.Details,
                Panel = inner.Panel, IsUnconnected = true,
                Issue = inner.Issue ?? "не подключён: не задано «Питается от»",
            });
            offNodes[^1].Children.AddRange(inner.Children);
        }

        foreach (var p in models.Where(p => !seen.Contains(p)))
            feedRoots.Add(From(p));

        var result = new List<PanelTreeNodeViewModel>();
        if (supply?.Transformer is { } tx)
        {
            var txNode = new PanelTreeNodeViewModel
            {
                Icon = "⏚", Glyph = "bolt",
                Title = "ТП: " + (supply.TransformerCount > 1 ? $"{supply.TransformerCount}×" : "") + tx.Type,
                Details = $"{tx.SnKva:0} кВ·А · uк {tx.UkPercent:0.##} %"
                          + (string.IsNullOrWhiteSpace(tx.Connection) ? "" : $" · {tx.Connection}"),
            };
            // Подключённые щиты — своими узлами дерева под ТП.
            txNode.Children.AddRange(feedRoots);
            result.Add(txNode);
        }
        else result.AddRange(feedRoots);
        if (offNodes.Count > 0)
        {
            var offGroup = new PanelTreeNodeViewModel
            {
                Icon = "⚠", Glyph = "info", Title = $"Не подключены ({offNodes.Count})",
                IsUnconnected = true, Details = "задайте «Питается от» — группу главного или другого щита",
                Issue = "щиты без питания в схеме",
            };
            offGroup.Children.AddRange(offNodes);
            result.Add(offGroup);
        }
        return result;
    }
}
