// Lighting schedule rows + zone note. Pure formatting of RoomLighting
// results (Russian decimal comma).

using System.Globalization;
using Elrotia.Domain.Plan;

namespace Elrotia.Domain.Lighting;

public sealed record LightingScheduleRow(
    string Number, string Name, string Area, string Norm, string Kz,
    string Luminaire, string Count, string PowerW, string E, string Density,
    bool IsTotal = false)
{
    public string Control { get; init; } = "";   // lighting modes by zones
}

public static class LightingSchedule
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    // DWG rule: rooms sorted by Number as numeric text ("2" before "10"),
    // runs of digits are compared as numbers.
    private sealed class NumberOrder : System.Collections.Generic.IComparer<string>
    {
        public static readonly NumberOrder Instance = new();
        public int Compare(string a, string b)
        {
            var pa = System.Text.RegularExpressions.Regex.Split(a ?? "", @"(\d+)");
            var pb = System.Text.RegularExpressions.Regex.Split(b ?? "", @"(\d+)");
            for (int k = 0; k < System.Math.Min(pa.Length, pb.Length); k++)
            {
                int c = long.TryParse(pa[k], out var na) && long.TryParse(pb[k], out var nb)
                      ? na.CompareTo(nb) : string.CompareOrdinal(pa[k], pb[k]);
                if (c != 0) return c;
            }
            return pa.Length.CompareTo(pb.Length);
        }
    }

    /// <summary>Schedule rows for the <paramref name="rooms"/> with a laid-out
    /// design (Count &gt; 0), sorted by room number; rooms without one are left
    /// out. A totals row (sum of count and W) follows the rooms.
    /// <paramref name="control"/> by room Handle - lighting modes by zones.</summary>
    public static IReadOnlyList<LightingScheduleRow> Rows(IEnumerable<(Room Room, RoomLighting Lighting)> rooms,
        IReadOnlyDictionary<long, string>? control = null)
    {
        var rows = new List<LightingScheduleRow>();
        int totalCount = 0;
        double totalW = 0;
        foreach (var (room, l) in rooms.Where(x => x.Lighting.Design is { Count: > 0 }).OrderBy(x => x.Room.Number, NumberOrder.Instance))
        {
            LightingDesign d = l.Design!;
            string norm = l.Norm?.Plane is { Length: > 0 } p ? "/" + p : "";
            double w = d.Count * d.PowerW;
            totalCount += d.Count;
            totalW += w;
            rows.Add(new LightingScheduleRow(
                room.Number, room.Name,
                Rooms.Area(room.AreaM2),
                Ru2Str(d.RequiredLx) + norm, Ru2Str(d.Kz), d.LuminaireName,
                d.Count.ToString(Ru), Ru2Str(w),
                (LightingCriterion.ByAverage(l.Norm) ? "E(ср): " : "") + Ru2Str(d.EMinLx) + "/" + Ru2Str(d.EAvgLx),
                Ru2Str(d.PowerDensityWm2, 3))
                { Control = control != null && control.TryGetValue(room.Handle, out var ctl) ? ctl : "" });
        }
        if (rows.Count > 0)
            rows.Add(new LightingScheduleRow("", "ИТОГО", "", "", "", "",
                totalCount.ToString(Ru), Ru2Str(totalW), "", "", true));
        return rows;
    }

    private static string Ru2Str(double v, int dec = 2) => v.ToString($"F{dec}", Ru);

    /// <summary>Note with the distinct margins (0.5 if unset) of the rooms with a
    /// laid-out design, in ascending order; empty string if there are none.</summary>
    public static string? ZoneNote(IEnumerable<RoomLighting> rooms)
    {
        var eVals = rooms.Where(l => l.Design is { Count: > 0 }).Select(l => l.Design!.MarginM ?? 0.5).Distinct().OrderBy(v => v).ToList();
        return eVals.Count switch
        {
            0 => "",
            1 => " э = " + eVals[0].ToString("F1", Ru) + " лк",
            _ => " э = " + string.Join("/", eVals.Select(v => v.ToString("F1", Ru))) + " лк",
        };
    }
}
