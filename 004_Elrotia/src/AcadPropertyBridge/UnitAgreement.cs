using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Elrotia.AcadPlugin;
using Elrotia.Domain.Plan;
using Elrotia.WPF.Views;

namespace AcadPropertyBridge;

/// <summary>
/// Agreement on the drawing units before plan commands measure anything: the drawing's
/// $INSUNITS is checked against the lengths of its line segments (<see cref="PlanUnits.Check"/>),
/// and the plug-in's symbols against the sheet scale.
/// </summary>
internal static class UnitAgreement
{
    /// <summary>Databases whose units were already agreed in this session.</summary>
    private static readonly HashSet<Database> Agreed = new();

    /// <summary>The verdict on the units (null when they look right), the number of segments measured and their median length.</summary>
    public static (UnitsVerdict? Verdict, int Segments, double Median) AnalyzeUnits(Database db)
    {
        var lengths = new List<double>();
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
                if (tr.GetObject(id, OpenMode.ForRead) is Curve c and (Line or Polyline))
                {
                    var pts = PlanRouteBuilder.EnumerateCurvePoints(c).ToList();
                    for (int i = 1; i < pts.Count; i++) lengths.Add(pts[i].DistanceTo(pts[i - 1]));
                }
            tr.Commit();
        }
        var sorted = lengths.Where(l => l > 0).OrderBy(l => l).ToList();
        double median = sorted.Count == 0 ? 0 : sorted[sorted.Count / 2];
        return (PlanUnits.Check(PlanUnits.FromInsunits((int)db.Insunits), lengths), sorted.Count, median);
    }

    /// <summary>Checks the units of the active document once per session.</summary>
    public static void CheckActiveDocument()
    {
        if (Application.DocumentManager.MdiActiveDocument is { } doc) ConfirmUnits(doc);
    }

    /// <summary>
    /// When the segment lengths say the drawing is in other units than it declares, asks which
    /// units hold (the core console reports and keeps them) and sets $INSUNITS accordingly.
    /// </summary>
    public static void ConfirmUnits(Document doc)
    {
        var db = doc.Database;
        if (!Agreed.Add(db)) return;
        var (verdict, _, _) = AnalyzeUnits(db);
        if (verdict == null) return;
        var (text, fix, likely, current) = PlanUnits.Question(verdict);
        if (ElrotiaPlugin.CoreConsole) { doc.Editor.WriteMessage("\n" + text); return; }
        if (Ask.Choice(fix, text, likely, current) != 0) return;
        using (doc.LockDocument()) db.Insunits = (UnitsValue)PlanUnits.ToInsunits(verdict.Likely);
    }

    /// <summary>The scale the plug-in's own symbols are inserted at: drawing units per paper mm (library blocks, drawn at 1:100, take a hundredth of it).</summary>
    private static double SymbolScale(Database db) => DrawingScale.ModelUnitsPerPaperMm(db);

    private static bool AtScale(double s, double k) => Math.Abs(s - k) <= 1e-6 * k || Math.Abs(s - k / 100) <= 1e-6 * k;

    private static IEnumerable<BlockReference> Symbols(Transaction tr, Database db, OpenMode mode)
    {
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in ms)
            if (tr.GetObject(id, mode) is BlockReference br && (PlanReader.ReadPairXData(br) != null || PlanReader.ReadIntXData(br) != null))
                yield return br;
    }

    /// <summary>The plug-in's symbols at the sheet scale, and those at another scale.</summary>
    public static (int Scaled, int Misscaled) CountScaledBlocks(Database db)
    {
        double k = SymbolScale(db);
        int ok = 0, off = 0;
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        foreach (var br in Symbols(tr, db, OpenMode.ForRead))
            if (AtScale(Math.Abs(br.ScaleFactors.X), k)) ok++; else off++;
        tr.Commit();
        return (ok, off);
    }

    /// <summary>Brings every symbol at another scale to the sheet scale about its insertion point; returns the factor applied to the first one (1 when none needed it).</summary>
    public static double RescaleDrawing(Document doc)
    {
        var db = doc.Database;
        double k = SymbolScale(db), factor = 1;
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (var br in Symbols(tr, db, OpenMode.ForWrite).ToList())
            {
                double s = Math.Abs(br.ScaleFactors.X);
                if (s <= 0 || AtScale(s, k)) continue;
                double target = Math.Abs(s - k) < Math.Abs(s - k / 100) ? k : k / 100;
                if (factor == 1) factor = target / s;
                br.TransformBy(Matrix3d.Scaling(target / s, br.Position));
            }
            tr.Commit();
        }
        return factor;
    }
}
