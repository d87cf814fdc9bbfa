/*
 * Builds the short-circuit network for a panel tree. A source point, from BuildSource or from an
 * input's own NetworkPoint, is extended through that input's cable runs to give each root panel's
 * bus. Attach then walks the tree, extending each bus through the feeding group's cable to the fed
 * panel's bus. Each extension makes a new ScPoint by record copy, so earlier points keep their
 * impedances and notes. EndOf and GroupEnd extend a bus through one group's cable to its far end.
 * Panels that get no point are reported in Notes.
 */
using System.Globalization;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Domain.Network;
using Elrotia.Domain.Calc.Impedance;
using Elrotia.Domain.Reference;

namespace Elrotia.Domain.Calc.ShortCircuit;

public sealed partial class ScNetwork
{
    private const double Sqrt3 = 1.7320508075688772;
    /// <summary>
    /// Passed to Extend for the first counted section of a path; later sections get
    /// FollowingContact.
    /// </summary>
    private const double DefaultContact = 1.2;
    private const double FollowingContact = 0.2;

    private readonly PanelTree _tree;

    public ScPoint? Source { get; }
    public IReadOnlyDictionary<int, ScPoint> Buses { get; }
    public IReadOnlyList<ScNote> Notes { get; }
    public IReadOnlyDictionary<int, ScPoint> Connections { get; }

    /// <summary>
    /// The constructor is private, so instances come from inside the class; Build creates them
    /// here.
    /// </summary>
    private ScNetwork(ScPoint? source, Dictionary<int, ScPoint> buses, List<ScNote> notes, PanelTree tree,
                      Dictionary<int, ScPoint> connections)
    {
        Source = source;
        Buses = buses;
        Notes = notes;
        _tree = tree;
        Connections = connections;
    }

    /// <summary>
    /// Extends start through runs in order and returns each counted run paired with the point after
    /// it. Runs that are not Ready only add a note and stay out of the result.
    /// </summary>
    public static List<(CableRun Cable, ScPoint Point)> Chain(ScPoint start, IReadOnlyList<CableRun> runs,
                                                              string panelName)
    {
        var result = new List<(CableRun Cable, ScPoint Point)>();
        var point = start;
        var single = runs.Count == 1;
        for (var i = 0; i < runs.Count; i++)
        {
            var run = runs[i];
            var label = single ? "Линия до " + panelName : "Участок " + (i + 1) + ": " + run.Title;
            // A skipped run leaves the impedance unchanged. Its note rides on point until the next
            // counted entry, or onto the last entry if it trails.
            if (!run.Ready)
                point = point with { Notes = point.Notes.Append(new ScNote(ValueOrigin.Missing,
                    label + ": нет " + (run.Kind == RunKind.Wire ? "сопротивления линии Ro" : "кабельного участка") + " — участок не учтён")).ToList() };
            else
            {
                // din is DefaultContact only while result is empty. An overhead run with no
                // conductor also enters result, so every run after it gets FollowingContact.
                var din = result.Count == 0 ? DefaultContact : FollowingContact;
                var line = OverheadLines.Pick(run);
                if (line != null)
                {
                    if (line.Conductor == null)
                    {
                        point = point with { Ik1Unknown = true, Notes = point.Notes.Append(new ScNote(ValueOrigin.Missing,
                            label + ": " + line.Problem + " — участок не учтён")).ToList() };
                        result.Add((run, point));
                        continue;
                    }
                    // Ready is relied on to mean the length, and the section or R0, have values;
                    // otherwise .Value throws.
                    point = point.ExtendOverhead(label, line.Conductor, run.LengthM!.Value, run.Parallel, din);
                    if (line.NeutralNote != null)
                        point = point with { Notes = point.Notes.Append(new ScNote(ValueOrigin.Assumption, line.NeutralNote)).ToList() };
                }
                else
                if (run.Kind == RunKind.Wire)
                {
                    // A missing reactance per km defaults to 0.08.
                    point = point.ExtendWire(label, run.R0OhmKm!.Value, run.X0OhmKm ?? 0.08,
                        run.R0NeutralOhmKm, run.LengthM!.Value, run.Parallel, din);
                }
                else
                {
                    // Even an unrecognised or empty mark yields a material. known reports whether
                    // the mark was recognised, and UnknownMark records the assumption.
                    var mat = CableCatalog.MaterialOf(run.Mark, out var known);
                    point = point.Extend(label, mat, run.SectionMm2!.Value, run.PeSectionMm2, run.LengthM!.Value, run.Parallel, din);
                    if (!known)
                        point = point with { Notes = point.Notes.Append(UnknownMark(label, run.Mark, mat)).ToList() };
                }
                result.Add((run, point));
            }
        }
        // Notes of trailing runs that were not counted go on the last counted point.
        if (result.Count > 0 && !ReferenceEquals(result[^1].Point, point))
            result[^1] = (result[^1].Cable, point);
        return result;
    }

