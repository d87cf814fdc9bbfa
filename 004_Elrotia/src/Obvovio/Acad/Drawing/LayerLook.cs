using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;
using Resources;
using Obvovio.Acad.Sheets;

namespace Obvovio.Acad.Drawing;

/// <summary>Зарегистрированный слой раздела листа с цветом и толщиной линии по умолчанию.</summary>
public sealed class LayerEntry
{
    /// <summary>Идентификатор раздела листа.</summary>
    public string Section { get; set; } = StringTable.StringAt23();
    /// <summary>Имя слоя AutoCAD.</summary>
    public string Layer { get; set; } = StringTable.StringAt23();
    /// <summary>Название слоя.</summary>
    public string Title { get; set; } = StringTable.StringAt23();
    /// <summary>Группа для меню.</summary>
    public string Group { get; set; } = StringTable.StringAt23();
    /// <summary>Цвет индекса AutoCAD (ACI): 7 — белый.</summary>
    public short Color { get; set; } = 7;
    /// <summary>Толщина линии в mm × 100 (-3 — по умолчанию, 35 — 0.35 mm).</summary>
    public int Weight { get; set; } = -3;
}

/// <summary>
/// Реестр слоёв раскладки листа: раздел регистрирует свои слои с именами, цветом и толщиной линии,
/// а также обработчик, который вызывается после записи выбранных цветов в чертёж.
/// </summary>
public static class LayerLook
{
    private const string Slot = "OBVOVIO.LayerLook.v1";
    private static Dictionary<string, object> Store
    {
        get
        {
            lock (typeof(AppDomain))
            {
                var s = AppDomain.CurrentDomain.GetData(StringTable.CachedString448()) as Dictionary<string, object>;
                if (s != null) return s;
                s = new Dictionary<string, object>();
                AppDomain.CurrentDomain.SetData(StringTable.CachedString448(), s);
                return s;
            }
        }
    }

    /// <summary>Регистрация раздела: его слои (цвет ACI, толщина линии в mm×100) и обработчик, вызываемый после применения выбранных цветов.</summary>
    public static void Register(string section,
                                IEnumerable<(string layer, string title, string group, short color, int weight)> layers,
                                Action<Database> applied = null)
    {
        var entries = layers.Select(l => new Dictionary<string, object>
        {
            [StringTable.CachedString451()] = l.layer, [StringTable.CachedString452()] = l.title, [StringTable.StringAt34()] = l.group,
            [StringTable.CachedString453()] = l.color, [StringTable.CachedString454()] = l.weight
        }).ToList();
        lock (Store) Store[section] = new Dictionary<string, object>
        {
            [StringTable.CachedString449()] = entries,
            [StringTable.CachedString450()] = (object)applied ?? StringTable.StringAt23()
        };
    }

    /// <summary>Все зарегистрированные слои (опционально — только разделов с заданными id). Разделы идут в порядке Sections.Ids, остальные — после.</summary>
    public static List<LayerEntry> Entries(IEnumerable<string> sections = null)
    {
        List<string> keep = sections != null ? sections.ToList() : null;
        var result = new List<LayerEntry>();
        Dictionary<string, object> snap;
        lock (Store) snap = new Dictionary<string, object>(Store);
        var order = GetSectionOrder();
        foreach (var p in snap.OrderBy(P => { int i = order.IndexOf(P.Key); return i >= 0 ? i : 100; }))
        {
            if (keep != null && keep.Count > 0 && !keep.Contains(p.Key)) continue;
            var rec = p.Value as Dictionary<string, object>;
            if (rec == null) continue;
            var entries = rec[StringTable.CachedString449()] as List<Dictionary<string, object>>;
            if (entries == null) continue;
            foreach (var l in entries)
                result.Add(new LayerEntry
                {
                    Section = p.Key,
                    Layer = (string)l[StringTable.CachedString451()],
                    Title = (string)l[StringTable.CachedString452()],
                    Group = (string)l[StringTable.StringAt34()],
                    Color = (short)l[StringTable.CachedString453()],
                    Weight = (int)l[StringTable.CachedString454()]
                });
        }
        return result;
    }

    private static List<string> GetSectionOrder()
    {
        try { return Obvovio.Core.Support.Sections.Ids.ToList(); }
        catch { return new List<string>(); }
    }

    /// <summary>Текущий цвет (ACI, 0 — если цвет задан не индексом) и толщина слоя в чертеже; null, если слоя нет.</summary>
    public static (short color, int weight)? Current(Transaction tr, Database db, string layer)
    {
        LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (!lt.Has(layer)) return null;
        LayerTableRecord r = (LayerTableRecord)tr.GetObject(lt[layer], OpenMode.ForRead);
        return (r.Color.ColorMethod == global::Autodesk.AutoCAD.Colors.ColorMethod.ByAci ? r.Color.ColorIndex : (short)0,
                (int)r.LineWeight);
    }

    /// <summary>
    /// Записывает выбранные цвета и толщины слоям, недостающие слои создаются.
    /// Вернёт число слоёв, записанных в чертёж.
    /// </summary>
    public static int Apply(Database db, IDictionary<string, (short color, int weight)> chosen)
    {
        if (chosen.Count == 0) return 0;
        // Слои каждого раздела: после записи вызывается обработчик каждого раздела,
        // среди слоёв которого есть хотя бы один из выбранных.
        var bySectionOfLayer = Entries().GroupBy(E => E.Section)
            .ToDictionary(G => G.Key, G => new HashSet<string>(G.Select(E => E.Layer), StringComparer.OrdinalIgnoreCase));
        int done = 0;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            foreach (var p in chosen)
            {
                LayerTableRecord r;
                if (lt.Has(p.Key))
                    r = (LayerTableRecord)tr.GetObject(lt[p.Key], OpenMode.ForWrite);
                else
                {
                    if (!lt.IsWriteEnabled) lt.UpgradeOpen();
                    r = new LayerTableRecord { Name = p.Key };
                    lt.Add(r);
                    tr.AddNewlyCreatedDBObject(r, true);
                }
                if (p.Value.color > 0) r.Color = global::Autodesk.AutoCAD.Colors.Color.FromColorIndex(global::Autodesk.AutoCAD.Colors.ColorMethod.ByAci, p.Value.color);
                r.LineWeight = (LineWeight)p.Value.weight;
                done++;
            }
            tr.Commit();
        }
        Dictionary<string, object> snap;
        lock (Store) snap = new Dictionary<string, object>(Store);
        foreach (var s in bySectionOfLayer)
        {
            object rec;
            if (!s.Value.Overlaps(chosen.Keys) || !snap.TryGetValue(s.Key, out rec)) continue;
            var r = rec as Dictionary<string, object>;
            var applied = r != null ? r[StringTable.CachedString450()] as Action<Database> : null;
            if (applied != null) { try { applied(db); } catch (Exception ex) { SheetHost.ReportError(StringTable.CachedString455() + s.Key, ex); } }
        }
        return done;
    }
}
