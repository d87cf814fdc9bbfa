using System.Globalization;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;

namespace Elrotia.Domain.Calculators;

/// <summary>Расчёт потребности в кабеле и журнала кабельных линий панели. Число жил определяется по числу полюсов
/// автомата. Участки маршрута с дополнительной жилой учитываются отдельными строками с числом жил N+1.</summary>
public static class CableSchedules
{
    static readonly CultureInfo Ru = CultureInfo.GetCultureInfo(zenmevel.avg.w());

    static string LowerFirst(string d) => d.Length > 1 && char.IsUpper(d[0]) && char.IsLower(d[1]) ? char.ToLower(d[0], Ru) + d.Substring(1) : d;

    /// <summary>Число жил: полюса автомата с нулём + земля. 3 (L+N+PE) для однофазного/двухполюсного,
    /// 5 (L1+L2+L3+N+PE) для трёхполюсного и четырёхполюсного — сквозь них идёт именно трёхфазная цепь.</summary>
    public static int Cores(PanelGroup g) => g.BreakerPoles >= 3 ? 5 : 3;

    /// <summary>Сечение жилы в текстовом виде для таблиц.</summary>
    public static string Sec(double s) => s.ToString(s < 1 ? zenmevel.avg.BM() : zenmevel.avg.q(), Ru);

    /// <summary>Длина участков маршрута с дополнительной жилой — сумма сегментов, у которых она есть.
    /// Если маршрута нет — 0.</summary>
    public static double ExtraCoreLengthM(PanelGroup g)
    {
        var route = g.RouteTree;
        return route is { Count: > 0 } ? route.Where(d => d.ExtraCores > 0).Sum(d => d.LengthM) : 0;
    }

    /// <summary>Длина линии: сумма по плану (<see cref="GroupLineCalculator.CableLengthTotal"/>), иначе длина,
    /// заданная для группы, если она положительна. Без длины — null.</summary>
    public static double? LineLengthM(PanelGroup g) =>
        GroupLineCalculator.CableLengthTotal(g) ?? (g.CableLengthM is > 0 ? g.CableLengthM : null);

    /// <summary>Таблица потребности в кабеле по сечениям и числу жил. Колонки — все встреченные марки кабеля,
    /// значения — суммарная длина по марке, округлённая вверх до метра. В подсказке указывается число групп
    /// с потребителями, для которых не задано сечение или длина линии.</summary>
    public static CableNeedTable Need(IEnumerable<Panel> panels, string title)
    {
        var entries = Runs(panels);
        var marks = entries.Select(i => i.type).Distinct().OrderBy(m => m, StringComparer.Ordinal).ToList();

        // Строки — по сечению, внутри по числу жил (по убыванию).
        var rows = entries
            .GroupBy(i => (i.cores, i.sec)).OrderBy(x => x.Key.sec).ThenByDescending(x => x.Key.cores)
            .Select(x => new CableNeedRow(x.Key.cores, x.Key.sec, $"{x.Key.cores}{zenmevel.avg.W()}{Sec(x.Key.sec)}", marks.Select(m =>
            {
                var d = x.Where(i => i.type == m).Sum(i => i.length);
                return d > 0 ? (double?)Math.Ceiling(d) : null;
            }).ToList()))
            .ToList();

        var noLine = panels.SelectMany(d => d.Groups).Count(g => g.Receivers.Count > 0 && (g.CableSectionMm2 == null || LineLengthM(g) == null));
        var hint = zenmevel.avg.ahX();
        if (noLine > 0) hint += $"{zenmevel.avg.ahx()}{noLine}{zenmevel.avg.ad()}";

        return new CableNeedTable(title, marks, rows, hint);
    }

    /// <summary>Кабельные участки групп с сечением и длиной линии: число жил, сечение, марка и длина с учётом
    /// параллельных кабелей; длина с дополнительной жилой — отдельным участком с N+1 жилой.</summary>
    public static List<(int cores, double sec, string type, double length)> Runs(IEnumerable<Panel> panels)
    {
        var entries = new List<(int cores, double sec, string type, double length)>();
        foreach (var panel in panels)
            foreach (var g in panel.Groups)
            {
                if (g.CableSectionMm2 is not { } sec || string.IsNullOrWhiteSpace(g.CableType) || LineLengthM(g) is not { } L) continue;
                // Длина, на которой идёт дополнительная жила, учитывается отдельно:
                // сечение участка — одно на всю линию, просто N+1 жила вместо N.
                var pe = Math.Min(L, ExtraCoreLengthM(g));
                var par = Math.Max(1, g.CableParallel);
                if (L - pe > 1e-9) entries.Add((Cores(g), sec, g.CableType.Trim(), (L - pe) * par));
                if (pe > 1e-9) entries.Add((Cores(g) + 1, sec, g.CableType.Trim(), pe * par));
            }
        return entries;
    }

