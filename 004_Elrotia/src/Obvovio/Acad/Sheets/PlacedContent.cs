namespace Obvovio.Acad.Sheets;

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

/// <summary>
/// Draws a figure into a Group on the sheet. Errors propagate so the caller cannot
/// report a replacement that did not happen.
/// </summary>
public static class PlacedContent {

const double Gap = 10000;

public static string Key(string kind, int id) => Resources.StringTable.CachedString579() + kind + Resources.StringTable.CachedString580() + id;

/// <param name="anchorTop">Pin the top-left corner instead of the bottom-left — for
/// stacks that grow downward, where the anchor is the top edge.</param>
public static Result Regenerate(Autodesk.AutoCAD.ApplicationServices.Document doc, string key, string description, Action render, bool anchorTop = false) {
var db = doc.Database;
Point3d? origin = null;
var replaced = false;

using (var tx = db.TransactionManager.StartTransaction()) {
var dict = (DBDictionary)tx.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
if (dict.Contains(key)) {
var group = (Group)tx.GetObject(dict.GetAt(key), OpenMode.ForWrite);
var old = group.GetAllEntityIds();
var topLeft = anchorTop ? (Bounds(tx, old.Cast<ObjectId>()) is { } top ? new Point3d(top.MinPoint.X, top.MaxPoint.Y, 0) : (Point3d?)null) : null;
origin = topLeft ?? Leftmost(tx, old);
foreach (var id in old) {
if (id.IsErased) {
continue;
}

tx.GetObject(id, OpenMode.ForWrite, false, true).Erase();
}

group.Erase();
replaced = true;
}

tx.Commit();
}

var (created, min) = Render(doc, render, origin, anchorTop);
if (created.Length is 0) {
return new Result(replaced, 0, default);
}

Attach(db, key, description, created);
return new Result(replaced, created.Length, min);
}

/// <summary>Replace a figure without anchoring or moving it: the old group is removed,
/// the render action runs, and whatever it appended is grouped under the key.</summary>
public static Result ReplaceRaw(Autodesk.AutoCAD.ApplicationServices.Document doc, string key, string description, Action render) {
var db = doc.Database;
var replaced = Remove(db, key);
var floor = db.Handseed.Value;
render();

ObjectId[] created = [];
var min = Point3d.Origin;
using (var tx = db.TransactionManager.StartTransaction()) {
var modelspace = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
created = [.. modelspace.Cast<ObjectId>().Where(id => id.Handle.Value >= floor && !id.IsErased)];
if (Bounds(tx, created) is { } b) {
min = new Point3d(b.MinPoint.X, b.MinPoint.Y, 0);
}

tx.Commit();
}

if (created.Length is 0) {
return new Result(replaced, 0, default);
}
Attach(db, key, description, created);
return new Result(replaced, created.Length, min);
}

/// <summary>Fit of a render action's drawing without keeping it.</summary>
public static Extents3d? Measure(Database db, Action render) {
using var tx = db.TransactionManager.StartTransaction();
// Handle floor: only what this render appends counts, and an erased entity does not
// count at all.
var floor = db.Handseed.Value;
render();
var modelspace = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
var extents = Bounds(tx, modelspace.Cast<ObjectId>().Where(id => id.Handle.Value >= floor && !id.IsErased).ToArray());
tx.Abort();
return extents;
}

static void Attach(Database d, string key, string description, ObjectId[] ids) {
using var tx = d.TransactionManager.StartTransaction();
var dict = (DBDictionary)tx.GetObject(d.GroupDictionaryId, OpenMode.ForWrite);
var g = new Group(description, false);
dict.SetAt(key, g);
tx.AddNewlyCreatedDBObject(g, true);
g.Append(new ObjectIdCollection(ids));
tx.Commit();
}

public static bool Exists(Database db, string key) {
using var tx = db.TransactionManager.StartOpenCloseTransaction();
var dict = (DBDictionary)tx.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
var found = dict.Contains(key) && ((Group)tx.GetObject(dict.GetAt(key), OpenMode.ForRead)).GetAllEntityIds().Any(id => !id.IsErased);
tx.Commit();
return found;
}

public static bool Remove(Database db, string key) {
using var tx = db.TransactionManager.StartTransaction();
var dict = (DBDictionary)tx.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
if (!dict.Contains(key)) {
tx.Commit();
return false;
}

var group = (Group)tx.GetObject(dict.GetAt(key), OpenMode.ForWrite);
foreach (var id in group.GetAllEntityIds()) {
if (!id.IsErased) {
tx.GetObject(id, OpenMode.ForWrite, false, true).Erase();
}
}

group.Erase();
tx.Commit();
return true;
}

// A CLI invoke has no viewport to pick on; the background process name marks it.
static bool Interactive => !System.Diagnostics.Process.GetCurrentProcess().ProcessName.StartsWith(Resources.StringTable.StringAt27(), StringComparison.OrdinalIgnoreCase);

static (ObjectId[] Created, Point3d Min) Render(Autodesk.AutoCAD.ApplicationServices.Document doc, Action render, Point3d? origin, bool anchorTop) {
var db = doc.Database;
Point3d? freeSpot = origin is null ? FreeSpot(db) : null;
var floor = db.Handseed.Value;
render();

ObjectId[] created;
Extents3d extents;
using (var tx = db.TransactionManager.StartTransaction()) {
var modelspace = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
created = [.. modelspace.Cast<ObjectId>().Where(id => id.Handle.Value >= floor && !id.IsErased)];
var bounds = Bounds(tx, created);
tx.Commit();
if (created.Length is 0 || !bounds.HasValue) {
return (created, Point3d.Origin);
}

extents = bounds.Value;
}

var min = new Point3d(extents.MinPoint.X, extents.MinPoint.Y, 0);
Vector3d? offset = null;
if (origin is { } anchor) {
offset = anchor - (anchorTop ? new Point3d(extents.MinPoint.X, extents.MaxPoint.Y, 0) : min);
} else if (Interactive && PickTopLeft(doc.Editor, extents) is { } pick) {
// Top-left, not bottom-left: the drawing grows DOWN into the sheet, so the corner
// the user pins it by is the one that stays put.
offset = pick - new Point3d(extents.MinPoint.X, extents.MaxPoint.Y, 0);
} else if (freeSpot is { } spot) {
// No pick (a CLI invoke or a cancelled pick): land in the free area.
offset = spot - min;
}

if (offset is { } shift && shift.Length > 1e-6) {
using var fix = db.TransactionManager.StartTransaction();
var matrix = Matrix3d.Displacement(shift);
foreach (var id in created) {
((Entity)fix.GetObject(id, OpenMode.ForWrite, false, true)).TransformBy(matrix);
}

fix.Commit();
// The minimum moved with the whole content.
min += shift;
}
return (created, min);
}

/// <summary>Interactive top-left for a drawing of known fit. The drawing's outline
/// follows the cursor by its top-left corner. <see langword="null"/> codes Esc.</summary>
public static Point3d? PickTopLeft(Editor ed, Extents3d ext, double rotation = 0) {
var frame = new Point3d(ext.MinPoint.X, ext.MaxPoint.Y, 0);
using var probe = new Polyline(4);
probe.AddVertexAt(0, new Point2d(ext.MinPoint.X, ext.MaxPoint.Y), 0, 0, 0);
probe.AddVertexAt(1, new Point2d(ext.MaxPoint.X, ext.MaxPoint.Y), 0, 0, 0);
probe.AddVertexAt(2, new Point2d(ext.MaxPoint.X, ext.MinPoint.Y), 0, 0, 0);
probe.AddVertexAt(3, new Point2d(ext.MinPoint.X, ext.MinPoint.Y), 0, 0, 0);
probe.Closed = true;
probe.ColorIndex = 1; // red — the whole pick is this one frame
if (rotation is not 0) {
// About its own corner: the pointer → corner offset is preserved, so a stamped
// drawing grows off the way the user turned it.
probe.TransformBy(Matrix3d.Rotation(rotation, Vector3d.ZAxis, frame));
}

var jig = new PlacementJig(probe, frame);
return ed.Drag(jig).Status is PromptStatus.OK ? jig.Point : null;
}

sealed class PlacementJig : EntityJig {
public Point3d Point { get; private set; }
Point3d _shown;

public PlacementJig(Polyline probe, Point3d origin) : base(probe) {
_shown = origin;
Point = origin;
}

protected override SamplerStatus Sampler(JigPrompts prompts) {
var opts = new JigPromptPointOptions(Resources.StringTable.aSH());
var res = prompts.AcquirePoint(opts);
if (res.Status is not PromptStatus.OK) {
return SamplerStatus.Cancel;
}

if (res.Value.DistanceTo(Point) < 1e-6) {
return SamplerStatus.NoChange;
}

Point = res.Value;
return SamplerStatus.OK;
}

protected override bool Update() {
((Entity)Entity).TransformBy(Matrix3d.Displacement(Point - _shown));
_shown = Point;
return true;
}
}

static Extents3d? Bounds(Transaction tx, IEnumerable<ObjectId> ids) {
Extents3d? acc = null;
foreach (var id in ids) {
if (id.IsErased || tx.GetObject(id, OpenMode.ForRead) is not Entity e) {
continue;
}

try {
var ext = e.GeometricExtents;
if (acc.HasValue) {
var a = acc.Value;
a.AddExtents(ext);
acc = a;
} else {
acc = ext;
}
} catch {
// Entities without extents throw — skip them.
}
}

return acc;
}

/// <summary>A clear spot just right of everything on the sheet, level with its lowest
/// edge — where a drawing lands when there is no point to put it at. Every visible
/// entity's bounds count, not just the plugin's drawings.</summary>
public static Point3d? FreeSpot(Database db) {
using var tx = db.TransactionManager.StartTransaction();
var modelspace = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
Extents3d? acc = null;
foreach (var id in modelspace) {
if (tx.GetObject(id, OpenMode.ForRead) is not Entity e || !e.Visible) {
continue;
}

try {
var ext = e.GeometricExtents;
if (acc.HasValue) {
var a = acc.Value;
a.AddExtents(ext);
acc = a;
} else {
acc = ext;
}
} catch {
}
}

tx.Commit();

return acc is { } b ? new Point3d(b.MaxPoint.X + Gap, b.MinPoint.Y, 0) : null;
}

static Point3d? Leftmost(Transaction tx, IEnumerable<ObjectId> ids) {
if (Bounds(tx, ids) is { } b) {
return new Point3d(b.MinPoint.X, b.MinPoint.Y, 0);
}
return null;
}

/// <summary>Outcome of <see cref="Regenerate"/>.</summary>
public readonly struct Result {
public Result(bool replaced, int entities, Point3d min) {
Replaced = replaced;
Entities = entities;
Min = min;
}

public bool Replaced { get; }
public int Entities { get; }
public Point3d Min { get; }
}
}
