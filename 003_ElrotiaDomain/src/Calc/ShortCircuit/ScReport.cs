using System.Linq;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Domain.Network;

namespace Elrotia.Domain.Calc.ShortCircuit;

/// <summary>One row of the short-circuit report: the supply, an incoming line, a panel bus
/// or a group line. <see cref="Ik3Max"/> / <see cref="Iud"/> / <see cref="Ik1Max"/> / <see cref="Ik1Min"/>
/// are nullable — a value that can't be derived is left blank rather than read as a 0;
/// on a bus without a three-phase current the breaker string (<see cref="Check"/>) reads “не проверено”.</summary>
public sealed record ScRow(int Depth, string Point, double? Ik3Max, double? Iud, double? Ik1Max, double? Ik1Min, string Check, string Note);

/// <summary>
/// The panel graph as a short-circuit table: the supply, each incoming line, each panel
/// bus and each group line, with the fault currents at that point, the breaker check and
/// the notes on how the values were derived or why they are missing.
/// <see cref="ScNetwork"/> does the resolving; this only walks it.
/// </summary>
public static class ScReport
{
    /// <param name="panels">The project's panels.</param>
    /// <param name="supply">The supply data behind the top lines, or null.</param>
    /// <param name="d">Design settings (voltage and surge coefficient).</param>
    public static IReadOnlyList<ScRow> Build(IReadOnlyList<Panel> panels, SupplyData? supply, DesignSettings d)
    {
        var rows = new List<ScRow>();
        var sc = ScNetwork.Build(panels, supply, null);
        var tree = PanelTree.Build(panels);
        double u = d.Ik3VoltageV;

        if (sc.Source is { } src)
        {
            // The supply point itself.
            rows.Add(new ScRow(0, src.Name, src.Ik3Max(u), src.Iud(d.Kud, u),
                src.Ik1Max, src.Ik1Min, "—", NotesOf(src)));
        }
        else if (sc.Connections.Count == 0)
        {
            // No top lines drawn and no bus behind them — nothing to report but the note.
            rows.Add(new ScRow(0, "—", null, null, null, null, "—",
                string.Join("; ", sc.Notes.Select(d => d.Text))));
        }

        foreach (var note in sc.Notes.Where(d => sc.Source is not null))
            rows.Add(new ScRow(1, "ℹ", null, null, null, null, "—", note.Text));

        // Walk the whole installation: every top line down to its feeds, then every
        // panel not reached that way — a node once.
        var seen = new HashSet<Panel>();
        foreach (var root in tree.Roots) Walk(root, 1);
        foreach (var p in panels.Where(d => !seen.Contains(d))) Walk(p, 1);
        return rows;

        void Walk(Panel p, int depth)
        {
            if (!seen.Add(p)) return;
            var bus = sc.Bus(p);
            if (sc.Connections.TryGetValue(p.Id, out var conn))
                rows.Add(new ScRow(depth, $"← {conn.Name}",
                    conn.Ik3Unknown ? null : conn.Ik3Max(u),
                    conn.Ik3Unknown ? null : conn.Iud(d.Kud, u),
                    conn.Ik1Max, conn.Ik1Min, "—", NotesOf(conn)));
            rows.Add(bus is null
                ? new ScRow(depth, p.Name, null, null, null, null, "—", "н/д: точка вне расчёта ТКЗ")
                : bus.Ik3Unknown
                    ? new ScRow(depth, p.Name, null, null, bus.Ik1Max, bus.Ik1Min,
                        "не проверено", NotesOf(bus))
                    : new ScRow(depth, p.Name, bus.Ik3Max(u), bus.Iud(d.Kud, u),
                        bus.Ik1Max, bus.Ik1Min,
                        Gost28249.RequiredIcnKa(bus.IkBreaking(u)) is double r
                            ? $"Icn ≥ {r:0.0} кА (Ik″)"
                            : $"Icn ≥ {bus.IkBreaking(u):0.0} кА (Ik″)", NotesOf(bus)));
            foreach (var g in p.Groups.OrderBy(g => g.GroupNumber))
            {
                var fed = tree.FedBy(g);
                if (fed.Count > 0) { foreach (var f in fed) Walk(f, depth + 1); continue; }
                if (g.Receivers.Count == 0) continue;   // an empty feeder's Line isn't probed
                var chk = ShortCircuitCalculator.CheckGroup(g, out var ik, bus, p.Name);
                var end = bus is null ? null : ScNetwork.EndOf(bus, g, p.Name);
                rows.Add(new ScRow(depth + 1, $"Группа {g.GroupNumber} — линия (собств. ток {ik:0.0})",
                    end?.Ik3Max(u), null, end?.Ik1Max, end?.Ik1Min,
                    chk is { } r2 ? $"{(r2.Ok ? "✓" : "НЕТ")} Icn = {r2.IkA:0} кА {(r2.Ok ? "≥" : "<")} {r2.RequiredA:0} кА ({(r2.ByGost ? "§10.3.4" : "IEC 61439")})" : "—",
                    end is null ? "—" : string.Join("; ", end.Notes.Where(d => d.Text.StartsWith("Линия группы")).Select(d => d.Text).Distinct())));
            }
        }
    }

    /// <summary>The notes behind a row's values, each marked as missing or approximated;
    /// <c>""</c> when there are none.</summary>
    internal static string NotesOf(ScPoint b) => string.Join("; ",
        b.Notes.Select(d => (d.Origin == ValueOrigin.Missing ? "нет: " : "≈ ") + d.Text).Distinct());
}
