/*
 * Provides three commands about drawing units. EL_PLAN_RESCALE hands the active drawing to
 * UnitAgreement.RescaleDrawing and reports the factor only in the core console. EL_DIAG_XREF
 * attaches the DWG named by ELROTIA_ATTACH_PATH as external reference ZXDIAG and inserts it at the
 * origin, scaled from the block's units to the drawing's INSUNITS. EL_DIAG_UNITS prints the unit
 * analysis and scaled-block counts from UnitAgreement.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadPropertyBridge;
using Elrotia.AcadPlugin;
using Elrotia.Domain.Plan;

namespace Elrotia.AcadPlugin;

/// <summary>Пересчёт единиц чертежа существующего плана (EL_PLAN_RESCALE).</summary>
public class PlanUnitsCommands
{
    [CommandMethod("EL_PLAN_RESCALE")]
    public void Rescale()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // Without an active document the command does nothing and prints nothing.
        if (doc is null) return;
        var scaled = UnitAgreement.RescaleDrawing(doc);
        // The factor is printed only when ElrotiaPlugin.CoreConsole is true; in the normal editor
        // the rescale runs silently.
        if (ElrotiaPlugin.CoreConsole)
            doc.Editor.WriteMessage($"\nСхема Электрик: масштаб пересчитан x{scaled}.");
    }

    /// <summary>Диагностика: подключить библиотеку внешней ссылкой и вставить её (EL_DIAG_XREF).</summary>
    [CommandMethod("EL_DIAG_XREF")]
    public void DiagXref()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        var path = System.Environment.GetEnvironmentVariable("ELROTIA_ATTACH_PATH")
                   ?? "";
        // AttachXref returns the id of the block table record that represents the attached file;
        // the insert below references that record.
        var id = db.AttachXref(path, "ZXDIAG");
        using var tr = db.TransactionManager.StartTransaction();
        var br = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
        // The factor converts the block's units into the drawing's insertion units; for example, a
        // block in metres inserted into a millimetre drawing gives 1000.
        var bf = Autodesk.AutoCAD.DatabaseServices.UnitsConverter.GetConversionFactor(br.Units, db.Insunits);
        var ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(
            Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(db),
            Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
        // A uniform Scale3d applies the same factor on all three axes, with the insertion point at
        // the origin.
        var bref = new Autodesk.AutoCAD.DatabaseServices.BlockReference(Point3d.Origin, id)
                   {
                       ScaleFactors = new Scale3d(bf)
                   };
        ms.AppendEntity(bref);
        // The new reference must be registered with the transaction after AppendEntity; if Commit
        // is not reached, disposing the transaction discards the insert.
        tr.AddNewlyCreatedDBObject(bref, true);
        // The message is written before Commit and includes IsResolved, which shows whether the
        // attached file could be loaded.
        doc.Editor.WriteMessage(
            $"\nИнсерт блока: {path}; units блока={br.Units}; множитель={bf}; resolved={br.IsResolved}.");
        tr.Commit();
    }

    /// <summary>Диагностика: какие единицы видит файл и какие единицы вероятны.</summary>
    [CommandMethod("EL_DIAG_UNITS", CommandFlags.Session)]
    public void Diag()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        // n is printed as extmax and gap with one decimal; the verdict may be null when no likely
        // unit is found.
        var (verdict, n, gap) = UnitAgreement.AnalyzeUnits(db);
        var (t, l) = UnitAgreement.CountScaledBlocks(db);
        var head = $"\nobserved={db.Insunits} extmax={n} gap={gap:0.0}";
        // A null verdict prints "verdict=?" instead of a unit name.
        var likely = verdict is null ? " verdict=?" : " verdict=" + PlanUnits.Plural(verdict.Likely);
        doc.Editor.WriteMessage(head + likely + $" | native probe: text={t} line={l}.");
    }
}
