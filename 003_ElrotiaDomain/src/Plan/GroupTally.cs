using System.Globalization;
using Elrotia.Domain.Models;

namespace Elrotia.Domain.Plan;

/// <summary>What a group feeds, counted by plan symbol: luminaires, sockets and the rest.</summary>
public static class GroupTally
{
    /// <summary>Luminaires and sockets on one line (SP 256.1325800 keeps them on separate groups).</summary>
    public static bool LightAndSockets(IEnumerable<ElectricalReceiver> receivers)
    {
        var symbols = receivers.Select(PlanLinker.SymbolFor).ToList();
        return symbols.Contains(PlanSymbol.Lamp) && symbols.Contains(PlanSymbol.Socket);
    }

    /// <summary>"гр.3 (4 свет., 2 розет., 1 проч.; 1,2 кВт)".</summary>
    public static string Text(PanelGroup g)
    {
        int lamps = 0, sockets = 0, other = 0;
        foreach (var r in g.Receivers)
        {
            var n = Math.Max(1, r.Quantity);
            switch (PlanLinker.SymbolFor(r))
            {
                case PlanSymbol.Lamp: lamps += n; break;
                case PlanSymbol.Socket: sockets += n; break;
                default: other += n; break;
            }
        }
        var parts = new List<string>();
        if (lamps > 0) parts.Add(lamps + " свет.");
        if (sockets > 0) parts.Add(sockets + " розет.");
        if (other > 0) parts.Add(other + " проч.");
        var kw = g.Receivers.Sum(r => r.TotalPowerKw).ToString("0.##", CultureInfo.GetCultureInfo("ru-RU"));
        return $"гр.{g.GroupNumber}" + (parts.Count > 0 ? $" ({string.Join(", ", parts)}; {kw} кВт)" : "");
    }
}
