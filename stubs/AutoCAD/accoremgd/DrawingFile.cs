// Stand-in for the DWG file of AutoCAD's Database.ReadDwgFile/SaveAs: a plain text drawing, one object a line
// (handle, type, owner handle, then key=value fields: layer, geometry, text, block, attributes, XData, table cells, dictionary entries).
using System.Globalization;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
namespace Autodesk.AutoCAD.DatabaseServices;

public sealed partial class Database
{
    /// <summary>
    /// Saves and loads a Database as UTF-8 text rather than binary DWG. WritePlain writes the magic
    /// line and then a HEADER row of database properties. It follows with one tab-separated row per
    /// non-erased object, in handle order, holding its settable properties (found by reflection)
    /// and per-type extra keys. ReadPlain first creates every object under its handle and then
    /// fills properties and cross-references in a second pass, so a reference resolves whatever the
    /// row order. It then takes the tables and the named dictionary from the objects that have no
    /// owner.
    /// </summary>
    private const string Magic = "ACAD-STANDIN-DRAWING 1";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly HashSet<string> Skip = new() { "LayerId", "LinetypeId", "ColorIndex", "Diameter", "Direction", "OwnerId", "Justify", "CustomScale", "ConstantWidth", "MText", "TextLocation", "XData", "Data", "Clayer", "Filename", "MTextAttribute", "NumDashes", "IsDisposed" };

