/*
 * Builds and inserts a sheet frame block whose outline, side strip, title-block grid, captions and
 * attribute definitions are drawn in millimetres times K, then placed into a space at scale
 * unitsPerMm / K. PlaceSheet chooses this block (via InsertSmall) or the SheetFrameBlock variant,
 * then writes the document attribute through SetAttribute in its own transaction and hands the
 * reference to SheetFrameBlock.BuildPlaceResult. EnsureBlock creates or rebuilds one block per
 * format and stamps the record's Comments with a marker; both EnsureBlock and Upgrade skip blocks
 * already carrying it. Upgrade rebuilds frame blocks whose names parse back to a known format but
 * lack the marker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Obvovio.Acad.Drawing;
using Obvovio.Core.Sheets;
using StringTable = Resources.StringTable;

namespace Obvovio.Acad.Sheets;

/// <summary>
/// Рамка листа: блок с геометрией рамки, основной надписью и атрибутами;
/// вставляется в пространство модели в масштабе единиц чертежа.
/// </summary>
public static class SheetFrameNext {
  public const string NamePrefix = "OBVOVIO_Рамка_6_";
  public const double StampHeight = 15.0;
  /// <summary>
  /// Block geometry is stored at K units per millimetre and the insertion scale divides it back
  /// out: with unitsPerMm = 1 the scale is 0.01, so the stamp, drawn 18500 units wide, spans 185
  /// drawing units.
  /// </summary>
  private const double K = 100.0;
  private const string Version = "OBVOVIO frame6 v3";

  /// <summary>
  /// Width and height are formatted with the invariant culture so the name does not vary with
  /// machine settings; Upgrade parses the same name back.
  /// </summary>
  public static string BlockName(SheetFormat f) => StringTable.CachedString648() +
    f.Width.ToString(StringTable.StringAt335(), CultureInfo.InvariantCulture) + StringTable.CachedString649() +
    f.Height.ToString(StringTable.StringAt335(), CultureInfo.InvariantCulture);

  /// <summary>Ставит рамку формата в пространство модели: малую (свой блок) или блок рамки из шаблона.</summary>
  public static PlaceResult PlaceSheet(Database db, Point3d sheetMin, SheetFormat format,
      string title, string document, bool small, double unitsPerMm = 0.0) {
    // A non-positive unitsPerMm, including the 0.0 default, means the value is read from the
    // drawing through SheetHost.
    double resolved = unitsPerMm > 0.0 ? unitsPerMm : SheetHost.GetUnitsPerMm(db);
    bool declared;
    ObjectId id;
    if (small) {
      id = InsertSmall(db, SymbolUtilityServices.GetBlockModelSpaceId(db), sheetMin, format, title, resolved);
      // The own block always counts as declaring its format; the template path reports this as the
      // second item of its tuple.
      declared = true;
    } else {
      if (!SheetFrameBlock.Ensure(db))
        return PlaceResult.Fail(StringTable.CachedString620());
      var ins = SheetFrameBlock.Insert(db, SymbolUtilityServices.GetBlockModelSpaceId(db),
        sheetMin, format, title.Trim(), resolved, 0.0);
      id = ins.Item1;
      declared = ins.Item2;
    }
    // A null id from either path becomes a failure before any attribute is touched.
    if (id.IsNull) return PlaceResult.Fail(StringTable.CachedString650());
    // The document attribute is written only when non-blank, after the insert transaction has
    // committed, because SetAttribute opens its own transaction.
    if ((document ?? StringTable.StringAt23()).Trim().Length > 0)
      SetAttribute(db, id, StringTable.CachedString651(), document.Trim());
    return SheetFrameBlock.BuildPlaceResult(db, id, format, declared, title);
  }

  // ─────────────────────────── своя рамка ───────────────────────────

  public static ObjectId InsertSmall(Database db, ObjectId spaceId, Point3d sheetMin, SheetFormat format,
      string title, double unitsPerMm) {
    // Block, layer and reference share one transaction, so without Commit disposal rolls them all
    // back together.
    using var tr = db.TransactionManager.StartTransaction();
    var btr = EnsureBlock(db, tr, format);
    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
    // The frame layer is created on first use so the reference can be placed on it.
    if (!lt.Has(StringTable.CachedString615())) {
      lt.UpgradeOpen();
      var r = new LayerTableRecord();
      r.Name = StringTable.CachedString615(); lt.Add(r); tr.AddNewlyCreatedDBObject(r, true);
    }
    var model = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForWrite);
    var br = new BlockReference(sheetMin, btr) { ScaleFactors = new Scale3d(unitsPerMm / K) };
    br.Layer = StringTable.CachedString615();
    // The reference is appended to the space before its attributes, because attributes can only be
    // appended to a reference that is already in the database.
    AcadPropertyBridge.ByLayerStyle.ResetToByLayer(br); model.AppendEntity(br); tr.AddNewlyCreatedDBObject(br, true);
    var style = SheetHost.GetAttributeStyle(tr, db);
    // Keys match attribute tags case-insensitively; tags missing here keep the definition's
    // default text.
    var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
      [StringTable.CachedString530()] = (title ?? StringTable.StringAt23()).Trim(),
      [StringTable.CachedString532()] = StringTable.StringAt23(),
      [StringTable.CachedString652()] = StringTable.CachedString653() + ShortFormatName(format)
    };
    foreach (ObjectId aid in (BlockTableRecord)tr.GetObject(btr, OpenMode.ForRead)) {
      var ad = tr.GetObject(aid, OpenMode.ForRead) as AttributeDefinition;
      // Constant definitions get no per-insert reference; they show the block's own text.
      if (ad == null || ad.Constant) continue;
      using var ar = new AttributeReference();
      // SetAttributeFromBlock applies the reference's transform, so each attribute lands at the
      // scaled and moved position of its definition.
      ar.SetAttributeFromBlock(ad, br.BlockTransform);
      if (values.TryGetValue(ad.Tag, out var val)) ar.TextString = val;
      if (!style.IsNull) ar.TextStyleId = style;
      AcadPropertyBridge.ByLayerStyle.ResetToByLayer(ar);
      br.AttributeCollection.AppendAttribute(ar);
      tr.AddNewlyCreatedDBObject(ar, true);
    }
    var idOut = br.ObjectId;
    tr.Commit();
    return idOut;
  }

  internal static string ShortFormatName(SheetFormat f) {
    // Cuts the name at the first '(' and trims, e.g. "A3 (297x420)" gives "A3"; a name without '('
    // or starting with it is kept whole.
    int p = f.Name.IndexOf('(');
    return (p > 0 ? f.Name.Substring(0, p) : f.Name).Trim();
  }

  // ─────────────────────────── апгрейд блоков рамки ───────────────────────────

  public static int Upgrade(Database db) {
    // Returns how many formats were passed to EnsureBlock; on an exception the error is reported,
    // the uncommitted transaction rolls back on disposal, and the count reached so far is
    // returned.
    int n = 0;
    try {
      using var tr = db.TransactionManager.StartTransaction();
      var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
      var list = new List<SheetFormat>();
      foreach (ObjectId id in bt) {
        var rec = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
        if (!rec.Name.StartsWith(StringTable.CachedString648(), StringComparison.Ordinal) ||
            rec.Comments == StringTable.CachedString654()) continue;
        // The part after the prefix is split on 'x'; only two parts that parse as invariant
        // numbers and match a size in SheetFormats.BySize are rebuilt.
        var dims = rec.Name.Substring(StringTable.CachedString648().Length).Split('x');
        if (dims.Length == 2 &&
            double.TryParse(dims[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double onmW) &&
            double.TryParse(dims[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double onmH) &&
            SheetFormats.BySize(onmW, onmH, 1.0) is SheetFormat fmt)
          list.Add(fmt);
      }
      // Rebuilding runs after the scan, so the block table is not changed while it is being
      // enumerated.
      foreach (var format in list) { EnsureBlock(db, tr, format); n++; }
      tr.Commit();
    } catch (Exception ex) { SheetHost.ReportError(StringTable.CachedString655(), ex); }
    return n;
  }

  // ─────────────────────────── блок: геометрия + атрибуты ───────────────────────────

  internal static ObjectId EnsureBlock(Database db, Transaction tr, SheetFormat format) {
    string name = BlockName(format);
    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
    ObjectId btrId;
    BlockTableRecord btr;
    // An existing record is emptied in place, keeping its ObjectId, so references already pointing
    // at it show the new geometry.
    if (bt.Has(name)) {
      btrId = bt[name];
      btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
      // A record that already carries the marker is returned untouched, so repeated calls don't
      // redraw it.
      if (btr.Comments == StringTable.CachedString654()) return btrId;
      btr.UpgradeOpen();
      foreach (ObjectId eid in btr) tr.GetObject(eid, OpenMode.ForWrite).Erase();
    } else {
      bt.UpgradeOpen();
      btr = new BlockTableRecord();
      btr.Name = name;
      btr.Origin = Point3d.Origin;
      btrId = bt.Add(btr);
      tr.AddNewlyCreatedDBObject(btr, true);
    }
    btr.Comments = StringTable.CachedString654();
    SheetHost.GetTextStyle(tr, db);
    ObjectId style = DrawingStyle.EnsureTextStyle(tr, db, Array.Empty<string>());

    // Coordinates below are millimetres from the sheet's lower-left corner; the local helpers
    // multiply them by K.
    double W = format.Width, H = format.Height;
    const double left = 20.0;
    const double margin = 5.0;
    // Thin outer trim edge, then the thick inner frame with a 20 mm left margin and 5 mm on the
    // other sides.
    AddRect(0, 0, W, H, LineWeight.LineWeight018);
    AddRect(left, margin, W - margin, H - margin, LineWeight.LineWeight050);
    // Side strip between x = 8 and x = 13, divided at y = 30, 65 and 90; the three rotated texts
    // sit at the middles of the cells 5 to 30, 30 to 65 and 65 to 90.
    AddLine(8, margin, 8, 90, LineWeight.LineWeight050);
    AddLine(13, margin, 13, 90, LineWeight.LineWeight050);
    AddLine(8, 90, left, 90, LineWeight.LineWeight050);
    AddLine(8, 65, left, 65, LineWeight.LineWeight050);
    AddLine(8, 30, left, 30, LineWeight.LineWeight050);
    AddText(StringTable.CachedString656(), 10.5, 17.5, 2.5, Math.PI / 2.0, 1.0);
    AddText(StringTable.CachedString657(), 10.5, 47.5, 2.5, Math.PI / 2.0, 1.0);
    AddText(StringTable.CachedString658(), 10.5, 77.5, 2.5, Math.PI / 2.0, 1.0);

    // The stamp is 185 mm wide, the sum of Cols, and ends at the inner frame's right edge; with W
    // = 210 it starts at x = 20, flush with the left margin.
    double spStart = W - margin - 185;
    double gx2 = W - margin;
    double gy0 = margin;
    double gy2 = margin + StampHeight;
    AddLine(spStart, gy2, gx2, gy2, LineWeight.LineWeight050);
    AddLine(spStart, gy0, spStart, gy2, LineWeight.LineWeight050);
    double cx = spStart;
    // Separators fall at running sums of Cols; the first boundary is the stamp's left edge,
    // already drawn, hence i > 0.
    for (int i = 0; i < Cols.Length; i++) {
      if (i > 0) AddLine(cx, gy0, cx, gy2, LineWeight.LineWeight050);
      cx += Cols[i];
    }
    double cellsL = spStart + 65.0;
    AddLine(spStart, gy0 + 5, cellsL, gy0 + 5, LineWeight.LineWeight050);
    AddLine(spStart, gy0 + 10, cellsL, gy0 + 10, LineWeight.LineWeight018);

    double nameSplit = gx2 - StampHeight;
    AddLine(nameSplit, gy2 - 5.0, gx2, gy2 - 5.0, LineWeight.LineWeight050);
    cx = spStart;
    // Captions fill the bottom row of the first six columns, centred in each column.
    for (int i = 0; i < Captions.Length; i++) {
      AddText(Captions[i], cx + Cols[i] / 2.0, gy0 + 2.5, 2.0, 0, 0.8);
      cx += Cols[i];
    }
    AddText(StringTable.CachedString659(), nameSplit + 7.5, gy2 - 2.5, 2.5, 0, 1.0);
    // cellsL + 52.5 is the middle of the 105 mm column.
    AddAttribute(StringTable.CachedString651(), StringTable.StringAt23(), cellsL + 52.5, gy0 + 7.5, 3.5, false, TextHorizontalMode.TextMid);
    AddAttribute(StringTable.CachedString532(), StringTable.StringAt23(), nameSplit + 7.5, gy0 + 5, 3.5, false, TextHorizontalMode.TextMid);
    // Hidden attribute placed 3 mm above the stamp's top edge.
    AddAttribute(StringTable.CachedString530(), StringTable.StringAt23(), cellsL + 52.5, gy2 + 3.0, 2.5, true, TextHorizontalMode.TextMid);
    // Left-justified at y = 2.5, inside the 5 mm gap below the inner frame.
    AddAttribute(StringTable.CachedString652(), StringTable.StringAt23(), gx2 - 25, 2.5, 2.5, false, TextHorizontalMode.TextLeft);
    var cap = new[] {
      StringTable.CachedString660(), StringTable.CachedString661(), StringTable.CachedString662(),
      StringTable.CachedString663(), StringTable.StringAt23(), StringTable.CachedString664()
    };
    // Two rows of attributes over the first six columns, at 7.5 and 12.5 mm; the second row's tags
    // get a suffix so they stay distinct, and a column whose cap entry has zero length gets none.
    for (int r = 0; r < 2; r++) {
      cx = spStart;
      for (int i = 0; i < cap.Length; i++) {
        if (cap[i].Length > 0) AddAttribute(cap[i] + (r == 1 ? StringTable.CachedString665() : StringTable.StringAt23()),
          StringTable.StringAt23(), cx + Cols[i] / 2.0, gy0 + 7.5 + r * 5, 2.5, false, TextHorizontalMode.TextMid);
        cx += Cols[i];
      }
    }
    return btrId;

    // Helpers capture btr, tr and style; colour index 0 is ByBlock, so the frame takes the colour
    // of the reference, which is reset to ByLayer.
    void AddLine(double x1, double y1, double x2, double y2, LineWeight lw) {
      var ln = new Line(new Point3d(x1 * K, y1 * K, 0), new Point3d(x2 * K, y2 * K, 0)) {
        Layer = StringTable.StringAt335(), LineWeight = lw
      };
      ln.ColorIndex = 0;
      btr.AppendEntity(ln); tr.AddNewlyCreatedDBObject(ln, true);
    }

    void AddRect(double x1, double y1, double x2, double y2, LineWeight lw) {
      AddLine(x1, y1, x2, y1, lw); AddLine(x2, y1, x2, y2, lw); AddLine(x2, y2, x1, y2, lw); AddLine(x1, y2, x1, y1, lw);
    }

    void AddText(string text, double x, double y, double h, double rotation = 0,
        double widthFactor = 1.0) {
      var t = new DBText { TextString = text, Height = h * K, Rotation = rotation, WidthFactor = widthFactor,
        Layer = StringTable.StringAt335(), HorizontalMode = TextHorizontalMode.TextMid, VerticalMode = TextVerticalMode.TextVerticalMid };
      if (!style.IsNull) t.TextStyleId = style;
      t.ColorIndex = 0;
      // With middle justification AdjustAlignment recomputes Position from AlignmentPoint, which
      // needs the text already added to the database.
      t.Position = t.AlignmentPoint = new Point3d(x * K, y * K, 0);
      btr.AppendEntity(t); tr.AddNewlyCreatedDBObject(t, true); t.AdjustAlignment(db);
    }

    void AddAttribute(string tag, string value, double x, double y, double h,
        bool invisible = false, TextHorizontalMode justify = TextHorizontalMode.TextMid) {
      var att = new AttributeDefinition {
        Tag = tag, Prompt = tag, TextString = value, Height = h * K,
        Layer = StringTable.StringAt335(), Invisible = invisible
      };
      att.HorizontalMode = justify; att.VerticalMode = TextVerticalMode.TextVerticalMid;
      if (!style.IsNull) att.TextStyleId = style;
      att.ColorIndex = 0;
      // Both points are set because left justification uses Position while the others use
      // AlignmentPoint.
      att.Position = att.AlignmentPoint = new Point3d(x * K, y * K, 0);
      btr.AppendEntity(att); tr.AddNewlyCreatedDBObject(att, true); att.AdjustAlignment(db);
    }
  }

  // ─────────────────────────── меняем атрибут во вставке ───────────────────────────

  private static void SetAttribute(Database db, ObjectId brId, string tag, string value) {
    // Every attribute on the reference whose tag matches case-insensitively gets the value; with
    // no match the reference is left as it was.
    using var tr = db.TransactionManager.StartTransaction();
    var br = (BlockReference)tr.GetObject(brId, OpenMode.ForRead);
    foreach (ObjectId id in br.AttributeCollection) {
      var ar = tr.GetObject(id, OpenMode.ForRead) as AttributeReference;
      if (ar == null || !string.Equals(ar.Tag, tag, StringComparison.OrdinalIgnoreCase)) continue;
      ar.UpgradeOpen(); ar.TextString = value;
    }
    tr.Commit();
  }

  // ─────────────────────────── штамп: ширины колонок (мм) и подписи ───────────────────────────

  private static readonly double[] Cols = { 10, 10, 10, 10, 15, 10, 105, 15 };
  private static readonly string[] Captions = {
    StringTable.CachedString666(), StringTable.CachedString667(), StringTable.CachedString659(),
    StringTable.CachedString668(), StringTable.CachedString669(), StringTable.CachedString670()
  };
}
