/*
 * Converts a SchemeDocument into a netDxf document. Render creates six named layers with fixed
 * colours and line weights and registers one shared Arial text style. It then walks the items in
 * order and turns each line, rectangle, circle, text and symbol into DXF entities, putting each on
 * the layer mapped from the item's SchemeLayer. Symbols are expanded into plain geometry sized
 * from a 7 × 14 base box times the symbol scale. RenderToFile is Render followed by Save.
 */
using System;
using System.Collections.Generic;
using netDxf;
using netDxf.Entities;
using netDxf.Tables;

namespace Elrotia.Drawing;

/// <summary>Рендерер монохромной однолинейной схемы в DXF по стандартным слоям.</summary>
public sealed class DxfSchemeRenderer
{
    /// <summary>
    /// One style instance, registered in each rendered document and assigned to every text entity,
    /// so all labels share the same font.
    /// </summary>
    private readonly TextStyle _ts = new("ArialStyle", "arial.ttf");

    /// <summary>Формирует документ DXF по слоям.</summary>
    public DxfDocument Render(SchemeDocument scheme)
    {
        if (scheme == null) throw new ArgumentNullException(nameof(scheme));
        var doc = new DxfDocument();
        doc.TextStyles.Add(_ts);
        // The returned map is the only route from a SchemeLayer to a DXF layer; an item whose
        // layer is not among its six keys makes the indexer throw KeyNotFoundException.
        var byName = CreateLayers(doc);

        foreach (var it in scheme.Items)
        {
            // Items of any type other than the five matched below fall through the switch and are
            // not drawn.
            switch (it)
            {
                case SchemeLine l:
                    doc.Entities.Add(new Line(ToV(l.A), ToV(l.B)) { Layer = byName[l.Layer] });
                    break;
                case SchemeRect r:
                    RenderRect(doc, byName[r.Layer], r);
                    break;
                case SchemeCircle c:
                    doc.Entities.Add(new Circle(ToV(c.Center), c.Radius) { Layer = byName[c.Layer] });
                    break;
                case SchemeText t:
                    RenderText(doc, byName[t.Layer], t);
                    break;
                case SchemeSymbol s:
                    RenderSymbol(doc, byName, s);
                    break;
            }
        }
        return doc;
    }

    /// <summary>Формирует и сохраняет документ DXF в файл.</summary>
    public void RenderToFile(SchemeDocument scheme, string path) => Render(scheme).Save(path);

    /// <summary>
    /// All six layers are added to the document up front, whether or not any item uses them, so
    /// empty layers still appear in the file.
    /// </summary>
    private static Dictionary<SchemeLayer, Layer> CreateLayers(DxfDocument d)
    {
        var map = new Dictionary<SchemeLayer, Layer>
        {
            [SchemeLayer.Bus] = new("Электрик_Шина") { Color = AciColor.Red, Lineweight = Lineweight.W50 },
            [SchemeLayer.Wire] = new("Электрик_Связь") { Color = AciColor.Default, Lineweight = Lineweight.W25 },
            [SchemeLayer.Symbol] = new("Электрик_Символ") { Color = AciColor.Blue, Lineweight = Lineweight.W25 },
            [SchemeLayer.Text] = new("Электрик_Текст") { Color = AciColor.Default },
            [SchemeLayer.Frame] = new("Электрик_Рамка") { Color = AciColor.Default, Lineweight = Lineweight.W35 },
            [SchemeLayer.Title] = new("Электрик_Основная_надпись") { Color = AciColor.Default },
        };
        foreach (var lay in map.Values) d.Layers.Add(lay);
        return map;
    }

    private void RenderRect(DxfDocument d, Layer layer, SchemeRect r)
    {
        var minX = r.Min.X;
        var minY = r.Min.Y;
        double w = r.Width;
        double h = r.Height;
        // Closed four-vertex polyline running counter-clockwise from Min; e.g. Min (10,20) with
        // size 38 × 26 gives corners (10,20), (48,20), (48,46), (10,46).
        var p = new Polyline2D(
            new[]
            {
                new Polyline2DVertex(minX, minY),
                new Polyline2DVertex(minX + w, minY),
                new Polyline2DVertex(minX + w, minY + h),
                new Polyline2DVertex(minX, minY + h),
            },
            true) { Layer = layer };
        d.Entities.Add(p);
    }

