using Elrotia.Domain.Models;

namespace Elrotia.Domain.Calculators;

/// <summary>
/// Grupy wspólnego wyłącznika różnicowoprądowego (RCD) rozdzielnicy.
/// RCD nie ma dedykowanej kolumny w <c>PanelGroup</c> – należność to <c>RcdId</c>,
/// linia to <c>Panel.Rcds[]</c>. Wszystko deterministyczne.
/// </summary>
public static class CommonRcd
{
    /// <summary>Szereg prądów znamionowych RCD.</summary>
    public static readonly int[] Ratings = { 16, 25, 40, 63, 80, 100, 125 };

    /// <summary>Rekomendowany RCD grupy.</summary>
    public static PanelRcd? Of(PanelGroup g)
    {
        int? id = g.RcdId;
        if (id == null) return null;
        return g.Panel?.Rcds.FirstOrDefault(r => r.Id == id.Value);
    }

    /// <summary>Grupy rozdzielnicy rekomendowane pod danym RCD.</summary>
    public static List<PanelGroup> Groups(Panel p, PanelRcd rcd) =>
        [.. p.Groups.Where(g => g.RcdId == rcd.Id).OrderBy(g => g.GroupNumber)];

    /// <summary>Bieguny bloku RCD: 4 dla trójfazowego/różnych faz/biegunów ≥3, inaczej 2.</summary>
    public static int Poles(Panel p, PanelRcd rcd)
    {
        List<PanelGroup> groups = Groups(p, rcd);
        if (groups.Any(g => g.BreakerPoles >= 3 || g.Phase == PhaseLeg.All)) return 4;
        if (!p.IsThreePhase) return 2;
        return groups.Select(g => g.Phase).Distinct().Count() > 1 ? 4 : 2;
    }

    /// <summary>
    /// Obciążenie bloku RCD: maksimum z sum na fazach L1, L2, L3.
    /// Grupy na wszystkich fazach lub o biegunach ≥3 obciążają każdą fazę, pozostałe bez fazy – L1.
    /// </summary>
    private static double A(Panel p, PanelRcd rcd, Func<PanelGroup, double> sel)
    {
        double[] per = new double[3];
        foreach (PanelGroup g in Groups(p, rcd))
        {
            double v = sel(g);
            switch (g.Phase)
            {
                case PhaseLeg.L1: per[0] += v; break;
                case PhaseLeg.L2: per[1] += v; break;
                case PhaseLeg.L3: per[2] += v; break;
                case PhaseLeg.All:
                    per[0] += v; per[1] += v; per[2] += v;
                    break;
                default:
                    if (g.BreakerPoles >= 3) { per[0] += v; per[1] += v; per[2] += v; }
                    else per[0] += v; // jednobiegunowa: faza L1
                    break;
            }
        }
        return per.Max();
    }

    public static double LoadCurrentA(Panel p, PanelRcd rcd) =>
        A(p, rcd, g => g.CalculatedCurrentA);

    /// <summary>Suma wyłączników nadprądowych w bloku (wg fazy).</summary>
    public static double BreakersSumA(Panel p, PanelRcd rcd) =>
        A(p, rcd, g => g.BreakerCurrentA ?? 0);

    /// <summary>Baza przeciążenia: zabezpieczenie zasilania, gdy jest mniejsze od sumy wyłączników (lub suma brak), inaczej suma.</summary>
    public static double OverloadBasisA(Panel p, PanelRcd rcd)
    {
        double s = BreakersSumA(p, rcd);
        return p.IncomingBreakerCurrentA is { } i and > 0 && (s <= 0 || i < s) ? i : s;
    }

    /// <summary>Wymagany znamionowy (≥ baza przeciążenia lub obciążenie; w dół siatki).</summary>
    public static int? RatingA(Panel p, PanelRcd rcd)
    {
        if (rcd.RatingA is { } a and > 0) return a;
        double load = Math.Max(OverloadBasisA(p, rcd), LoadCurrentA(p, rcd));
        if (load <= 0) return null;
        foreach (int r in Ratings)
            if (r + 1e-9 >= load) return r;
        return null;
    }