    /// <summary>
    /// Ik1 is taken as given or derived from LoopOhm: LoopOhm = 0.5 gives 400/√3/0.5/1000 ≈ 0.462.
    /// z1 comes from Ik3, else from tp's Z1Max, else from Ik1. With none of the three the result is
    /// null.
    /// </summary>
    public static ScPoint? PointSource(NetworkPoint pt, ScPoint? tp, ScOptions opts)
    {
        var ru = CultureInfo.GetCultureInfo("ru-RU");
        const double Un = 400.0;
        var name = string.IsNullOrWhiteSpace(pt.Name) ? "ПМ" : pt.Name.Trim();
        var note = string.IsNullOrWhiteSpace(pt.Note) ? "данные не заданы" : pt.Note.Trim();
        var ik1 = pt.Ik1Ka is > 0 ? pt.Ik1Ka : pt.LoopOhm is > 0 ? Un / Sqrt3 / pt.LoopOhm!.Value / 1000.0 : (double?)null;
        var notes = new List<ScNote>();
        bool ik3Unknown = false;
        Zc z1;
        // Ik3 = 10 gives X = 400/(√3·10) ≈ 23.09.
        if (pt.Ik3Ka is > 0)
            z1 = new(0, Un / (Sqrt3 * pt.Ik3Ka.Value));
        else if (tp != null)
        {
            z1 = tp.Z1Max;
            notes.Add(new(ValueOrigin.Assumption, name + ": трёхфазный ток не задан (IK3 z=z(1)+ZTP)"));
        }
        else if (ik1 != null)
        {
            // √3·400/Ik1/3 equals 400/(√3·Ik1), so Ik1 = 5 gives 46.19.
            z1 = new(0, Sqrt3 * Un / ik1.Value / 3);
            ik3Unknown = true;
            notes.Add(new(ValueOrigin.Missing, name + ": ток КЗ не задан — принято z(1)=0 (верхняя оценка, IK3); минимальный и p₋₂ без импеданса питающей сети не определены"));
        } else
        {
            return null;
        }
        Zc? zLoop = null;
        if (ik1 is { } ik)
        {
            // zLoop makes 2·z1 + zLoop reach reactance √3·400/Ik1. With Ik1 = 5 and z1 = j46.19
            // that is 138.56 − 92.38 = 46.19, so zLoop equals z1. With z1 from Ik3 or tp, zLoop is
            // the remainder.
            var arithMin = new Zc(0, Sqrt3 * Un / ik) + -2 * z1;
            zLoop = arithMin;
            notes.Add(new(ValueOrigin.Assumption,
                name + ": до этого расчётного пункта идеальная однофазная сеть колет " + Fmt(ik, "0.00") +
                " кА" + (pt.Ik1Ka is > 0 ? "" : " (петля: " + Fmt(pt.LoopOhm!.Value, "0.00") + " мОм)") +
                ". " + note + " (артиф.-ВЫСОКИЙ/НИЗКИЙ уровень КЗ, ГОСТ 21.614 п.4.9.3)"));
        } else
            notes.Add(new(ValueOrigin.Missing, name + ": не задан ток однофазного замыкания Ik1 — расчёт минимальных и p₋₂ невозможен"));
        // loopMin is 230.94/Ik1, or 0 when Ik1 is unknown, and fills both loop values of the
        // element and the point.
        var loopMin = ik1 is { } k ? Un / Sqrt3 / k : 0;
        var name1 = "Кз в " + name + " выполнил через свои элементы";
        var ik3Note = pt.Ik3Ka is > 0 ? "IK3 = " + Fmt(pt.Ik3Ka!.Value, "0.00") + " кА (из задания). " : "";
        var ik1Note = ik1 is { } v ? "Ik1 = " + Fmt(v, "0.00") + " кА (из задания). " : "";
        var element = new ScElement(name1, ik3Note + ik1Note + note,
                                    "ГОСТ 21.614", z1, zLoop, z1, zLoop, loopMin, loopMin);
        return new ScPoint(name, z1, zLoop, z1, zLoop, false, notes) { Opts = opts, Ik1Unknown = ik1 == null, Ik3Unknown = ik3Unknown,
            LoopArithMax = loopMin, LoopArithMin = loopMin, Elements = [element] };

        string Fmt(double d, string f = "0.###") => d.ToString(f, ru);
    }
    /// <summary>
    /// Returns null for panels that Build did not reach.
    /// </summary>
    public ScPoint? Bus(Panel p) => Buses.TryGetValue(p.Id, out var point) ? point : null;