    private static string Esc(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
    private static string Unesc(string s)
    {
        var b = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
            if (s[i] == '\\' && i + 1 < s.Length) { i++; b.Append(s[i] switch { 't' => '\t', 'n' => '\n', 'r' => '\r', var c => c }); }
            else b.Append(s[i]);
        return b.ToString();
    }
    /// Inner-list escaping for the separators | ; : , inside one field.
    private static string Enc(string s) => (s ?? "").Replace("%", "%25").Replace("|", "%7C").Replace(";", "%3B").Replace(":", "%3A").Replace(",", "%2C");
    private static string Dec(string s) => s.Replace("%2C", ",").Replace("%3A", ":").Replace("%3B", ";").Replace("%7C", "|").Replace("%25", "%");
    private static string D(double v) => v.ToString("R", Inv);
    private static double P(string s) => double.Parse(s, Inv);
    private static string Hx(ObjectId id) => id.IsNull || id.Obj.Erased ? "0" : id.Handle.ToString();
    private ObjectId Id(string h) => h == "0" || h == "" ? ObjectId.Null : ByHandle.TryGetValue(long.Parse(h, NumberStyles.HexNumber, Inv), out var o) ? o.ObjectId : ObjectId.Null;
    private static string Pt(Point3d p) => D(p.X) + "," + D(p.Y) + "," + D(p.Z);
    private static Point3d Pt(string s) { var a = s.Split(','); return new Point3d(P(a[0]), P(a[1]), a.Length > 2 ? P(a[2]) : 0); }

    private static string Val(object v) => v switch
    {
        null => null,
        string s => s,
        double d => D(d),
        bool b => b ? "1" : "0",
        Point3d p => Pt(p),
        Point2d p => D(p.X) + "," + D(p.Y),
        Vector3d p => D(p.X) + "," + D(p.Y) + "," + D(p.Z),
        Scale3d s => D(s.X) + "," + D(s.Y) + "," + D(s.Z),
        Extents2d e => D(e.MinPoint.X) + "," + D(e.MinPoint.Y) + "," + D(e.MaxPoint.X) + "," + D(e.MaxPoint.Y),
        CustomScale c => D(c.Numerator) + "," + D(c.Denominator),
        ObjectId id => Hx(id),
        Color c => c.Code,
        Enum e => e.ToString(),
        char c => ((int)c).ToString(Inv),
        IConvertible c when v is int or short or long or byte => c.ToString(Inv),
        _ => null,
    };
    private object Parse(Type t, string s)
    {
        t = Nullable.GetUnderlyingType(t) ?? t;
        if (t == typeof(string)) return s;
        if (t == typeof(double)) return P(s);
        if (t == typeof(bool)) return s == "1";
        if (t == typeof(Point3d)) return Pt(s);
        if (t == typeof(Point2d)) { var a = s.Split(','); return new Point2d(P(a[0]), P(a[1])); }
        if (t == typeof(Vector3d)) { var p = Pt(s); return new Vector3d(p.X, p.Y, p.Z); }
        if (t == typeof(Scale3d)) { var p = Pt(s); return new Scale3d(p.X, p.Y, p.Z); }
        if (t == typeof(Extents2d)) { var a = s.Split(','); return new Extents2d(P(a[0]), P(a[1]), P(a[2]), P(a[3])); }
        if (t == typeof(CustomScale)) { var a = s.Split(','); return new CustomScale(P(a[0]), P(a[1])); }
        if (t == typeof(ObjectId)) return Id(s);
        if (t == typeof(Color)) return Color.Parse(s);
        if (t == typeof(char)) return (char)int.Parse(s, Inv);
        if (t.IsEnum) return Enum.Parse(t, s);
        return Convert.ChangeType(s, t, Inv);
    }
    private static IEnumerable<PropertyInfo> Props(Type t) => t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
        .Where(p => p.CanRead && p.GetSetMethod(true) != null && p.GetIndexParameters().Length == 0 && !Skip.Contains(p.Name) && (p.Name is not ("StartPoint" or "EndPoint") || t == typeof(Line)));

    private static string Typed(IEnumerable<TypedValue> values) => string.Join("|", values.Select(v =>
    {
        var (k, s) = v.Value switch
        {
            string x => ("s", Enc(x)), double x => ("d", D(x)), int x => ("i", x.ToString(Inv)), short x => ("h", x.ToString(Inv)), long x => ("l", x.ToString(Inv)),
            Point3d x => ("p", Enc(Pt(x))), ObjectId x => ("o", Hx(x)), Handle x => ("H", x.ToString()), byte[] x => ("b", Convert.ToHexString(x)), null => ("n", ""), var x => ("s", Enc(x.ToString())),
        };
        return v.TypeCode.ToString(Inv) + ":" + k + ":" + s;
    }));
    private List<TypedValue> Typed(string s) => s.Length == 0 ? new() : s.Split('|').Select(item =>
    {
        var a = item.Split(':', 3); var v = a[2];
        object o = a[1] switch
        {
            "s" => Dec(v), "d" => P(v), "i" => int.Parse(v, Inv), "h" => short.Parse(v, Inv), "l" => long.Parse(v, Inv), "p" => Pt(Dec(v)), "o" => Id(v),
            "H" => new Handle(long.Parse(v, NumberStyles.HexNumber, Inv)), "b" => Convert.FromHexString(v), _ => null,
        };
        return new TypedValue(int.Parse(a[0], Inv), o);
    }).ToList();

    private Dictionary<string, string> Extras(DBObject o)
    {
        var x = new Dictionary<string, string>();
        string Ids(IEnumerable<ObjectId> ids) => string.Join(",", ids.Where(i => !i.IsNull && !i.Obj.Erased).Select(Hx));
        switch (o)
        {
            case SymbolTable t: x["items"] = Ids(t.Items); break;
            case BlockTableRecord b: x["ents"] = Ids(b.Ents); break;
            case DBDictionary d: x["entries"] = string.Join("|", d.Entries.Where(e => !e.Value.IsNull && !e.Value.Obj.Erased).Select(e => Enc(e.Key) + ":" + Hx(e.Value))); break;
            case Xrecord r: x["data"] = Typed(r.Data); break;
            case Group g: x["ids"] = Ids(g.Ids); break;
            case Polyline p: x["verts"] = string.Join(";", p.V.Select(v => D(v.P.X) + "," + D(v.P.Y) + "," + D(v.B) + "," + D(v.Sw) + "," + D(v.Ew))); break;
            case Solid s: x["pts"] = string.Join(";", Enumerable.Range(0, 4).Select(i => Pt(s.GetPointAt((short)i)))); break;
            case TableStyle ts:
                x["heights"] = string.Join(";", ts.Heights.Select(p => p.Key + "," + D(p.Value)));
                x["aligns"] = string.Join(";", ts.Aligns.Select(p => p.Key + "," + p.Value));
                x["styles"] = string.Join(";", ts.TextStyles.Select(p => p.Key + "," + Hx(p.Value))); break;
            case MLeader m:
                x["lines"] = string.Join("|", m.LinesV.Select(l => l.Leader + ";" + string.Join(";", l.Pts.Select(Pt))));
                x["attach"] = string.Join(";", m.Attach.Select(p => p.Key + "," + p.Value));
                if (m.MText is MText mt) x["mtext"] = string.Join("|", Enc(mt.Contents), Pt(mt.Location), D(mt.TextHeight), D(mt.Width), mt.Attachment, D(mt.Rotation), Hx(mt.TextStyleId));
                break;
        }
        if (o is BlockReference br)
        {
            if (br.BlockTableRecord.Obj is BlockTableRecord bd) x["block"] = bd.Name;
            x["atts"] = Ids(br.Atts.Select(a => a.ObjectId));
        }
        if (o is Table tb)
        {
            x["rows"] = string.Join(";", tb.RowH.Select(D)); x["cols"] = string.Join(";", tb.ColW.Select(D));
            x["rowstyles"] = string.Join(";", tb.RowStyle.Select(Enc));
            x["merges"] = string.Join(";", tb.Merges.Select(m => m.R1 + "," + m.C1 + "," + m.R2 + "," + m.C2));
            var cells = new List<string>();
            for (int r = 0; r < tb.NR; r++)
                for (int c = 0; c < tb.NC; c++)
                {
                    var d = tb.Data[r][c];
                    var cont = string.Join(";", d.Contents.Select(k => Enc(k.TextString) + "," + (k.TextHeight.HasValue ? D(k.TextHeight.Value) : "") + "," + Hx(k.TextStyleId)));
                    if (cont != ",,0" || d.Alignment != null || d.Background != null)
                        cells.Add(r + ":" + c + ":" + d.Alignment + ":" + Enc(d.Background?.Code ?? "") + ":" + Enc(cont));
                }
            x["cells"] = string.Join("|", cells);
        }
        if (o.XD.Count > 0) x["xdata"] = Typed(o.XData);
        if (!o.ExtDict.IsNull) x["extdict"] = Hx(o.ExtDict);
        if (!o.FieldId.IsNull) x["field"] = Hx(o.FieldId);
        if (o is AttributeReference { MAtt: MText am }) x["matt"] = string.Join("|", Enc(am.Contents), Pt(am.Location), D(am.TextHeight), D(am.Width), am.Attachment, D(am.Rotation), Hx(am.TextStyleId));
        if (o is LinetypeTableRecord lt) x["dashes"] = string.Join(";", lt.Dashes.Select(D));
        return x;
    }

    private void ApplyExtra(DBObject o, string k, string v)
    {
        List<ObjectId> Ids() => v.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Id).Where(i => !i.IsNull).ToList();
        IEnumerable<string[]> Pairs() => v.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Split(','));
        switch (k)
        {
            case "items": ((SymbolTable)o).Items.AddRange(Ids()); break;
            case "ents": ((BlockTableRecord)o).Ents.AddRange(Ids()); break;
            case "entries": foreach (var e in v.Split('|', StringSplitOptions.RemoveEmptyEntries)) { var a = e.Split(':'); var id = Id(a[1]); if (!id.IsNull) ((DBDictionary)o).Entries.Add(new DBDictionaryEntry(Dec(a[0]), id)); } break;
            case "data": ((Xrecord)o).Data = new ResultBuffer(Typed(v).ToArray()); break;
            case "ids": ((Group)o).Ids.AddRange(Ids()); break;
            case "verts": foreach (var a in Pairs()) ((Polyline)o).V.Add((new Point2d(P(a[0]), P(a[1])), P(a[2]), P(a[3]), P(a[4]))); break;
            case "pts": { var a = v.Split(';'); for (short i = 0; i < 4; i++) ((Solid)o).SetPointAt(i, Pt(a[i])); break; }
            case "heights": foreach (var a in Pairs()) ((TableStyle)o).Heights[int.Parse(a[0])] = P(a[1]); break;
            case "aligns": foreach (var a in Pairs()) ((TableStyle)o).Aligns[int.Parse(a[0])] = Enum.Parse<CellAlignment>(a[1]); break;
            case "styles": foreach (var a in Pairs()) ((TableStyle)o).TextStyles[int.Parse(a[0])] = Id(a[1]); break;
            case "lines": foreach (var l in v.Split('|', StringSplitOptions.RemoveEmptyEntries)) { var a = l.Split(';'); ((MLeader)o).LinesV.Add((int.Parse(a[0]), a.Skip(1).Select(Pt).ToList())); } break;
            case "attach": foreach (var a in Pairs()) ((MLeader)o).Attach[Enum.Parse<LeaderDirectionType>(a[0])] = Enum.Parse<TextAttachmentType>(a[1]); break;
            case "mtext" or "matt":
                {
                    var a = v.Split('|');
                    var mt = new MText { Contents = Dec(a[0]), Location = Pt(a[1]), TextHeight = P(a[2]), Width = P(a[3]), Attachment = Enum.Parse<AttachmentPoint>(a[4]), Rotation = P(a[5]), TextStyleId = Id(a[6]) };
                    if (o is MLeader ml) ml.MText = mt; else ((AttributeReference)o).MAtt = mt;
                    break;
                }
            case "atts": ((BlockReference)o).Atts.AddRange(Ids().Select(i => (AttributeReference)i.Obj)); break;
            case "rows": { var t = (Table)o; t.SetSize(v.Split(';').Length, 1); t.RowH = v.Split(';').Select(P).ToList(); break; }
            case "cols": { var t = (Table)o; t.SetSize(t.NR, v.Split(';').Length); t.ColW = v.Split(';').Select(P).ToList(); break; }
            case "rowstyles": ((Table)o).RowStyle = v.Split(';').Select(Dec).ToList(); break;
            case "merges": foreach (var a in Pairs()) ((Table)o).Merges.Add(new Merge(int.Parse(a[0]), int.Parse(a[1]), int.Parse(a[2]), int.Parse(a[3]))); break;
            case "cells":
                foreach (var c in v.Split('|', StringSplitOptions.RemoveEmptyEntries))
                {
                    var a = c.Split(':'); var d = ((Table)o).Data[int.Parse(a[0])][int.Parse(a[1])];
                    d.Alignment = a[2] == "" ? null : Enum.Parse<CellAlignment>(a[2]);
                    d.Background = Dec(a[3]) is var bg && bg != "" ? Color.Parse(bg) : null;
                    d.Contents = Dec(a[4]).Split(';').Select(s => s.Split(',')).Select(p => new CellContent { TextString = Dec(p[0]), TextHeight = p[1] == "" ? null : P(p[1]), TextStyleId = Id(p[2]) }).ToList();
                }
                break;
            case "xdata": o.XData = new ResultBuffer(Typed(v).ToArray()); break;
            case "extdict": o.ExtDict = Id(v); break;
            case "field": o.FieldId = Id(v); break;
            case "dashes": ((LinetypeTableRecord)o).Dashes = v.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(P).ToArray(); break;
        }
    }

    private string Fields(object o, IEnumerable<PropertyInfo> props) => string.Concat(props.Select(p => (p, v: Val(p.Name == "Layer" ? ((Entity)o).LayerName : p.GetValue(o)))).Where(x => x.v != null).Select(x => "\t" + x.p.Name + "=" + Esc(x.v)));

    internal void WritePlain(string file)
    {
        var sb = new StringBuilder(Magic).Append('\n');
        var s = SummaryInfo;
        sb.Append("HEADER").Append(Fields(this, Props(typeof(Database)))).Append("\tClayer=").Append(Hx(Clayer))
          .Append("\tsummary=").Append(Esc(string.Join(";", s.Custom.Select(p => Enc(p.Key) + "," + Enc(p.Value))))).Append('\n');
        foreach (var o in ByHandle.Values.Where(o => !o.Erased).OrderBy(o => o.H))
        {
            sb.Append(o.Handle).Append('\t').Append(o.GetType().Name).Append('\t').Append(Hx(o.Owner));
            sb.Append(Fields(o, Props(o.GetType())));
            foreach (var (k, v) in Extras(o)) sb.Append('\t').Append(k).Append('=').Append(Esc(v));
            sb.Append('\n');
        }
        // The output is plain UTF-8 text without a byte-order mark, so a file saved here cannot be
        // opened by AutoCAD as a DWG drawing.
        File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
    }

    /// Reads a drawing written by SaveAs; an empty file (a blank placeholder) gives a new empty drawing.
    internal void ReadPlain(string file)
    {
        if (!File.Exists(file)) throw new Runtime.Exception(ErrorStatus.FileNotFound, file);
        var lines = File.ReadAllLines(file);
        Filename = file;
        // An empty or all-blank file gives a default drawing here, whereas AutoCAD's ReadDwgFile
        // fails on a file that holds no DWG data.
        if (lines.Length == 0 || lines.All(string.IsNullOrWhiteSpace)) { if (Blocks == null) BuildDefault(); return; }
        // Only files that begin with the magic line are accepted, so a real DWG file written by
        // AutoCAD is rejected here with InvalidDwgVersion.
        if (lines[0].Trim() != Magic) throw new Runtime.Exception(ErrorStatus.InvalidDwgVersion, file + " is not a drawing of this format");
        ByHandle.Clear();
        var rows = lines.Skip(1).Where(l => l.Length > 0).Select(l => l.Split('\t')).ToList();
        var asm = typeof(Database).Assembly;
        foreach (var r in rows.Where(r => r[0] != "HEADER"))
        {
            var t = asm.GetType("Autodesk.AutoCAD.DatabaseServices." + r[1]) ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, "unknown object type " + r[1]);
            var ctor = t.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).OrderBy(c => c.GetParameters().Length).First();
            var o = (DBObject)ctor.Invoke(ctor.GetParameters().Select(p => p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray());
            AddLoaded(o, long.Parse(r[0], NumberStyles.HexNumber, Inv));
        }
        foreach (var r in rows.Where(r => r[0] != "HEADER"))
        {
            var o = ByHandle[long.Parse(r[0], NumberStyles.HexNumber, Inv)];
            o.Owner = Id(r[2]);
            var props = Props(o.GetType()).ToDictionary(p => p.Name);
            foreach (var f in r.Skip(3))
            {
                int eq = f.IndexOf('='); string k = f[..eq], v = Unesc(f[(eq + 1)..]);
                if (k == "Layer") ((Entity)o).LayerName = v;
                else if (props.TryGetValue(k, out var p)) p.SetValue(o, Parse(p.PropertyType, v));
                else ApplyExtra(o, k, v);
            }
        }
        var roots = ByHandle.Values.Where(o => o.Owner.IsNull).ToList();
        Blocks = roots.OfType<BlockTable>().First(); Layers = roots.OfType<LayerTable>().First(); Styles = roots.OfType<TextStyleTable>().First();
        DimStyles = roots.OfType<DimStyleTable>().First(); Linetypes = roots.OfType<LinetypeTable>().First(); RegApps = roots.OfType<RegAppTable>().First();
        Nod = roots.OfType<DBDictionary>().First();
        var head = rows.FirstOrDefault(r => r[0] == "HEADER");
        if (head == null) return;
        var hp = Props(typeof(Database)).ToDictionary(p => p.Name);
        foreach (var f in head.Skip(1))
        {
            int eq = f.IndexOf('='); string k = f[..eq], v = Unesc(f[(eq + 1)..]);
            if (k == "Clayer") Clayer = Id(v);
            else if (k == "summary")
            {
                SummaryInfo = new DatabaseSummaryInfo();
                foreach (var kv in v.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split(','))) SummaryInfo.Custom[Dec(kv[0])] = Dec(kv[1]);
            }
            else if (hp.TryGetValue(k, out var p)) p.SetValue(this, Parse(p.PropertyType, v));
        }
    }
}
