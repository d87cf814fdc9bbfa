/*
 * Places and maintains text labels that point at symbol block references in a drawing. A label is
 * a dynamic callout block when the drawing has that block definition, otherwise an MLeader. Each
 * label carries XData with the linked symbol's handle, the symbol's position at link time, an
 * optional side flag and an optional kind number, and most maintenance paths read this link back
 * to find the symbol. Placement scores candidate positions against occupied rectangles and leader
 * lines collected from the drawing space. Database events fill a per-drawing change state, and
 * when the document goes quiet the queued changes are processed; the static `_applying` flag makes
 * the handlers ignore edits made by this code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Acad = Autodesk.AutoCAD.ApplicationServices;
using DB = Autodesk.AutoCAD.DatabaseServices;
using Geo = Autodesk.AutoCAD.Geometry;
using Elrotia.WPF;
using Domain = Elrotia.Domain.Plan;
using Resources;
using App.Transactions;

namespace AcadPropertyBridge
{
    internal static partial class LeaderLayout
    {
        /// <summary>XData прив'язки напису до символа: реєстр + handle символа.</summary>
        public const string RegApp = "OBVOVIO_EPLBL";

        /// <summary>Реєстр прив'язки до групи: handle і текст.</summary>
        public const string RegAppGroup = "OBVOVIO_LBLGRP";

        /// <summary>Напіврозмір символа за замовчуванням (мм, 1:1), коли габарит блока невідомий.</summary>
        private const double SymbolR = 2.2;
        /// <summary>Виліт полиці MLeader від краю символа (мм, 1:1).</summary>
        private const double Run = 4.0;
        private const double TextH = 2.5;      // висота тексту полиці (1:1)
        private const double TextLineH = 3.0;  // зсув тексту над полицею (1:1)
        public const string TagTop = "ТЕКСТ1";     // верхній рядок напису
        public const string TagBottom = "ТЕКСТ2";  // нижній рядок напису
        public const string TagRight = "СПРАВА";   // додатковий напис праворуч

        // Параметри динамічного блока виноски: довжина полиці, довжина й кут відводу,
        // дзеркальність і видимість концовки.
        private const string PropShelf = "Расстояние1";
        private const string PropTipLen = "Расстояние2";
        private const string PropTipAng = "Угол2";
        private const string PropFlip = "Отраженное состояние1";
        private const string PropEnd = "Видимость1";
        private const string EndPlain = "1-Линия";

        /// <summary>Відстань від точки вставки блока до початку полиці (одиниці блока).</summary>
        private const double ShelfStart = 50;
        /// <summary>Запас полиці з кожного боку тексту (одиниці блока).</summary>
        private const double ShelfMargin = 220;
        /// <summary>Мінімальна довжина полиці (одиниці блока).</summary>
        private const double ShelfMin = 500;
        /// <summary>Проміжок між кінцем полиці та написом праворуч (одиниці блока).</summary>
        private const double RightGap = 100;
        /// <summary>Запас для короткої полиці (одиниці блока).</summary>
        private const double ShelfMarginShort = 120;

        /// <summary>
        /// Offset from the end of the horizontal run to the kink point of an MLeader, multiplied by
        /// the drawing scale; at scale 100 it is (200, -350).
        /// </summary>
        private static readonly Geo.Vector3d Slope = new Geo.Vector3d(2, -3.5, 0);

        /// <summary>Лінії виносок, розставлених за поточний прохід.</summary>
        private static readonly List<(Geo.Point3d A, Geo.Point3d B)> BusyLines = new();
        /// <summary>
        /// Cache of occupied boxes for one database and the UTC time it was built, reused for 3
        /// seconds. Each box is paired with the handle of the symbol it belongs to, or 0 for label
        /// texts and leaders. `RebuildLeaders` sets it to null to force a fresh scan.
        /// </summary>
        private static (DB.Database Db, DateTime At, List<(long, LabelBox)> Boxes)? _busy;
        /// <summary>
        /// True while this code is changing the drawing itself; the erase and append handlers
        /// return early so those edits are not queued as user changes.
        /// </summary>
        private static bool _applying;
        /// <summary>
        /// Guards the subscription of `ForgetDatabase` to `DatabaseRegistry.Destroyed`, so it
        /// happens once for all attached documents.
        /// </summary>
        private static bool _forgetHooked;

        /// <summary>
        /// Command names compared case-insensitively after `NoteChangeCause` strips leading '_',
        /// '.' and '-'. A match marks the change as caused by undo rather than by a command.
        /// </summary>
        private static readonly HashSet<string> UndoCommands = new(
            StringComparer.OrdinalIgnoreCase)
        { StringTable.qB(), StringTable.qb(), StringTable.qC(), StringTable.qc() };

        /// <summary>Стан змін по кожному відкритому кресленню.</summary>
        private static readonly Dictionary<DB.Database, DocumentChangeState> Docs = new();

        /// <summary>
        /// Only the first occurrence is replaced. Three characters are skipped after its index, so
        /// the separator is taken to be three characters long. The escaped text is what goes into
        /// MText contents, and `RestoreLabelSeparator` reverses it when reading.
        /// </summary>
        public static string EscapeLabelSeparator(string text)
        {
            int i = text.IndexOf(StringTable.sw(), StringComparison.Ordinal);
            if (i >= 0)
                return text.Substring(0, i) + StringTable.CachedString548() + text.Substring(i + 3);
            return text;
        }

        /// <summary>
        /// Unlike the escape, this replaces every occurrence of the escaped form.
        /// </summary>
        public static string RestoreLabelSeparator(string text)
            => text.Replace(StringTable.CachedString548(), StringTable.sw());

        /// <summary>Вставка виноски до символа: блок виноски, якщо він є у кресленні, інакше MLeader.
        /// Прив'язка до символа записується в XData.</summary>
        internal static DB.ObjectId CreateCalloutLeader(DB.Transaction tr, DB.Database db, DB.BlockTableRecord space,
            DB.BlockReference sym, string label, double scale,
            string annoLayer = "EL_ВЫНОСКИ", int linkKind = 0)
        {
            // The text style, layer and XData application name are ensured first, because the
            // XData written below uses that application name and AutoCAD rejects XData whose
            // application is not registered.
            DB.ObjectId style = Elrotia.AcadPlugin.DrawingStandard.EnsureTextStyle(tr, db);
            Elrotia.AcadPlugin.DrawingStandard.EnsureLayer(tr, db, annoLayer);
            DrawingScale.RegisterApp(tr, db, StringTable.oz());
            Geo.Point3d a = sym.Position;
            // відступ від позиції вставки до правого краю символа
            double half = SymbolR * scale;
            // The extents override the default half size only when the right edge lies to the
            // right of the insertion point. Otherwise `SymbolR * scale` is used, which is 220 at
            // scale 100.
            DB.Extents3d? pe = BlockGeometry.GetExtents(sym);
            if (pe != null && pe.GetValueOrDefault().MaxPoint.X > a.X)
                half = pe.GetValueOrDefault().MaxPoint.X - a.X;
            Geo.Point3d start = a + new Geo.Vector3d(half, 0, 0);
            // At scale 100 the kink is start + (400, 0) + (200, -350), so it lies 600 right of and
            // 350 below the symbol's right edge.
            Geo.Point3d kink = start + new Geo.Vector3d(Run * scale, 0, 0) + Slope * scale;
            // The start is moved from the bounding edge onto the symbol's outline, toward the
            // kink.
            start = ShelfAnchorPoint(sym, kink, start);

            var bt = (DB.BlockTable)tr.GetObject(db.BlockTableId, DB.OpenMode.ForRead);
            // When the callout block exists, the position is chosen by `FindLabelPlacement`; kind
            // 1 selects the short shelf. In that case `start` and `kink` are not used.
            if (bt.Has(StringTable.GetString955()))
            {
                (Geo.Point3d tip, Geo.Point3d shelf, bool left) = FindLabelPlacement(
                    tr, db, space, sym, label, scale, linkKind == 1);
                return InsertCalloutBlock(tr, db, space, sym, label, scale, annoLayer, tip, shelf, left,
                    linkKind);
            }
            // без блока виноски — MLeader з текстом
            DB.MLeader ml = new DB.MLeader();
            ml.SetDatabaseDefaults(db);
            ml.Layer = annoLayer;
            ml.ContentType = DB.ContentType.MTextContent;
            DB.MText mt = new DB.MText();
            mt.SetDatabaseDefaults(db);
            mt.TextStyleId = style;
            mt.TextHeight = TextH * scale;
            // The separator is escaped so the MText contents can be restored to the same label
            // text by `ReadLabelText`.
            mt.Contents = EscapeLabelSeparator(label);
            mt.Location = kink;
            ml.MText = mt;
            ml.TextStyleId = style;
            ml.TextHeight = TextH * scale;
            ml.EnableLanding = true;
            ml.EnableDogleg = false;
            // A zero landing gap and a zero arrow size make the leader line meet the text
            // directly, with no arrowhead.
            ml.LandingGap = 0;
            ml.ArrowSize = 0;
            // Both leader directions use the same bottom attachment, so the text sits on the
            // landing whichever side the leader comes from.
            ml.SetTextAttachmentType(DB.TextAttachmentType.AttachmentBottomOfBottom, DB.LeaderDirectionType.LeftLeader);
            ml.SetTextAttachmentType(DB.TextAttachmentType.AttachmentBottomOfBottom, DB.LeaderDirectionType.RightLeader);
            ml.TextAlignmentType = DB.TextAlignmentType.LeftAlignment;
            // The leader line is built from the kink, and the anchor on the symbol is then added
            // as its first vertex.
            int i = ml.AddLeaderLine(kink);
            ml.AddFirstVertex(i, start);
            // The text is lifted `TextLineH * scale` above the kink, which is 300 at scale 100.
            ml.TextLocation = kink + new Geo.Vector3d(0, TextLineH * scale, 0);
            // No side flag is written for an MLeader, so its XData holds only the handle, the
            // position and, when it is nonzero, the kind.
            ml.XData = BuildXData(sym, null, linkKind);
            space.AppendEntity(ml);
            tr.AddNewlyCreatedDBObject(ml, true);
            return ml.ObjectId;
        }

        /// <summary>Точка на контурі символа, до якої веде відвід виноски: найближча опорна точка блока,
        /// точка контуру в напрямку <paramref name="toward"/> або перетин з еліпсом габариту.</summary>
        internal static Geo.Point3d ShelfAnchorPoint(DB.BlockReference sym, Geo.Point3d toward, Geo.Point3d elbow)
        {
            // Terminal points of the block win when there are any; the one nearest to `toward` is
            // taken.
            var anchors = BlockGeometry.GetTerminalPoints(sym, toward.Z);
            if (anchors.Count > 0)
                return anchors.OrderBy(p => p.DistanceTo(toward)).First();
            Geo.Point3d? located = BlockGeometry.OutlinePointToward(sym, toward);
            if (located != null) return located.GetValueOrDefault();

            // Last fallback is the ellipse inscribed in the symbol's extents. Without extents, or
            // when the extents are flat, `elbow` is returned unchanged.
            DB.Extents3d? sb = BlockGeometry.GetExtents(sym);
            if (sb == null) return elbow;
            double cx = (sb.GetValueOrDefault().MinPoint.X + sb.GetValueOrDefault().MaxPoint.X) / 2;
            double cy = (sb.GetValueOrDefault().MinPoint.Y + sb.GetValueOrDefault().MaxPoint.Y) / 2;
            double rx = (sb.GetValueOrDefault().MaxPoint.X - sb.GetValueOrDefault().MinPoint.X) / 2;
            double ry = (sb.GetValueOrDefault().MaxPoint.Y - sb.GetValueOrDefault().MinPoint.Y) / 2;
            double dx = toward.X - cx, dy = toward.Y - cy;
            if (rx <= 1e-9 || ry <= 1e-9) return elbow;
            // `k` scales (dx, dy) onto the ellipse, because (k·dx/rx)² + (k·dy/ry)² = 1. For
            // extents 0..4 by 0..2 and toward (6, 1): cx=2, cy=1, rx=2, ry=1, dx=4, dy=0, k=0.5,
            // which gives (4, 1).
            double k = 1 / Math.Sqrt(dx * dx / (rx * rx) + dy * dy / (ry * ry));
            // A `k` of 1 or more means `toward` lies inside or on the ellipse. When `toward` is
            // the centre, `k` is infinite. In both cases no outline point is used and `elbow` is
            // returned.
            if (!(k < 1)) return elbow;
            return new Geo.Point3d(cx + k * dx, cy + k * dy, sym.Position.Z);
        }

        /// <summary>Відрізок s–e перетинає відрізок c–d (строго всередині обох).</summary>
        private static bool SegmentsCross(Geo.Point3d s, Geo.Point3d e, Geo.Point3d c, Geo.Point3d d)
        {
            // Each pair of orientation values must have strictly opposite signs. Segments that
            // only touch, or that are collinear, give a zero product and do not count as crossing.
            double d1 = OrientationCross(c, d, s), d2 = OrientationCross(c, d, e);
            double d3 = OrientationCross(s, e, c), d4 = OrientationCross(s, e, d);
            return d1 * d2 < 0 && d3 * d4 < 0;
        }

        /// <summary>Зайняті прямокутники креслення: тексти написів, символи й MLeader-виноски.
        /// Кешується на 3 с для одного креслення.</summary>
        private static List<(long, LabelBox)> GetBusyBoxes(DB.Transaction tr, DB.Database db, DB.BlockTableRecord space)
        {
            // The same list instance is returned from the cache. `FindLabelPlacement` appends to
            // it, so boxes placed in one pass stay visible to later placements for up to 3
            // seconds.
            if (_busy is { } c && ReferenceEquals(c.Db, db) &&
                (DateTime.UtcNow - c.At).TotalSeconds < 3) return c.Boxes;
            var res = new List<(long, LabelBox)>();
            foreach (DB.ObjectId id in space)
            {
                if (id.IsErased) continue;
                // The DXF class name is checked before opening, so entities of other types are
                // never opened.
                string tn = id.ObjectClass.DxfName;
                try
                {
                    if (tn == StringTable.CachedString592()
                        && tr.GetObject(id, DB.OpenMode.ForRead) is DB.BlockReference br)
                    {
                        // For a label block, only the boxes of nonblank attributes count, with
                        // handle 0. The block's own extents are not added, so an empty shelf does
                        // not block placement.
                        if (ReadXDataLink(br).HasValue
                            || Elrotia.AcadPlugin.RoomCommands.ReadLightTagHandle(br) != null)
                        {
                            // блок-напис: зайняті лише непорожні атрибути
                            foreach (DB.ObjectId attId in br.AttributeCollection)
                            {
                                var at = tr.GetObject(attId, DB.OpenMode.ForRead) as DB.AttributeReference;
                                if (at != null && !string.IsNullOrWhiteSpace(at.TextString))
                                    res.Add((0L, LabelBox.FromExtents(at.GeometricExtents)));
                            }
                            continue;
                        }
                        // Symbols keep their handle, which lets `FindLabelPlacement` skip the box
                        // of the symbol it is placing a label for.
                        if (IsTrackedSymbol(br) || Elrotia.AcadPlugin.LightControlCommands.HasRouteXData(br))
                            res.Add((br.Handle.Value, LabelBox.FromExtents(BlockGeometry.GetExtents(br) ?? br.GeometricExtents)));
                        continue;
                    }
                    if (tn == StringTable.oV()
                        && tr.GetObject(id, DB.OpenMode.ForRead) is DB.MLeader ml
                        && (ReadXDataLink(ml).HasValue || LeaderLabels.ReadStoredPoint(ml).HasValue
                            || Elrotia.AcadPlugin.RoomCommands.ReadLightTagHandle(ml) != null))
                        res.Add((0L, LabelBox.FromExtents(ml.GeometricExtents)));
                }
                catch { /* пропустити */ }
            }
            _busy = (db, DateTime.UtcNow, res);
            // Placed leader lines are cleared only when the boxes are rebuilt, so lines and boxes
            // from one pass expire together.
            BusyLines.Clear();
            return res;
        }

        /// <summary>Вибір розміщення напису: перебір відстаней і чотирьох діагоналей від символа,
        /// з найменшою кількістю перетинів із зайнятими прямокутниками та лініями.</summary>
        private static (Geo.Point3d Tip, Geo.Point3d Shelf, bool Left) FindLabelPlacement(DB.Transaction tr,
            DB.Database db, DB.BlockTableRecord space, DB.BlockReference sym, string label, double scale,
            bool shortShelf = false)
        {
            // Estimated text width is characters × TextH × scale × 0.62. Ten characters at scale
            // 100 give 10 × 2.5 × 100 × 0.62 = 1550.
            double TextWidth(string s) => s.Length * TextH * scale * 0.62;

            (string top, string bottom, string right) = Domain.PlanLinker.LabelParts(label);
            double margin = shortShelf ? ShelfMarginShort : ShelfMargin;
            // The margin is given in block units, and dividing by 100 and multiplying by scale
            // turns it into drawing units. For 1550 wide text with margin 220 at scale 100, width
            // = 1550 + 440 = 1990, but never less than 5 × scale.
            double width = Math.Max(5 * scale, Math.Max(TextWidth(top), TextWidth(bottom)) + 2 * margin / 100.0 * scale);
            double rightWidth = right.Length > 0 ? 1 * scale + TextWidth(right) : 0;
            double pad = 0.5 * scale;
            double above = 3.4 * scale;
            // The box reaches lower when there is a bottom line: 3.6 × scale instead of 1.2 ×
            // scale.
            double below = (bottom.Length > 0 ? 3.6 : 1.2) * scale;
            Geo.Point3d center = sym.Position;
            double rx = SymbolR * scale;
            double ry = SymbolR * scale;
            DB.Extents3d? ext = BlockGeometry.GetExtents(sym);
            if (ext != null)
            {
                DB.Extents3d e = ext.GetValueOrDefault();
                // The symbol's centre and half sizes come from its extents when it has them. The
                // radii are kept at 1e-6 or more so the tip formula below never divides by zero.
                center = new Geo.Point3d((e.MinPoint.X + e.MaxPoint.X) / 2, (e.MinPoint.Y + e.MaxPoint.Y) / 2, center.Z);
                rx = Math.Max(1e-6, (e.MaxPoint.X - e.MinPoint.X) / 2);
                ry = Math.Max(1e-6, (e.MaxPoint.Y - e.MinPoint.Y) / 2);
            }
            List<(long, LabelBox)> busy = GetBusyBoxes(tr, db, space);
            long own = sym.Handle.Value;
            (Geo.Point3d, Geo.Point3d, bool, LabelBox)? best = null;
            int bestScore = int.MaxValue;
            double diag = Math.Sqrt(0.5);
            // The outer loop tries distances nearest first, with closer steps for a short shelf.
            // The inner loop tries the diagonals in the order right-down, right-up, left-down,
            // left-up.
            foreach (double dist in shortShelf ? new double[] { TextH, 4.5, 7, 10 } : new double[] { 5, 9, 13, 18 })
            {
                foreach ((int sx, int sy) in new[] { (1, -1), (1, 1), (-1, -1), (-1, 1) })
                {
                    var dir = new Geo.Vector3d(sx * diag, sy * diag, 0);
                    // The tip lies where the diagonal meets the ellipse of the symbol. For a
                    // circle of radius 220, tip = centre + dir × 220.
                    Geo.Point3d tip = center + dir * (1 / Math.Sqrt(dir.X * dir.X / (rx * rx) + dir.Y * dir.Y / (ry * ry)));
                    Geo.Point3d end = tip + dir * (dist * scale);
                    bool left = sx < 0;
                    // For the left side the box grows leftward from the shelf end, including room
                    // for the right-hand text. For the right side it grows rightward. Either way
                    // there is a `pad` of slack at the shelf end.
                    LabelBox box = left
                        ? new LabelBox(end.X - width - rightWidth - pad, end.Y - below, end.X + pad, end.Y + above)
                        : new LabelBox(end.X - pad, end.Y - below, end.X + width + rightWidth + pad, end.Y + above);
                    // Penalties are 10 for overlapping an occupied box, 3 when the leader passes
                    // through one, 2 when it crosses an already placed leader, and 3 when the box
                    // covers such a leader.
                    int score = 0;
                    foreach ((long handle, LabelBox other) in busy)
                    {
                        // The symbol's own box is ignored, since every leader must start at it.
                        if (handle == own) continue;
                        if (other.Intersects(box)) score += 10;
                        if (other.CrossesSegment(tip, end)) score += 3;
                    }
                    foreach ((Geo.Point3d p, Geo.Point3d q) in BusyLines)
                    {
                        if (SegmentsCross(tip, end, p, q)) score += 2;
                        if (box.CrossesSegment(p, q)) score += 3;
                    }
                    // A strict comparison keeps the earliest candidate on ties. A zero score stops
                    // both loops at once.
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = (tip, end, left, box);
                        if (score == 0) break;
                    }
                }
                if (bestScore == 0) break;
            }
            // `best` is always set, because the first candidate's score is finite and below
            // `int.MaxValue`.
            var chosen = best.Value;
            // The chosen box and leader go into the shared lists, so further labels placed in the
            // same pass avoid them.
            busy.Add((0L, chosen.Item4));
            BusyLines.Add((chosen.Item1, chosen.Item2));
            // The symbol's own box is added if the scan did not already record it, so other
            // symbols' labels avoid it later.
            if (!busy.Any(x => x.Item1 == own))
                busy.Add((own, new LabelBox(center.X - rx, center.Y - ry, center.X + rx, center.Y + ry)));
            // The returned tip is moved onto the symbol's outline toward the shelf end, with the
            // ellipse tip as fallback.
            return (ShelfAnchorPoint(sym, chosen.Item2, chosen.Item1), chosen.Item2, chosen.Item3);
        }

        private static DB.ObjectId InsertCalloutBlock(DB.Transaction tr, DB.Database db, DB.BlockTableRecord space,
            DB.BlockReference sym, string label, double scale, string layer, Geo.Point3d tip, Geo.Point3d shelf,
            bool left = false, int linkKind = 0)
        {
            // The block scale is the drawing scale / 100; at scale 100 the block is inserted at
            // 1:1, so `ShelfStart` becomes 50 drawing units.
            double ratio = scale / 100.0;
            (string top, string bottom, string right) = Domain.PlanLinker.LabelParts(label);
            // The insertion point is offset by `ShelfStart` toward the text side. This makes
            // `GetShelfPoint`, which steps back by the same amount according to the flip, return
            // exactly `shelf`.
            DB.ObjectId id = Elrotia.AcadPlugin.BlockLibrary.Insert(tr, db, space, StringTable.GetString955(),
                shelf + new Geo.Vector3d((left ? -ShelfStart : ShelfStart) * ratio, 0, 0), ratio, 0,
                new Dictionary<string, string>
                {
                    [StringTable.la()] = top,
                    [StringTable.lr()] = bottom,
                    [StringTable.Lz()] = right
                }, 0, 0);
            var br = (DB.BlockReference)tr.GetObject(id, DB.OpenMode.ForWrite);
            br.Layer = layer;
            SetDynProp(br, StringTable.aCz(), StringTable.acA());
            // The flip is set before `PointLeaderAt`, because `PointLeaderAt` reads the flip to
            // decide which end of the shelf the leader starts from.
            if (left)
                SetDynProp(br, StringTable.lW(), (short)1);
            PointLeaderAt(br, tip);
            br.XData = BuildXData(sym, left, linkKind);
            // Layout runs last, after the texts, the flip and the leader are set, so the shelf
            // length fits the text.
            LayoutLabelAttributes(tr, br);
            return id;
        }

        /// <summary>
        /// Inserts an unflipped label block with no symbol link and no XData. The right-hand
        /// attribute is given the blank string table value. Without a tip, the leader length is set
        /// to one block unit.
        /// </summary>
        internal static DB.ObjectId InsertLabelBlock(DB.Transaction tr, DB.Database db, DB.BlockTableRecord space,
            Geo.Point3d shelf, Geo.Point3d? tip, string top, string bottom, string layer, double scale)
        {
            double ratio = scale / 100.0;
            DB.ObjectId id = Elrotia.AcadPlugin.BlockLibrary.Insert(tr, db, space, StringTable.GetString955(),
                shelf + new Geo.Vector3d(ShelfStart * ratio, 0, 0), ratio, 0,
                new Dictionary<string, string>
                {
                    [StringTable.la()] = top,
                    [StringTable.lr()] = bottom,
                    [StringTable.Lz()] = StringTable.StringAt23()
                }, 0, 0);
            var br = (DB.BlockReference)tr.GetObject(id, DB.OpenMode.ForWrite);
            br.Layer = layer;
            SetDynProp(br, StringTable.aCz(), StringTable.acA());
            if (tip.HasValue)
                PointLeaderAt(br, tip.GetValueOrDefault());
            else
                SetDynDistance(br, StringTable.lU(), 1);
            LayoutLabelAttributes(tr, br);
            return id;
        }

        /// <summary>
        /// Only attributes whose text actually differs are rewritten, and the layout is redone only
        /// when at least one of them changed.
        /// </summary>
        internal static void SetLabelTexts(DB.Transaction tr, DB.BlockReference br, string top, string bottom)
        {
            bool changed = false;
            foreach ((string tag, string value) in new[] { (StringTable.la(), top), (StringTable.lr(), bottom) })
            {
                DB.AttributeReference att = FindAttribute(tr, br, tag, DB.OpenMode.ForWrite);
                if (att != null && att.TextString != value)
                {
                    att.TextString = value;
                    changed = true;
                }
            }
            if (changed)
                LayoutLabelAttributes(tr, br);
        }

        internal static DB.ObjectId GetTextStyleId(DB.Transaction tr, DB.Database db)
            => Elrotia.AcadPlugin.DrawingStandard.EnsureTextStyle(tr, db);

        /// <summary>
        /// Only the first writable property with the given name is set. Errors are swallowed, so a
        /// value the property rejects leaves it unchanged. Nothing happens for a non-dynamic block.
        /// </summary>
        private static void SetDynProp(DB.BlockReference br, string name, object value)
        {
            if (!br.IsDynamicBlock) return;
            foreach (DB.DynamicBlockReferenceProperty p in br.DynamicBlockReferencePropertyCollection)
            {
                if (p.ReadOnly || p.PropertyName != name) continue;
                try { p.Value = value; }
                catch { }
                return;
            }
        }

        /// <summary>
        /// Returns the first property with that name, read-only ones included, or null when there
        /// is none.
        /// </summary>
        private static object GetDynProp(DB.BlockReference br, string name)
        {
            if (!br.IsDynamicBlock) return null;
            foreach (DB.DynamicBlockReferenceProperty p in br.DynamicBlockReferencePropertyCollection)
            {
                if (p.PropertyName == name) return p.Value;
            }
            return null;
        }

        /// <summary>Відстань-параметр у одиницях блока (без масштабу вставки).</summary>
        private static double? GetDynDistance(DB.BlockReference br, string name)
        {
            // Dynamic distances are stored in drawing units, so dividing by the absolute X scale
            // gives block units: 1200 at scale 2 reads as 600. Null is returned when the property
            // is missing or the scale is practically zero.
            double s = Math.Abs(br.ScaleFactors.X);
            object value = GetDynProp(br, name);
            if (value == null || !(s > 1e-12)) return null;
            return Convert.ToDouble(value) / s;
        }

        /// <summary>
        /// Inverse of `GetDynDistance`: block units are multiplied by the X scale before they are
        /// stored.
        /// </summary>
        private static void SetDynDistance(DB.BlockReference br, string name, double value)
            => SetDynProp(br, name, value * Math.Abs(br.ScaleFactors.X));

        private static bool IsFlipped(DB.BlockReference br)
        {
            object value = GetDynProp(br, StringTable.lW());
            // Any nonzero flip value counts as flipped; a missing property counts as not flipped.
            return value != null && Convert.ToInt32(value) != 0;
        }

        /// <summary>Спрямовує відвід блока виноски на точку <paramref name="target"/>.</summary>
        internal static void PointLeaderAt(DB.BlockReference br, Geo.Point3d target)
        {
            // The leader starts at the shelf start point, computed with the same formula as
            // `GetShelfPoint`.
            double s = Math.Abs(br.ScaleFactors.X);
            bool flipped = IsFlipped(br);
            Geo.Point3d start = br.Position + new Geo.Vector3d((flipped ? ShelfStart : -ShelfStart) * s, 0, 0);
            Geo.Vector3d v = target - start;
            // A target that coincides with the start leaves both parameters unchanged.
            if (v.Length < 1e-9) return;
            double angle = Math.Atan2(v.Y, v.X);
            // The angle is normalised to [0, 2π); a target straight below gives atan2 = −π/2,
            // stored as 3π/2.
            if (angle < 0) angle += 2 * Math.PI;
            SetDynDistance(br, StringTable.lU(), v.Length / s);
            SetDynProp(br, StringTable.lu(), angle);
        }

        /// <summary>Повна ширина напису: полиця + напис праворуч (одиниці креслення).</summary>
        internal static double GetLabelExtent(DB.Transaction tr, DB.BlockReference br)
        {
            // The layout runs first, so the shelf length and the right-hand text are up to date
            // before they are measured.
            double s = Math.Abs(br.ScaleFactors.X);
            LayoutLabelAttributes(tr, br);
            double shelf = GetDynDistance(br, StringTable.lT()).GetValueOrDefault(ShelfMin);
            double right = AttributeWidth(FindAttribute(tr, br, StringTable.Lz()));
            // With a shelf of 800 block units, scale 1 and a 300-wide right text, the extent is
            // 800 + 100 + 300 = 1200. Without right text it is just the shelf.
            return shelf * s + (right > 0 ? RightGap * s + right : 0);
        }

        internal static void MoveLabelToShelf(DB.Transaction tr, DB.BlockReference label, DB.BlockReference sym,
            Geo.Point3d tip, Geo.Point3d shelf, bool left)
        {
            double s = Math.Abs(label.ScaleFactors.X);
            // The flip is set before moving, because the position offset and the later
            // `PointLeaderAt` both depend on the side.
            SetDynProp(label, StringTable.lW(), (short)(left ? 1 : 0));
            Geo.Point3d pos = shelf + new Geo.Vector3d((left ? -ShelfStart : ShelfStart) * s, 0, 0);
            if (pos.DistanceTo(label.Position) > 1e-9)
                label.TransformBy(Geo.Matrix3d.Displacement(pos - label.Position));
            // The leader is aimed at the outline point toward the shelf, with `tip` used when no
            // outline point is found.
            PointLeaderAt(label, ShelfAnchorPoint(sym, shelf, tip));
            LayoutLabelAttributes(tr, label);
            // The XData is rewritten with the new side while keeping the stored kind.
            label.XData = BuildXData(sym, left, ReadXDataInt(label));
        }

        internal static Geo.Point3d? GetLeaderEndPoint(DB.BlockReference br)
        {
            double? length = GetDynDistance(br, StringTable.lU());
            object angle = length.HasValue ? GetDynProp(br, StringTable.lu()) : null;
            if (!length.HasValue || angle == null) return null;
            double s = Math.Abs(br.ScaleFactors.X);
            double a = Convert.ToDouble(angle);
            // Reverses `PointLeaderAt`: end = shelf start + (cos a, sin a) × length × scale. Null
            // is returned when either parameter is missing.
            return GetShelfPoint(br) + new Geo.Vector3d(Math.Cos(a), Math.Sin(a), 0) * (length.GetValueOrDefault() * s);
        }

        internal static Geo.Point3d GetShelfPoint(DB.BlockReference br)
            => br.Position + new Geo.Vector3d((IsFlipped(br) ? ShelfStart : -ShelfStart) * Math.Abs(br.ScaleFactors.X), 0, 0);

        /// <summary>Кінець відводу лежить біля символа (не далі ShelfStart·scale від його контуру).</summary>
        internal static bool IsNearShelf(DB.BlockReference sym, Geo.Point3d point, double scale)
        {
            // `scale` here is the label's block scale, so at scale 1 the tolerance is 50 drawing
            // units from the outline.
            double tol = ShelfStart * scale;
            Geo.Point3d? near = BlockGeometry.OutlinePointToward(sym, point);
            if (near != null) return near.GetValueOrDefault().DistanceTo(point) <= tol;
            DB.Extents3d? e = BlockGeometry.GetExtents(sym);
            // Without extents the symbol cannot be measured, and every point counts as near.
            // Otherwise the point must lie inside the extents grown by the tolerance.
            if (e == null) return true;
            DB.Extents3d ext = e.GetValueOrDefault();
            return point.X >= ext.MinPoint.X - tol &&
                   point.X <= ext.MaxPoint.X + tol &&
                   point.Y >= ext.MinPoint.Y - tol &&
                   point.Y <= ext.MaxPoint.Y + tol;
        }

        /// <summary>Новий масштаб блока напису: висоти атрибутів за визначенням блока,
        /// переставлення, якщо напис опинився далеко від символа.</summary>
        internal static bool RescaleLabel(DB.Transaction tr, DB.BlockReference label, DB.BlockReference sym, double newScale)
        {
            // False is returned, with nothing changed, only for a zero current scale or a
            // non-positive new scale.
            double s = Math.Abs(label.ScaleFactors.X);
            if (s < 1e-12 || newScale <= 0) return false;
            double k = newScale / s;
            if (Math.Abs(k - 1) > 1e-9)
                label.TransformBy(Geo.Matrix3d.Scaling(k, sym?.Position ?? label.Position));
            foreach (DB.ObjectId id in label.AttributeCollection)
            {
                if (tr.GetObject(id, DB.OpenMode.ForRead) is not DB.AttributeReference att) continue;
                // Each attribute's height is set to its definition height × the new scale, using a
                // relative tolerance to skip heights that already match.
                double? h = GetAttributeDefHeight(tr, label, att.Tag);
                if (!h.HasValue) continue;
                double target = h.GetValueOrDefault() * newScale;
                if (Math.Abs(att.Height - target) <= 1e-6 * Math.Max(1, target)) continue;
                att.UpgradeOpen();
                att.Height = target;
                try { att.AdjustAlignment(label.Database); }
                catch { }
            }
            if (sym != null)
            {
                // A label left too far away is placed again. The block scale × 100 is the drawing
                // scale that `FindLabelPlacement` expects, which is the inverse of `ratio` in
                // `InsertCalloutBlock`.
                if (IsFarFromLabel(label, sym, newScale))
                {
                    string text = ReadLabelText(label);
                    if (text != null)
                    {
                        var space = (DB.BlockTableRecord)tr.GetObject(label.OwnerId, DB.OpenMode.ForRead);
                        var place = FindLabelPlacement(tr, label.Database, space, sym, text, newScale * 100.0,
                            ReadXDataInt(label) == 1);
                        MoveLabelToShelf(tr, label, sym, place.Tip, place.Shelf, place.Left);
                        return true;
                    }
                }
                // Otherwise only the leader is re-aimed, and the link is rewritten with the
                // symbol's current position and side.
                PointLeaderAt(label, ShelfAnchorPoint(sym, GetShelfPoint(label), sym.Position));
                label.XData = BuildXData(sym, IsFlipped(label), ReadXDataInt(label));
            }
            LayoutLabelAttributes(tr, label);
            return true;
        }

        internal static bool IsFarFromLabel(DB.BlockReference label, DB.BlockReference sym, double scale)
        {
            Geo.Point3d shelf = GetShelfPoint(label);
            DB.Extents3d? e = BlockGeometry.GetExtents(sym);
            // The distance is measured from the shelf start to the symbol's extents box (0 when
            // inside). The limit is 30000 × block scale, so at scale 1 a label more than 30000
            // units away counts as far.
            if (e == null) return shelf.DistanceTo(sym.Position) > 30000 * scale;
            DB.Extents3d ext = e.GetValueOrDefault();
            double dx = Math.Max(0, Math.Max(ext.MinPoint.X - shelf.X, shelf.X - ext.MaxPoint.X));
            double dy = Math.Max(0, Math.Max(ext.MinPoint.Y - shelf.Y, shelf.Y - ext.MaxPoint.Y));
            return Math.Sqrt(dx * dx + dy * dy) > 30000 * scale;
        }

        private static double? GetAttributeDefHeight(DB.Transaction tr, DB.BlockReference br, string tag)
        {
            try
            {
                // Dynamic references read the dynamic block definition, so the height comes from
                // the definition the user edits. The first tag match wins, and errors yield null.
                var btr = (DB.BlockTableRecord)tr.GetObject(
                    br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord, DB.OpenMode.ForRead);
                foreach (DB.ObjectId id in btr)
                {
                    if (tr.GetObject(id, DB.OpenMode.ForRead) is DB.AttributeDefinition def &&
                        string.Equals(def.Tag, tag, StringComparison.OrdinalIgnoreCase))
                        return def.Height;
                }
            }
            catch { }
            return null;
        }

        /// <summary>Оновлює всі написи креслення: переставляє далекі від символа, підганяє полиці й відводи.</summary>
        internal static int RefreshLeaderLabels(DB.Database db)
        {
            // All edits run inside `BeginApplying`, so the change handlers do not queue them
            // again.
            int count = 0;
            using (BeginApplying())
            using (DB.Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (DB.BlockTableRecord)tr.GetObject(DB.SymbolUtilityServices.GetBlockModelSpaceId(db), DB.OpenMode.ForRead);
                foreach (DB.ObjectId id in ms)
                {
                    if (id.ObjectClass.DxfName != StringTable.CachedString592()) continue;
                    if (tr.GetObject(id, DB.OpenMode.ForRead) is not DB.BlockReference label) continue;
                    var link = ReadXDataLink(label);
                    // Only dynamic block labels with a symbol link are handled; MLeaders and
                    // labels without a shelf parameter are skipped.
                    if (!link.HasValue || !label.IsDynamicBlock) continue;
                    double? shelf = GetDynDistance(label, StringTable.lT());
                    if (!shelf.HasValue) continue;
                    // The symbol is null when its handle no longer resolves or it is erased. Such
                    // labels only get their shelf length checked.
                    DB.BlockReference sym = db.TryGetObjectId(new DB.Handle(link.GetValueOrDefault().Item1), out DB.ObjectId symId) && !symId.IsErased
                        ? tr.GetObject(symId, DB.OpenMode.ForRead) as DB.BlockReference
                        : null;
                    double s = Math.Abs(label.ScaleFactors.X);
                    // The leader is re-aimed when its end has drifted away from the symbol's
                    // outline.
                    bool repoint = sym != null && GetLeaderEndPoint(label) is Geo.Point3d end && !IsNearShelf(sym, end, s);
                    // A label far from its symbol is placed again from scratch and counted once;
                    // the other checks are skipped for it.
                    if (sym != null && IsFarFromLabel(label, sym, s))
                    {
                        string text = ReadLabelText(label);
                        if (text != null)
                        {
                            label.UpgradeOpen();
                            var place = FindLabelPlacement(tr, db, ms, sym, text, s * 100.0, ReadXDataInt(label) == 1);
                            MoveLabelToShelf(tr, label, sym, place.Tip, place.Shelf, place.Left);
                            count++;
                            continue;
                        }
                    }
                    // Otherwise the label is touched only if it needs re-aiming or its shelf
                    // differs from the text's need by more than one block unit.
                    if (repoint || !(Math.Abs(RequiredShelfLength(tr, label) - shelf.GetValueOrDefault()) <= 1))
                    {
                        label.UpgradeOpen();
                        if (repoint)
                            PointLeaderAt(label, ShelfAnchorPoint(sym, GetShelfPoint(label), sym.Position));
                        LayoutLabelAttributes(tr, label);
                        count++;
                    }
                }
                tr.Commit();
                return count;
            }
        }

        /// <summary>Довжина полиці (NaN, якщо параметра немає) і ширина найдовшого рядка.</summary>
        internal static (double Shelf, double Text) GetLabelSizes(DB.Transaction tr, DB.BlockReference br)
        {
            // The shelf is in block units, but the text width is the attribute's extents width in
            // drawing units, so the two differ by the block scale.
            return (GetDynDistance(br, StringTable.lT()).GetValueOrDefault(double.NaN),
                Math.Max(AttributeWidth(FindAttribute(tr, br, StringTable.la())),
                         AttributeWidth(FindAttribute(tr, br, StringTable.lr()))));
        }

        /// <summary>
        /// The first attribute whose tag matches without regard to case is returned. With
        /// `ForWrite` it is opened for read and then upgraded. Null is returned when there is no
        /// such tag.
        /// </summary>
        private static DB.AttributeReference FindAttribute(DB.Transaction tr, DB.BlockReference br, string tag,
            DB.OpenMode mode = DB.OpenMode.ForRead)
        {
            foreach (DB.ObjectId id in br.AttributeCollection)
            {
                if (tr.GetObject(id, DB.OpenMode.ForRead) is DB.AttributeReference att &&
                    string.Equals(att.Tag, tag, StringComparison.OrdinalIgnoreCase))
                {
                    if (mode == DB.OpenMode.ForWrite)
                        att.UpgradeOpen();
                    return att;
                }
            }
            return null;
        }

        private static double AttributeWidth(DB.AttributeReference att)
        {
            // Blank text has zero width. When extents cannot be computed, the width is estimated
            // as characters × height × 0.65.
            if (att == null || string.IsNullOrWhiteSpace(att.TextString)) return 0;
            try
            {
                DB.Extents3d e = att.GeometricExtents;
                return e.MaxPoint.X - e.MinPoint.X;
            }
            catch
            {
                return att.TextString.Length * att.Height * 0.65;
            }
        }

        /// <summary>
        /// The flip property is set first, then the label is mirrored to that side, laid out and
        /// relinked, keeping the stored kind.
        /// </summary>
        internal static void SetLabelSide(DB.Transaction tr, DB.BlockReference label, DB.BlockReference sym, bool left)
        {
            SetDynProp(label, StringTable.lW(), (short)(left ? 1 : 0));
            MirrorToSide(label, sym, left);
            LayoutLabelAttributes(tr, label);
            label.XData = BuildXData(sym, left, ReadXDataInt(label));
        }

        /// <summary>Переносить напис на бік символа, що відповідає його дзеркальності.</summary>
        private static void MirrorToSide(DB.BlockReference label, DB.BlockReference sym, bool left)
        {
            // The mirror line is the symbol's extents centre X, or its insertion X when there are
            // no extents.
            double mid = sym.Position.X;
            DB.Extents3d? e = BlockGeometry.GetExtents(sym);
            if (e != null)
                mid = (e.GetValueOrDefault().MinPoint.X + e.GetValueOrDefault().MaxPoint.X) / 2;
            // A label on the wrong side is reflected across the mirror line. With mid 100, a label
            // at x 60 and `left` false, it moves by 80 to x 140.
            if ((label.Position.X < mid) != left)
                label.TransformBy(Geo.Matrix3d.Displacement(new Geo.Vector3d(2 * (mid - label.Position.X), 0, 0)));
            double s = Math.Abs(label.ScaleFactors.X);
            // The shelf start uses the same side offset as `GetShelfPoint`, with `left` taken as
            // the flip.
            Geo.Point3d shelf = label.Position + new Geo.Vector3d((left ? ShelfStart : -ShelfStart) * s, 0, 0);
            PointLeaderAt(label, ShelfAnchorPoint(sym, shelf, sym.Position));
        }

        private static double? GetAttributeDefinitionY(DB.Transaction tr, DB.BlockReference br, string tag)
        {
            try
            {
                var btr = (DB.BlockTableRecord)tr.GetObject(
                    br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord, DB.OpenMode.ForRead);
                foreach (DB.ObjectId id in btr)
                {
                    if (tr.GetObject(id, DB.OpenMode.ForRead) is DB.AttributeDefinition def &&
                        string.Equals(def.Tag, tag, StringComparison.OrdinalIgnoreCase))
                        return def.Justify != DB.AttachmentPoint.BaseLeft ? def.AlignmentPoint.Y : def.Position.Y;
                }
            }
            catch { }
            return null;
        }

        private static bool HasMirroredAttributes(DB.Transaction tr, DB.BlockReference br)
        {
            foreach (DB.ObjectId id in br.AttributeCollection)
            {
                if (tr.GetObject(id, DB.OpenMode.ForRead) is DB.AttributeReference att &&
                    (att.IsMirroredInX || att.IsMirroredInY))
                    return true;
            }
            return false;
        }

        /// <summary>Потрібна довжина полиці під текст (одиниці блока).</summary>
        private static double RequiredShelfLength(DB.Transaction tr, DB.BlockReference br)
        {
            // The text width is in drawing units and is divided by the scale to get block units,
            // then a margin is added on each side. 1550 wide text at scale 1 needs 1550 + 440 =
            // 1990, or 1550 + 240 for kind 1. Blank texts fall back to the 500 minimum.
            double width = Math.Max(AttributeWidth(FindAttribute(tr, br, StringTable.la())),
                                    AttributeWidth(FindAttribute(tr, br, StringTable.lr())));
            return Math.Max(ShelfMin, width / Math.Abs(br.ScaleFactors.X) +
                2 * (ReadXDataInt(br) == 1 ? ShelfMarginShort : ShelfMargin));
        }

        /// <summary>Розкладка атрибутів блока напису: без дзеркальних текстів, полиця під текст,
        /// рядки посередині полиці, напис праворуч — за кінцем полиці.</summary>
        internal static void LayoutLabelAttributes(DB.Transaction tr, DB.BlockReference br)
        {
            double s = Math.Abs(br.ScaleFactors.X);
            if (s < 1e-12) return;
            foreach (DB.ObjectId id in br.AttributeCollection)
            {
                if (tr.GetObject(id, DB.OpenMode.ForRead) is not DB.AttributeReference att) continue;
                // Mirroring the block reference mirrors its attribute texts too, so any mirrored
                // text is turned back to read normally.
                if (!att.IsMirroredInX && !att.IsMirroredInY) continue;
                att.UpgradeOpen();
                att.IsMirroredInX = false;
                att.IsMirroredInY = false;
                try { att.AdjustAlignment(br.Database); }
                catch { }
            }
            double need = RequiredShelfLength(tr, br);
            double? shelf = GetDynDistance(br, StringTable.lT());
            // The shelf is resized only when it differs from the need by more than one block unit.
            if (shelf.HasValue && Math.Abs(shelf.GetValueOrDefault() - need) > 1)
                SetDynDistance(br, StringTable.lT(), need);
            bool flipped = IsFlipped(br);
            // The line centre is the middle of the shelf measured from the insertion point, since
            // the shelf starts `ShelfStart` behind it. A shelf of 1990 at scale 1 gives cx = 945,
            // negated when flipped.
            double cx = (GetDynDistance(br, StringTable.lT()).GetValueOrDefault(need) / 2 - ShelfStart) * s * (flipped ? -1 : 1);
            foreach (string tag in new[] { StringTable.la(), StringTable.lr() })
            {
                DB.AttributeReference att = FindAttribute(tr, br, tag);
                // Base-left attributes are skipped, because their placement does not follow the
                // alignment point.
                if (att == null || att.Justify == DB.AttachmentPoint.BaseLeft) continue;
                double? y = GetAttributeDefinitionY(tr, br, tag);
                if (!y.HasValue) continue;
                var p = new Geo.Point3d(br.Position.X + cx, br.Position.Y + y.GetValueOrDefault() * s, att.AlignmentPoint.Z);
                if (p.DistanceTo(att.AlignmentPoint) <= 1e-6 * s) continue;
                att.UpgradeOpen();
                att.AlignmentPoint = p;
                try { att.AdjustAlignment(br.Database); }
                catch { }
            }
            DB.AttributeReference right = FindAttribute(tr, br, StringTable.Lz(), DB.OpenMode.ForWrite);
            if (right == null) return;
            // The right-hand text goes `RightGap` past the required shelf end: (need − 50 + 100) ×
            // scale from the insertion point, on the text side.
            Geo.Point3d rp = br.Position + new Geo.Vector3d((need - ShelfStart + RightGap) * s * (flipped ? -1 : 1), 0, 0);
            // A flipped label anchors the right-hand text on its right edge, so the text grows
            // away from the shelf.
            right.Justify = flipped ? DB.AttachmentPoint.MiddleRight : DB.AttachmentPoint.MiddleLeft;
            right.AlignmentPoint = rp;
            try { right.AdjustAlignment(br.Database); }
            catch { }
        }

        /// <summary>
        /// Entries are written in a fixed order: application name, symbol handle, symbol position,
        /// optional 16-bit side flag, and a 32-bit kind only when it is nonzero. A missing kind
        /// therefore reads back as 0 in `ReadXDataInt`.
        /// </summary>
        private static DB.ResultBuffer BuildXData(DB.BlockReference sym, bool? left = null, int kind = 0)
        {
            var rb = new DB.ResultBuffer(
                new DB.TypedValue((int)DB.DxfCode.ExtendedDataRegAppName, StringTable.oz()),
                new DB.TypedValue((int)DB.DxfCode.ExtendedDataHandle, sym.Handle.ToString()),
                new DB.TypedValue((int)DB.DxfCode.ExtendedDataWorldXCoordinate, sym.Position));
            if (left.HasValue)
                rb.Add(new DB.TypedValue((int)DB.DxfCode.ExtendedDataInteger16, (short)(left.GetValueOrDefault() ? 1 : 0)));
            if (kind != 0)
                rb.Add(new DB.TypedValue((int)DB.DxfCode.ExtendedDataInteger32, kind));
            return rb;
        }

        /// <summary>
        /// Returns the first 32-bit integer in the label's link XData, or 0 when there is none or
        /// reading fails.
        /// </summary>
        public static int ReadXDataInt(DB.DBObject obj)
        {
            try
            {
                using (DB.ResultBuffer rb = obj.GetXDataForApplication(StringTable.oz()))
                {
                    if (rb == null) return 0;
                    foreach (DB.TypedValue tv in rb.AsArray())
                    {
                        if (tv.TypeCode == (int)DB.DxfCode.ExtendedDataInteger32)
                            return Convert.ToInt32(tv.Value);
                    }
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Reads the group link under a separate application name. The handle may be stored as a
        /// Handle, a long or a hexadecimal string, and the first handle entry is used.
        /// </summary>
        public static long? ReadXDataHandle(DB.DBObject obj)
        {
            try
            {
                using (DB.ResultBuffer rb = obj.GetXDataForApplication(StringTable.aca()))
                {
                    if (rb == null) return null;
                    foreach (DB.TypedValue tv in rb.AsArray())
                    {
                        if (tv.TypeCode == (int)DB.DxfCode.ExtendedDataHandle)
                        {
                            return tv.Value switch
                            {
                                DB.Handle h => (long?)h.Value,
                                long l => l,
                                string s when long.TryParse(s, NumberStyles.HexNumber, null, out long v) => v,
                                _ => null
                            };
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns the first ASCII string of the group link, or null.
        /// </summary>
        public static string ReadXDataString(DB.DBObject obj)
        {
            try
            {
                using (DB.ResultBuffer rb = obj.GetXDataForApplication(StringTable.aca()))
                {
                    if (rb == null) return null;
                    foreach (DB.TypedValue tv in rb.AsArray())
                    {
                        if (tv.TypeCode == (int)DB.DxfCode.ExtendedDataAsciiString)
                            return tv.Value as string;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// With no handle, only the application name is written, which removes that application's
        /// XData from the object.
        /// </summary>
        internal static void WriteXData(DB.Transaction tr, DB.Database db, DB.DBObject obj, long? handle, string text = "")
        {
            DrawingScale.RegisterApp(tr, db, StringTable.aca());
            obj.XData = handle.HasValue
                ? new DB.ResultBuffer(
                    new DB.TypedValue((int)DB.DxfCode.ExtendedDataRegAppName, StringTable.aca()),
                    new DB.TypedValue((int)DB.DxfCode.ExtendedDataHandle, new DB.Handle(handle.GetValueOrDefault()).ToString()),
                    new DB.TypedValue((int)DB.DxfCode.ExtendedDataAsciiString, text))
                : new DB.ResultBuffer(
                    new DB.TypedValue((int)DB.DxfCode.ExtendedDataRegAppName, StringTable.aca()));
        }

        internal static void WriteLeaderXData(DB.Transaction tr, DB.DBObject obj, DB.BlockReference sym, int kind, string text)
        {
            // Block labels keep their current flip as the side. For other objects the null side
            // becomes false, so an MLeader still gets a zero side flag here.
            bool? left = obj is DB.BlockReference br ? IsFlipped(br) : (bool?)null;
            var link = ReadXDataLink(obj);
            // An existing link keeps its stored symbol position; otherwise the symbol's current
            // position is recorded.
            Geo.Point3d pos = link.HasValue ? link.GetValueOrDefault().Item2 : sym.Position;
            obj.XData = BuildLinkXData(sym.Handle.Value, pos, left.GetValueOrDefault(), kind);
            WriteLabelText(tr, obj, text);
        }

        /// <summary>
        /// Returns the first 16-bit side flag of the link, or null when there is no link or no
        /// flag.
        /// </summary>
        private static bool? ReadXDataFlip(DB.DBObject obj)
        {
            using (DB.ResultBuffer rb = obj.GetXDataForApplication(StringTable.oz()))
            {
                if (rb == null) return null;
                foreach (DB.TypedValue tv in rb.AsArray())
                {
                    if (tv.TypeCode == (int)DB.DxfCode.ExtendedDataInteger16)
                        return Convert.ToInt32(tv.Value) != 0;
                }
                return null;
            }
        }

        /// <summary>Прив'язка напису: handle символа та його позиція на момент прив'язки.</summary>
        public static (long Handle, Geo.Point3d Position)? ReadXDataLink(DB.DBObject obj)
        {
            using (DB.ResultBuffer rb = obj.GetXDataForApplication(StringTable.oz()))
            {
                if (rb == null) return null;
                long? handle = null;
                Geo.Point3d pos = Geo.Point3d.Origin;
                foreach (DB.TypedValue tv in rb.AsArray())
                {
                    // ASCII strings are also tried as hexadecimal handles. Each parsed value
                    // replaces the previous one, so the last one that parses wins.
                    if (tv.TypeCode == (int)DB.DxfCode.ExtendedDataAsciiString ||
                        tv.TypeCode == (int)DB.DxfCode.ExtendedDataHandle)
                    {
                        handle = tv.Value switch
                        {
                            DB.Handle h => h.Value,
                            long l => l,
                            string s when long.TryParse(s, NumberStyles.HexNumber, null, out long v) => v,
                            _ => handle
                        };
                    }
                    else if (tv.TypeCode == (int)DB.DxfCode.ExtendedDataWorldXCoordinate)
                    {
                        pos = (Geo.Point3d)tv.Value;
                    }
                }
                // A link without any readable handle is treated as no link; a missing position
                // defaults to the origin.
                if (!handle.HasValue) return null;
                return (handle.GetValueOrDefault(), pos);
            }
        }

        /// <summary>
        /// Only the presence of XData under this application name is checked; read errors count as
        /// absent.
        /// </summary>
        public static bool HasXDataMarker(DB.DBObject obj)
        {
            try
            {
                using (DB.ResultBuffer rb = obj.GetXDataForApplication(StringTable.nv()))
                    return rb != null;
            }
            catch
            {
                return false;
            }
        }

        public static bool HasOtherXDataMarker(DB.DBObject obj)
        {
            try
            {
                using (DB.ResultBuffer rb = obj.GetXDataForApplication(StringTable.qk()))
                    return rb != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Текст напису з MLeader або з атрибутів блока напису.</summary>
        public static string ReadLabelText(DB.DBObject obj)
        {
            try
            {
                // MLeader text is read from its MText contents with the separator restored; a
                // missing MText yields null.
                if (obj is DB.MLeader ml)
                {
                    using (DB.MText mt = ml.MText)
                    {
                        string contents = mt?.Contents;
                        return contents != null ? RestoreLabelSeparator(contents) : null;
                    }
                }
                if (obj is not DB.BlockReference br) return null;
                // Attributes are read in a separate open-close transaction, so callers do not need
                // a transaction of their own.
                using (DB.OpenCloseTransaction tr = br.Database.TransactionManager.StartOpenCloseTransaction())
                using (TransactionScopes.CreateCommitScope(tr))
                {
                    // Missing attributes fall back to the string table's blank value, and each
                    // part is trimmed before the three parts are joined.
                    string top = FindAttribute(tr, br, StringTable.la())?.TextString ?? StringTable.StringAt23();
                    string bottom = FindAttribute(tr, br, StringTable.lr())?.TextString ?? StringTable.StringAt23();
                    string right = FindAttribute(tr, br, StringTable.Lz())?.TextString ?? StringTable.StringAt23();
                    tr.Commit();
                    return Domain.PlanLinker.LabelFromParts(top.Trim(), bottom.Trim(), right.Trim());
                }
            }
            catch
            {
                return null;
            }
        }

        public static void WriteLabelText(DB.Transaction tr, DB.DBObject obj, string text)
        {
            // The MLeader must already be open for write. The MText is assigned back so the new
            // contents take effect.
            if (obj is DB.MLeader ml)
            {
                DB.MText mt = ml.MText;
                mt.Contents = EscapeLabelSeparator(text);
                ml.MText = mt;
                return;
            }
            if (obj is not DB.BlockReference br) return;
            (string top, string bottom, string right) = Domain.PlanLinker.LabelParts(text);
            // The text is split into its three parts, and only attributes with a different value
            // are rewritten. The layout is always redone afterwards.
            foreach ((string tag, string value) in new[]
                     { (StringTable.la(), top), (StringTable.lr(), bottom), (StringTable.Lz(), right) })
            {
                DB.AttributeReference att = FindAttribute(tr, br, tag, DB.OpenMode.ForWrite);
                if (att != null && att.TextString != value)
                    att.TextString = value;
            }
            LayoutLabelAttributes(tr, br);
        }

        public static void ClearPlaceholderAttribute(DB.Transaction tr, DB.BlockReference br)
        {
            // The attribute ids are copied to a list before any attribute is modified. The tag
            // match here is case-sensitive, unlike `FindAttribute`.
            foreach (DB.ObjectId id in br.AttributeCollection.Cast<DB.ObjectId>().ToList())
            {
                if (tr.GetObject(id, DB.OpenMode.ForRead) is DB.AttributeReference att && att.Tag == StringTable.Pb())
                {
                    att.UpgradeOpen();
                    att.TextString = StringTable.StringAt23();
                    att.Invisible = true;
                }
            }
        }

        /// <summary>Видаляє написи без дійсного символа та дублікати (по одному напису на символ).</summary>
        public static int RemoveDuplicateLeaders(DB.Database db)
        {
            // A label is valid when its symbol still exists, is not erased, lacks the other
            // marker, and has pair XData, integer XData or the marker. The first valid label for
            // each symbol in model-space order is kept; later duplicates and invalid labels are
            // erased.
            int removed = 0;
            using (BeginApplying())
            using (DB.Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (DB.BlockTableRecord)tr.GetObject(DB.SymbolUtilityServices.GetBlockModelSpaceId(db), DB.OpenMode.ForRead);
                var seen = new HashSet<long>();
                foreach (DB.ObjectId id in ms)
                {
                    string tn = id.ObjectClass.DxfName;
                    if (tn != StringTable.oV() && tn != StringTable.CachedString592()) continue;
                    DB.DBObject obj = tr.GetObject(id, DB.OpenMode.ForRead);
                    var link = ReadXDataLink(obj);
                    if (!link.HasValue) continue;
                    long handle = link.GetValueOrDefault().Item1;
                    bool valid = false;
                    if (db.TryGetObjectId(new DB.Handle(handle), out DB.ObjectId symId) && !symId.IsErased &&
                        tr.GetObject(symId, DB.OpenMode.ForRead) is DB.BlockReference sym && !HasOtherXDataMarker(sym))
                        valid = PlanReader.ReadPairXData(sym).HasValue || PlanReader.ReadIntXData(sym).HasValue || HasXDataMarker(sym);
                    if (valid && seen.Add(handle))
                    {
                        // Kept block labels with mirrored texts are laid out again to unmirror
                        // them.
                        if (obj is DB.BlockReference label && HasMirroredAttributes(tr, label))
                        {
                            label.UpgradeOpen();
                            LayoutLabelAttributes(tr, label);
                        }
                    }
                    else
                    {
                        obj.UpgradeOpen();
                        obj.Erase();
                        removed++;
                    }
                }
                tr.Commit();
                return removed;
            }
        }

        private static void NoteChangeCause(DB.Database db, DocumentChangeState state)
        {
            string cmd;
            try
            {
                // The command name is trimmed of prefixes such as '_', '.' and '-' before lookup.
                // Both flags can become set during one batch when undo and other commands mix.
                cmd = (AcadApp.DocumentManager.GetDocument(db)?.CommandInProgress ?? StringTable.StringAt23())
                    .Trim().TrimStart('_', '.', '-');
            }
            catch
            {
                cmd = StringTable.StringAt23();
            }
            if (UndoCommands.Contains(cmd))
            {
                state.ByUndo = true;
                return;
            }
            state.ByCommand = true;
        }

        public static bool IsApplying => _applying;

        /// <summary>Позначає власні зміни, щоб обробники подій креслення їх пропускали.</summary>
        public static IDisposable BeginApplying()
        {
            // The previous value is restored on dispose, so nested scopes keep the flag set until
            // the outermost one ends.
            bool was = _applying;
            _applying = true;
            return new ApplyScope(() => _applying = was);
        }

        public static void AttachDocument(Acad.Document doc)
        {
            // Each database is attached once. The command and quiescent handlers capture the
            // document and all route to `OnDocumentQuiet`.
            if (doc == null || Docs.ContainsKey(doc.Database)) return;
            DB.Database db = doc.Database;
            Docs[db] = new DocumentChangeState();
            db.ObjectModified += OnObjectModified;
            db.ObjectErased += OnObjectErased;
            db.ObjectAppended += OnObjectAppended;
            doc.CommandEnded += (s, e) => OnDocumentQuiet(doc);
            doc.CommandCancelled += (s, e) => OnDocumentQuiet(doc);
            doc.Editor.EnteringQuiescentState += (s, e) => OnDocumentQuiet(doc);
            if (!_forgetHooked)
            {
                _forgetHooked = true;
                DatabaseRegistry.Destroyed += ForgetDatabase;
            }
        }

        /// <summary>
        /// A block reference counts as a tracked symbol when it has XData under any of three
        /// application names; read errors count as not tracked.
        /// </summary>
        private static bool IsTrackedSymbol(DB.DBObject obj)
        {
            if (obj is not DB.BlockReference) return false;
            try
            {
                using (DB.ResultBuffer first = obj.GetXDataForApplication(StringTable.nu()))
                {
                    if (first != null) return true;
                    using (DB.ResultBuffer second = obj.GetXDataForApplication(StringTable.StringAt93()))
                    {
                        if (second != null) return true;
                        using (DB.ResultBuffer third = obj.GetXDataForApplication(StringTable.nv()))
                            return third != null;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Callback that receives a symbol number and a position text and returns a new name, or
        /// null when nothing was renamed. While it is unset, `RenamePositions` does nothing.
        /// </summary>
        public static Func<int, string, string> RenamePosition { get; set; }

        private static void OnObjectErased(object sender, DB.ObjectErasedEventArgs e)
        {
            if (_applying || sender is not DB.Database db ||
                !Docs.TryGetValue(db, out DocumentChangeState state) || !IsTrackedSymbol(e.DBObject)) return;
            // When a tracked symbol is unerased, for example by undo, it leaves the erased set and
            // is queued as moved, so its label is repositioned.
            if (e.Erased)
            {
                state.Erased.Add(e.DBObject.Handle.Value);
            }
            else
            {
                state.Erased.Remove(e.DBObject.Handle.Value);
                state.Moved.Add(e.DBObject.ObjectId);
            }
            NoteChangeCause(db, state);
            QueueIdle(db, state);
        }

        private static void OnObjectAppended(object sender, DB.ObjectEventArgs e)
        {
            // Only new MLeaders or block references that already carry a link are queued, as new
            // labels whose link may need correcting.
            if (_applying || !(e.DBObject is DB.MLeader || e.DBObject is DB.BlockReference) ||
                sender is not DB.Database db || !Docs.TryGetValue(db, out DocumentChangeState state)) return;
            try
            {
                if (!ReadXDataLink(e.DBObject).HasValue) return;
            }
            catch
            {
                return;
            }
            state.NewLeaders.Add(e.DBObject.ObjectId);
            NoteChangeCause(db, state);
            QueueIdle(db, state);
        }

        private static void QueueIdle(DB.Database db, DocumentChangeState state)
        {
            // Each state queues at most one idle handler at a time; none is queued in the core
            // console.
            if (state.IdleQueued || Elrotia.AcadPlugin.ElrotiaPlugin.CoreConsole) return;
            state.IdleQueued = true;
            DocumentHandle handle = DatabaseRegistry.GetHandle(db);
            EventHandler onIdle = null;
            // The handler removes itself once the document is gone or no command is running. While
            // a command is active it stays subscribed and tries again on the next idle.
            onIdle = (s, e) =>
            {
                Acad.Document doc = DatabaseRegistry.FindDocument(handle);
                if (doc == null)
                {
                    AcadApp.Idle -= onIdle;
                    state.IdleQueued = false;
                    return;
                }
                if (!string.IsNullOrEmpty(doc.CommandInProgress)) return;
                AcadApp.Idle -= onIdle;
                state.IdleQueued = false;
                OnDocumentQuiet(doc);
            };
            // The handler is kept in the state so `ForgetDatabase` can unsubscribe it.
            state.Idle = onIdle;
            AcadApp.Idle += onIdle;
        }

        /// <summary>
        /// Unsubscribes any pending idle handler and drops the state when a database is destroyed.
        /// </summary>
        private static void ForgetDatabase(DB.Database db)
        {
            if (!Docs.TryGetValue(db, out DocumentChangeState state)) return;
            EventHandler idle = state.Idle;
            if (idle != null)
                AcadApp.Idle -= idle;
            state.Idle = null;
            state.IdleQueued = false;
            Docs.Remove(db);
        }

        private static bool HasChanges(DocumentChangeState state)
            => state.MovedTags.Count + state.Touched.Count + state.Moved.Count + state.Erased.Count +
               state.NewLeaders.Count + state.EditedLeaders.Count > 0;

        private static void OnDocumentQuiet(Acad.Document doc)
        {
            if (!Docs.TryGetValue(doc.Database, out DocumentChangeState state) || !HasChanges(state)) return;
            // In the core console, or when the batch came only from undo, changes are processed at
            // once; the undo-only path just clears them.
            if (Elrotia.AcadPlugin.ElrotiaPlugin.CoreConsole || state.ByUndo && !state.ByCommand)
            {
                ProcessChanges(doc);
                return;
            }
            if (!string.IsNullOrEmpty(doc.CommandInProgress)) return;
            // When only non-label objects were touched and nothing else changed, the touched set
            // and cause flags are dropped instead of queueing work.
            if (!HasPendingLeaderWork(doc.Database))
            {
                state.Touched.Clear();
                state.ByUndo = state.ByCommand = false;
                return;
            }
            IdleQueue.TryQueue(doc);
        }

        /// <summary>
        /// Touched objects alone count as work only when at least one of them is a linked label
        /// block.
        /// </summary>
        internal static bool HasPendingLeaderWork(DB.Database db)
            => Docs.TryGetValue(db, out DocumentChangeState state) && HasChanges(state) &&
               (state.MovedTags.Count + state.Moved.Count + state.Erased.Count + state.NewLeaders.Count +
                state.EditedLeaders.Count > 0 || AnyLinkedLabel(db, state.Touched));

        private static bool AnyLinkedLabel(DB.Database db, IEnumerable<DB.ObjectId> ids)
        {
            try
            {
                using (DB.OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                using (TransactionScopes.CreateCommitScope(tr))
                {
                    foreach (DB.ObjectId id in ids)
                    {
                        if (id.IsNull || !id.IsValid || id.Database != db) continue;
                        // Erased objects are opened too. Any failure reports true, so pending work
                        // is not dropped.
                        if (tr.GetObject(id, DB.OpenMode.ForRead, true) is DB.BlockReference br && ReadXDataLink(br).HasValue)
                            return true;
                    }
                }
            }
            catch
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Processes queued changes immediately and reports whether there were any.
        /// </summary>
        internal static bool TryFlushChanges(Acad.Document doc)
        {
            if (!Docs.TryGetValue(doc.Database, out DocumentChangeState state) || !HasChanges(state)) return false;
            ProcessChanges(doc);
            return true;
        }

        /// <summary>Обробка накопичених змін: перерозкладка змінених написів, оновлення прив'язок,
        /// видалення написів стертих символів і переміщення написів за символами.</summary>
        private static void ProcessChanges(Acad.Document doc)
        {
            DB.Database db = doc.Database;
            if (!Docs.TryGetValue(db, out DocumentChangeState state)) return;
            // Changes made only by undo are discarded, because undo has already restored the
            // labels along with their symbols.
            bool undoOnly = state.ByUndo && !state.ByCommand;
            state.ByUndo = state.ByCommand = false;
            if (undoOnly)
            {
                state.MovedTags.Clear();
                state.Touched.Clear();
                state.Moved.Clear();
                state.Erased.Clear();
                state.NewLeaders.Clear();
                state.EditedLeaders.Clear();
                return;
            }

            // Moved tags are handed to `LeaderLabels.RepositionLeaders` in their own transaction;
            // failures are logged and the later steps still run.
            if (state.MovedTags.Count > 0)
            {
                List<DB.ObjectId> tags = state.MovedTags.Where(id => id.Database == db).ToList();
                state.MovedTags.Clear();
                try
                {
                    using (BeginApplying())
                    using (doc.LockDocument())
                    using (DB.Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        LeaderLabels.RepositionLeaders(tr, tags);
                        tr.Commit();
                    }
                }
                catch (Exception ex)
                {
                    Dbg.Error(StringTable.acB(), ex);
                }
            }

            var relayouted = new List<DB.ObjectId>();
            if (state.Touched.Count > 0)
            {
                List<DB.ObjectId> touched = state.Touched.Where(id => id.Database == db && !id.IsErased).ToList();
                state.Touched.Clear();
                try
                {
                    using (BeginApplying())
                    using (doc.LockDocument())
                    using (DB.Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (DB.ObjectId id in touched)
                        {
                            if (tr.GetObject(id, DB.OpenMode.ForRead) is not DB.BlockReference label) continue;
                            var link = ReadXDataLink(label);
                            if (!link.HasValue) continue;
                            relayouted.Add(id);
                            label.UpgradeOpen();
                            bool flipped = IsFlipped(label);
                            DB.BlockReference sym = db.TryGetObjectId(new DB.Handle(link.GetValueOrDefault().Item1), out DB.ObjectId symId) && !symId.IsErased
                                ? tr.GetObject(symId, DB.OpenMode.ForRead) as DB.BlockReference
                                : null;
                            // When the stored side differs from the block's current flip, the user
                            // flipped the label, and it is mirrored to that side. Otherwise it is
                            // re-aimed if its end left the symbol outline, but not when the symbol
                            // moved in this batch.
                            if (sym != null && ReadXDataFlip(label) is bool stored && stored != flipped)
                                MirrorToSide(label, sym, flipped);
                            else if (sym != null && !state.Moved.Contains(symId) &&
                                     GetLeaderEndPoint(label) is Geo.Point3d end &&
                                     !IsNearShelf(sym, end, Math.Abs(label.ScaleFactors.X)))
                                PointLeaderAt(label, ShelfAnchorPoint(sym, GetShelfPoint(label), sym.Position));
                            LayoutLabelAttributes(tr, label);
                            if (sym != null)
                            {
                                // When the symbol also moved, the old stored position is kept, so
                                // the moved-symbol step below can still compute the shift from it.
                                Geo.Point3d pos = !state.Moved.Contains(symId)
                                    ? sym.Position
                                    : ReadXDataLink(label).Value.Position;
                                label.XData = BuildLinkXData(link.GetValueOrDefault().Item1, pos, flipped, ReadXDataInt(label));
                            }
                        }
                        tr.Commit();
                    }
                }
                catch (Exception ex)
                {
                    Dbg.Error(StringTable.acb(), ex);
                }
            }

            if (state.EditedLeaders.Count > 0)
            {
                try
                {
                    using (BeginApplying())
                    using (doc.LockDocument())
                    using (DB.Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (DB.ObjectId id in state.EditedLeaders.Where(x => x.Database == db && !x.IsErased).ToList())
                        {
                            if (tr.GetObject(id, DB.OpenMode.ForRead) is not DB.MLeader ml) continue;
                            var link = ReadXDataLink(ml);
                            if (!link.HasValue) continue;
                            // MLeaders whose symbol is gone or moved in this batch are skipped.
                            // For the rest the stored position is refreshed only when the symbol's
                            // position changed.
                            if (!db.TryGetObjectId(new DB.Handle(link.GetValueOrDefault().Item1), out DB.ObjectId symId) ||
                                symId.IsErased || state.Moved.Contains(symId)) continue;
                            if (tr.GetObject(symId, DB.OpenMode.ForRead) is not DB.BlockReference sym) continue;
                            if (sym.Position.DistanceTo(link.GetValueOrDefault().Item2) < 1e-6) continue;
                            ml.UpgradeOpen();
                            ml.XData = BuildXData(sym, null, ReadXDataInt(ml));
                        }
                        tr.Commit();
                    }
                }
                catch (Exception ex)
                {
                    Dbg.Error(StringTable.acC(), ex);
                }
            }

            // After this point only symbol moves, erasures, new labels and renames remain.
            if (state.Moved.Count == 0 && state.Erased.Count == 0 && state.NewLeaders.Count == 0 &&
                state.EditedLeaders.Count == 0 && relayouted.Count == 0) return;

            List<DB.ObjectId> moved = state.Moved.ToList();
            List<long> erased = state.Erased.ToList();
            List<DB.ObjectId> added = state.NewLeaders.ToList();
            // Edited and re-laid-out labels are passed to renaming, except new ones. Renaming runs
            // before the transaction below, outside `BeginApplying`.
            List<DB.ObjectId> relabel = state.EditedLeaders.Concat(relayouted).Except(added).ToList();
            state.Moved.Clear();
            state.Erased.Clear();
            state.NewLeaders.Clear();
            state.EditedLeaders.Clear();
            if (relabel.Count > 0)
                RenamePositions(doc, relabel);
            if (moved.Count == 0 && erased.Count == 0 && added.Count == 0) return;

            try
            {
                using (BeginApplying())
                using (doc.LockDocument())
                using (DB.Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // New labels are relinked before the index is built, so a relinked copy is
                    // found under its new symbol.
                    if (added.Count > 0)
                        RelinkNewLeaders(tr, db, added);
                    Dictionary<long, DB.ObjectId> leaders = IndexLeadersByHandle(tr, db);
                    foreach (long h in erased)
                    {
                        // A label is erased only if its symbol's handle still resolves to an
                        // erased object and `DocumentSync` has not recorded that handle.
                        if (!DocumentSync.HasErasedHandle(db, h) && leaders.TryGetValue(h, out DB.ObjectId leaderId) &&
                            db.TryGetObjectId(new DB.Handle(h), out DB.ObjectId erasedId) && erasedId.IsErased)
                            tr.GetObject(leaderId, DB.OpenMode.ForWrite).Erase();
                    }
                    foreach (DB.ObjectId symId in moved)
                    {
                        if (symId.Database != db || symId.IsErased) continue;
                        if (tr.GetObject(symId, DB.OpenMode.ForRead) is not DB.BlockReference sym) continue;
                        if (!leaders.TryGetValue(sym.Handle.Value, out DB.ObjectId leaderId)) continue;
                        var leader = (DB.Entity)tr.GetObject(leaderId, DB.OpenMode.ForRead);
                        var link = ReadXDataLink(leader);
                        if (!link.HasValue) continue;
                        // The shift is the symbol's current position minus the stored one; stored
                        // (100, 100) and current (150, 100) move the label by (50, 0).
                        Geo.Vector3d shift = sym.Position - link.GetValueOrDefault().Item2;
                        // The leader end is tested after the shift, so a label that still points
                        // away from the symbol once it has moved is re-aimed.
                        bool repoint = leader is DB.BlockReference lb && GetLeaderEndPoint(lb) is Geo.Point3d end &&
                                       !IsNearShelf(sym, end + shift, Math.Abs(lb.ScaleFactors.X));
                        if (shift.Length < 1e-6 && !repoint) continue;
                        leader.UpgradeOpen();
                        if (shift.Length >= 1e-6)
                            leader.TransformBy(Geo.Matrix3d.Displacement(shift));
                        if (repoint && leader is DB.BlockReference label)
                        {
                            PointLeaderAt(label, ShelfAnchorPoint(sym, GetShelfPoint(label), sym.Position));
                            LayoutLabelAttributes(tr, label);
                        }
                        // The link is rewritten with the symbol's new position, so the same move
                        // is not applied twice.
                        leader.XData = BuildXData(sym,
                            leader is DB.BlockReference flipLabel ? IsFlipped(flipLabel) : (bool?)null,
                            ReadXDataInt(leader));
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                Dbg.Error(StringTable.GetString762(), ex);
            }
        }

        /// <summary>
        /// Like `BuildXData`, but the handle and position are given directly and the side flag is
        /// always written.
        /// </summary>
        private static DB.ResultBuffer BuildLinkXData(long handle, Geo.Point3d position, bool left, int kind = 0)
        {
            var rb = new DB.ResultBuffer(
                new DB.TypedValue((int)DB.DxfCode.ExtendedDataRegAppName, StringTable.oz()),
                new DB.TypedValue((int)DB.DxfCode.ExtendedDataHandle, new DB.Handle(handle).ToString()),
                new DB.TypedValue((int)DB.DxfCode.ExtendedDataWorldXCoordinate, position),
                new DB.TypedValue((int)DB.DxfCode.ExtendedDataInteger16, (short)(left ? 1 : 0)));
            if (kind != 0)
                rb.Add(new DB.TypedValue((int)DB.DxfCode.ExtendedDataInteger32, kind));
            return rb;
        }

        /// <summary>Передає змінені позиції з написів у обробник <see cref="RenamePosition"/>.</summary>
        private static void RenamePositions(Acad.Document doc, List<DB.ObjectId> ids)
        {
            Func<int, string, string> rename = RenamePosition;
            if (rename == null) return;
            DB.Database db = doc.Database;
            var found = new List<(int, string)>();
            try
            {
                using (DB.OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                using (TransactionScopes.CreateCommitScope(tr))
                {
                    foreach (DB.ObjectId id in ids)
                    {
                        if (id.IsErased || id.Database != db) continue;
                        DB.DBObject obj = tr.GetObject(id, DB.OpenMode.ForRead);
                        var link = ReadXDataLink(obj);
                        if (!link.HasValue) continue;
                        if (!db.TryGetObjectId(new DB.Handle(link.GetValueOrDefault().Item1), out DB.ObjectId symId) ||
                            symId.IsErased) continue;
                        if (tr.GetObject(symId, DB.OpenMode.ForRead) is not DB.BlockReference sym) continue;
                        var pair = PlanReader.ReadPairXData(sym);
                        // Symbols without pair XData and labels of kind 2 are skipped.
                        if (!pair.HasValue || ReadXDataInt(obj) == 2) continue;
                        string text;
                        try
                        {
                            // MLeaders are read through their plain MText text; blocks through
                            // their top attribute.
                            if (obj is DB.MLeader ml)
                            {
                                using (DB.MText mt = ml.MText)
                                    text = mt?.Text ?? StringTable.StringAt23();
                            }
                            else if (obj is DB.BlockReference label)
                                text = FindAttribute(tr, label, StringTable.la())?.TextString ?? StringTable.StringAt23();
                            else
                                continue;
                        }
                        catch
                        {
                            continue;
                        }
                        // Only the part before the first of three separators is parsed as the
                        // position.
                        string position = Domain.PlanLinker.PositionFromLabel(
                            text.Split(new[] { StringTable.StringAt152(), StringTable.StringAt56(), StringTable.sw() },
                                StringSplitOptions.None)[0]);
                        found.Add((pair.GetValueOrDefault().Item1, position));
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                Dbg.Error(StringTable.acc(), ex);
                return;
            }
            // When several labels share a symbol number, only the last one found is passed to the
            // callback. The callback runs after the transaction has ended.
            foreach ((int number, string position) in found.GroupBy(x => x.Item1).Select(g => g.Last()))
            {
                string renamed = rename(number, position);
                if (renamed != null)
                    doc.Editor.WriteMessage($"{StringTable.acD()}{position}{StringTable.acd()}{renamed}{StringTable.acE()}");
            }
        }

        /// <summary>Скопійовані написи переприв'язуються до символа, що стоїть у збереженій позиції.</summary>
        private static void RelinkNewLeaders(DB.Transaction tr, DB.Database db, List<DB.ObjectId> ids)
        {
            // The candidates are all model-space block references with pair XData.
            var symbols = new List<DB.BlockReference>();
            foreach (DB.ObjectId id in (DB.BlockTableRecord)tr.GetObject(
                         DB.SymbolUtilityServices.GetBlockModelSpaceId(db), DB.OpenMode.ForRead))
            {
                if (id.ObjectClass.DxfName != StringTable.CachedString592()) continue;
                if (tr.GetObject(id, DB.OpenMode.ForRead) is DB.BlockReference br && PlanReader.ReadPairXData(br).HasValue)
                    symbols.Add(br);
            }
            foreach (DB.ObjectId id in ids)
            {
                if (id.IsErased || id.Database != db) continue;
                if (tr.GetObject(id, DB.OpenMode.ForRead) is not DB.Entity leader) continue;
                var link = ReadXDataLink(leader);
                if (!link.HasValue) continue;
                (long handle, Geo.Point3d pos) = link.GetValueOrDefault();
                // The tolerance grows with the coordinates; for (10000, 5000) it is max(1e-6, 0.01
                // + 0.005) = 0.015.
                double tol = Math.Max(1e-6, 1e-6 * Math.Abs(pos.X) + 1e-6 * Math.Abs(pos.Y));
                // A label whose linked symbol still stands at the stored position is left as it
                // is.
                if (db.TryGetObjectId(new DB.Handle(handle), out DB.ObjectId symId) && !symId.IsErased &&
                    tr.GetObject(symId, DB.OpenMode.ForRead) is DB.BlockReference current &&
                    current.Position.DistanceTo(pos) <= tol) continue;
                // Otherwise the label is relinked to the first candidate standing at the stored
                // position, keeping its side and kind; with no match it is left unchanged.
                DB.BlockReference match = symbols.FirstOrDefault(s => s.Position.DistanceTo(pos) <= tol);
                if (match == null) continue;
                leader.UpgradeOpen();
                leader.XData = BuildXData(match,
                    leader is DB.BlockReference label ? IsFlipped(label) : (bool?)null,
                    ReadXDataInt(leader));
            }
        }

        /// <summary>Написи простору моделі за handle прив'язаного символа.</summary>
        public static Dictionary<long, DB.ObjectId> IndexLeadersByHandle(DB.Transaction tr, DB.Database db)
        {
            var index = new Dictionary<long, DB.ObjectId>();
            foreach (DB.ObjectId id in (DB.BlockTableRecord)tr.GetObject(
                         DB.SymbolUtilityServices.GetBlockModelSpaceId(db), DB.OpenMode.ForRead))
            {
                string tn = id.ObjectClass.DxfName;
                if (tn != StringTable.oV() && tn != StringTable.CachedString592()) continue;
                var link = ReadXDataLink(tr.GetObject(id, DB.OpenMode.ForRead));
                if (link.HasValue)
                    index[link.GetValueOrDefault().Item1] = id;
            }
            return index;
        }

        /// <summary>Замінює MLeader-написи блоками виноски; -1, якщо перебудова недоступна.</summary>
        public static int RebuildLeaders(DB.Database db)
        {
            // Returns -1 without changes when the label block cannot be made available.
            if (!BlockGeometry.EnsureLeaderLabelBlock(db)) return -1;
            int count = 0;
            double scale = DrawingScale.ModelUnitsPerPaperMm(db);
            using (BeginApplying())
            using (DB.Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (DB.BlockTableRecord)tr.GetObject(DB.SymbolUtilityServices.GetBlockModelSpaceId(db), DB.OpenMode.ForWrite);
                var pending = new List<(DB.BlockReference Sym, string Label, string Layer, bool Visible, int Kind)>();
                foreach (KeyValuePair<long, DB.ObjectId> pair in IndexLeadersByHandle(tr, db))
                {
                    if (tr.GetObject(pair.Value, DB.OpenMode.ForRead) is not DB.MLeader ml) continue;
                    if (!db.TryGetObjectId(new DB.Handle(pair.Key), out DB.ObjectId symId) || symId.IsErased) continue;
                    if (tr.GetObject(symId, DB.OpenMode.ForRead) is not DB.BlockReference sym) continue;
                    string label = ReadLabelText(ml) ?? StringTable.StringAt23();
                    // For symbols with integer XData, a label without the separator is rebuilt
                    // with `PanelLabel` using the symbol's height.
                    if (PlanReader.ReadIntXData(sym).HasValue && !label.Contains(StringTable.sw()))
                        label = Domain.PlanLinker.PanelLabel(label, Elrotia.AcadPlugin.SymbolHeight.Read(sym));
                    // Layer, visibility and kind are kept so the replacement block keeps them.
                    pending.Add((sym, label, ml.Layer, ml.Visible, ReadXDataInt(ml)));
                    ml.UpgradeOpen();
                    ml.Erase();
                }
                // The busy cache is reset after the MLeaders are erased, so the rebuilt scan no
                // longer counts them as occupied.
                _busy = null;
                BusyLines.Clear();
                foreach ((DB.BlockReference sym, string label, string layer, bool visible, int kind) in pending)
                {
                    DB.ObjectId id = CreateCalloutLeader(tr, db, ms, sym, label, scale, layer, kind);
                    if (!visible)
                        ((DB.Entity)tr.GetObject(id, DB.OpenMode.ForWrite)).Visible = false;
                    count++;
                }
                // Remaining MLeaders are offered to `ConvertLightingLeader`; each conversion adds
                // to the count.
                foreach (DB.ObjectId id in ms)
                {
                    if (id.ObjectClass.DxfName != StringTable.oV() || id.IsErased) continue;
                    if (tr.GetObject(id, DB.OpenMode.ForRead) is DB.MLeader ml &&
                        Elrotia.AcadPlugin.RoomCommands.ConvertLightingLeader(tr, db, ms, ml))
                        count++;
                }
                tr.Commit();
                return count;
            }
        }

        /// <summary>Перевіряє план за переліком електроприймачів і застосовує нові написи.</summary>
        public static int ApplyPlanRelabel(Acad.Document doc, IEnumerable<Elrotia.Domain.Models.ElectricalReceiver> receivers)
        {
            DB.Database db = doc.Database;
            if (db == null) return 0;
            PlanContents plan = PlanReader.Read(db);
            // Returns 0 when the plan has no marks or nothing needs relabeling; otherwise the
            // number of relabels applied.
            if (plan.Marks.Count == 0) return 0;
            Domain.PlanCheckResult check = Domain.PlanLinker.Check(receivers, plan.Marks);
            if (check.Relabel.Count == 0) return 0;
            try
            {
                // The flag is set directly around applying the labels and cleared in `finally`,
                // even when applying throws.
                _applying = true;
                using (doc.LockDocument())
                    DrawingScale.ApplyLabels(db, check.Relabel);
            }
            finally
            {
                _applying = false;
            }
            return check.Relabel.Count;
        }

        /// <summary>
        /// Z component of (a − o) × (b − o). It is positive when b lies left of the line o→a;
        /// o(0,0), a(1,0), b(0,1) gives 1.
        /// </summary>
        internal static double OrientationCross(Geo.Point3d o, Geo.Point3d a, Geo.Point3d b)
            => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

        /// <summary>
        /// Axis-aligned rectangle whose constructor orders the corners, so X0 ≤ X1 and Y0 ≤ Y1
        /// whatever order they are passed in.
        /// </summary>
        private readonly struct LabelBox
        {
            public readonly double X0;
            public readonly double Y0;
            public readonly double X1;
            public readonly double Y1;

            public LabelBox(double x0, double y0, double x1, double y1)
            {
                X0 = Math.Min(x0, x1);
                Y0 = Math.Min(y0, y1);
                X1 = Math.Max(x0, x1);
                Y1 = Math.Max(y0, y1);
            }

            public static LabelBox FromExtents(DB.Extents3d e)
                => new LabelBox(e.MinPoint.X, e.MinPoint.Y, e.MaxPoint.X, e.MaxPoint.Y);

            /// <summary>
            /// Strict comparisons: rectangles that only share an edge do not intersect.
            /// </summary>
            public bool Intersects(LabelBox other)
                => X0 < other.X1 && other.X0 < X1 && Y0 < other.Y1 && other.Y0 < Y1;

            /// <summary>Відрізок a–b проходить через прямокутник (відсікання Лянга–Барскі).</summary>
            public bool CrossesSegment(Geo.Point3d a, Geo.Point3d b)
            {
                double t0 = 0;
                double t1 = 1;
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                // Each pair bounds the segment parameter by one side. For box 0..10 and segment
                // (-5,5)–(5,5): dx=10 gives t0 = 0.5 from the left side, and the right side gives
                // 1.5, which does not lower t1; the result is true since 0.5 < 1.
                foreach ((double p, double q) in new[] { (-dx, a.X - X0), (dx, X1 - a.X), (-dy, a.Y - Y0), (dy, Y1 - a.Y) })
                {
                    // A segment parallel to a side is rejected when it lies outside that side.
                    if (Math.Abs(p) < 1e-12)
                    {
                        if (q < 0) return false;
                        continue;
                    }
                    double r = q / p;
                    if (p < 0)
                    {
                        if (r > t1) return false;
                        if (r > t0) t0 = r;
                    }
                    else
                    {
                        if (r < t0) return false;
                        if (r < t1) t1 = r;
                    }
                }
                // A segment that only touches the box at one point gives t0 = t1 and does not
                // count.
                return t0 < t1;
            }
        }

        /// <summary>
        /// Per-drawing changes gathered between processing passes, with the undo and command cause
        /// flags and the pending idle handler. Symbols are kept by id when moved and by handle when
        /// erased.
        /// </summary>
        private sealed class DocumentChangeState
        {
            public bool IdleQueued;
            public EventHandler Idle;
            public bool ByUndo;
            public bool ByCommand;
            public readonly HashSet<DB.ObjectId> Moved = new();
            public readonly HashSet<long> Erased = new();
            public readonly HashSet<DB.ObjectId> NewLeaders = new();
            public readonly HashSet<DB.ObjectId> MovedTags = new();
            public readonly HashSet<DB.ObjectId> EditedLeaders = new();
            public readonly HashSet<DB.ObjectId> Touched = new();
        }

        /// <summary>
        /// Runs its action once on the first dispose; later disposes do nothing.
        /// </summary>
        private sealed class ApplyScope : IDisposable
        {
            private Action _end;

            public ApplyScope(Action end)
            {
                _end = end;
            }

            public void Dispose()
            {
                _end?.Invoke();
                _end = null;
            }
        }
    }
}
