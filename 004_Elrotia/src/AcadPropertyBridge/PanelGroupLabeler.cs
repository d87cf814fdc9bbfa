/*
 * Toggles length labels for a panel's group routes in model space: the first call builds the
 * routes and places one MText per route segment, and a second call finds and erases them. Labels
 * are tagged with extended data holding the panel id and group id, and Collect finds them by panel
 * id alone, so HasLabels, EraseLabels and RefreshLabels all act on whatever labels a panel
 * currently has. Label size follows the drawing scale, and each label sits at the midpoint of its
 * segment's path, pushed sideways to avoid overlap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Transactions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Elrotia.AcadPlugin;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;

namespace AcadPropertyBridge
{
    internal static class PanelGroupLabeler
    {
        public const string RegApp = "OBVOVIO_RLBL";

        private const double TextH = 2.0;

        private const string LabelLayer = "ПЛАН_/_БЭ_ЛИНИИ_НОМЕРА";

        public static void LabelPanelGroups(Document doc)
        {
            Editor editor = doc.Editor;
            PlanSnapshot core = PlanSnapshot.Capture(editor);
            if (core == null)
                return;

            // Prefers the panel picked for routing and falls back to the one selected in the
            // snapshot.
            Panel panel = PlanInsertCommands.FindRoutePanel() ?? core.SelectedPanel;
            if (panel == null)
            {
                editor.WriteMessage("\r  Выберите щит в системном браузере для вывода текстов.");
                return;
            }

            Database database = doc.Database;

            // Existing labels mean the user is toggling them off, so routes are not rebuilt in
            // that case.
            if (HasLabels(database, panel.Id))
            {
                int n = EraseLabels(database, panel.Id);
                editor.WriteMessage($"\r  «{panel.Name}»: удалено текстовых надписей: {n}. "
                                    + "Чтобы вывести их заново, снова поймайте щит и выводите.");
                return;
            }

            List<(PanelGroup, GroupRouteResult)> results =
                PlanRouteBuilder.BuildPanelRoutes(database, panel, core.Routes, null, null);

            int count = CreateLabels(database, panel, results);

            editor.WriteMessage(count > 0
                ? $"\r  «{panel.Name}»: выведено текстовых надписей: {count}, слой «{LabelLayer}»."
                : $"\r  «{panel.Name}»: групп с длиной не было — надписей не выведено.");
        }

        public static bool HasLabels(Database db, int panelId)
            => Collect(db, panelId).Count > 0;

        private static List<ObjectId> Collect(Database db, int panelId)
        {
            List<ObjectId> result = new List<ObjectId>();
            using (OpenCloseTransaction openCloseTransaction = db.TransactionManager.StartOpenCloseTransaction())
            {
                using (TransactionScopes.CreateCommitScope(openCloseTransaction))
                {
                    ObjectId blockModelSpaceId = SymbolUtilityServices.GetBlockModelSpaceId(db);
                    foreach (ObjectId objectId in (BlockTableRecord)openCloseTransaction.GetObject(
                                 blockModelSpaceId, OpenMode.ForRead))
                    {
                        // Only MText is checked, and the tag is matched by position: entry 0 is
                        // the application name and entry 1 is the panel id written by
                        // CreateLabels.
                        if (objectId.ObjectClass.DxfName != "MTEXT")
                            continue;
                        using (ResultBuffer resultBuffer = openCloseTransaction.GetObject(objectId, OpenMode.ForRead)
                                   .GetXDataForApplication(RegApp))
                        {
                            TypedValue[] array = resultBuffer?.AsArray();
                            if (array != null && array.Length > 1
                                              && array[1].TypeCode == 1071
                                              && Convert.ToInt32(array[1].Value) == panelId)
                            {
                                result.Add(objectId);
                            }
                        }
                    }

                    openCloseTransaction.Commit();
                    return result;
                }
            }
        }

        public static int EraseLabels(Database db, int panelId)
        {
            List<ObjectId> list = Collect(db, panelId);
            if (list.Count == 0)
                return 0;
            using (Transaction transaction = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in list)
                    transaction.GetObject(id, OpenMode.ForWrite, false, true).Erase();

                transaction.Commit();
                return list.Count;
            }
        }

        /// <summary>
        /// Redraws labels after routes change, but only when the panel is currently showing them,
        /// so a hidden state stays hidden.
        /// </summary>
        public static void RefreshLabels(Database db, Panel panel,
            IReadOnlyList<(PanelGroup, GroupRouteResult)> res)
        {
            if (!HasLabels(db, panel.Id))
                return;
            EraseLabels(db, panel.Id);
            CreateLabels(db, panel, res);
        }

        public static int CreateLabels(Database db, Panel panel,
            IReadOnlyList<(PanelGroup, GroupRouteResult)> res)
        {
            // Text height is 2 paper millimetres in model units; if ModelUnitsPerPaperMm returns
            // 50, the height is 100.
            double scale = DrawingScale.ModelUnitsPerPaperMm(db);
            double height = 2.0 * scale;
            // Lengths are formatted with Russian culture, so the single decimal uses a comma:
            // 12.46 prints as 12,5.
            CultureInfo invariant = CultureInfo.GetCultureInfo("ru-RU");
            // Midpoints of labels already placed in this call, used to stack nearby labels instead
            // of overlapping them.
            List<Point3d> mids = new List<Point3d>();
            int num = 0;
            using (Transaction transaction = db.TransactionManager.StartTransaction())
            {
                DrawingStandard.EnsureLayer(transaction, db, "ПЛАН_/_БЭ_ЛИНИИ_НОМЕРА");
                DrawingScale.EnsureRegApp(transaction, db, "OBVOVIO_RLBL");
                ObjectId textStyle = DrawingStandard.EnsureTextStyle(transaction, db);
                BlockTableRecord btr = (BlockTableRecord)transaction.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                foreach ((PanelGroup, GroupRouteResult) item in res)
                {
                    var (group, completeGroupRouteResult) = item;
                    // Groups with no route length get no labels and are not counted.
                    if (!completeGroupRouteResult.HasLength)
                    {
                        continue;
                    }

                    foreach (LineSegment segment in completeGroupRouteResult.Tree)
                    {
                        // Segments without a path of at least two points are skipped.
                        if (!completeGroupRouteResult.SegmentPaths.TryGetValue(segment.Id,
                                out IReadOnlyList<P2> value) || value.Count < 2)
                            continue;
                        
                        List<Point3d> pts = value.Select(p2 => PlanRouteBuilder.ToDrawingPoint(db, p2)).ToList();
                        var (position, value2) = RouteText(pts);
                        if ((value2).Length < 1e-9)
                            continue;

                        // Flips the direction so text never reads right to left or downward:
                        // (-1,0) becomes (1,0) with rotation 0, and a straight-down (0,-1) becomes
                        // (0,1).
                        if (value2.X < -1e-9 || (Math.Abs(value2.X) < 1e-9 && value2.Y < 0.0))
                            value2 = -value2;

                        // The left-hand perpendicular of the flipped direction is the side the
                        // label is pushed to.
                        Vector3d normal = new Vector3d(0.0 - value2.Y, value2.X, 0.0);
                        Point3d pt = position;
                        // Each earlier label within three text heights pushes this one out by
                        // another 1.4 heights; with h=100 and two close neighbours the offset is
                        // 60 + 2×140 = 340.
                        int num2 = mids.Count(m => m.DistanceTo(pt) < height * 3.0);
                        mids.Add(position);

                        Point3d location = position + normal * (height * 0.6 + num2 * height * 1.4);
                        MText mText = new MText
                        {
                            Contents = $"ГР.N{group.GroupNumber}: {segment.LengthM.ToString("F1", invariant)} м ",
                            TextHeight = height,
                            TextStyleId = textStyle,
                            Location = location,
                            Attachment = AttachmentPoint.BottomCenter,
                            Rotation = Math.Atan2(value2.Y, value2.X),
                            Layer = "ПЛАН_/_БЭ_ЛИНИИ_НОМЕРА"
                        };
                        // Collect reads this layout back: application name, then panel id, then
                        // group id.
                        mText.XData = new ResultBuffer(
                            new TypedValue(1001, "OBVOVIO_RLBL"),
                            new TypedValue(1071, panel.Id),
                            new TypedValue(1071, group.Id));
                        btr.AppendEntity(mText);
                        transaction.AddNewlyCreatedDBObject(mText, add: true);
                        num++;
                    }
                }

                transaction.Commit();
                return num;
            }
        }

        /// <summary>
        /// Finds the point halfway along the path's length and the unit direction of the segment it
        /// lies on. For (0,0),(4,0),(4,6) the total is 10 and half is 5; the first segment ends at
        /// 4, so the point is 1 unit up the second segment, (4,1), with direction (0,1).
        /// </summary>
        private static (Point3d, Vector3d) RouteText(IReadOnlyList<Point3d> pts)
        {
            double num = 0.0;
            for (int i = 1; i < pts.Count; i++)
                num += pts[i - 1].DistanceTo(pts[i]);

            double num2 = num / 2.0;
            double num3 = 0.0;
            for (int j = 1; j < pts.Count; j++)
            {
                double num4 = pts[j - 1].DistanceTo(pts[j]);
                // Zero-length steps are skipped so GetNormal is never called on a null vector.
                if (num4 < 1e-9)
                    continue;
                
                if (num3 + num4 < num2)
                {
                    num3 += num4;
                    continue;
                }

                Vector3d normal = (pts[j] - pts[j - 1]).GetNormal();
                return (pts[j - 1] + normal * (num2 - num3), normal);
            }

            // Reached when every step has zero length, so the label is placed horizontally at the
            // first point.
            return (pts[0], new Vector3d(1.0, 0.0, 0.0));
        }
    }
}
