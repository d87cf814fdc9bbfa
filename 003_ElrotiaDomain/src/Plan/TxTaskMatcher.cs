using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Elrotia.Domain.Plan;

public static class TxTaskMatcher
{
    /// <summary>מפתח הדפסה — גיבוב FNV-1a של הטקסט המנוקה, עם רווחים מאוחדים ובאותיות קטנות.</summary>
    public static string Print(string raw)
    {
        string text   = TxTaskParser.Clean(raw);
        text          = Regex.Replace(text, @"\s+", " ");
        var  norm     = text.ToLowerInvariant();
        ulong h       = 14695981039346656037;
        foreach (char c in norm) { h ^= c; h *= 1099511628211; }
        return h.ToString("x8", CultureInfo.InvariantCulture);
    }

    /// <summary>לוח ← (מצב, epId שלו) או (New, 0) כשאין התאמה. זהות ראשונה, מרחק שני. 1:1.</summary>
    public static IReadOnlyList<(TxState State, int EpId)> Match(
        IReadOnlyList<TxCandidate> items,
        IReadOnlyList<TxKnown> known,
        Func<int, bool> alive,
        double tol)
    {
        // שלב 1 — זהות בפנים: OwnEpId חי + מפתח זהה → Done
        var result = new (TxState, int)?[items.Count];
        var taken  = new HashSet<int>();

        // כל מי שנושא OwnEpId ונושא את המפתח של עצמו → Done (הדפסה חוזרת של אותו לוח)
        for (int i = 0; i < items.Count; i++)
        {
            bool Alive(TxCandidate b) => b.OwnEpId is int id && alive(id);
            if (Alive(items[i]) && items[i].OwnPrint == items[i].Print
             && taken.Add(items[i].OwnEpId!.Value))
                result[i] = (TxState.Done, items[i].OwnEpId!.Value);
        }

        // שלב 2 — מזהה מוכר קודם: מפתח זהה + בטווח המרחק
        for (int i = 0; i < items.Count; i++)
        {
            if (result[i] is not null || IsAlive(items[i], alive)) continue;
            {
                foreach (var k in known)
                {
                    if (k.Print != items[i].Print || taken.Contains(k.EpId) || !alive(k.EpId)) continue;
                    if (k.At.DistanceTo(items[i].At) > tol) continue;
                    taken.Add(k.EpId);
                    result[i] = (TxState.Done, k.EpId);
                    break;
                }
            }
        }

        // שלב 2ב — OwnEpId חי אך המפתח השתנה → Changed.
        for (int i = 0; i < items.Count; i++)
        {
            bool Alive(TxCandidate b) => b.OwnEpId is int id && alive(id);
            if (result[i] is null && Alive(items[i]) && taken.Add(items[i].OwnEpId!.Value))
                result[i] = (TxState.Changed, items[i].OwnEpId!.Value);
        }

        // שלב 3 — מרחק:
        //   בין המוכרים, הקרוב ביותר בטווח — Changed; אחרת New
        for (int i = 0; i < items.Count; i++)
        {
            if (result[i] is not null) continue;
            {
                TxKnown? best = null;
                foreach (var k in known)
                    if (!taken.Contains(k.EpId) && alive(k.EpId)
                     && k.At.DistanceTo(items[i].At) <= tol
                     && (best is null || k.At.DistanceTo(items[i].At) < best.Value.At.DistanceTo(items[i].At)))
                        best = k;
                if (best is { } b) { taken.Add(b.EpId); result[i] = (TxState.Changed, b.EpId); }
                else result[i] = (TxState.New, 0);
            }
        }

        return result.Select(r => r!.Value).ToList();
    }

    private static bool IsAlive(TxCandidate b, Func<int, bool> alive)
        => b.OwnEpId is int id && alive(id);
}
