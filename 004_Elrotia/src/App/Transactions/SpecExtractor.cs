/*
 * Collects specification rows (position, name and the remaining columns) from model space, using
 * table entities first and then loose TEXT/MTEXT lying in rows. LoadSpecRows scans the drawing
 * once, and AddAecTable and AddLooseRows append to a shared row list in that order, so positions
 * already found in tables are not read again from loose text. Loose positions with no usable name
 * beside them become marks with their insertion point. Rows and marks are kept together in one
 * static cache tied to the Database instance, so GetMarks relies on LoadSpecRows having filled it.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Elrotia.AcadPlugin;
using Elrotia.Domain.Plan;

namespace App.Transactions;

/// <summary>
/// Рядки специфікації з креслення: позиція + марка + решта граф.
/// Розбирає AEC-таблиці і сирий текст; позиції без марки поряд віддає як позначки.
/// </summary>
internal static class SpecExtractor
{
    /// <summary>
    /// A single cache slot for the last scanned database: when a different Database is passed, the
    /// slot is replaced rather than a second entry being added.
    /// </summary>
    private static (Database Db, System.DateTime T, System.Collections.Generic.List<TxSpecRow> Rows, System.Collections.Generic.List<(string, Point3d)> Marks)? _cache;

    public static System.Collections.Generic.List<(string, Point3d)> GetMarks(Database db)
    {
        // After this call the cache belongs to db, either from a fresh scan or from a still-valid
        // one, so the marks returned come from the same scan as the rows.
        LoadSpecRows(db);
        return _cache is { } c && ReferenceEquals(c.Db, db) ? c.Marks : new();
    }

    /// <summary>Рядки специфікації креслення; результат кешується по базі на 20 с.</summary>
    public static System.Collections.Generic.List<Elrotia.Domain.Plan.TxSpecRow> LoadSpecRows(Database db)
    {
        // Reuse applies only to the same Database object and within 20 seconds of the scan;
        // anything else triggers a full rescan of model space.
        if (_cache is { } c && ReferenceEquals(c.Db, db) && (System.DateTime.UtcNow - c.T).TotalSeconds < 20) return c.Rows;
        var rows = new System.Collections.Generic.List<TxSpecRow>();
        var marks = new System.Collections.Generic.List<(string, Point3d)>();
        try
        {
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            using var scope = TransactionScopes.CreateCommitScope(tr);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            var texts = new System.Collections.Generic.List<(string S, double X, double Y, double H)>();
            foreach (ObjectId id in ms)
            {
            string dxf = id.ObjectClass.DxfName;
                if (dxf == $"ACAD_{'T'}ABLE")
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is Table tb) AddAecTable(tb, rows);
                }
                else if (dxf is "TEXT" or "M" + "TEXT")
                {
                    // Entities carrying Elrotia data are skipped, so the plugin's own labels are
                    // never read as specification text.
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity e || EpDefine.HasElrotiaData(e)) continue;
                    string str = e is DBText dbt ? dbt.TextString : e is MText mt ? mt.Text : "";
                    if (string.IsNullOrWhiteSpace(str)) continue;
                    Extents3d g;
                    try { g = e.GeometricExtents; } catch { continue; }
                    // Text height is the scale for every distance test in AddLooseRows, so
                    // zero-height text would make all of those thresholds zero and is dropped.
                    double h = g.MaxPoint.Y - g.MinPoint.Y;
                    if (h <= 1e-9) continue;
                    // Stored as cleaned text, left edge X, vertical centre Y and height, which is
                    // the shape AddLooseRows expects.
                    texts.Add((TxTaskParser.Clean(str), g.MinPoint.X, (g.MinPoint.Y + g.MaxPoint.Y) / 2, h));
                }
            }
            tr.Commit();
            // Runs after the tables have been read, because it skips positions already present in
            // rows.
            AddLooseRows(texts, rows, marks);
        }
        catch (System.Exception ex) { global::Elrotia.WPF.Dbg.Error(nameof(SpecExtractor), ex); }
        // Written even after an exception, so a failed or partial scan is also cached and served
        // for the next 20 seconds.
        _cache = (db, System.DateTime.UtcNow, rows, marks);
        return rows;
    }

    /// <summary>Діагностичний звіт: таблиці креслення (перші рядки) і тексти заданої позиції
    /// з найближчими текстами праворуч.</summary>
    internal static string BuildSpecReport(Database db, string position)
    {
        // Unlike LoadSpecRows, this report keeps empty, zero-height and Elrotia-tagged texts and
        // does not use the cache.
        var want = TxTaskParser.NormPosition(position);
        var sb = new System.Text.StringBuilder();
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(tr))
        {
            var texts = new System.Collections.Generic.List<(string S, double X, double Y, double H, string L, string Cls)>();
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
            string dxf = id.ObjectClass.DxfName;
                if (dxf == $"ACAD_{'T'}ABLE")
                {
                    var t = tr.GetObject(id, OpenMode.ForRead) as Table; if (t is null) continue;
                    sb.Append($"\r\n[T]  {t.Rows.Count}×{t.Columns.Count}  слой={t.Layer}");
                    for (int rr = 0; rr < System.Math.Min(3, t.Rows.Count); rr++)
                        sb.Append($"\r\n    R{rr}: " + string.Join(", ", System.Linq.Enumerable.Range(0, t.Columns.Count).Select(c => CellText(t, rr, c))));
                    continue;
                }
                if (dxf is "TEXT" or "M" + "TEXT")
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
                    string str = e is DBText dbt ? dbt.TextString : e is MText mt ? mt.Text : "";
                    Extents3d g;
                    try { g = e.GeometricExtents; } catch { continue; }
                    texts.Add((TxTaskParser.Clean(str), g.MinPoint.X, (g.MinPoint.Y + g.MaxPoint.Y) / 2,
                        g.MaxPoint.Y - g.MinPoint.Y, e.Layer, dxf));
                }
            }
            var hits = texts.Where(t => TxTaskParser.IsPositionText(t.S)
                && TxTaskParser.NormPosition(t.S) == want).ToList();
            foreach (var h in hits)
            {
                // Neighbours lie within 0.6 heights vertically and between 0.2 and 70 heights to
                // the right; with H = 2.5 that means within 1.5 units vertically and 0.5 to 175
                // units to the right. Only the nearest three are kept, and each is cut to 40
                // characters in the output.
                var neigh = texts.Where(t => System.Math.Abs(t.Y - h.Y) <= 0.6 * h.H
                    && t.X > h.X + 0.2 * h.H && t.X - h.X < 70 * h.H)
                    .OrderBy(t => t.X).Take(3).ToList();
                sb.Append($"\r\n    » {h.S} [{h.Cls}]  слой={h.L} @{h.H:F1}:  " + string.Join(", ", neigh.Select(t => $"‖{t.S.Substring(0, System.Math.Min(40, t.S.Length))} @{t.H:F1} +{t.X - h.X:F1}")));
            }
            tr.Commit();
        }
        return sb.ToString();
    }

    /// <summary>Таблиця специфікації: у перших чотирьох рядках шукає заголовки граф позиції
    /// та найменування, далі бере рядки з позицією і непорожнім найменуванням.</summary>
    private static void AddAecTable(Table tb, System.Collections.Generic.List<TxSpecRow> rows)
    {
        try
        {
            int rowCount = tb.Rows.Count;
            int colCount = tb.Columns.Count;
            int posCol = -1;
            int nameCol = -1;
            int headerRow = -1;
            // The outer loop ends after the first row with a position header, so the name header
            // must be in that row or in an earlier one. Across the scanned rows the position
            // column is the first match, while the name column is the last match.
            for (int r = 0; r < System.Math.Min(rowCount, 4) && posCol < 0; r++)
            {
                for (int c = 0; c < colCount; c++)
                {
                    string head = CellText(tb, r, c).ToLowerInvariant();
                    if (head.StartsWith("поз") && posCol < 0)
                    {
                        posCol = c;
                        headerRow = r;
                    }
                    if (head.Contains("наимен")) nameCol = c;
                }
            }
            // Tables that lack either header add nothing.
            if (posCol < 0 || nameCol < 0) return;
            // Data rows start just below the row that held the position header.
            for (int r = headerRow + 1; r < rowCount; r++)
            {
                string pos = CellText(tb, r, posCol);
                if (!TxTaskParser.IsPositionText(pos)) continue;
                string name = CellText(tb, r, nameCol);
                if (name.Length == 0) continue;
                var rest = new System.Collections.Generic.List<string>();
                for (int c = 0; c < colCount; c++)
                {
                    if (c == posCol || c == nameCol) continue;
                    string s = CellText(tb, r, c);
                    if (!string.IsNullOrEmpty(s)) rest.Add(s);
                }
                rows.Add(new TxSpecRow(TxTaskParser.Clean(pos), name, string.Join(" ", rest)));
            }
        }
        catch { }
    }

    private static string CellText(Table t, int row, int col)
    {
        // Failed cell access yields an empty string, so unreadable cells behave like blank ones.
        try { return TxTaskParser.Clean(t.Cells[row, col].TextString); }
        catch { return ""; }
    }

    /// <summary>Позиції в сирому тексті, яких нема в таблицях: марка — найближчий текст праворуч
    /// у тій самій смузі. Без марки (коротка чи без літер) позиція з крапкою чи комою йде в позначки.</summary>
    private static void AddLooseRows(System.Collections.Generic.List<(string S, double X, double Y, double H)> texts,
        System.Collections.Generic.List<TxSpecRow> rows, System.Collections.Generic.List<(string, Point3d)> marks)
    {
        // Keys are normalised positions, so a loose position counts as known when it matches a
        // table position after normalisation.
        var known = new System.Collections.Generic.HashSet<string>(rows.Select(r => TxTaskParser.NormPosition(r.Position)));
        var best = new System.Collections.Generic.Dictionary<string, TxSpecRow>();
        var byY = texts.OrderBy(t => t.Y).ToList();
        foreach (var p in texts)
        {
            if (!TxTaskParser.IsPositionText(p.S)) continue;
            string key = TxTaskParser.NormPosition(p.S);
            if (known.Contains(key)) continue;
            double reach = 70 * p.H;
            // Candidates must overlap the position's vertical band by at least 0.3 heights, start
            // more than 0.2 heights to its right, be less than 70 heights away and be 0.45 to 3.5
            // times its height. With H = 2.5 that means an overlap of at least 0.75, a gap of 0.5
            // to 175 and heights from 1.125 to 8.75; the nearest candidate becomes the name.
            var right = byY.Where(t => System.Math.Min(t.Y + t.H / 2, p.Y + p.H / 2) - System.Math.Max(t.Y - t.H / 2, p.Y - p.H / 2) >= 0.3 * p.H
                && t.X > p.X + 0.2 * p.H && t.X - p.X < reach && t.H <= 3.5 * p.H && t.H >= 0.45 * p.H)
                .OrderBy(t => t.X).ToList();
            string name = right.Count > 0 ? right[0].S : "";
            // A name shorter than three characters or with no letter is rejected; the position
            // then becomes a mark only if it contains a dot or comma, and is otherwise dropped.
            if (name.Length < 3 || !name.Any(char.IsLetter))
            {
                if (p.S.Contains('.') || p.S.Contains(','))
                    marks.Add((p.S, new Point3d(p.X, p.Y, 0)));
            }
            else
            {
                var row = new TxSpecRow(p.S, name, string.Join(" ", right.Skip(1).Select(t => t.S)));
                // For a repeated position, the row with the longer name is kept, and on a tie the
                // first one wins. Marks are not deduplicated this way.
                if (!best.TryGetValue(key, out var old) || old.Name.Length < row.Name.Length)
                    best[key] = row;
            }
        }
        rows.AddRange(best.Values);
    }
}
