/*
 * Places symbol block inserts along tray routes in model space at roughly even paper spacing and
 * keeps them in step with the routes. SyncTrayBlocks splits each route into straight segments,
 * works out the wanted position, rotation and block for every symbol, and compares that set with
 * the existing inserts. If they match, nothing changes. Otherwise it erases the old inserts and
 * creates new ones, defining the block on first use and tagging each insert with XData that holds
 * its route's handle.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcadPropertyBridge;
using Elrotia.AcadPlugin;
using Resources;

namespace App.Transactions;

/// <summary>
/// Условные знаки лотка вдоль трассы: блоки через равные промежутки на бумаге,
/// у лотка с крышкой — знак с горизонтальной чертой.
/// Индикатор — XData OBVOVIO_TRAYSYM.
/// </summary>
internal static class TraySymbols
{
  public const string RegApp = "OBVOVIO_TRAYSYM";
  const string BlockOpen = "OBVOVIO_ЛОТОК_ЗНАК";
  const string BlockCover = "OBVOVIO_ЛОТОК_ЗНАК_КРЫШКА";

  /// <summary>
  /// Target spacing between symbols in paper millimetres; segments shorter than MinMm on paper get
  /// no symbols.
  /// </summary>
  const double StepMm = 30, MinMm = 10;

  public static bool HasTrayXData(DBObject e)
  {
    using var rb = e.GetXDataForApplication(StringTable.Td());
    return rb is not null;
  }

  static ObjectId ResolveBlock(Transaction tr, Database db, bool cover)
  {
    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
    string name = cover ? StringTable.aqC() : StringTable.aqb();
    if (bt.Has(name)) return bt[name];
    // The block is defined on first use: a four-vertex polyline left unclosed, which leaves the
    // top edge open.
    var btr = new BlockTableRecord { Name = name }; bt.UpgradeOpen();
    var id = bt.Add(btr); tr.AddNewlyCreatedDBObject(btr, true);
    var pl = new Polyline();
    pl.AddVertexAt(0, new Point2d(-2.0, 0.8), 0, 0, 0);
    pl.AddVertexAt(1, new Point2d(-2.0, -2.2), 0, 0, 0);
    pl.AddVertexAt(2, new Point2d(2.0, -2.2), 0, 0, 0);
    pl.AddVertexAt(3, new Point2d(2.0, 0.8), 0, 0, 0);
    void Add(Entity e)
    {
      // Colour index 0 is ByBlock, so the insert decides the colour.
      e.SetDatabaseDefaults(db); e.Layer = StringTable.StringAt335(); e.ColorIndex = 0; e.LineWeight = LineWeight.ByBlock;
      btr.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true);
    }
    Add(pl);
    if (cover)   // крышка — горизонтальная черта; открытый — без неё
      Add(new Line(new Point3d(-2.5, 0.8, 0), new Point3d(2.5, 0.8, 0)));
    return id;
  }
  static double Dist(Point3d a, Point3d b) => Math.Sqrt(
      (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

  /// <summary>Ставит/убирает отображение лотка; возвращает кол-во изменённых вставок.</summary>
  public static int SyncTrayBlocks(Transaction tr, Database db,
      IReadOnlyList<(Curve route, TrayPlacement meta)> trays,
      IReadOnlyList<BlockReference> existing)
  {
    // Model units per paper millimetre, used to convert lengths and as the insert scale.
    double paper = DrawingScale.ModelUnitsPerPaperMm(db);
    var want = new List<(long id, bool cover, Point3d pos, double rot)>();
    foreach (var (route, meta) in trays)
    {
      List<Point3d> v;
      // Routes whose points cannot be enumerated are skipped.
      try { v = PlanRouteBuilder.EnumerateCurvePoints(route).ToList(); } catch { continue; }
      for (int i = 1; i < v.Count; i++)
      {
        var a = v[i - 1]; var b = v[i];
        double mm = Dist(a, b) / paper;       // мм на бумаге
        if (mm < MinMm) continue;
        // The angle is taken in a fixed direction between the two points, so swapping a segment's
        // ends gives the same rotation.
        double ang = TrayData.IsOrderedAscending(a, b)
            ? Math.Atan2(b.Y - a.Y, b.X - a.X)
            : Math.Atan2(a.Y - b.Y, a.X - b.X);
        // A 75 mm segment gives 2.5, which Math.Round rounds to even, so 2 symbols at t = 0.25 and
        // 0.75. A 12 mm segment gives 0, raised to 1 symbol at the midpoint.
        int steps = Math.Max(1, (int)Math.Round(mm / StepMm));
        for (int s = 0; s < steps; s++)
        {
          double t = (s + .5) / steps;   // посередине каждого «куска»
          var p = new Point3d(a.X + (b.X - a.X) * t,
              a.Y + (b.Y - a.Y) * t, 0);
          want.Add((route.Handle.Value, meta.Cover, p, ang));
        }
      }
    }
    // совпадает — не трогаем; иначе сносим имеющиеся вставки и расставляем заново
    double tol = 1e-4 * Math.Max(1, paper);
    // Compares layer, scale, position within tol, block name and normalised rotation.
    if (existing.Count == want.Count
        && existing.All(e => e.Layer == StringTable.NN() && Math.Abs(e.ScaleFactors.X - paper) <= 1e-9 * paper)
        && want.All(w => existing.Any(e =>
            Dist(e.Position, w.pos) <= tol
            && e.Name == (w.cover ? StringTable.aqC() : StringTable.aqb())
            && Math.Abs(e.Rotation - Ang(w.rot)) <= 1e-6)))
      return 0;
    int n = 0;
    bool eraseFailed = false;
    foreach (var e in existing)
    {
      try { e.UpgradeOpen(); e.Erase(); n++; } catch { eraseFailed = true; }
    }
    // If any erase fails, no new set is inserted.
    if (eraseFailed || want.Count == 0) return n;
    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices
        .GetBlockModelSpaceId(db), OpenMode.ForWrite);
    DrawingScale.RegisterApp(tr, db, StringTable.Td());
    DrawingStandard.EnsureLayer(tr, db, StringTable.NN());
    foreach (var w in want)
    {
      var br = new BlockReference(w.pos, ResolveBlock(tr, db, w.cover))
      {
        ScaleFactors = new Scale3d(paper),
        Rotation = Ang(w.rot),
        Layer = StringTable.NN(),
      };
      ms.AppendEntity(br); tr.AddNewlyCreatedDBObject(br, true);
      // The route's handle links the insert back to its route.
      br.XData = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, StringTable.Td()),
          new TypedValue((int)DxfCode.ExtendedDataHandle,
              w.id.ToString(StringTable.CachedString523())));
      n++;
    }
    return n;
  }

  /// <summary>
  /// Maps Atan2 output, such as -π/2, into [0, 2π), such as 3π/2, so it can be compared with
  /// BlockReference.Rotation.
  /// </summary>
  static double Ang(double a)
  {
    double r = a % (2 * Math.PI);
    if (r < 0) r += 2 * Math.PI;
    return r;
  }
}
