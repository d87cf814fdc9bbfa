/*
 * Prints a leader-layout report for each model-space block reference that has a leader link and a
 * leader end point and whose linked object is a live block reference. A reference passes when all
 * of the following hold. Its end point lies near the target's shelf. The calibrated draft length
 * lies between the current width and that width plus six cells. The longest horizontal exploded
 * line matches the draft length within half a cell. The far end of the longest other line lies no
 * more than half a cell from the end point. The label is not far from its target. A final line
 * gives the checked and failed counts.
 */
using System;
using AcadPropertyBridge;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elrotia.AcadPlugin;

/// <summary>Parity diagnostics helpers for in-AutoCAD visual comparison audits.</summary>
public partial class DiagnosticsCommands
{
    [CommandMethod("EL_DIAG_P264", CommandFlags.NoUndoMarker)]
    public void DiagP264()
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Database db = doc.Database;
        Editor ed = doc.Editor;
        using Transaction tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        string effectiveModelSpaceUnits = bt.Has(BlockTableRecord.ModelSpace)
            ? ((BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead)).Units.ToString()
            : UnitsValue.Undefined.ToString();
        // Model-space units fall back to Undefined when the block table has no model-space record.
        ed.WriteMessage($"Drawing units: Insunits={db.Insunits}, modelspace.Units={effectiveModelSpaceUnits}, DRAWINGS_PER_M={DrawingScale.PaperScale(db):0.###}");
        int checkedCount = 0;
        int failedCount = 0;
        foreach (ObjectId id in ms)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference device)
            {
                continue;
            }
            // References lacking a link or an end point, or whose linked object is not a live
            // block reference, are skipped and not counted.
            if (!(LeaderLayout.ReadXDataLink(device) is var identity) || !identity.HasValue || !(LeaderLayout.GetLeaderEndPoint(device) is var position) || !position.HasValue
                || !db.TryGetObjectId(new Handle(identity.Value.Item1), out ObjectId draftId) || draftId.IsErased
                || tr.GetObject(draftId, OpenMode.ForRead) is not BlockReference draft)
            {
                continue;
            }
            double scale = Math.Abs(device.ScaleFactors.X);
            // One cell is 100 units at the reference's scale, e.g. scale 2 gives a 200-unit cell;
            // every distance printed in C is divided by it.
            double cellPitch = scale * 100.0;
            var (draftLength, width) = LeaderLayout.GetLabelSizes(tr, device);
            double centerline = BlockGeometry.OutlinePointToward(draft, position.Value) is Point3d center ? center.DistanceTo(position.Value) / cellPitch : double.NaN;

            double visibleWidth = 0.0;
            double bestLength = 0.0;
            Point3d? centerLinePoint = null;
            using (var pieces = new DBObjectCollection())
            {
                // A failed explode is reported and leaves no pieces, so the visible width stays 0
                // and the run becomes NaN.
                try { device.Explode(pieces); }
                catch (System.Exception ex)
                {
                    ed.WriteMessage($"\n  explode failed h={device.Handle}: {ex.Message}");
                }
                foreach (DBObject objectValue in pieces)
                {
                    using DisposableWrapper owned = objectValue;
                    if (owned is Line pieceLine && pieceLine.Visible)
                    {
                        Vector3d vector = pieceLine.EndPoint - pieceLine.StartPoint;
                        // A line counts as horizontal when its y change is within 1e-9 of its
                        // length (or of 1, whichever is larger); the longest such line sets the
                        // visible width.
                        if (Math.Abs(vector.Y) <= 1e-9 * Math.Max(1.0, vector.Length))
                        {
                            visibleWidth = Math.Max(visibleWidth, vector.Length);
                        }
                        else if (vector.Length > bestLength)
                        {
                            // Among the other lines the longest wins, and its end farther from the
                            // shelf point becomes the contact point.
                            bestLength = vector.Length;
                            Point3d blockCenter = LeaderLayout.GetShelfPoint(device);
                            centerLinePoint = pieceLine.StartPoint.DistanceTo(blockCenter) > pieceLine.EndPoint.DistanceTo(blockCenter)
                                ? pieceLine.StartPoint
                                : pieceLine.EndPoint;
                        }
                    }
                }
            }

            // NaN when no non-horizontal line was found; NaN is not greater than 0.5, so that case
            // passes the run check.
            double continuousRun = centerLinePoint is Point3d contactPoint ? contactPoint.DistanceTo(position.Value) / cellPitch : double.NaN;
            ed.WriteMessage($"\n  explode-lines: longestYLine(cells)={visibleWidth / cellPitch:0.###}C, centerLineRun={continuousRun:0.###}C");

            // With scale 1, width 300 and draft length 400, the length checks pass because 300 ≤
            // 400 ≤ 300 + 600.
            bool pass = LeaderLayout.IsNearShelf(draft, position.Value, scale)
                && draftLength * scale <= width + 6.0 * cellPitch
                && draftLength * scale >= width
                && Math.Abs(visibleWidth - draftLength * scale) <= 0.5 * cellPitch
                && !(continuousRun > 0.5)
                && !LeaderLayout.IsFarFromLabel(device, draft, scale);
            if (LeaderLayout.IsFarFromLabel(device, draft, scale))
            {
                ed.WriteMessage($"    draft-id mismatch (devCircle label vs outer) - skipping");
            }
            if (!pass)
            {
                failedCount++;
            }
            checkedCount++;
            ed.WriteMessage($"\nDev {(pass ? "PASS" : "FAIL")} h={device.Handle} dev_sx={scale:0.###} draft_sx={Math.Abs(draft.ScaleFactors.X):0.###} rot={draft.Rotation*180/Math.PI:0.0}, cal_exact={draftLength*scale/cellPitch:0.###}C cur_width={width/cellPitch:0.###}C, centerline={centerline:0.###}, dist={position.Value.DistanceTo(draft.Position)/cellPitch:0.###}, draft_origin=({draft.Position.X:0.###},{draft.Position.Y:0.###})");
        }
        tr.Commit();
        ed.WriteMessage($"\nResult checked={checkedCount} failed={failedCount}\n");
    }
}
