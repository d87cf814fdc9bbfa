using Autodesk.AutoCAD.DatabaseServices;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Obvovio.Acad;

/// <summary>
/// Property panel ustuna boshqa kengaytmalar belgilarini qo'shish uchun umumiy host.
/// Pluggin AppDomain slotiga ro'yxat e'lon qiladi; palitra shu ro'yxat orqali obyekt belgilarini oladi.
/// </summary>
public static class PropertyHost
{
    const string Slot = "OBVOVIO.Properties.Providers.v1";
    internal const string StatusSlot = "OBVOVIO.PropertyPalette.Status.v1";
    const string ReplacedSlot = "OBVOVIO.Properties.Replaced.v1";

    /// <summary>Eslatma: AppDomain slotidagi qabul qiluvchiga yuboradi, u qabul qilmasa buyruq satriga yozadi.</summary>
    public static void Notice(string text, bool warn = false)
    {
        try
        {
            if (AppDomain.CurrentDomain.GetData("OBVOVIO.Shell.Notice.v1") is Func<string, bool, bool> post && post(text, warn))
                return;
            if (AcApp.DocumentManager.MdiActiveDocument is { } doc)
                doc.Editor.WriteMessage(Environment.NewLine + text + Environment.NewLine);
        }
        catch { /* izoh tayyor xizmat — hech qachon xato siniktirmaydi */ }
    }

    /// <summary>Boshqa pluggin o'zini ro'yxatdan o'tkazadi (idempotent: section+kind bo'yicha qayta e'lon eskisini almashtiradi).
    /// describe — obyekt uchun belgilar ro'yxati: kind/value/label/options/unit/readonly/help/set/run.</summary>
    public static void Register(string section, string kind, Func<ObjectId, bool> isMine, Func<ObjectId, List<Dictionary<string, object?>>?> describe)
    {
        lock (typeof(AppDomain))
        {
            var list = AppDomain.CurrentDomain.GetData(Slot) as List<object[]>;
            if (list is null) AppDomain.CurrentDomain.SetData(Slot, list = new());
            list.RemoveAll(t => (string)t[0] == section && (string)t[1] == kind);   // reload — qayta e'lon, takrorlanmaydi
            list.Add(new object[] { section, kind, isMine, describe });
        }
    }

    /// <summary>identity'ga javob beruvchi e'lon etkazib beruvchi (yoki null).</summary>
    public static (string section, string kind, Func<ObjectId, List<Dictionary<string, object?>>?> describe)? Find(ObjectId id)
    {
        List<object[]>? list;
        lock (typeof(AppDomain))
            list = (AppDomain.CurrentDomain.GetData(Slot) as List<object[]>)?.ToList() ?? new();   // nusxa — paletkada delegatlar ostida ro'yxat o'zgarmasin
        foreach (var t in list)
        {
            bool mine;
            try { mine = ((Func<ObjectId, bool>)t[2])(id); } catch { mine = false; }
            if (mine) return ((string)t[0], (string)t[1], (Func<ObjectId, List<Dictionary<string, object?>>?>)t[3]);
        }
        return null;
    }

    /// <summary>Obyekt belgilarini mos etkazib beruvchidan oladi (topilmasa bo'sh ro'yxat).</summary>
    public static List<Dictionary<string, object?>> Describe(ObjectId id) =>
        Find(id) is var f && f.HasValue ? f.Value.describe(id) ?? new() : new();

    /// <summary>Tanlovdagi barcha obyektlarda bor umumiy belgilar (group:label bo'yicha);
    /// value farq qilsa <c>multiValue</c> qo'yiladi; set bor-yo'qligi farq qilsa set=null ham.</summary>
    public static List<Dictionary<string, object?>> Common(IReadOnlyList<ObjectId> ids)
    {
        var result = new List<Dictionary<string, object?>>();
        if (ids.Count is 0) return result;
        var all = ids.Select(Describe).ToList();
        foreach (var d in all[0])
        {
            if (ids.Count > 1 && d.TryGetValue("multiValue", out var mvObj) && mvObj is bool mv && mv) continue;
            var key = Text(d, "group") + ':' + Text(d, "label");
            var rest = all.Select(a => a.FirstOrDefault(x => Text(x, "group") + ':' + Text(x, "label") == key)).ToList();
            if (rest.Any(x => x is null)) continue;
            var merged = new Dictionary<string, object?>(d);
            if (rest.Select(x => x!.TryGetValue("set", out var s) ? s?.ToString() : null).Distinct().Count() > 1)
            { merged["set"] = null; merged["multiValue"] = true; }
            if (rest.Select(x => x!.TryGetValue("value", out var v) ? v?.ToString() : null).Distinct().Count() > 1)
                merged["multiValue"] = true;
            result.Add(merged);
        }
        return result;
    }

    static string Text(Dictionary<string, object?> d, string key) => d.TryGetValue(key, out var v) ? v?.ToString() ?? "" : "";

    /// <summary>Obyekt ID'si almashtirilganini qayd etadi (eski → yangi).</summary>
    public static void Replaced(ObjectId old, ObjectId now)
    {
        lock (typeof(AppDomain))
        {
            if (AppDomain.CurrentDomain.GetData(ReplacedSlot) is not Dictionary<ObjectId, ObjectId> map)
                AppDomain.CurrentDomain.SetData(ReplacedSlot, map = new());
            map[old] = now;
        }
    }

    /// <summary>Almashtirishlar zanjiri bo'yicha obyektning joriy ID'si.</summary>
    public static ObjectId Current(ObjectId id)
    {
        lock (typeof(AppDomain))
        {
                if (AppDomain.CurrentDomain.GetData(ReplacedSlot) is not Dictionary<ObjectId, ObjectId> map) return id;
            for (var i = 0; i < 16 && map.TryGetValue(id, out var next); i++) id = next;   // zanjir, ko'pi bilan 16 qadam
            return id;
        }
    }

    /// <summary>Almashtirishlar xaritasini tozalaydi.</summary>
    public static void ForgetReplaced()
    {
        lock (typeof(AppDomain))
            AppDomain.CurrentDomain.SetData(ReplacedSlot, null);
    }

    // Belgilar-lug'atiga mos kalitlar.
    public static class Keys
    {
        public const string Group = "group";
        public const string Label = "label";
        public const string Kind = "kind";
        public const string Value = "value";
        public const string Unit = "unit";
        public const string Options = "options";
        public const string ReadOnly = "readonly";
        public const string Help = "help";
        public const string Set = "set";
        public const string Run = "run";
        public const string Single = "single";
    }
    public static class Kinds { public const string Text = "text", Number = "number", List = "list", Check = "check", Action = "action", Info = "info"; }
}