    private void RenderText(DxfDocument d, Layer layer, SchemeText t)
    {
        // A null value is drawn as an empty string rather than skipped.
        var text = new Text(t.Value ?? "", ToV(t.At), t.Height)
        {
            Layer = layer,
            Style = _ts,
            Alignment = ToAlign(t.Anchor),
            Rotation = t.RotationDeg,
        };
        d.Entities.Add(text);
    }

    private void RenderSymbol(DxfDocument d, Dictionary<SchemeLayer, Layer> lynki, SchemeSymbol s)
    {
        // The symbol's own Layer is ignored; every part of every symbol goes on the symbol layer.
        var ly = lynki[SchemeLayer.Symbol];
        // Incoming breakers are drawn 25% larger: at Scale 1 the box is 8.75 × 17.5 instead of 7 ×
        // 14, centred on At.
        double scale = s.Scale * (s.Kind == SymbolKind.IncomingBreaker ? 1.25 : 1.0);
        double w = 7 * scale, h = 14 * scale;
        double x = s.At.X, y = s.At.Y;

        switch (s.Kind)
        {
            case SymbolKind.IncomingBreaker:
            case SymbolKind.GroupBreaker:
                DrawBreaker(d, ly, x, y, w, h, s.Poles);
                break;
            case SymbolKind.Rcbo:
                DrawBreaker(d, ly, x, y, w, h, s.Poles);
                // The circle is centred 3.5·scale right of the box edge with radius 3·scale,
                // leaving a 0.5·scale gap; for Rcbo it sits level with the bottom edge, for Rcd
                // (below) at mid-height.
                d.Entities.Add(new Circle(new Vector2(x + w / 2 + 3.5 * scale, y - h / 2), 3.0 * scale) { Layer = ly });
                break;
            case SymbolKind.Rcd:
                RenderRect(d, ly, new SchemeRect(new Pt(x - w / 2, y - h / 2), w, h));
                d.Entities.Add(new Circle(new Vector2(x + w / 2 + 3.5 * scale, y), 3.0 * scale) { Layer = ly });
                break;
            case SymbolKind.LoadBox:
                // The load box is twice the base width, 14 × 14 at Scale 1.
                RenderRect(d, ly, new SchemeRect(new Pt(x - w, y - h / 2), w * 2, h));
                break;
            case SymbolKind.Ground:
                DrawGround(d, ly, x, y, scale);
                break;
        }
    }

    private void DrawBreaker(DxfDocument d, Layer ly, double x, double y, double w, double h, int poles)
    {
        // Box with a diagonal from its lower-left to its upper-right corner.
        RenderRect(d, ly, new SchemeRect(new Pt(x - w / 2, y - h / 2), w, h));
        d.Entities.Add(new Line(new Vector2(x - w / 2, y - h / 2), new Vector2(x + w / 2, y + h / 2)) { Layer = ly });
        // Three or more poles add a short slanted tick 3 units above the box top; its offsets are
        // not multiplied by scale.
        if (poles >= 3)
        {
            double sharta = y + h / 2 + 3;
            d.Entities.Add(new Line(new Vector2(x - 3, sharta - 1.5), new Vector2(x + 3, sharta + 1.5)) { Layer = ly });
        }
    }

    private void DrawGround(DxfDocument d, Layer ly, double x, double y, double scale)
    {
        // Three horizontal bars 2·scale apart, 8, 5 and 2 units wide at Scale 1, stepping downward
        // from y.
        d.Entities.Add(new Line(new Vector2(x - 4 * scale, y), new Vector2(x + 4 * scale, y)) { Layer = ly });
        d.Entities.Add(new Line(new Vector2(x - 2.5 * scale, y - 2 * scale), new Vector2(x + 2.5 * scale, y - 2 * scale)) { Layer = ly });
        d.Entities.Add(new Line(new Vector2(x - 1.0 * scale, y - 4 * scale), new Vector2(x + 1.0 * scale, y - 4 * scale)) { Layer = ly });
    }

    private static Vector2 ToV(Pt p) => new(p.X, p.Y);

    /// <summary>
    /// Anchors not listed here, including BaselineLeft itself, map to BaselineLeft.
    /// </summary>
    private static TextAlignment ToAlign(TextAnchor a)
    {
        return a switch
        {
            TextAnchor.MiddleLeft => TextAlignment.MiddleLeft,
            TextAnchor.MiddleCenter => TextAlignment.MiddleCenter,
            TextAnchor.MiddleRight => TextAlignment.MiddleRight,
            TextAnchor.TopLeft => TextAlignment.TopLeft,
            TextAnchor.TopCenter => TextAlignment.TopCenter,
            _ => TextAlignment.BaselineLeft,
        };
    }
}
