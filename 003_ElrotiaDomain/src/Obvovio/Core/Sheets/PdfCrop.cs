/*
 * Merges several single-revision PDF files that use classic xref tables into one PDF. For each
 * part, Xref reads object offsets, and each object is cut out as the text between its offset and
 * the next one. The part's Catalog and Pages nodes are replaced by shared objects 1 and 2, and all
 * other objects get new numbers from 3 upward, with their references rewritten. Walk supplies page
 * order and inherited entries from the part's page tree, and Inherit copies those entries into
 * each page. Pages whose sheet exceeds the target size are cropped, then everything is written to
 * memory with a fresh xref table and saved in one write.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Obvovio.Core.Sheets;

/// <summary>
/// Склейка разбитого на части PDF в один файл. Объекты частей перенумеровываются, страницы собираются
/// в одно дерево по порядку частей. Страница, которая больше заданного размера, обрезается от левого
/// нижнего угла (MediaBox и CropBox).
/// </summary>
public static class PdfCrop
{
    /// <summary>
    /// 1 mm = 72/25.4 ≈ 2.835 pt, so a 210 mm width becomes 595.276 pt.
    /// </summary>
    private const double PtPerMm = 72.0 / 25.4;   // pt/мм; PDF-координаты в поинтах

    /// <summary>
    /// Returns true only when the file exists and opening it for exclusive read-write throws
    /// IOException, meaning another handle holds it; a missing file or denied access both count as
    /// not busy.
    /// </summary>
    public static bool Busy(string file)
    {
        if (!File.Exists(file)) return false;
        try
        {
            // FileShare.None makes the open fail while any other handle is open; on success the
            // stream is disposed at once.
            using var _ = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Возвращает null при успехе, иначе сообщение об ошибке (копии частей — рядом с файлом, &lt;имя&gt;.previewNN.pdf).
    /// <paramref name="pages"/> — размеры по порядку частей (ширина x высота в мм и размер листа в мм);
    /// если лист больше размера более чем на 0.6 мм, страницы части обрезаются до ширины x высоты.
    /// </summary>
    public static string? Merge(IReadOnlyList<string> parts, IReadOnlyList<(double Width, double Height, double BoxW, double BoxH)> pages, string file, out int cropped)
    {
        // Counts page objects whose boxes were replaced, summed over all parts.
        cropped = 0;
        try
        {
            // renamed holds the objects with their new numbers and text, in part order; xrefs
            // holds new page numbers in final page order for the Kids array.
            var renamed = new List<(int Num, string Body)>();
            var xrefs = new List<int>();
            // next carries over from part to part, so renumbered objects never collide between
            // parts.
            int next = 3;                                       // номера 1,2 — перенесённые корень и род.узел
            for (var p = 0; p < parts.Count; p++)
            {
                // map is per part and maps an old object number to a new one; references to
                // numbers missing from it later become null.
                var map = new Dictionary<int, int>();
                var bodies = new List<(int Num, string Dict, string Body, bool Page)>();
                var nodes = new Dictionary<int, string>(); string? cat = null;
                var text = Bytes.GetString(File.ReadAllBytes(parts[p]));
                var (xrefMap, offXref) = Xref(text);
                // Sorting by offset lets each object's text end where the next object starts.
                var pos = xrefMap.OrderBy(kv => kv.Value).ToList();
                for (var r = 0; r < pos.Count; r++)
                {
                    var num = pos[r].Key; var off = pos[r].Value;
                    if (off < 0 || off >= text.Length)
                        throw new InvalidDataException("Объект " + num + " в xref указывает за пределы файла (off=" + off + ").");
                    // Checks that the text at the offset begins with "num 0 obj", allowing leading
                    // zeros.
                    if (!Regex.IsMatch(text.Substring(off, Math.Min(40, text.Length - off)), @"^0*" + num.ToString(Inv) + @"\s+0\s+obj\b"))
                    {
                        // On a mismatch, searches a window starting 64 chars before the offset and
                        // up to 160 chars long; for off=1000 that is 936..1095, and the first
                        // match in the window becomes the new offset.
                        int ws = Math.Max(0, off - 64), wlen = Math.Min(text.Length - ws, 160);
                        var back = Regex.Match(text.Substring(ws, wlen), @"\b0*" + num.ToString(Inv) + @"\s+0\s+obj\b");
                        if (!back.Success)
                        {
                            var head = Regex.Replace(text.Substring(off, Math.Min(32, text.Length - off)), @"\s", @"\s");
                            throw new InvalidDataException("Смещение xref расходится с парсингом («" + num + " 0 obj», часть " + (p + 1) + ", off=" + off + ": «" + head + "») – редакция PDF неподдерживаема, в студию.");
                        }
                        pos[r] = new KeyValuePair<int, int>(num, ws + back.Index);
                    }
                }
                // Corrected offsets can change the order, so the list is sorted again.
                pos = pos.OrderBy(kv => kv.Value).ToList();
                for (var i = 0; i < pos.Count; i++)
                {
                    var num = pos[i].Key; var off = pos[i].Value;
                    // The last object ends where the xref table starts.
                    int end = i + 1 < pos.Count ? pos[i + 1].Value : offXref;
                    // Two entries with the same offset would give an empty chunk and are rejected
                    // here.
                    if (end <= off) throw new InvalidDataException("Объект " + num + " части " + (p + 1) + ": прыжки/петли смещений – неподдерживаемо, в студию.");
                    var chunk = text.Substring(off, end - off);
                    var mo = Regex.Match(chunk, @"^(\d+)\s+(\d+)\s+obj\b");
                    if (!mo.Success || int.Parse(mo.Groups[1].Value, Inv) != num) throw new InvalidDataException("Смещение " + num + " в части " + (p + 1) + " указывает не на тот объект – редакция неподдерживаема, в студию.");
                    // Only the text before the stream keyword is treated as the dictionary; stream
                    // data goes to body and is appended untouched, so the reference and box
                    // patterns never touch it. The cut falls inside the keyword, and dict + body
                    // restores the original text.
                    var dm = Regex.Match(chunk, @"\bstream\r?\n");
                    var dict = dm.Success ? chunk.Substring(0, dm.Index + 2) : chunk;
                    var body = dm.Success ? chunk.Substring(dm.Index + 2) : "";
                    // корень и узел страниц части заменяются общими объектами 1 и 2
                    if (Regex.IsMatch(dict, @"/Type\s*/Catalog\b")) { map[num] = 1; cat = dict; }
                    else if (Regex.IsMatch(dict, @"/Type\s*/Pages\b")) { map[num] = 2; nodes[num] = dict; }
                    else { map[num] = next++; bodies.Add((num, dict, body, Regex.IsMatch(dict, @"/Type\s*/Page\b"))); }
                }
                // order gets leaf page numbers in tree order; inh gets the inherited entries for
                // each leaf.
                var order = new List<int>(); var inh = new Dictionary<int, Dictionary<string, string>>();
                // Without a Catalog or its /Pages reference, Walk does not run, order stays empty,
                // and pages keep file order.
                var rm = cat == null ? Match.Empty : Regex.Match(cat, @"/Pages\s+(\d+)\s+\d+\s+R\b");
                if (rm.Success) Walk(int.Parse(rm.Groups[1].Value, Inv), new Dictionary<string, string>(), nodes, order, inh, new HashSet<int>());
                foreach (var (num, dict, body, page) in bodies)
                {
                    // A page's own entries win; inherited entries are added only for keys the page
                    // lacks.
                    var src = page && inh.TryGetValue(num, out var up) ? Inherit(dict, up) : dict;
                    var nd = Regex.Replace(src, @"^\d+\s+\d+\s+obj\b", map[num].ToString(Inv) + " 0 obj");
                    // Every "N 0 R" is renumbered through map; a target that is not in this part's
                    // xref becomes null.
                    nd = Regex.Replace(nd, @"\b(\d+)\s+0\s+R\b", m => map.TryGetValue(int.Parse(m.Groups[1].Value, Inv), out var to) ? to.ToString(Inv) + " 0 R" : "null");
                    if (page)
                    {
                        // Parts beyond the end of pages get an all-zero tuple, which never crops.
                        var pg = p < pages.Count ? pages[p] : default;
                        // Crops when the target size is positive and the sheet is more than 0.6 mm
                        // larger in either direction. For example, 210x297 on a 420x297 sheet
                        // becomes [0 0 595.276 841.89].
                        if (pg.Width > 0 && pg.Height > 0 && (pg.BoxW - pg.Width > 0.6 || pg.BoxH - pg.Height > 0.6))
                        {
                            // The box is anchored at 0 0, so the page keeps its lower-left area.
                            var mb = "[0 0 " + (pg.Width * PtPerMm).ToString("0.###", Inv) + " " + (pg.Height * PtPerMm).ToString("0.###", Inv) + "]";
                            if (!Regex.IsMatch(nd, @"/MediaBox\s*\[[^\]]*\]")) throw new InvalidDataException("Страница без MediaBox – кроп неподдерживаем, в студию.");
                            // Each MediaBox is replaced by the new box, followed by an equal
                            // CropBox.
                            nd = Regex.Replace(nd, @"/MediaBox\s*\[[^\]]*\]", "/MediaBox " + mb + " /CropBox " + mb);
                            cropped++;
                        }
                    }
                    renamed.Add((map[num], nd + body));
                }
                var pageNums = bodies.Where(b => b.Page).Select(b => b.Num).ToList();
                // Pages reached through the tree come first in tree order, then unreached pages in
                // file order, with duplicates removed. For example, order [7,5] and pages [5,7,9]
                // give 7,5,9, mapped to new numbers.
                xrefs.AddRange(order.Where(pageNums.Contains).Concat(pageNums).Distinct().Select(n => map[n]));
            }
            if (xrefs.Count == 0) throw new InvalidDataException("В частях нет страниц под кроп.");
            using var ms = new MemoryStream();
            var offs = new Dictionary<int, long>();
            // Writes the version header followed by a comment line of high bytes.
            W(ms, "%PDF-1.7\n%\xE2\xE3\u009d\u00A3\n\n");
            foreach (var (num, body) in renamed)
            {
                // Each object's start is recorded for the xref table before it is written.
                offs[num] = ms.Position;
                // TrimStart makes the recorded offset point at the object number itself.
                W(ms, body.TrimStart());                                        // тело уже содержит endobj
                if (!body.EndsWith("\n", StringComparison.Ordinal)) W(ms, "\n");
            }
            offs[1] = ms.Position;
            // Catalog and page node are written after all other objects; Kids lists the pages of
            // all parts in part order.
            W(ms, "1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n\n");
            offs[2] = ms.Position;
            W(ms, "2 0 obj\n<< /Type /Pages /Kids [" + string.Join(" ", xrefs.Select(n => n.ToString(Inv) + " 0 R")) + "] /Count " + xrefs.Count.ToString(Inv) + " >>\nendobj\n\n");
            var xo = ms.Position;
            // Size is the highest number + 1; numbers with no object get free entries.
            int size = offs.Keys.Max() + 1;
            var x = new StringBuilder("xref\n0 " + size + "\n0000000000 65535 f \n");
            // Each entry is a 10-digit offset, generation, type, space and LF; offset 15 gives
            // "0000000015 00000 n \n".
            for (int i = 1; i < size; i++) x.Append(offs.TryGetValue(i, out var o) ? o.ToString("0000000000", Inv) + " 00000 n \n" : "0000000000 00000 f \n");
            x.Append("trailer\n<< /Size " + size + " /Root 1 0 R >>\nstartxref\n" + xo.ToString(Inv) + "\n%%EOF\n");
            W(ms, x.ToString());
            // The target is written only after the whole document is built, so an earlier failure
            // does not touch it.
            File.WriteAllBytes(file, ms.ToArray());
            return null;
        }
        catch (Exception ex)
        {
            try
            {
                var dir = Path.GetDirectoryName(file) ?? "";
                var stem = Path.GetFileNameWithoutExtension(file);
                // Copies each existing part next to the target, overwriting; for target out.pdf,
                // part 2 becomes out.preview02.pdf.
                for (var p = 0; p < parts.Count; p++)
                    if (File.Exists(parts[p])) File.Copy(parts[p], Path.Combine(dir, stem + ".preview" + (p + 1).ToString("00", Inv) + ".pdf"), true);
                return "КРОП НЕ СОБРАН – ЧТО ДЕЛАТЬ: " + ex.Message + "\nкопии частей: " + stem + ".previewNN.pdf; перегоните части и повторите сборку; папка: " + dir;
            }
            catch (Exception e)
            {
                // If copying fails too, both messages are returned.
                return "ОШИБКА сбора: " + ex.Message + "\nдамп файлов не удался: " + e.Message;
            }
        }
    }

    /// <summary>
    /// Latin-1 (code page 28591) maps each byte 0–255 to one char and back, so string indices equal
    /// byte offsets and writing restores the bytes.
    /// </summary>
    private static readonly Encoding Bytes = Encoding.GetEncoding(28591);
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static void W(MemoryStream ms, string s) { var b = Bytes.GetBytes(s); ms.Write(b, 0, b.Length); }

    // Обход дерева страниц части: порядок листьев по /Kids и наследуемые записи (ближний узел важнее).
    private static void Walk(int node, Dictionary<string, string> up, Dictionary<int, string> nodes, List<int> order, Dictionary<int, Dictionary<string, string>> inh, HashSet<int> seen)
    {
        // seen stops cycles; numbers that are not Pages nodes of this part stop here.
        if (!seen.Add(node) || !nodes.TryGetValue(node, out var d)) return;
        // The set is copied so entries from one branch don't leak into siblings, while a nearer
        // node overwrites farther ones.
        up = new Dictionary<string, string>(up);
        foreach (var key in new[] { "Resources", "MediaBox", "CropBox", "Rotate" })
            if (Val(d, key) is string v) up[key] = v;
        var kids = Regex.Match(d, @"/Kids\s*\[([^\]]*)\]");
        // Kids that are Pages nodes recurse, and all others are leaves recorded with the current
        // set. A node without /Kids yields an empty group and no children.
        foreach (Match k in Regex.Matches(kids.Groups[1].Value, @"(\d+)\s+\d+\s+R\b"))
        {
            var n = int.Parse(k.Groups[1].Value, Inv);
            if (nodes.ContainsKey(n)) Walk(n, up, nodes, order, inh, seen);
            else { order.Add(n); inh[n] = up; }
        }
    }

    // Значение ключа словаря: ссылка, массив, число или вложенный словарь << >>.
    private static string? Val(string dict, string key)
    {
        // Takes the first occurrence of the key; an array value is matched up to the first "]".
        var m = Regex.Match(dict, "/" + key + @"\b\s*(\d+\s+\d+\s+R\b|\[[^\]]*\]|<<|-?\d+)");
        if (!m.Success) return null;
        if (m.Groups[1].Value != "<<") return m.Groups[1].Value;
        // For a nested dictionary, depth is counted from "<<". In "<< /F << /A 1 0 R >> >>", depth
        // goes 1,2,1,0, and the text through the closing ">>" is returned.
        int d = 0, s = m.Groups[1].Index, k = s;
        for (; k < dict.Length - 1; k++)
        {
            if (dict[k] == '<' && dict[k + 1] == '<') { d++; k++; }
            else if (dict[k] == '>' && dict[k + 1] == '>') { d--; k++; if (d == 0) break; }
        }
        // With no closing match, the rest of the dict is returned.
        return dict.Substring(s, Math.Min(dict.Length, k + 1) - s);
    }

    // Дописывает в словарь страницы унаследованные записи, которых в нём нет.
    private static string Inherit(string dict, Dictionary<string, string> up)
    {
        // Missing entries are inserted right after the first "<<".
        var add = string.Concat(up.Where(kv => !Regex.IsMatch(dict, "/" + kv.Key + @"\b")).Select(kv => " /" + kv.Key + " " + kv.Value));
        var at = dict.IndexOf("<<", StringComparison.Ordinal);
        return at < 0 || add.Length == 0 ? dict : dict.Insert(at + 2, add);
    }

    // Разбор классической xref-таблицы последней редакции: номер объекта -> смещение, плюс смещение самой таблицы.
    private static (Dictionary<int, int> Map, int Xref) Xref(string b)
    {
        // The last startxref is used, which is the final revision.
        var i = b.LastIndexOf("startxref", StringComparison.Ordinal);
        if (i < 0) throw new InvalidDataException("Нет startxref – нехарактеристический файл, в студию.");
        var mx = Regex.Match(b.Substring(i), @"startxref\s+(\d+)");
        var xo = mx.Success ? int.Parse(mx.Groups[1].Value, Inv) : -1;
        // The offset must point at the literal "xref"; otherwise the file uses an xref stream.
        if (xo < 0 || xo + 4 > b.Length || string.CompareOrdinal(b, xo, "xref", 0, 4) != 0)
            throw new InvalidDataException("Файл не xref-таблица (часть 1.5+ со сжатым xref – в студию).");
        var te = b.IndexOf("trailer", xo, StringComparison.Ordinal);
        if (te < 0) throw new InvalidDataException("Неполный файл – нет trailer после xref (@" + xo + ").");
        // A trailer with /Prev or /XRefStm means several revisions and is rejected.
        if (Regex.IsMatch(b.Substring(te, i - te), @"/XRefStm|/Prev\s")) throw new InvalidDataException("Гибридный xref или старые редакции (hybrid/incremental) – в студию.");
        var map = new Dictionary<int, int>();
        // The section text lies between "xref" and "trailer".
        var sec = b.Substring(xo + 4, te - xo - 4);
        var j = 0;
        while (true)
        {
            // Reads a "start count" subsection header; the loop ends when no header is left.
            var ms = Regex.Match(sec.Substring(j), @"\s*(\d+)\s+(\d+)[^\S\r\n]*\r?\n");
            if (!ms.Success) break;
            var start = int.Parse(ms.Groups[1].Value, Inv); var subCount = int.Parse(ms.Groups[2].Value, Inv);
            j += ms.Length;
            for (var k = 0; k < subCount; k++)
            {
                // Only in-use "n" entries are kept. For header "0 3", entries map objects 0, 1 and
                // 2, and free object 0 is skipped.
                var me = Regex.Match(sec.Substring(j), @"\s*(\d{10}) (\d{5}) ([nf])");
                if (!me.Success) throw new InvalidDataException("Сбой разбора записи xref (поверка по смещениям файла).");
                if (me.Groups[3].Value == "n") map[start + k] = int.Parse(me.Groups[1].Value, Inv);
                j += me.Length;
            }
        }
        if (map.Count == 0) throw new InvalidDataException("В xref нет ни одного объекта – неподдерживается.");
        return (map, xo);
    }
}
