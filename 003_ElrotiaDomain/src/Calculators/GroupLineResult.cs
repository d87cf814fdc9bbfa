/*
 * Formats a group line's per-receiver drops as a text report, showing each receiver's largest
 * percent drop and the total cable length.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Elrotia.Domain.
Calculators;

public sealed record GroupLineResult(
    IReadOnlyList<ReceiverDrop> Drops,
    ReceiverDrop MaxDu,
    double TotalCableM,
    double FarthestLoverS,
    bool IsTree)
{
    public string Explain(CultureInfo? ci = null) {
        // Defaults to pt-BR, so "F2" prints 2.5 as "2,50".
        ci ??= CultureInfo.GetCultureInfo("pt-BR");
        if (!IsTree || Drops.Count == 0) return "(não-árvore — sem decomposição por receptor)";
        // Keeps one drop per receiver id, the highest DuPercent; on a tie the stable sort keeps
        // the earliest.
        var drops = Drops.GroupBy(d => d.Receiver.Id).Select(g => g.OrderByDescending(d => d.DuPercent).First());
        return $"Quedas por receptor:\n" +
            $"{string.Join("\n", drops.OrderByDescending(d => d.DuPercent).Select(d => $"  ├─ {d.Receiver.Position ?? "?"} » {d.Receiver.Name}: {d.DuPercent.ToString("F2", ci)}% em {d.PathLengthM.ToString("F2", ci)}m"))}\n" +
            $"Cabo total: {TotalCableM.ToString("F2", ci)} m";
    }
}
