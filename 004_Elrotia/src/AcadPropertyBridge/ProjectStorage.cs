/*
 * Stores project JSON inside a drawing: under the named-objects dictionary, a sub-dictionary keyed
 * by DictName holds a DATA xrecord and a VERSION xrecord. DATA contains the JSON as consecutive
 * text values of up to Chunk characters, and VERSION holds the format number and save time.
 * Loading joins the text values back together, and saving creates or overwrites both xrecords in
 * one transaction.
 */
using System.Text;
using App.Transactions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Elrotia.Data.Serialization;
using Elrotia.Domain.Models;

namespace AcadPropertyBridge;

internal static class ProjectStorage
{
    public const string DictName = "OBVOVIO_PROJECT";

    /// <summary>
    /// Longest text value written. E.g. a 2500-character JSON becomes three values of 1000, 1000
    /// and 500.
    /// </summary>
    private const int Chunk = 1000;
    private const int FormatVersion = 1;

    /// <summary>
    /// Read-only. Returns null when the sub-dictionary or DATA is missing; values that are not text
    /// are skipped.
    /// </summary>
    public static string? LoadProjectJson(Database db)
    {
        using Transaction tr = db.TransactionManager.StartOpenCloseTransaction();
        using var _ = TransactionScopes.CreateCommitScope(tr);
        if (tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) is not DBDictionary nod
            || !nod.Contains(DictName)) return null;
        if (tr.GetObject(nod.GetAt(DictName), OpenMode.ForRead) is not DBDictionary chunks
            || !chunks.Contains("DATA")) return null;
        Xrecord rec = (Xrecord)tr.GetObject(chunks.GetAt("DATA"), OpenMode.ForRead);
        StringBuilder sb = new();
        if (rec.Data is { } buf)
            foreach (TypedValue tv in buf.AsArray())
                if (tv.TypeCode == (int)DxfCode.Text && tv.Value is string s) sb.Append(s);
        tr.Commit();
        // An empty result counts as no project, so HasProject also reports false for an empty
        // DATA.
        return sb.Length > 0 ? sb.ToString() : null;
    }

    public static bool HasProject(Database db) => LoadProjectJson(db) != null;

    public static void SaveProjectJson(Database db, string json)
    {
        using Transaction tr = db.TransactionManager.StartTransaction();
        DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
        Obvovio.Acad.Sheets.ProjectCard.FreeLegacyKey(tr, nod);
        DBDictionary chunks;
        if (nod.Contains(DictName))
            chunks = (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForWrite);
        else
        {
            chunks = new DBDictionary();
            nod.SetAt(DictName, chunks);
            tr.AddNewlyCreatedDBObject(chunks, true);
        }

        List<TypedValue> tvs = [];
        for (int i = 0; i < json.Length; i += Chunk)
            tvs.Add(new TypedValue((int)DxfCode.Text,
                json.Substring(i, Math.Min(Chunk, json.Length - i))));
        // DATA is replaced as a whole, so a shorter JSON leaves no stale chunks behind.
        SetXrecord(tr, chunks, "DATA", new ResultBuffer(tvs.ToArray()));
        SetXrecord(tr, chunks, "VERSION", new ResultBuffer(
            new TypedValue((int)DxfCode.Int32, FormatVersion),
            new TypedValue((int)DxfCode.Text, DateTime.Now.ToString("yyyy-MM-dd HH:mm"))));
        tr.Commit();
    }

    /// <summary>
    /// Parses the stored JSON into a one-line summary with the name, panel and receiver counts and
    /// size. The size counts characters, e.g. 2048 gives 2.0 KB. Returns null when nothing is
    /// stored.
    /// </summary>
    public static string? DescribeProject(Database db)
    {
        string? json = LoadProjectJson(db);
        if (json is null) return null;
        Project p = ProjectSerializer.LoadFromString(json);
        return $"โปรเจ็กต์ฝัง: {p.Name} — แผง {p.Panels.Count}, จุดรับ {p.Receivers.Count}, ขนาด {json.Length / 1024.0:F1} KB";
    }

    /// <summary>
    /// Replaces the data of an existing xrecord, or creates one and registers it with the
    /// transaction.
    /// </summary>
    private static void SetXrecord(Transaction tr, DBDictionary parent, string key, ResultBuffer data)
    {
        if (parent.Contains(key))
            ((Xrecord)tr.GetObject(parent.GetAt(key), OpenMode.ForWrite)).Data = data;
        else
        {
            Xrecord xr = new() { Data = data };
            parent.SetAt(key, xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }
    }
}
