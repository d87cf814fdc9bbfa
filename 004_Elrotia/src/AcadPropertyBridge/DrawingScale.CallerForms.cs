/*
 * Gives the members of DrawingScale the names and signatures callers use, and most of them pass
 * their arguments straight to one member. Several names therefore share one behaviour: ReadScale,
 * GetScale and Get all return PaperScale, and Update, Attach and SyncSymbolLabels all run
 * RefreshSymbols. Two helpers have their own logic. One makes a standard layer plottable, and the
 * other moves a symbol block's entities to layer 0 with colour ByBlock. The nested WallSnapResult
 * maps Build, From, Project and ResolveAt onto Create and Snap in the same way.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Elrotia.Domain.Lighting;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;

namespace AcadPropertyBridge;

/// <summary>The forms the callers use for the members of <c>DrawingScale.cs</c>, joined to them.</summary>
internal static partial class DrawingScale
{
    /// <summary>A picked symbol place, as the placing commands name it.</summary>
    public readonly record struct PickResult(PromptStatus Status, Point3d Point, double Rotation = 0.0)
    {
        /// <summary>
        /// Copies status, point and rotation unchanged, so a PlacementResult can stand wherever a
        /// PickResult is expected without an explicit cast.
        /// </summary>
        public static implicit operator PickResult(PlacementResult r) => new(r.Status, r.Point, r.Rotation);
    }

    public static int Refresh(Database db) => NormalizeUserSymbolBlocks(db);
    public static ObjectId EnsureTextStyle(Transaction tr, Database db, params string[] legacy) => Obvovio.Acad.Drawing.DrawingStyle.EnsureTextStyle(tr, db, legacy);
    public static void SetScale(Database db, int scale) => StorePaperScale(db, scale);
    public static void EnsureRegApp(Transaction tr, Database db, string app) => RegisterApp(tr, db, app);
    /// <summary>
    /// Seed and EnsureLayer both run EnsureToolingLayers, and neither takes a layer name.
    /// </summary>
    public static void Seed(Database db) => EnsureToolingLayers(db);
    public static void EnsureLayer(Database db) => EnsureToolingLayers(db);
    /// <summary>
    /// ReadScale, GetScale and Get are three names for PaperScale, so for the same drawing they
    /// give the same value.
    /// </summary>
    public static double ReadScale(Database db) => PaperScale(db);
    public static double GetScale(Database db) => PaperScale(db);
    public static double Get(Database db) => PaperScale(db);
    public static Point3d? PlaceholderOrigin(Database db) => FindInsertPoint(db);
    /// <summary>
    /// Update, Attach and SyncSymbolLabels make the same call to RefreshSymbols and return its int
    /// result unchanged.
    /// </summary>
    public static int Update(Database db, IReadOnlyList<ElectricalReceiver> receivers, IReadOnlyList<Panel> panels) => RefreshSymbols(db, receivers, panels);
    public static void Relabel(Database db, IReadOnlyDictionary<long, string> labels) => ApplyLabels(db, labels);
    /// <summary>
    /// Replay takes the SplitResult returned here and passes the negation of redo. So redo true
    /// calls ApplySplitResult with false, and redo false calls it with true.
    /// </summary>
    public static SplitResult ApplySplits(Database db, IReadOnlyList<(int, int, IReadOnlyList<int>)> splits) => RenumberSplits(db, splits);
    /// <summary>Re-applies (<paramref name="redo"/>) or reverts the splits of a result.</summary>
    public static int Replay(SplitResult result, bool redo) => ApplySplitResult(result, !redo);
    public static ObjectId PlaceBox(Database db, Point3d at, double scale) => InsertBox(db, at, scale);
    public static ObjectId PlacePanelSymbol(Database db, Panel panel, Point3d at, double scale, double rotation) => InsertPanel(db, panel, at, scale, rotation);
    public static ObjectId PlaceReceiverSymbol(Database db, ElectricalReceiver ep, int index, Point3d at, double scale, double rotation) => InsertReceiver(db, ep, index, at, scale, rotation);
    public static ObjectId DefineFromProspect(Database db, IReadOnlyList<ObjectId> ids, Point3d at, ElectricalReceiver receiver) => GroupIntoBlock(db, ids, at, receiver);
    public static string ComposePanelLabel(Database db, long handle, string name) => PanelLabelFor(db, handle, name);
    public static void SelectHandles(Editor ed, Database db, IEnumerable<long> handles) => SelectAndZoom(ed, db, handles);
    public static int Attach(Database db, IReadOnlyList<ElectricalReceiver> receivers, IReadOnlyList<Panel> panels) => RefreshSymbols(db, receivers, panels);
    public static int SyncSymbolLabels(Database db, IReadOnlyList<ElectricalReceiver> receivers, IReadOnlyList<Panel> panels) => RefreshSymbols(db, receivers, panels);
    public static string EnsureUgoBlock(Database db, SymbolGeometry geometry, bool user) => EnsureLightingBlock(db, geometry, user);
    /// <summary>
    /// The overload is chosen by argument type: a receiver goes to ReceiverWallRule and a panel to
    /// PanelWallRule.
    /// </summary>
    public static SymbolWallRule WallRuleFor(Database db, ElectricalReceiver ep, double scale) => ReceiverWallRule(db, ep, scale);
    public static SymbolWallRule WallRuleFor(Database db, Panel panel, double scale) => PanelWallRule(db, panel, scale);
    /// <summary>
    /// Rotation is passed by ref in both overloads, so any change DragReceiver or DragPanel makes
    /// to it reaches the caller's variable.
    /// </summary>
    public static PickResult PickPoint(Editor ed, Database db, ElectricalReceiver ep, double scale, ref double rotation, string what, WallSnapResult walls) => DragReceiver(ed, db, ep, scale, ref rotation, what, walls);
    public static PickResult PickPoint(Editor ed, Database db, Panel panel, double scale, ref double rotation, string what, WallSnapResult walls) => DragPanel(ed, db, panel, scale, ref rotation, what, walls);

    /// <summary>A layer as the standard defines it, made to plot.</summary>
    public static void EnsurePrintableLayer(Transaction tr, Database db, string name)
    {
        // The layer must exist before the by-name indexer lookup below, because that lookup reads
        // it from the layer table.
        Elrotia.AcadPlugin.DrawingStandard.EnsureLayer(tr, db, name);
        var layer = (LayerTableRecord)tr.GetObject(((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))[name], OpenMode.ForRead);
        // A layer that already plots stays open for read, so an unchanged layer is never upgraded
        // to write.
        if (layer.IsPlottable) return;
        layer.UpgradeOpen();
        layer.IsPlottable = true;
    }

    /// <summary>Puts every entity of a user symbol block on layer 0 in colour ByBlock, so the block takes its reference's look; true when something changed.</summary>
    private static bool NormalizeSymbolBlock(Transaction tr, Database db, BlockTableRecord btr)
    {
        bool changed = false;
        foreach (ObjectId id in btr)
        {
            // Skips objects that are not entities and entities already on layer 0 with colour
            // index 0 (ByBlock). Only the rest are upgraded, so a block that is already normalized
            // returns false.
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity e || (e.Layer == "0" && e.ColorIndex == 0)) continue;
            e.UpgradeOpen();
            e.Layer = "0";
            e.ColorIndex = 0;
            changed = true;
        }
        return changed;
    }

    internal sealed partial class WallSnapResult
    {
        /// <summary>
        /// Build and From are two names for Create with the same arguments.
        /// </summary>
        public static WallSnapResult Build(Database db, RouteSettings settings) => Create(db, settings);
        public static WallSnapResult From(Database db, RouteSettings settings) => Create(db, settings);
        public (Point3d Point, double Rotation)? Project(Point3d point, SymbolWallRule rule, bool ctrlSuppresses, double? preferredRotation) => Snap(point, rule, ctrlSuppresses, preferredRotation);
        /// <summary>
        /// Unlike Project, ResolveAt always passes false for ctrlSuppresses, and its preferred
        /// rotation defaults to null.
        /// </summary>
        public (Point3d Point, double Rotation)? ResolveAt(Point3d point, SymbolWallRule rule, bool verifyHandle = false, double? preferredRotation = null) => Snap(point, rule, false, preferredRotation);
    }
}