    /// <summary>Способ прокладки: по участкам маршрута плана, если они есть, иначе выбранный для группы.</summary>
    public static string InstallationText(PanelGroup g)
    {
        IReadOnlyList<LayingRun>? runs = g.RouteTree is { Count: > 0 }
            ? LayingMethods.Unpack(g.RouteLaying) is { Count: > 0 } r ? r : null
            : null;
        return runs is null ? InstallationMethodText.Short(g.CableInstallation) : LayingMethods.Text(runs);
    }

    /// <summary>Журнал кабельных линий панели — построчно по кабелю: каждая группа с потребителями; если на часть
    /// длины идёт дополнительная жила, — две строки.</summary>
    public static IReadOnlyList<CableJournalRow> Journal(Panel panel)
    {
        var rows = new List<CableJournalRow>();
        foreach (var g in panel.Groups.OrderBy(d => d.GroupNumber))
        {
            if (g.Receivers.Count == 0) continue;
            var secText = g.CableSectionMm2 is { } s
                ? $"{Math.Max(1, g.CableParallel)}{zenmevel.avg.jG()}{Cores(g)}{zenmevel.avg.W()}{Sec(s)}{zenmevel.avg.BH()}"
                : zenmevel.avg.dQ();
            var length = LineLengthM(g);
            var pe = length is { } L && g.CableSectionMm2 != null ? Math.Min(L, ExtraCoreLengthM(g)) : 0;

            rows.Add(new CableJournalRow($"{panel.Name}{zenmevel.avg.Ch()}{g.GroupNumber}", $"{panel.Name}{zenmevel.avg.ahY()}{g.GroupNumber}", Consumer(g),
                g.CableType, secText, length is { } L0 ? (pe > 1e-9 ? L0 - pe : L0) : null, InstallationText(g),
                g.CalculatedCurrentA, GroupLineCalculator.VoltageDropPercent(g) ?? g.VoltageDropPercent));

            if (pe > 1e-9 && g.CableSectionMm2 is { } peSec)
                rows.Add(new CableJournalRow($"{panel.Name}{zenmevel.avg.Ch()}{g.GroupNumber}{zenmevel.avg.ahy()}", zenmevel.avg.ahZ(), zenmevel.avg.ahz(), g.CableType,
                    $"{Math.Max(1, g.CableParallel)}{zenmevel.avg.jG()}{Cores(g) + 1}{zenmevel.avg.W()}{Sec(peSec)}{zenmevel.avg.BH()}", pe,
                    InstallationMethodText.Short(g.CableInstallation), g.CalculatedCurrentA, null));
        }
        return rows;
    }

    /// <summary>Краткая запись потребителей группы: позиции и наименование группы; без наименования — число
    /// светильников для ламповой группы или до трёх наименований потребителей.</summary>
    public static string Consumer(PanelGroup g)
    {
        if (g.Receivers.Count == 0) return g.Description ?? zenmevel.avg.A();

        var positions = Positions(g.Receivers.Select(d => d.Position));

        string names;
        if (!string.IsNullOrWhiteSpace(g.Description)) names = g.Description.Trim();                  // введённое наименование группы
        else if (g.Receivers.All(d => PlanLinker.SymbolFor(d) == PlanSymbol.Lamp))
            names = zenmevel.avg.aIA() + g.Receivers.Sum(d => Math.Max(1, d.Quantity)).ToString(Ru) + zenmevel.avg.aIa();
        else
        {
            var list = g.Receivers.Select(d => LowerFirst((d.Name ?? zenmevel.avg.A()).Trim())).Where(d => d.Length > 0).Distinct().ToList();
            names = string.Join(zenmevel.avg.aB(), list.Take(3)) + (list.Count > 3 ? zenmevel.avg.aIB() : zenmevel.avg.A());
        }

        if (positions.Length <= 0 || names.Length <= 0) return positions.Length > 0 ? positions : names;
        return positions + zenmevel.avg.vF() + names;
    }

    /// <summary>Список позиций: три и более подряд идущих номера — диапазоном, прочие числовые — по одному,
    /// нечисловые — в конце. Пустая коллекция — пустая строка.</summary>
    public static string Positions(IEnumerable<string> positions)
    {
        var distinct = positions.Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => d.Trim()).Distinct().ToList();
        if (distinct.Count == 0) return zenmevel.avg.A();

        var nums = distinct.Where(d => int.TryParse(d, out _)).Select(int.Parse).OrderBy(d => d).ToList();
        var parts = new List<string>();
        for (var i = 0; i < nums.Count; i++)
        {
            var j = i;
            while (j + 1 < nums.Count && nums[j + 1] == nums[j] + 1) j++;
            if (j - i >= 2) parts.Add(nums[i] + zenmevel.avg.ng() + nums[j]);
            else for (var k = i; k <= j; k++) parts.Add(nums[k].ToString(Ru));
            i = j;
        }
        parts.AddRange(distinct.Where(d => !int.TryParse(d, out _)).OrderBy(d => d, StringComparer.Ordinal));
        return zenmevel.avg.VS() + string.Join(zenmevel.avg.aB(), parts);
    }
}