    /// <summary>
    /// With no positive section or length, only a note is added. The parallel count is at least 1,
    /// the contact value is always DefaultContact, and a blank cable type gets no mark note.
    /// </summary>
    private static ScPoint ExtendLine(ScPoint d, PanelGroup g, string where, double? lengthM)
    {
        if (g.CableSectionMm2 is not > 0 || lengthM is not > 0)
            return d with { Notes = d.Notes.Append(new ScNote(ValueOrigin.Missing, where + ": не задан участок — линия не учтена")).ToList() };
        var mat = CableCatalog.MaterialOf(g.CableType, out var known);
        var point = d.Extend(where, mat, g.CableSectionMm2!.Value, null, lengthM!.Value, Math.Max(1, g.CableParallel), DefaultContact);
        if (!known && !string.IsNullOrWhiteSpace(g.CableType))
            point = point with { Notes = point.Notes.Append(UnknownMark(where, g.CableType, mat)).ToList() };
        return point;
    }

    /// <summary>
    /// Chooses the wording by whether mark is blank.
    /// </summary>
    public static ScNote UnknownMark(string where, string? mark, ConductorMaterial mat) =>
        new(ValueOrigin.Assumption, string.IsNullOrWhiteSpace(mark)
            ? where + ": материал участка не задан — принят паспорт участка " + CableCatalog.MaterialText(mat) + " (ГОСТ 21622, ГОСТ 24047)"
            : where + ": марка «" + mark!.Trim() + "» не из пасспорта — принят паспорт участка " + CableCatalog.MaterialText(mat) + " (ГОСТ 21622, ГОСТ 24047)");

    /// <summary>
    /// With a segment tree, every positive-length segment is tried as an end. Its path follows
    /// ParentId until the parent is not found, is reversed to run from the bus, and is extended
    /// segment by segment. The end with the largest LoopMinAbs is kept; for example, segments A and
    /// its child B give paths [A] and [A, B].
    /// </summary>
    public static ScPoint? EndOf(ScPoint bus, PanelGroup g, string panelName)
    {
        if (g.CableSectionMm2 is not > 0) return null;
        var mat = CableCatalog.MaterialOf(g.CableType);
        int parallel = Math.Max(1, g.CableParallel);
        var lines = GroupLineCalculator.Tree(g);
        if (lines is { Count: > 0 })
        {
            // ToDictionary throws if two segments share an Id.
            var byId = lines.ToDictionary(s => s.Id);
            ScPoint? deepest = null;
            foreach (var leaf in lines.Where(s => s.LengthM > 0))
            {
                var path = new List<LineSegment>();
                for (LineSegment? cur = leaf; cur != null;
                     cur = cur.ParentId is { } pid && byId.TryGetValue(pid, out var parent) ? parent : null)
                    path.Add(cur);
                path.Reverse();
                var last = bus;
                bool first = true;
                foreach (var l in path.Where(s => s.LengthM > 0))
                {
                    // A segment without its own section uses the group's. Only the first segment
                    // of each path gets DefaultContact.
                    last = last.Extend("Гр." + g.GroupNumber, mat,
                        l.SectionMm2 ?? g.CableSectionMm2!.Value, null, l.LengthM, parallel, first ? DefaultContact : FollowingContact);
                    first = false;
                }
                if (deepest == null || last.LoopMinAbs > deepest.LoopMinAbs) deepest = last;
            }
            // With no positive-length segment the result is null, with no fallback to
            // CableLengthM.
            return deepest is { } d ? d with { Name = "Группа " + g.GroupNumber + " " + panelName } : null;
        }
        // Without a segment tree the group's single length is used, and a length that is not
        // positive gives null.
        if (g.CableLengthM is not > 0) return null;
        return bus.Extend("Гр." + g.GroupNumber, mat, g.CableSectionMm2!.Value,
                          null, g.CableLengthM!.Value, parallel, DefaultContact) with { Name = "Группа " + g.GroupNumber + " " + panelName };
    }

    /// <summary>Точка за участком, «за» которым кз</summary>
    public ScPoint? GroupEnd(Panel p, PanelGroup g) => Bus(p) is { } b ? EndOf(b, g, p.Name) : null;