    /// <summary>Długość obwodu grupy: suma odcinków trasy, inaczej CableLengthM.</summary>
    public static double CableM(PanelGroup g) =>
        g.RouteTree is { Count: > 0 } t ? t.Sum(l => l.LengthM) : g.CableLengthM ?? 0;

    /// <summary>Prąd upływu bloku: 0,01 mA/m na żyłę roboczą i przewód równoległy + 0,4 mA/A odbiorników
    /// jednostkowo &gt; 32 A.</summary>
    public static double LeakageMa(Panel p, PanelRcd rcd)
    {
        double ma = 0;
        foreach (PanelGroup g in Groups(p, rcd))
        {
            int workPoles = g.BreakerPoles >= 3 ? 3 : 1;
            ma += 0.01 * CableM(g) * workPoles * Math.Max(1, g.CableParallel);
            foreach (ElectricalReceiver r in g.Receivers)
                if (r.UnitCurrentA > 32) ma += 0.4 * r.CurrentA;
        }
        return ma;
    }

    /// <summary>Kolejna wolna nazwa "RCD-N" (bez kolizji z istniejącymi).</summary>
    public static string NextName(Panel p)
    {
        for (int n = 1; ; n++)
        {
            string name = Resources.RcdNeutral + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (p.Rcds.All(r => !string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))) return name;
        }
    }

    /// <summary>Tworzy + dopisuje do p.Rcds nową linię RCD. Id = max+1 (1..n).</summary>
    public static PanelRcd Create(Panel p)
    {
        int id = p.Rcds.Count == 0 ? 1 : p.Rcds.Max(r => r.Id) + 1;
        var r = new PanelRcd { Id = id, Name = NextName(p) };
        p.Rcds.Add(r);
        return r;
    }

    /// <summary>Pod RCD: RcdId + BreakerType.CircuitBreaker; null RcdId → BreakerType nie ruszam.</summary>
    public static void Assign(PanelGroup g, PanelRcd? rcd)
    {
        g.RcdId = rcd?.Id;
        if (rcd != null) g.BreakerType = BreakerType.CircuitBreaker;
    }

    /// <summary>Grupy tego samego RCD ustawia tuż za pierwszą z nich, numeracja zostaje ta sama. Zwraca czy zmieniono.</summary>
    public static bool Arrange(Panel p)
    {
        List<PanelGroup> byNum = [.. p.Groups.OrderBy(g => g.GroupNumber)];
        var order = new List<PanelGroup>();
        foreach (PanelGroup g in byNum)
        {
            if (order.Contains(g)) continue;
            order.Add(g);
            if (g.RcdId is int id) order.AddRange(byNum.Where(x => x.RcdId == id && x != g && !order.Contains(x)));
        }

        var before = byNum.Select(g => g.GroupNumber).ToList();
        bool changed = false;
        for (int i = 0; i < order.Count; i++)
            if (order[i].GroupNumber != before[i]) { order[i].GroupNumber = before[i]; changed = true; }

        if (changed || !p.Groups.SequenceEqual(order))
        {
            p.Groups.Clear();
            p.Groups.AddRange(order);
        }
        return changed;
    }

    /// <summary>Grupa wskazująca nieistniejącą linię RCD lub bez BreakerType.CircuitBreaker traci RcdId; linie RCD bez grup są usuwane.</summary>
    public static void Cleanup(Panel p)
    {
        foreach (PanelGroup g in p.Groups)
            if (g.RcdId is int id && (!p.Rcds.Any(r => r.Id == id) || g.BreakerType != BreakerType.CircuitBreaker))
                g.RcdId = null;
        p.Rcds.RemoveAll(r => p.Groups.All(g => g.RcdId != r.Id));
    }
}
