/*
 * Draws sheet text into the model space of an AutoCAD drawing, and can measure it before drawing.
 * Every MText gets one text style and layer from SheetHost and the same paragraph shape from
 * Paragraph. Because of that, Measure, which builds the same MText inside a transaction it then
 * aborts, reports the heights the render methods later produce. Sizes are millimetres multiplied
 * by a units-per-millimetre scale: Render and RenderPlain read it from the drawing, while
 * RenderChunks and Measure take it as a parameter. Each render method commits its own transaction.
 */
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Resources;
namespace Obvovio.Acad.Sheets;
/// <summary>Текст листа: заголовок и абзацы MText. Размеры в мм, умножаются на масштаб.</summary>
public static class SheetTexts
{
    public const double WidthMm = 185;
    public const double TextH = 2.5;   // обычный текст
    public const double TitleH = 3.5;  // заголовки и подписи
    public const double LineFactor = 1.1;
    public const double CaptionH = 6;

    /// <summary>Стиль и слой для текста.</summary>
    private static (ObjectId Style, string Layer) Attach(Transaction tr, Database db) =>
        (SheetHost.GetTextStyle(tr, db), SheetHost.Layer);

    /// <summary>Кладёт объект в пространство модели, на слой — если он задан.</summary>
    private static void Put(Transaction tr, BlockTableRecord ms, Entity e, string layer)
    {
        // An empty layer name leaves the entity on its default layer; the entity is appended to
        // model space and registered with the transaction so the commit stores it.
        if (layer.Length > 0) e.Layer = layer;
        ms.AppendEntity(e);
        tr.AddNewlyCreatedDBObject(e, true);
    }

    /// <summary>Заголовок по центру ширины блока, текст под ним.</summary>
    public static void Render(Document doc, string mtext)
    {
        var db = doc.Database;
        // sc converts millimetres to drawing units; e.g. with sc = 1 the title is centred at x =
        // 92.5 and the 185-wide paragraph starts 3 below the origin.
        double sc = SheetHost.GetUnitsPerMm(db);
        using var tr = db.TransactionManager.StartTransaction();
        var (style, layer) = Attach(tr, db);
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

        // BottomCenter anchoring at y = 0 puts the title above the origin line, so the paragraph
        // below, anchored top-left at y = -3 mm, leaves a 3 mm gap.
        Put(tr, ms, new MText
        {
            Contents = StringTable.CachedString481(),
            TextHeight = TitleH * sc,
            TextStyleId = style,
            Location = new Point3d(WidthMm * sc / 2, 0, 0),
            Attachment = AttachmentPoint.BottomCenter
        }, layer);

        Put(tr, ms, Paragraph(mtext, new Point3d(0, -3 * sc, 0), sc, style), layer);
        tr.Commit();
    }

    /// <summary>Только текст, без заголовка.</summary>
    public static void RenderPlain(Document doc, string mtext)
    {
        var db = doc.Database;
        double sc = SheetHost.GetUnitsPerMm(db);
        using var tr = db.TransactionManager.StartTransaction();
        var (style, layer) = Attach(tr, db);
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        Put(tr, ms, Paragraph(mtext, Point3d.Origin, sc, style), layer);
        tr.Commit();
    }

    /// <summary>Заголовок в точке captionAt и куски текста каждый в своей точке.</summary>
    public static void RenderChunks(Document doc, Point3d captionAt,
        System.Collections.Generic.IReadOnlyList<(Point3d At, string Mtext)> chunks, double k)
    {
        var db = doc.Database;
        using var tr = db.TransactionManager.StartTransaction();
        var (style, layer) = Attach(tr, db);
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

        // Here the title hangs down from captionAt (TopCenter), centred over a block that starts
        // at captionAt.X; k comes from the caller, so the chunk points must be computed with the
        // same k.
        Put(tr, ms, new MText
        {
            Contents = StringTable.CachedString481(),
            TextHeight = TitleH * k,
            TextStyleId = style,
            Location = new Point3d(captionAt.X + WidthMm * k / 2, captionAt.Y, 0),
            Attachment = AttachmentPoint.TopCenter
        }, layer);

        // Each chunk is drawn at its own point with no layout done here; spacing between chunks is
        // whatever the caller's points give.
        foreach (var (at, mtext) in chunks)
            Put(tr, ms, Paragraph(mtext, at, k, style), layer);
        tr.Commit();
    }

    /// <summary>Абзац MText на всю ширину блока, привязка сверху слева.</summary>
    private static MText Paragraph(string text, Point3d at, double k, ObjectId style) => new MText
    {
        Contents = text,
        TextHeight = TextH * k,
        TextStyleId = style,
        Width = WidthMm * k,
        Location = at,
        Attachment = AttachmentPoint.TopLeft,
        LineSpacingFactor = LineFactor
    };

    /// <summary>
    /// Высоты абзацев (в мм, без масштаба) ровно так, как их потом нарисует Render. 
    /// Черновой MText в общее дерево транзакций — откатывается.
    /// </summary>
    public static (double[] H, double Top, double Bottom) Measure(Database db,
        System.Collections.Generic.IReadOnlyList<string> paragraphs, double k)
    {
        // The style is fetched and committed in a separate transaction first, so that if Attach
        // creates it, the Abort further down does not roll it back.
        using (var pre = db.TransactionManager.StartTransaction())
        {
            Attach(pre, db); // стиль текста создаётся в отдельной транзакции
            pre.Commit();
        }

        // The transaction is aborted explicitly once all heights are read; disposing it without a
        // commit in the finally block also discards the scratch MText if something throws.
        var tr = db.TransactionManager.StartTransaction();
        try
        {
            var (style, layer) = Attach(tr, db);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

            double Height(string text)
            {
                // Each scratch paragraph comes from the same Paragraph factory as the render
                // methods and is appended before ActualHeight is read; dividing by k gives
                // millimetres, e.g. 11 units at k = 2 gives 5.5 mm.
                var t = Paragraph(text, Point3d.Origin, k, style);
                Put(tr, ms, t, layer);
                return t.ActualHeight / k;
            }

            // Two fixed StringTable texts are measured first; Top is the first one's height and
            // Bottom is the second one's height minus the first one's.
            double top = Height(StringTable.GetString752());
            double bottom = Height(StringTable.GetString753());
            var h = paragraphs.Select(Height).ToArray();
            // Abort discards every scratch MText added above, so measuring leaves the drawing as
            // it was apart from the style committed earlier.
            tr.Abort();
            return (h, top, bottom - top);
        }
        finally { tr?.Dispose(); }
    }
}
