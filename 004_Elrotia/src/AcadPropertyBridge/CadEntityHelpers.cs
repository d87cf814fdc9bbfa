/*
 * Reads, writes and tests one real-number extended-data value stored under a single registered
 * application name, and splits an open, straight-segment polyline at a chosen segment. Writing
 * registers the application first, so callers only need an open transaction. TrimPolyline works
 * inside the caller's transaction: it appends new polylines to the source's owner space and
 * shortens the source in place, so the source must be open in that transaction and its owner
 * writable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Elrotia.AcadPlugin;

namespace AcadPropertyBridge
{
    internal static class CadEntityHelpers
    {
        public const string RegApp = "OBVOVIO_RELEV";

        /// <summary>
        /// Returns the first real entry under this application, or null when the object has no such
        /// data or the data holds no real.
        /// </summary>
        public static double? ReadDoubleXData(DBObject obj)
        {
            using (var rb = obj.GetXDataForApplication(RegApp))
            {
                if (rb == null)
                    return null;
                foreach (var tv in rb.AsArray())
                {
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataReal)
                        return Convert.ToDouble(tv.Value);
                }

                return null;
            }
        }

        public static void WriteDoubleXData(Transaction tr, Database db, DBObject obj, double? value)
        {
            DrawingScale.EnsureRegApp(tr, db, RegApp);
            // A buffer holding only the application name and no data entries clears the stored
            // value in AutoCAD, which is how null is written.
            obj.XData = value == null
                ? new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, RegApp))
                : new ResultBuffer(
                    new TypedValue((int)DxfCode.ExtendedDataRegAppName, RegApp),
                    new TypedValue((int)DxfCode.ExtendedDataReal, value.Value));
        }

        public static bool HasXData(DBObject obj)
        {
            using (var rb = obj.GetXDataForApplication(RegApp))
                return rb != null;
        }

        /// <summary>
        /// Turns segment firstVertexIndex into its own two-vertex entity and returns it, or returns
        /// null when that cannot be done (closed, curved, neither polyline nor line, index outside
        /// 0..n-2). For n=5 and index 2, a new polyline gets vertices 2-3 and is returned, another
        /// new one gets 3-4, and the source keeps 0-2.
        /// </summary>
        public static Curve TrimPolyline(Transaction tr, Database db, Curve src, int firstVertexIndex)
        {
            if (src is Line)
                return firstVertexIndex != 0 ? null : src;
            Polyline src2 = src as Polyline;
            if (src2 == null || src2.Closed)
                return null;
            int n = src2.NumberOfVertices;
            if (firstVertexIndex < 0 || firstVertexIndex >= n - 1)
                return null;
            for (int j = 0; j < n - 1; j++)
            {
                if (Math.Abs(src2.GetBulgeAt(j)) > 1e-9)
                    return null;
            }

            // A single segment is already the result, so nothing is split.
            if (n == 2)
                return src2;
            List<Point2d> list = Enumerable.Range(0, n).Select(src2.GetPoint2dAt).ToList();
            double width = src2.GetStartWidthAt(0);
            BlockTableRecord space = (BlockTableRecord)tr.GetObject(src2.OwnerId, OpenMode.ForWrite);
            Polyline firstPart;
            if (firstVertexIndex == 0)
            {
                // For index 0 the tail 1..n-1 goes to a new entity, and the source itself is cut
                // to its first segment and returned.
                CreateCopy(1, n - 1);
                {
                    src2.UpgradeOpen();
                    while (src2.NumberOfVertices > 2)
                        src2.RemoveVertexAt(src2.NumberOfVertices - 1);
                    return src2;
                }
            }

            firstPart = CreateCopy(firstVertexIndex, firstVertexIndex + 1);
            if (firstVertexIndex + 1 < n - 1)
                CreateCopy(firstVertexIndex + 1, n - 1);
            src2.UpgradeOpen();
            while (src2.NumberOfVertices > firstVertexIndex + 1)
                src2.RemoveVertexAt(src2.NumberOfVertices - 1);
            return firstPart;

            Polyline CreateCopy(int a, int b)
            {
                Polyline polyline = new Polyline();
                polyline.SetDatabaseDefaults(db);
                for (int i = a; i <= b; i++)
                    polyline.AddVertexAt(i - a, list[i], 0.0, width, width);
                polyline.Layer = src2.Layer;
                polyline.Color = src2.Color;
                polyline.Linetype = src2.Linetype;
                polyline.LineWeight = src2.LineWeight;
                polyline.LinetypeScale = src2.LinetypeScale;
                polyline.Elevation = src2.Elevation;
                space.AppendEntity(polyline);
                tr.AddNewlyCreatedDBObject(polyline, add: true);
                // All extended data of the source is copied, so the pieces keep any value written
                // by WriteDoubleXData.
                using (ResultBuffer resultBuffer = src2.XData)
                {
                    if (resultBuffer != null)
                        polyline.XData = resultBuffer;
                }

                return polyline;
            }
        }
    }
}
