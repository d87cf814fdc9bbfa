/*
 * Manages electrical plan symbols in an AutoCAD drawing. It stores and reads the sheet scale,
 * builds symbol block definitions and registered applications, and inserts symbol references that
 * carry receiver, panel or box XData markers. It also drags previews with a jig that can snap to
 * walls, renumbers receiver XData after a split and can undo that renumbering, rewrites labels,
 * and selects and zooms to symbols by handle. The sheet scale flows through ModelUnitsPerPaperMm
 * into symbol, leader and zoom sizes. EnsureToolingLayers must run before XData is written or
 * blocks are looked up by name, because the database only accepts XData for registered
 * applications and InsertSymbol indexes the block table directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Transactions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Elrotia.AcadPlugin;
using Elrotia.Domain.Lighting;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;
using Resources;
using SymbolChoice = AcadPropertyBridge.BlockGeometry.SymbolChoice;

namespace AcadPropertyBridge;

/// <summary>
/// Plan-symbol library: sheet scale stored in the drawing, symbol block definitions,
/// placement jigs with wall snapping, labels and the receiver/panel XData markers.
/// </summary>
internal static partial class DrawingScale
{
    public const string AttrTag = "LABEL";
    public const string PanelBlock = "OBVOVIO_Щит";
    public const string BoxBlock = "OBVOVIO_Коробка";
    private const double TextH = 2.5;
    private const string ScaleKey = "OBVOVIO_PLAN_SCALE";
    private const string LuminaireBlockPrefix = "OBVOVIO_СВ_";

    private static readonly Vector3d LabelOffset = new(3.2, 2.4, 0.0);

    /// <summary>
    /// Each listed PlanSymbol gets its own standard block name. Any value not listed, including the
    /// wall luminaire, falls to the default arm.
    /// </summary>
    public static string Key(PlanSymbol symbol) => symbol switch
    {
        PlanSymbol.Luminaire => StringTable.LuminaireBlock(),
        PlanSymbol.Switch => StringTable.SwitchBlock(),
        PlanSymbol.SocketOutlet => StringTable.SocketBlock(),
        PlanSymbol.CableDropLight => StringTable.DropLightBlock(),
        PlanSymbol.JunctionBox => StringTable.JunctionBlock(),
        PlanSymbol.EmergencyFixture => StringTable.EmergencyBlock(),
        _ => StringTable.WallLuminaireBlock(),
    };

    // Model units per paper millimetre: the sheet scale converted to the drawing's insertion units.
    public static double ModelUnitsPerPaperMm(Database db) => db.Insunits switch
    {
        UnitsValue.Centimeters => PaperScale(db) / 10.0,
        UnitsValue.Meters => PaperScale(db) / 1000.0,
        _ => PaperScale(db),
    };

    // Sheet scale from the named-object dictionary Xrecord, else derived from the annotation
    // scale. Falls back to 100.
    public static double PaperScale(Database db)
    {
        // The first source is the Xrecord under StringTable.ScaleKey in the named-object
        // dictionary. The first Int32 value above zero is returned. Other type codes and
        // non-positive values are skipped, and any exception is swallowed so the annotation scale
        // is tried next.
        try
        {
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            using var _ = TransactionScopes.CreateCommitScope(tr);
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (nod.Contains(StringTable.ScaleKey()) &&
                tr.GetObject(nod.GetAt(StringTable.ScaleKey()), OpenMode.ForRead) is Xrecord xr &&
                xr.Data is { } rb)
            {
                foreach (var tv in rb.AsArray())
                    if (tv.TypeCode == (short)DxfCode.Int32) { int sc = Convert.ToInt32(tv.Value); if (sc > 0) return sc; }
            }
        }
        catch { }

        // The annotation scale is the paper-to-drawing ratio, so 1:50 gives 0.02 and Math.Round(1
        // / 0.02) = 50. A null scale counts as 1.0. Ratios of 0.999 or more (1:1 and enlarging
        // scales) and near-zero ratios are rejected.
        try
        {
            double f = db.Cannoscale?.Scale ?? 1.0;
            if (f > 1e-6 && f < 0.999) return Math.Round(1.0 / f);
        }
        catch { }
        // This is the result when neither source yields a usable value.
        return 100.0;
    }

    // Write the sheet scale into the drawing named-object dictionary as an Xrecord.
    public static void StorePaperScale(Database db, int scale)
    {
        // The key is the same one PaperScale reads. The value is not checked here, but PaperScale
        // ignores stored values of zero or less, so storing such a value makes the annotation
        // scale apply again.
        using var tr = db.TransactionManager.StartTransaction();
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
        var data = new ResultBuffer(new TypedValue((int)DxfCode.Int32, scale));
        // When an Xrecord already exists, its whole result buffer is replaced. Otherwise a new
        // Xrecord is added to the dictionary under the key.
        if (nod.Contains(StringTable.ScaleKey()))
            ((Xrecord)tr.GetObject(nod.GetAt(StringTable.ScaleKey()), OpenMode.ForWrite)).Data = data;
        else
        {
            var xr = new Xrecord { Data = data };
            nod.SetAt(StringTable.ScaleKey(), xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }
        tr.Commit();
    }

    /// <summary>
    /// This setup can be repeated: each helper called here either creates what is missing or leaves
    /// existing records alone. All of it runs in one transaction and is committed together.
    /// </summary>
    public static void EnsureToolingLayers(Database db)
    {
        // A failure while ensuring the registration layers is swallowed so the rest of the setup
        // still runs.
        try { BlockGeometry.EnsureAllRegLayers(db); } catch { }
        using var tr = db.TransactionManager.StartTransaction();
        DrawingStandard.EnsureLayer(tr, db, StringTable.RenderLayer());
        // h is the text style id handed to every symbol definition built below, for its text and
        // attribute definitions.
        var h = DrawingStandard.EnsureStyles(tr, db, true);
        DrawingStandard.UnifyTexts(tr, db, false, false);
        // These applications are registered before any XData naming them is written. Receiver,
        // panel and box markers rely on them.
        RegisterApp(tr, db, StringTable.ReceiverApp());
        RegisterApp(tr, db, StringTable.StringAt93());
        RegisterApp(tr, db, StringTable.DeviceApp());
        DrawingStandard.EnsureLayer(tr, db, StringTable.LeaderLayer());
        // One definition is ensured for each PlanSymbol value, through the same Key mapping used
        // at insertion. The panel and box definitions follow.
        foreach (PlanSymbol s in Enum.GetValues(typeof(PlanSymbol)))
            EnsureSymbolBlock(tr, db, Key(s), h);
        EnsureSymbolBlock(tr, db, StringTable.PanelBlockName(), h);
        EnsureSymbolBlock(tr, db, StringTable.BoxBlockName(), h);
        // This must follow the box definition. EnsureSymbolBlock builds the box without an
        // attribute, so a new box and one from an older drawing both get the label attribute here,
        // within the same transaction.
        EnsureLabelAttribute(tr, db);
        RegisterApp(tr, db, StringTable.MarkerApp());
        tr.Commit();
    }

    /// <summary>
    /// The table is opened for read and upgraded to write only when the name is missing, so
    /// repeated calls change nothing.
    /// </summary>
    internal static void RegisterApp(Transaction tr, Database db, string name)
    {
        var regs = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        if (regs.Has(name)) return;
        regs.UpgradeOpen();
        var record = new RegAppTableRecord { Name = name };
        regs.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
    }

    // Builds a standard symbol definition once; an existing definition is left untouched.
    private static void EnsureSymbolBlock(Transaction tr, Database db, string name, ObjectId textStyle)
    {
        // When a definition with this name already exists, the method returns before any geometry
        // is built. Redefined or edited blocks are therefore kept as they are.
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (table.Has(name)) return;
        table.UpgradeOpen();
        var btr = new BlockTableRecord { Name = name, Origin = Point3d.Origin };
        table.Add(btr);
        tr.AddNewlyCreatedDBObject(btr, true);

        var entities = new List<Entity>();
        var o = Point3d.Origin;
        // The box is a 2.5 × 2.5 square centred on the origin, with one diagonal.
        if (name == StringTable.BoxBlockName())
        {
            entities.Add(Rectangle(-1.25, -1.25, 1.25, 1.25));
            entities.Add(new Line(new Point3d(-1.25, -1.25, 0), new Point3d(1.25, 1.25, 0)));
        }
        else if (name == StringTable.PanelBlockName())
        {
            // The panel is an 8 × 3 outline whose lower half is filled. Solid takes its third and
            // fourth points in crossed order, so (-4,-1.5), (4,-1.5), (-4,0), (4,0) fills the
            // rectangle without a bow-tie.
            entities.Add(Rectangle(-4, -1.5, 4, 1.5));
            entities.Add(new Solid(new Point3d(-4, -1.5, 0), new Point3d(4, -1.5, 0), new Point3d(-4, 0, 0), new Point3d(4, 0, 0)));
        }
        else if (name == Key(PlanSymbol.Luminaire))
        {
            // The luminaire is a circle whose radius equals the text height (2.5), with the symbol
            // letter centred on the origin.
            entities.Add(new Circle(o, Vector3d.ZAxis, TextH));
            entities.Add(new DBText
            {
                TextString = StringTable.SymbolLetter(),
                Height = TextH,
                TextStyleId = textStyle,
                HorizontalMode = TextHorizontalMode.TextCenter,
                VerticalMode = TextVerticalMode.TextVerticalMid,
                AlignmentPoint = o,
                Position = o,
            });
        }
        else if (name == Key(PlanSymbol.Switch))
        {
            // The switch is a 6 × 3 frame around a zigzag whose six vertices alternate between y =
            // -0.8 and y = 0.8.
            entities.Add(Rectangle(-3, -1.5, 3, 1.5));
            var zigzag = new Polyline();
            double[] xs = { -2.2, -1.3, -0.4, 0.5, 1.4, 2.2 };
            for (int i = 0; i < xs.Length; i++)
                zigzag.AddVertexAt(i, new Point2d(xs[i], i % 2 == 0 ? -0.8 : 0.8), 0, 0, 0);
            entities.Add(zigzag);
        }
        else if (name == Key(PlanSymbol.SocketOutlet))
        {
            // The socket is an upper semicircle of radius 2.2 (0 to π) closed by its diameter,
            // with a stub rising from its top at (0, 2.2) to (0, 3.4).
            entities.Add(new Arc(o, 2.2, 0, Math.PI));
            entities.Add(new Line(new Point3d(-2.2, 0, 0), new Point3d(2.2, 0, 0)));
            entities.Add(new Line(new Point3d(0, 2.2, 0), new Point3d(0, 3.4, 0)));
        }
        else if (name == Key(PlanSymbol.JunctionBox))
        {
            // The junction box uses the same half-filled pattern as the panel, on a 6 × 3 outline.
            entities.Add(Rectangle(-3, -1.5, 3, 1.5));
            entities.Add(new Solid(new Point3d(-3, -1.5, 0), new Point3d(3, -1.5, 0), new Point3d(-3, 0, 0), new Point3d(3, 0, 0)));
        }
        else if (name == Key(PlanSymbol.EmergencyFixture))
        {
            // The emergency fixture is a 3 × 3 square crossed from its upper-left to its
            // lower-right corner.
            entities.Add(Rectangle(-1.5, -1.5, 1.5, 1.5));
            entities.Add(new Line(new Point3d(-1.5, 1.5, 0), new Point3d(1.5, -1.5, 0)));
        }
        else if (name == Key(PlanSymbol.CableDropLight))
        {
            entities.Add(new Circle(o, Vector3d.ZAxis, 2.0));
            // d = 2 / √2 ≈ 1.414 puts the cross ends on the circle of radius 2, at 45° angles.
            double d = 2.0 / Math.Sqrt(2.0);
            entities.Add(new Line(new Point3d(-d, -d, 0), new Point3d(d, d, 0)));
            entities.Add(new Line(new Point3d(-d, d, 0), new Point3d(d, -d, 0)));
        }
        else
        {
            // Every other name, which includes the default wall luminaire key, gets a plain circle
            // of radius 2.
            entities.Add(new Circle(o, Vector3d.ZAxis, 2.0));
        }

        // Only the panel gets its label attribute in the definition itself; the box gets its label
        // from EnsureLabelAttribute.
        if (name == StringTable.PanelBlockName())
        {
            entities.Add(new AttributeDefinition
            {
                Tag = StringTable.LabelTag(),
                Prompt = StringTable.PanelLabelPrompt(),
                TextString = StringTable.StringAt23(),
                Height = TextH,
                TextStyleId = textStyle,
                Position = new Point3d(-4, 2.4, 0),
            });
        }

        // Every entity goes on the StringTable.StringAt335 layer with colour index 0, which is
        // ByBlock, so the colour of each reference applies.
        foreach (var entity in entities)
        {
            entity.Layer = StringTable.StringAt335();
            entity.ColorIndex = 0;
            btr.AppendEntity(entity);
            tr.AddNewlyCreatedDBObject(entity, true);
            // Centred text must have its alignment adjusted once it is in the database, so that
            // Position is recomputed from AlignmentPoint. AttributeDefinition derives from DBText,
            // so it is excluded explicitly.
            if (entity is DBText text && entity is not AttributeDefinition)
                text.AdjustAlignment(db);
        }
    }

    // Lighting symbol built from its geometry: outline (rectangle or circle) plus inner lines.
    public static string EnsureLightingBlock(Database db, SymbolGeometry geometry, bool user)
    {
        // Commas and dots in the geometry key become underscores, so a key "600,1.5" yields the
        // prefix followed by "600_1_5". User and library symbols use different prefixes.
        string name = (user ? StringTable.UserSymbolPrefix() : StringTable.LightingSymbolPrefix())
            + geometry.Key.Replace(',', '_').Replace('.', '_');
        using var tr = db.TransactionManager.StartTransaction();
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // Geometry is built only when no definition with this name exists. An existing definition
        // is reused as it is, but it still passes through NormalizeSymbolBlock below.
        if (!table.Has(name))
        {
            table.UpgradeOpen();
            var btr = new BlockTableRecord { Name = name, Origin = Point3d.Origin, Comments = StringTable.LightingSymbolComment() };
            table.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);
            // For a circle shape, the outline's diameter is Length. For any other shape it is a
            // centred rectangle: Length 600 and Width 300 give corners (-300,-150) and (300,150).
            var entities = new List<Entity>
            {
                geometry.Shape != SymbolShape.Circle
                    ? Rectangle(-geometry.Length / 2, -geometry.Width / 2, geometry.Length / 2, geometry.Width / 2)
                    : new Circle(Point3d.Origin, Vector3d.ZAxis, geometry.Length / 2),
            };
            // The inner lines are taken in block coordinates exactly as the geometry lists them.
            foreach (var (x1, y1, x2, y2) in geometry.Lines)
                entities.Add(new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0)));
            foreach (var entity in entities)
            {
                entity.Layer = StringTable.StringAt335();
                entity.ColorIndex = 0;
                btr.AppendEntity(entity);
                tr.AddNewlyCreatedDBObject(entity, true);
            }
        }
        // NormalizeSymbolBlock runs on both new and existing definitions, inside the same
        // transaction, before the commit.
        NormalizeSymbolBlock(tr, db, (BlockTableRecord)tr.GetObject(table[name], OpenMode.ForRead));
        tr.Commit();
        return name;
    }

    /// <summary>
    /// The count covers only blocks whose name begins with the user prefix (ordinal, case-sensitive
    /// match) and for which NormalizeSymbolBlock reports a change.
    /// </summary>
    public static int NormalizeUserSymbolBlocks(Database db)
    {
        int count = 0;
        using var tr = db.TransactionManager.StartTransaction();
        foreach (ObjectId id in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is BlockTableRecord btr &&
                btr.Name.StartsWith(StringTable.UserSymbolPrefix(), StringComparison.Ordinal) &&
                NormalizeSymbolBlock(tr, db, btr))
                count++;
        }
        tr.Commit();
        return count;
    }

    /// <summary>
    /// The closed polyline runs counter-clockwise from (x1, y1) when x1 &lt; x2 and y1 &lt; y2. Its
    /// vertices have no bulge and no width.
    /// </summary>
    private static Polyline Rectangle(double x1, double y1, double x2, double y2)
    {
        var pl = new Polyline();
        pl.AddVertexAt(0, new Point2d(x1, y1), 0, 0, 0);
        pl.AddVertexAt(1, new Point2d(x2, y1), 0, 0, 0);
        pl.AddVertexAt(2, new Point2d(x2, y2), 0, 0, 0);
        pl.AddVertexAt(3, new Point2d(x1, y2), 0, 0, 0);
        pl.Closed = true;
        return pl;
    }

    public static Point3d? FindInsertPoint(Database db) => BlockInserter.FindInsertPoint(db);

    // Drag preview of a symbol block; the rotate keyword turns it by 90°, any other keyword asks for an angle.
    public static PlacementResult DragSymbol(Editor ed, Database db, string blockName, double scale, ref double rotation, string what, WallSnapResult walls = null, SymbolWallRule rule = null)
    {
        // The block id is resolved in a short read-only transaction. The name must already be
        // defined, otherwise the block-table indexer fails.
        ObjectId btrId;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(tr))
        {
            btrId = ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[blockName];
            tr.Commit();
        }

        // Each pass builds a fresh preview at the current rotation. Keyword input loops back for
        // another drag, and any other status ends the loop.
        while (true)
        {
            // The preview is never added to the database, so it is disposed at the end of each
            // pass.
            using var preview = new BlockReference(Point3d.Origin, btrId) { ScaleFactors = new Scale3d(scale), Rotation = rotation };
            var jig = new SymbolJig(preview, what, walls, rule, rotation);
            var result = ed.Drag(jig);
            if (result.Status == PromptStatus.Keyword)
            {
                if (result.StringResult == StringTable.RotateKeyword())
                {
                    // Each press turns the symbol a quarter turn modulo 2π: 3π/2 + π/2 = 2π
                    // becomes 0. Because rotation is passed by ref, the caller keeps the angle for
                    // the next placement.
                    rotation = (rotation + Math.PI / 2) % (2 * Math.PI);
                    continue;
                }
                // Any other keyword asks for an explicit angle, offering the current one as the
                // default. A cancelled or failed prompt keeps the old rotation.
                var angle = ed.GetAngle(new PromptAngleOptions(StringTable.RotationPrompt()) { DefaultValue = rotation, UseDefaultValue = true });
                if (angle.Status == PromptStatus.OK)
                    rotation = angle.Value;
                continue;
            }
            // The returned rotation is the jig's value, which may come from a wall snap. The ref
            // rotation changes only through keywords.
            return new PlacementResult(result.Status, jig.Point, jig.Rotation);
        }
    }

    /// <summary>
    /// A single drag with a prompt built here. Because the jig adds its keywords only when it has
    /// no custom prompt, no rotate or angle keywords are offered.
    /// </summary>
    public static PlacementResult DragExisting(Editor ed, ObjectId btrId, Scale3d scale, double rotation, string what, WallSnapResult walls, SymbolWallRule rule)
    {
        using var preview = new BlockReference(Point3d.Origin, btrId) { ScaleFactors = scale, Rotation = rotation };
        // The wall-snap hint appears only when walls were indexed and the rule has a non-default
        // kind; the same test is used inside the jig.
        bool snaps = walls != null && walls.Any && rule != null && rule.Kind != default;
        var jig = new SymbolJig(preview, what, walls, rule, rotation,
            $"{StringTable.StringAt56()}{what}{StringTable.DragPromptMiddle()}{(snaps ? StringTable.WallSnapHint() : StringTable.StringAt23())}{StringTable.DragPromptEnd()}");
        return new PlacementResult(ed.Drag(jig).Status, jig.Point, jig.Rotation);
    }

    /// <summary>
    /// The block, its scale and its visibility state come from BlockGeometry.ResolveSymbol, and a
    /// callout leader is requested. The XData reads: receiver application, receiver id, symbol
    /// index, then the receiver name.
    /// </summary>
    public static ObjectId InsertReceiver(Database db, ElectricalReceiver receiver, int index, Point3d at, double scale, double rotation)
    {
        var choice = BlockGeometry.ResolveSymbol(db, receiver, scale);
        // The leader height passed at the end is the requested scale, not choice.Scale.
        return InsertSymbol(db, choice.Block, at, choice.Scale, rotation, PlanLinker.Label(receiver, null), true,
            new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, StringTable.ReceiverApp()),
                new TypedValue((int)DxfCode.ExtendedDataInteger32, receiver.Id),
                new TypedValue((int)DxfCode.ExtendedDataInteger32, index),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, receiver.Name ?? StringTable.StringAt23())),
            choice.State, scale);
    }

    /// <summary>
    /// The symbol is resolved the same way InsertReceiver does, so the preview shows the block and
    /// scale that will later be inserted.
    /// </summary>
    public static PlacementResult DragReceiver(Editor ed, Database db, ElectricalReceiver receiver, double scale, ref double rotation, string what, WallSnapResult walls)
    {
        var choice = BlockGeometry.ResolveSymbol(db, receiver, scale);
        return DragSymbol(ed, db, choice.Block, choice.Scale, ref rotation, what, walls, choice.Rule);
    }

    public static SymbolWallRule ReceiverWallRule(Database db, ElectricalReceiver receiver, double scale)
        => BlockGeometry.ResolveSymbol(db, receiver, scale).Rule;

    /// <summary>
    /// Here the caller chooses the block and whether a leader is drawn. No visibility state is set,
    /// and the leader height falls back to scale.
    /// </summary>
    public static ObjectId InsertReceiver(Database db, ElectricalReceiver receiver, int index, string blockName, Point3d at, double scale, double rotation, bool withLeader)
    {
        return InsertSymbol(db, blockName, at, scale, rotation, PlanLinker.Label(receiver, null), withLeader,
            new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, StringTable.ReceiverApp()),
                new TypedValue((int)DxfCode.ExtendedDataInteger32, receiver.Id),
                new TypedValue((int)DxfCode.ExtendedDataInteger32, index),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, receiver.Name ?? StringTable.StringAt23())));
    }

    // Turns the given entities into one block placed at the base point and tagged as the receiver.
    public static ObjectId GroupIntoBlock(Database db, IReadOnlyList<ObjectId> ids, Point3d basePoint, ElectricalReceiver receiver)
    {
        // EnsureToolingLayers commits in its own transaction first, so the layers and registered
        // applications used below exist.
        EnsureToolingLayers(db);
        using var tr = db.TransactionManager.StartTransaction();
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // Every character of the receiver's position that is not a letter or digit becomes an
        // underscore. A taken name gets the separator and a counter starting at 2, then 3, until
        // the name is free.
        string baseName = StringTable.GroupBlockPrefix()
            + new string(PlanLinker.PositionOf(receiver).Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
        string name = baseName;
        int n = 2;
        while (table.Has(name))
        {
            name = $"{baseName}{StringTable.CachedString580()}{n}";
            n++;
        }

        var btr = new BlockTableRecord
        {
            Name = name,
            Origin = Point3d.Origin,
            Comments = StringTable.GetString821() + receiver.Name + StringTable.GroupCommentSuffix(),
        };
        table.UpgradeOpen();
        var btrId = table.Add(btr);
        tr.AddNewlyCreatedDBObject(btr, true);

        // The entities are deep-cloned into the new definition. Only primary clones that are
        // entities are moved by -basePoint, so with base (100,50) an entity at (110,50) ends at
        // (10,0) inside the block.
        var source = new ObjectIdCollection(ids.ToArray());
        var map = new IdMapping();
        db.DeepCloneObjects(source, btrId, map, false);
        var toOrigin = Matrix3d.Displacement(Point3d.Origin - basePoint);
        foreach (IdPair pair in map)
        {
            if (pair.IsCloned && pair.IsPrimary && tr.GetObject(pair.Value, OpenMode.ForWrite) is Entity entity)
                entity.TransformBy(toOrigin);
        }
        // The originals are erased after cloning. Ids that are already permanently erased are
        // skipped. Any other error propagates, and the transaction is then disposed without
        // commit, which aborts it.
        foreach (var id in ids)
        {
            try { tr.GetObject(id, OpenMode.ForWrite).Erase(); }
            catch (Autodesk.AutoCAD.Runtime.Exception ex) when (ex.ErrorStatus == Autodesk.AutoCAD.Runtime.ErrorStatus.PermanentlyErased) { }
        }

        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        // Inserting at basePoint puts the grouped geometry back where the originals were.
        var br = new BlockReference(basePoint, btrId) { Layer = StringTable.RenderLayer() };
        space.AppendEntity(br);
        tr.AddNewlyCreatedDBObject(br, true);
        // The group reference gets receiver XData with index 1 and a callout leader sized by the
        // sheet scale.
        br.XData = new ResultBuffer(
            new TypedValue((int)DxfCode.ExtendedDataRegAppName, StringTable.ReceiverApp()),
            new TypedValue((int)DxfCode.ExtendedDataInteger32, receiver.Id),
            new TypedValue((int)DxfCode.ExtendedDataInteger32, 1),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, receiver.Name ?? StringTable.StringAt23()));
        LeaderLayout.CreateCalloutLeader(tr, db, space, br, PlanLinker.Label(receiver, null), ModelUnitsPerPaperMm(db), StringTable.LeaderLayer(), 0);
        tr.Commit();
        return br.ObjectId;
    }

    /// <summary>
    /// The symbol height is read only when the handle resolves to a live object. A missing, erased
    /// or failing lookup leaves the height null, and PlanLinker.PanelLabel builds the label from
    /// the name alone.
    /// </summary>
    public static string PanelLabelFor(Database db, long handle, string name)
    {
        double? height = null;
        try
        {
            if (db.TryGetObjectId(new Handle(handle), out var id) && !id.IsErased)
            {
                using var tr = db.TransactionManager.StartOpenCloseTransaction();
                using (TransactionScopes.CreateCommitScope(tr))
                {
                    height = SymbolHeight.Read(tr.GetObject(id, OpenMode.ForRead));
                    tr.Commit();
                }
            }
        }
        catch { }
        return PlanLinker.PanelLabel(name, height);
    }

    /// <summary>
    /// A user symbol gets a PlanLinker.PanelLabel text and a callout leader. A standard symbol gets
    /// the raw panel name in its attribute and no leader. The panel XData is the application name
    /// followed by the panel id.
    /// </summary>
    public static ObjectId InsertPanel(Database db, Panel panel, Point3d at, double scale, double rotation)
    {
        var choice = BlockGeometry.ResolveSymbol(db, panel, scale);
        return InsertSymbol(db, choice.Block, at, choice.Scale, rotation,
            choice.User ? PlanLinker.PanelLabel(panel.Name, null) : panel.Name, choice.User,
            new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, StringTable.StringAt93()),
                new TypedValue((int)DxfCode.ExtendedDataInteger32, panel.Id)),
            choice.State, scale);
    }

    /// <summary>
    /// The symbol is resolved the same way InsertPanel does, so the preview matches the inserted
    /// block and scale.
    /// </summary>
    public static PlacementResult DragPanel(Editor ed, Database db, Panel panel, double scale, ref double rotation, string what, WallSnapResult walls)
    {
        var choice = BlockGeometry.ResolveSymbol(db, panel, scale);
        return DragSymbol(ed, db, choice.Block, choice.Scale, ref rotation, what, walls, choice.Rule);
    }

    public static SymbolWallRule PanelWallRule(Database db, Panel panel, double scale)
        => BlockGeometry.ResolveSymbol(db, panel, scale).Rule;

    // Adds the label attribute to an older box definition that lacks it.
    public static void EnsureLabelAttribute(Transaction tr, Database db)
    {
        // The method does nothing when the box block is absent, or when its definition already
        // holds an attribute definition with the label tag.
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (!table.Has(StringTable.BoxBlockName())) return;
        var btr = (BlockTableRecord)tr.GetObject(table[StringTable.BoxBlockName()], OpenMode.ForRead);
        foreach (ObjectId id in btr)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is AttributeDefinition def && def.Tag == StringTable.LabelTag())
                return;
        }
        btr.UpgradeOpen();
        // The attribute sits at (1.8, 1.6), just beyond the upper-right corner of the 2.5 box, on
        // the same layer and ByBlock colour as the other symbol entities.
        var attr = new AttributeDefinition
        {
            Tag = StringTable.LabelTag(),
            Prompt = StringTable.BoxLabelPrompt(),
            TextString = StringTable.StringAt23(),
            Height = TextH,
            TextStyleId = DrawingStandard.EnsureTextStyle(tr, db),
            Position = new Point3d(1.8, 1.6, 0),
            Layer = StringTable.StringAt335(),
            ColorIndex = 0,
        };
        btr.AppendEntity(attr);
        tr.AddNewlyCreatedDBObject(attr, true);
    }

    // Writes the label attribute, creating it from the definition when the reference has none.
    public static bool SetLabel(Transaction tr, BlockReference br, string text)
    {
        // The method returns true only when something was written. When the existing text already
        // matches, it returns false without opening the attribute for write.
        foreach (ObjectId id in br.AttributeCollection)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is AttributeReference attr && attr.Tag == StringTable.LabelTag())
            {
                if (attr.TextString == text) return false;
                attr.UpgradeOpen();
                attr.TextString = text;
                return true;
            }
        }
        // When the reference has no label attribute, one is created from the definition's
        // label-tag definition, with rotation 0 so it reads horizontally. It returns false when
        // the definition has no such tag either.
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not AttributeDefinition def || def.Tag != StringTable.LabelTag()) continue;
            br.UpgradeOpen();
            var attr = new AttributeReference();
            attr.SetAttributeFromBlock(def, br.BlockTransform);
            attr.Rotation = 0;
            attr.TextString = text;
            br.AttributeCollection.AppendAttribute(attr);
            tr.AddNewlyCreatedDBObject(attr, true);
            return true;
        }
        return false;
    }

    // Moves the listed indexes of each split receiver to the new receiver id and renumbers both sides.
    public static SplitResult RenumberSplits(Database db, IReadOnlyList<(int, int, IReadOnlyList<int>)> splits)
    {
        // Each recorded change is (handle, old id, old index, new id, new index). ApplySplitResult
        // replays these records later.
        var changes = new List<(long, int, int, int, int)>();
        using (LeaderLayout.BeginApplying())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            var linked = new List<(BlockReference, int, int)>();
            // The DXF class name is compared before opening each object, so only references with
            // receiver pair XData are loaded.
            foreach (ObjectId id in space)
            {
                if (id.ObjectClass.DxfName != StringTable.CachedString592()) continue;
                if (tr.GetObject(id, OpenMode.ForRead) is BlockReference br && PlanReader.ReadPairXData(br) is { } pair)
                    linked.Add((br, pair.Item1, pair.Item2));
            }

            // A split with an empty moved list is skipped, so none of its symbols are renumbered.
            foreach (var (oldId, newId, moved) in splits)
            {
                if (moved.Count == 0) continue;
                // Symbols of the old receiver are processed in index order. Moved ones go to the
                // new id and kept ones stay, and each side is numbered from 1. For indexes 1–4
                // with {2, 4} moved: 2→(new,1), 4→(new,2), 1 stays (old,1) and 3→(old,2).
                var symbols = linked.Where(s => s.Item2 == oldId).OrderBy(s => s.Item3).ToList();
                int movedIndex = 0;
                int keptIndex = 0;
                foreach (var (br, receiverId, index) in symbols)
                {
                    bool isMoved = moved.Contains(index);
                    int targetId = isMoved ? newId : oldId;
                    int targetIndex = isMoved ? ++movedIndex : ++keptIndex;
                    // Only symbols whose id or index actually changes are rewritten and recorded.
                    if (targetId != receiverId || targetIndex != index)
                    {
                        WriteReceiverXData(br, targetId, targetIndex);
                        changes.Add((br.Handle.Value, receiverId, index, targetId, targetIndex));
                    }
                }
            }
            tr.Commit();
            return new SplitResult(db, changes);
        }
    }

    // Re-applies a renumbering, or restores the old ids and indexes when revert is set.
    public static int ApplySplitResult(SplitResult result, bool revert)
    {
        // A disposed database yields 0. Handles that no longer resolve to a live block reference
        // are skipped and not counted.
        if (result.Db.IsDisposed) return 0;
        int count = 0;
        using (LeaderLayout.BeginApplying())
        using (var tr = result.Db.TransactionManager.StartTransaction())
        {
            foreach (var (handle, oldId, oldIndex, newId, newIndex) in result.Items)
            {
                if (result.Db.TryGetObjectId(new Handle(handle), out var id) && !id.IsErased &&
                    tr.GetObject(id, OpenMode.ForRead) is BlockReference br)
                {
                    // Revert writes the old pair and otherwise the new pair back, so the same
                    // result can undo and redo the split.
                    WriteReceiverXData(br, revert ? oldId : newId, revert ? oldIndex : newIndex);
                    count++;
                }
            }
            tr.Commit();
            return count;
        }
    }

    /// <summary>
    /// The receiver name, taken from the first ASCII string of the existing XData, is preserved.
    /// Setting XData replaces only this application's group, so other applications' XData on the
    /// reference is kept.
    /// </summary>
    private static void WriteReceiverXData(BlockReference br, int receiverId, int index)
    {
        string name = StringTable.StringAt23();
        using (var xd = br.GetXDataForApplication(StringTable.ReceiverApp()))
        {
            if (xd != null)
                name = xd.AsArray()
                    .Where(tv => tv.TypeCode == (short)DxfCode.ExtendedDataAsciiString)
                    .Select(tv => (string)tv.Value)
                    .FirstOrDefault() ?? StringTable.StringAt23();
        }
        if (!br.IsWriteEnabled) br.UpgradeOpen();
        br.XData = new ResultBuffer(
            new TypedValue((int)DxfCode.ExtendedDataRegAppName, StringTable.ReceiverApp()),
            new TypedValue((int)DxfCode.ExtendedDataInteger32, receiverId),
            new TypedValue((int)DxfCode.ExtendedDataInteger32, index),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, name));
    }

    /// <summary>
    /// A box is inserted unrotated, without a leader, carrying the marker application and a 16-bit
    /// value of 1.
    /// </summary>
    public static ObjectId InsertBox(Database db, Point3d at, double scale)
    {
        return InsertSymbol(db, StringTable.BoxBlockName(), at, scale, 0, StringTable.StringAt23(), false,
            new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, StringTable.MarkerApp()),
                new TypedValue((int)DxfCode.ExtendedDataInteger16, 1)));
    }

    /// <summary>
    /// The block must already exist in the table. The reference goes on the render layer in model
    /// space at the given scale and rotation.
    /// </summary>
    private static ObjectId InsertSymbol(Database db, string blockName, Point3d at, double scale, double rotation, string label, bool withLeader, ResultBuffer xdata, string state = null, double? height = null)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var btr = (BlockTableRecord)tr.GetObject(table[blockName], OpenMode.ForRead);
        var br = new BlockReference(at, btr.ObjectId)
        {
            ScaleFactors = new Scale3d(scale),
            Rotation = rotation,
            Layer = StringTable.RenderLayer(),
        };
        space.AppendEntity(br);
        tr.AddNewlyCreatedDBObject(br, true);

        foreach (ObjectId id in btr)
        {
            // When a leader carries the label, no attribute references are created at all.
            if (withLeader) continue;
            // Constant attribute definitions are skipped. The label tag receives label, and every
            // other tag keeps its default text.
            if (tr.GetObject(id, OpenMode.ForRead) is not AttributeDefinition def || def.Constant) continue;
            var attr = new AttributeReference();
            attr.SetAttributeFromBlock(def, br.BlockTransform);
            attr.TextString = def.Tag == StringTable.LabelTag() ? label : def.TextString;
            attr.Rotation = 0;
            // The offset is scaled but not rotated: a definition at (-4, 2.4), scale 100, inserted
            // at (1000, 500), puts the attribute at (600, 740), whatever the symbol's rotation.
            attr.Position = at + (def.Position - Point3d.Origin) * scale;
            br.AttributeCollection.AppendAttribute(attr);
            tr.AddNewlyCreatedDBObject(attr, true);
        }

        // XData is assigned after the reference is in the database, so its registered application
        // can be checked.
        br.XData = xdata;
        xdata.Dispose();
        // A visibility state is applied only when the resolved symbol supplied one.
        if (state != null)
            BlockLibrary.SetVisibility(tr, br.ObjectId, state);
        // The leader height is the explicit height when given, otherwise the insertion scale.
        if (withLeader)
            LeaderLayout.CreateCalloutLeader(tr, db, space, br, label, height ?? scale, StringTable.LeaderLayer(), 0);
        tr.Commit();
        return br.ObjectId;
    }

    /// <summary>
    /// Returns the text of the first visible label-tag attribute, or null when there is none.
    /// </summary>
    public static string ReadLabel(Transaction tr, BlockReference br)
    {
        foreach (ObjectId id in br.AttributeCollection)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is AttributeReference attr && attr.Tag == StringTable.LabelTag() && !attr.Invisible)
                return attr.TextString;
        }
        return null;
    }

    // Re-points placed receiver/panel symbols at the block and visibility state their data now calls for.
    public static int RefreshSymbols(Database db, IReadOnlyList<ElectricalReceiver> receivers, IReadOnlyList<Panel> panels)
    {
        double scale = ModelUnitsPerPaperMm(db);
        // When ids repeat, the first receiver or panel with that id wins.
        var receiverById = receivers.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First());
        var panelById = panels.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
        // Only references of the standard symbol blocks, the panel block and the listed legacy
        // names are refreshed; the match ignores case. References of any other block are left
        // alone.
        var managed = new HashSet<string>(Enum.GetValues(typeof(PlanSymbol)).Cast<PlanSymbol>().Select(Key), StringComparer.OrdinalIgnoreCase)
        {
            StringTable.PanelBlockName(),
            StringTable.LegacyBlock1(),
            StringTable.LegacyBlock2(),
            StringTable.LegacyBlock3(),
            StringTable.LegacyBlock4(),
            StringTable.LegacyBlock5(),
        };

        var found = new List<(ObjectId, ElectricalReceiver, Panel, string, string)>();
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(tr))
        {
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                if (id.ObjectClass.DxfName != StringTable.CachedString592()) continue;
                if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br) continue;
                ElectricalReceiver receiver = null;
                Panel panel = null;
                // Receiver pair XData is checked first. The panel id is read only when there is no
                // pair. Ids missing from the supplied lists are skipped.
                if (PlanReader.ReadPairXData(br) is { } pair)
                    receiverById.TryGetValue(pair.Item1, out receiver);
                else if (PlanReader.ReadIntXData(br) is { } panelId)
                    panelById.TryGetValue(panelId, out panel);
                if (receiver == null && panel == null) continue;
                string block = BlockGeometry.BlockName(tr, br);
                if (managed.Contains(block))
                    found.Add((id, receiver, panel, block, BlockGeometry.VisibilityState(br)));
            }
            tr.Commit();
        }
        // The early returns avoid EnsureToolingLayers and the write transaction when nothing needs
        // to change.
        if (found.Count == 0) return 0;

        var changes = new List<(ObjectId, SymbolChoice, bool)>();
        foreach (var (id, receiver, panel, block, state) in found)
        {
            var choice = receiver != null ? BlockGeometry.ResolveSymbol(db, receiver, scale) : BlockGeometry.ResolveSymbol(db, panel, scale);
            // The block is swapped when its name differs, ignoring case. When only the state
            // differs, the change is recorded only if the choice names a state.
            bool swap = !string.Equals(block, choice.Block, StringComparison.OrdinalIgnoreCase);
            if (swap || choice.State != null && state != choice.State)
                changes.Add((id, choice, swap));
        }
        if (changes.Count == 0) return 0;

        // Standard definitions and registered applications are ensured before the write
        // transaction opens.
        EnsureToolingLayers(db);
        using (LeaderLayout.BeginApplying())
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (var (id, choice, swap) in changes)
                {
                    var br = (BlockReference)tr.GetObject(id, OpenMode.ForWrite);
                    if (swap)
                    {
                        // A swap re-points the reference, resets its scale to the resolved one and
                        // clears the placeholder attribute through LeaderLayout.
                        br.BlockTableRecord = table[choice.Block];
                        br.ScaleFactors = new Scale3d(choice.Scale);
                        LeaderLayout.ClearPlaceholderAttribute(tr, br);
                    }
                    if (choice.State != null)
                        BlockLibrary.SetVisibility(tr, id, choice.State);
                }
                tr.Commit();
            }
            // The count is the number of references changed.
            return changes.Count;
        }
    }

    // Writes new label texts, by symbol handle, into attributes or callout leaders.
    public static void ApplyLabels(Database db, IReadOnlyDictionary<long, string> labels)
    {
        // The sheet scale sets the height of any callout leader created below.
        double scale = ModelUnitsPerPaperMm(db);
        using (LeaderLayout.BeginApplying())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var leaders = LeaderLayout.IndexLeadersByHandle(tr, db);
            BlockTableRecord space = null;
            foreach (var (handle, label) in labels)
            {
                if (!db.TryGetObjectId(new Handle(handle), out var id) || id.IsErased) continue;
                // References carrying the other XData marker are skipped. The ordinary marker is
                // read for the leader logic that follows.
                if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br || LeaderLayout.HasOtherXDataMarker(br)) continue;
                bool marked = LeaderLayout.HasXDataMarker(br);

                // A plain symbol, with neither receiver pair XData nor the marker, gets the first
                // part of the label in every visible label attribute. When none is written, it
                // falls through to the leader path.
                if (!PlanReader.ReadPairXData(br).HasValue && !marked)
                {
                    bool written = false;
                    foreach (ObjectId attId in br.AttributeCollection)
                    {
                        if (tr.GetObject(attId, OpenMode.ForRead) is AttributeReference attr && attr.Tag == StringTable.LabelTag() && !attr.Invisible)
                        {
                            attr.UpgradeOpen();
                            attr.TextString = PlanLinker.LabelParts(label).Item1;
                            written = true;
                        }
                    }
                    if (written) continue;
                }

                // An existing leader indexed by this symbol's handle has its text rewritten. A
                // marked symbol also loses its placeholder attribute.
                if (leaders.TryGetValue(handle, out var leaderId) && !leaderId.IsErased)
                {
                    LeaderLayout.WriteLabelText(tr, tr.GetObject(leaderId, OpenMode.ForWrite), label);
                    if (marked)
                        LeaderLayout.ClearPlaceholderAttribute(tr, br);
                }
                else
                {
                    // Model space is opened for write only once, at the first leader that has to
                    // be created.
                    space ??= (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    // New leaders for marked symbols go on the StringTable.GetString978 layer, and
                    // the others go on the leader layer.
                    LeaderLayout.CreateCalloutLeader(tr, db, space, br, label, scale, marked ? StringTable.GetString978() : StringTable.LeaderLayer(), 0);
                    LeaderLayout.ClearPlaceholderAttribute(tr, br);
                    // When the reference carries an XData handle, that XData is rewritten with a
                    // null handle.
                    if (LeaderLayout.ReadXDataHandle(br).HasValue)
                    {
                        br.UpgradeOpen();
                        LeaderLayout.WriteXData(tr, db, br, null, StringTable.StringAt23());
                    }
                }
            }
            tr.Commit();
        }
    }

    public static void SelectAndZoom(Editor ed, Database db, IEnumerable<long> handles)
    {
        var ids = new List<ObjectId>();
        Extents3d? extents = null;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(tr))
        {
            // Duplicate handles are removed. Unknown and erased handles are skipped.
            foreach (long handle in handles.Distinct())
            {
                if (!db.TryGetObjectId(new Handle(handle), out var id) || id.IsErased) continue;
                ids.Add(id);
                try
                {
                    // Extents3d is a struct, so the accumulated copy is widened and then written
                    // back. An entity whose extents fail is still selected but does not affect the
                    // zoom.
                    var e = ((Entity)tr.GetObject(id, OpenMode.ForRead)).GeometricExtents;
                    if (extents is { } acc)
                    {
                        acc.AddExtents(e);
                        extents = acc;
                    }
                    else
                        extents = e;
                }
                catch { }
            }
            tr.Commit();
        }
        // When no handle resolved, nothing is zoomed or selected.
        if (ids.Count == 0) return;
        if (extents is { } box)
            ZoomTo(ed, box);
        ed.SetImpliedSelection(ids.ToArray());
    }

    private static void ZoomTo(Editor ed, Extents3d extents)
    {
        using var view = ed.GetCurrentView();
        // The inverse of the view's display-to-world matrix maps world extents into the view's
        // plane, where width and height are measured.
        var toView = (Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) *
                      Matrix3d.Displacement(view.Target - Point3d.Origin) *
                      Matrix3d.PlaneToWorld(view.ViewDirection)).Inverse();
        extents.TransformBy(toView);
        // Each side is at least 1 unit, so a single point still gives a usable view.
        double width = Math.Max(extents.MaxPoint.X - extents.MinPoint.X, 1.0);
        double height = Math.Max(extents.MaxPoint.Y - extents.MinPoint.Y, 1.0);
        double margin = 3.0;
        // The window is three times the extents but at least 5000 × units per paper mm / 100: 5000
        // units at scale 100 in millimetres. Extents of 200 × 50 become 600 × 150, are raised to
        // 5000 × 5000, and with aspect 1.6 the width grows to 8000.
        double minSize = 5000.0 * ModelUnitsPerPaperMm(ed.Document.Database) / 100.0;
        double aspect = view.Width / view.Height;
        double w = Math.Max(width * margin, minSize);
        double h = Math.Max(height * margin, minSize);
        // The smaller side is enlarged so the window matches the viewport aspect ratio without
        // cropping.
        if (w / h > aspect)
            h = w / aspect;
        else
            w = h * aspect;
        // The centre is taken in view coordinates, where the extents were transformed.
        view.CenterPoint = new Point2d((extents.MinPoint.X + extents.MaxPoint.X) / 2, (extents.MinPoint.Y + extents.MaxPoint.Y) / 2);
        view.Width = w;
        view.Height = h;
        ed.SetCurrentView(view);
    }

    /// <summary>
    /// Status and point come from the drag, and the rotation is the jig's final value.
    /// </summary>
    public readonly record struct PlacementResult(PromptStatus Status, Point3d Point, double Rotation = 0.0);

    internal sealed partial class WallSnapResult
    {
        /// <summary>
        /// _walls stays null when capture is off or indexing failed. The millimetre values are
        /// paper millimetres, and _paperMm holds model units per paper millimetre.
        /// </summary>
        private readonly WallIndex _walls;
        private readonly double _offMm;
        private readonly double _capMm;
        private readonly double _paperMm;

        private WallSnapResult(WallIndex walls, double offMm, double capMm, double paperMm)
        {
            _walls = walls;
            _offMm = offMm;
            _capMm = capMm;
            _paperMm = paperMm;
        }

        public static WallSnapResult Create(Database db, RouteSettings settings)
        {
            double paperMm = ModelUnitsPerPaperMm(db);
            WallIndex walls = null;
            // The index is built only for a positive capture setting. Its radius is max(capture,
            // 1) × units per paper mm, so 3 mm at scale 100 in millimetres gives 300 units.
            if (settings.SymbolWallCaptureMm > 0)
            {
                try
                {
                    walls = WallSegmentExtractor.GetWallIndexChecked(db, Math.Max(settings.SymbolWallCaptureMm, 1.0) * paperMm, out _);
                }
                catch (Exception ex)
                {
                    // An indexing failure is logged and leaves _walls null, so Snap then returns
                    // null.
                    Elrotia.WPF.Dbg.Error(StringTable.WallIndexError(), ex);
                }
            }
            return new WallSnapResult(walls, settings.WallOffsetMm, settings.SymbolWallCaptureMm, paperMm);
        }

        /// <summary>
        /// True only when an index exists and holds at least one wall.
        /// </summary>
        public bool Any => _walls is { Count: > 0 };

        // Kept apart so that Snap compiles where Windows Forms is absent; the core console has no keyboard.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool CtrlHeld() => (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != 0;

        // Holding Ctrl suspends snapping while ctrlSuppresses is set.
        public (Point3d Point, double Rotation)? Snap(Point3d point, SymbolWallRule rule, bool ctrlSuppresses = true, double? preferredRotation = null)
        {
            // Snap returns null without an index, or when ctrlSuppresses is set, the plugin is not
            // running in the core console and Ctrl is held.
            if (_walls == null || ctrlSuppresses && !ElrotiaPlugin.CoreConsole && CtrlHeld())
                return null;
            // The snap works in 2D. The input point's Z is kept on the snapped point.
            if (WallSnap.Snap(_walls, new P2(point.X, point.Y), rule, _offMm, _capMm, _paperMm, preferredRotation) is not { } hit)
                return null;
            return (new Point3d(hit.Item1.X, hit.Item1.Y, point.Z), hit.Item2);
        }
    }

    /// <summary>
    /// _freeRot is the rotation used whenever no wall snap applies. Point and Rotation hold the
    /// last accepted sample.
    /// </summary>
    private sealed class SymbolJig : EntityJig
    {
        private readonly string _prompt;
        private readonly string _what;
        private readonly WallSnapResult _walls;
        private readonly SymbolWallRule _rule;
        private readonly double _freeRot;

        public Point3d Point { get; private set; }
        public double Rotation { get; private set; }

        public SymbolJig(BlockReference br, string what, WallSnapResult walls, SymbolWallRule rule, double rotation, string prompt = null) : base(br)
        {
            _prompt = prompt;
            _what = what;
            Point = br.Position;
            _walls = walls;
            _rule = rule;
            _freeRot = rotation;
            Rotation = rotation;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            // The default prompt is rebuilt on each sample. Keywords are added, and appended to
            // the message, only when no custom prompt was given.
            bool snaps = _walls != null && _walls.Any && _rule != null && _rule.Kind != default;
            string message = _prompt
                ?? $"{StringTable.StringAt56()}{_what}{StringTable.JigPromptMiddle()}{(snaps ? StringTable.WallSnapHint() : StringTable.StringAt23())}{StringTable.JigPromptEnd()}";
            // Because null responses are accepted, pressing Enter ends the drag with a non-OK,
            // non-keyword status that DragSymbol returns to its caller.
            var options = new JigPromptPointOptions(message)
            {
                UserInputControls = UserInputControls.Accept3dCoordinates | UserInputControls.NullResponseAccepted,
                AppendKeywordsToMessage = _prompt == null,
            };
            if (_prompt == null)
            {
                options.Keywords.Add(StringTable.AngleKeyword(), StringTable.AngleKeywordDisplay(), StringTable.AngleKeywordDisplay());
                options.Keywords.Add(StringTable.RotateKeyword(), StringTable.RotateKeywordDisplay(), StringTable.RotateKeywordDisplay());
            }

            var result = prompts.AcquirePoint(options);
            // Cancel stops the jig. Any other non-OK status, such as a keyword, leaves the preview
            // unchanged.
            if (result.Status == PromptStatus.Cancel) return SamplerStatus.Cancel;
            if (result.Status != PromptStatus.OK) return SamplerStatus.NoChange;

            (Point3d Point, double Rotation)? snap = _rule == null ? null : _walls?.Snap(result.Value, _rule);
            // A snap is tried only when a rule exists. Without a hit, the raw cursor point and the
            // free rotation are used.
            var point = snap.HasValue ? snap.Value.Point : result.Value;
            double rotation = snap.HasValue ? snap.Value.Rotation : _freeRot;
            // A position and rotation equal within 1e-9 return NoChange, which avoids redrawing an
            // unchanged preview.
            if (point.DistanceTo(Point) < 1e-9 && Math.Abs(rotation - Rotation) < 1e-9)
                return SamplerStatus.NoChange;
            Point = point;
            Rotation = rotation;
            return SamplerStatus.OK;
        }

        /// <summary>
        /// Applies the accepted sample to the preview reference.
        /// </summary>
        protected override bool Update()
        {
            var br = (BlockReference)Entity;
            br.Position = Point;
            br.Rotation = Rotation;
            return true;
        }
    }

    /// <summary>
    /// Items are (handle, old id, old index, new id, new index). Db ties the result to the drawing
    /// it was taken from, so ApplySplitResult can check that it is still open.
    /// </summary>
    public sealed record SplitResult(Database Db, IReadOnlyList<(long, int, int, int, int)> Items)
    {
        public int Count => Items.Count;
    }
}
