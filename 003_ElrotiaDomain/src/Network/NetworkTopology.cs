namespace Elrotia.Domain.Network;

using System;
using System.Collections.Generic;
using System.Linq;
using Elrotia.Domain.Models;

/// <summary>בעיית רשת — הודעה (בעברית) + הלוח/הקבוצה שאיתם מזוהה (אם יש).</summary>
public sealed record NetworkIssue(string Message, Panel? Panel = null, PanelGroup? Group = null);

/// <summary>
/// תמונת רשת: <b>מי ראשי ומי מבוא</b>, ובדיקת עקביות של הגדרות המבוא והמנות בלוחות הראשיים.
/// </summary>
public static class NetworkTopology
{
    /// <summary>כל הלוחות שסומנו <i>ראשי</i> (שדה <see cref="Panel.IsMain"/>).</summary>
    public static IReadOnlyList<Panel> Mains(IReadOnlyList<Panel> panels, SupplyData? supply)
    {
        var fromPanels = panels.Where(d => d.IsMain).ToList();
        if (fromPanels.Count > 0) return fromPanels;                             // דגל ראשון

        var inputPanels = InputPanels(panels, supply);
        if (inputPanels.Count > 0) return inputPanels;                           // מבוא מוגדר בטבלת אספקה = ראשי

        // גזירה מהמבנה: רק כשיש בדיוק שורש אחד.
        var roots = PanelTree.Build(panels).Roots;
        return roots.Count == 1 ? roots : Array.Empty<Panel>();
    }

    /// <summary>לוחות מוגדרים כמבוא בטבלת האספקה (<c>SupplyInput.PanelId</c>).</summary>
    public static IReadOnlyList<Panel> InputPanels(IReadOnlyList<Panel> panels, SupplyData? supply)
        => supply is null
            ? Array.Empty<Panel>()
            : supply.Inputs
                .Where(i => i.Runs.Count > 0 || i.Point is not null)
                .Select(i => panels.FirstOrDefault(p => p.Id == i.PanelId))
                .Where(p => p is not null)
                .Distinct()
                .Select(p => p!)
                .ToList();

    public static bool IsMain(Panel p, IReadOnlyList<Panel> panels, SupplyData? supply)
        => Mains(panels, supply).Contains(p);

    /// <summary>דוח חריגות. ריק = הרשת עקבית.</summary>
    public static IReadOnlyList<NetworkIssue> Check(IReadOnlyList<Panel> panels, SupplyData? supply)
    {
        var issues = new List<NetworkIssue>();
        if (panels.Count == 0) return issues;

        var tree = PanelTree.Build(panels);
        var mains = Mains(panels, supply);
        var inputs = InputPanels(panels, supply);

        // 1) ראשיים ושורשים
        if (mains.Count == 0)
            issues.Add(new($"לא מסומן ראשי ({tree.Roots.Count} שורשים בעץ) — המערכת לא תיחשב לשרטוט דין"));
        foreach (var m in mains.Where(d => tree.Roots.Contains(d) && !inputs.Contains(d)))
            issues.Add(new($"ראשי ש{m.Name} — אין לו מבוא בחוץ ולא מסועף מלוח משפיע", m));
        foreach (var r in tree.Roots.Where(r => !mains.Contains(r) && !inputs.Contains(r)))
            issues.Add(new($"שורש ללא ראשי ({r.Name}) — מערכת לא תזוהה לשרטוט דין", r));

        // 2) הגדרות המבוא של כל ראשי
        foreach (var m in mains)
        {
            var s = m.Intake ?? new IntakeSetup();
            if (s.Switching != default && s.Inputs.Count < 2)
                issues.Add(new($"{m.Name}: חיבור {IntakeSetup.Text(s.Switching)} על מקור יחיד — ערך בלבד, החיבור מתייחס למבוא שני", m));
            if (s.Inputs.Count >= 2 && supply is not null
             && !supply.MoreInputs.Any(i => i.Runs.Count > 0 || i.Point is not null))
                issues.Add(new($"{m.Name}: הוגדר שני כניסות בהגדרת הקבוצה אך אין מבוא שני מוגדר/מסומן בתכנית", m));
            if (s.Sections > 1 && s.Inputs.Count < 2 && !s.SectionTie)
                issues.Add(new($"{m.Name}: שיניים במנות אך אין תכנית חיבור מפוזר — המדרגה חייבת לחתוך מערכות שונות", m));

            // 3) קבוצות במנה שמעבר למספר המנות המוגדר
            foreach (var g in m.Groups.Where(g => g.Section > Math.Max(1, s.Sections)))
                issues.Add(new($"{m.Name} ← {g.GroupNumber}/{g.Section}: המבוא מאופיין {s.Sections}",
                    m, g));
        }
        return issues;
    }
}