    /// <summary>
    /// Blank text becomes a fixed placeholder. Otherwise the text is trimmed and prefixed with "ПМ
    /// " unless it already starts with it in any case, so "abc" becomes "ПМ abc".
    /// </summary>
    internal static string NoteText(string? note) => string.IsNullOrWhiteSpace(note) ? "данные не заданы"
                                            : note.TrimStart().StartsWith("ПМ", StringComparison.OrdinalIgnoreCase) ? note.Trim() : "ПМ " + note.Trim();

    /// <summary>Сборка однолинейной сети.</summary>
    public static ScNetwork Build(IReadOnlyList<Panel> panels, SupplyData? supply, ScOptions? opts = null)
    {
        // BuildSource writes its failure notes into this shared list.
        var notes = new List<ScNote>();
        var tree = PanelTree.Build(panels);
        var supplyPoint = BuildSource(supply, notes, opts);
        var buses = new Dictionary<int, ScPoint>();
        var con = new Dictionary<int, ScPoint>();
        var anySupply = supply != null && supply.Inputs.Any(s => s.Point != null);
        // With neither a source point nor any input carrying a NetworkPoint, the network has no
        // buses and keeps only BuildSource's notes.
        if (supplyPoint == null && !anySupply)
            return new ScNetwork(null, buses, notes, tree, con);
        // When inputs bring their own points, BuildSource's missing-source notes are dropped.
        if (supplyPoint == null)
            notes.Clear();
        foreach (var root in tree.Roots)
        {
            // supply is non-null here, because a null supply yields no source point and no inputs.
            // An input bound to this root wins. An unbound input is used only when no input is
            // bound at all.
            var hasBound = supply!.Inputs.Any(s => s.PanelId != null);
            var input = supply.Inputs.FirstOrDefault(s => s.PanelId == root.Id) ?? (hasBound ? null : supply.Inputs.FirstOrDefault(s => s.PanelId == null));
            if (input == null && hasBound)
                notes.Add(new(ValueOrigin.Missing, root.Name + ": нет внешней сети питания — расчёт в этом пункте не вёлся"));
            else
            {
                // An input's NetworkPoint goes through PointSource, with the transformer-side
                // point as the z1 fallback. Otherwise the shared source point is used, and it may
                // be null.
                var point = input?.Point != null ? PointSource(input.Point, supplyPoint, opts ?? ScOptions.From(DesignSettings.Current)) : supplyPoint;
                if (point == null)
                    notes.Add(new(ValueOrigin.Missing, input?.Point != null ? root.Name + ": данных для пункта не хватает — расчёт в этом пункте не вёлся" : root.Name + ": нет источника питания или таблицы исходных данных — расчёт в этом пункте не вёлся"));
                else
                {
                    // con keeps the input's own point, or else the last chain point whose run has
                    // ResNetwork. With neither, the root gets no entry.
                    var viaInput = input?.Point != null;
                    var chain = Chain(point, input?.Runs ?? [], root.Name);
                    if (viaInput)
                        con[root.Id] = point;
                    else
                    {
                        var lastOk = chain.LastOrDefault(c => c.Cable.ResNetwork).Point;
                        if (lastOk != null) con[root.Id] = lastOk;
                    }
                    // With no counted runs, the bus is the source point itself, plus a note.
                    var bus = chain.Count > 0 ? chain[^1].Point : point with
                    {
                        Notes = point.Notes.Append(new ScNote(ValueOrigin.Assumption,
                            viaInput ? root.Name + ": линии от входного аппарата не описаны — шина по Zвх"
                                     : root.Name + ": силовая линия до ПКМ не описана — шина по Sk/Zт")).ToList()
                    };
                    // Root buses are renamed, and AtTransformerBus is cleared even when the bus
                    // equals the source point.
                    bus = bus with { Name = "Шина " + root.Name, AtTransformerBus = false };
                    Attach(root, bus);
                }
            }
        }
        return new ScNetwork(supplyPoint, buses, notes, tree, con);

        // Each panel is stored before recursing, and an already stored panel returns at once. So
        // the first path to reach a panel wins, and a cycle stops there.
        void Attach(Panel panel, ScPoint busPoint)
        {
            if (buses.ContainsKey(panel.Id)) return;
            buses[panel.Id] = busPoint;
            foreach (var group in panel.Groups)
            {
                foreach (var child in tree.FedBy(group))
                {
                    // Each child fed by the group gets this bus extended through that group's
                    // cable.
                    var end = ExtendLine(busPoint, group, "Гр." + group.GroupNumber + " " + panel.Name + "→" + child.Name, group.CableLengthM);
                    Attach(child, end with { Name = "Шина " + child.Name });
                }
            }
        }
    }
}
