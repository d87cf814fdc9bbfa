using System;
using System.Collections.Generic;
using System.Linq;
using Obvovio.Core.Support;

namespace Obvovio.Ui;

/// <summary>Пункты под полосой разделов палитры: у каждого раздела свои, палитра сама поставит на место.</summary>
/// <remarks>
/// Хозяин палитры — Elrotia.UI, а страниц там нет: страницы живут в разделах. Поэтому раздел записывает свои пункты сюда, а палитра их рисует по полосе,
/// перестраивает при смене раздела и показывает тот, что выбран. Выбранный пункт помнится в сессии на раздел: вернулся в раздел — снова тот же экран.
/// Экран создаётся один раз на пункт и дальше висит, а не строится заново.
/// Хранится в домене приложения, чтобы все копии сборки видели одни и те же пункты.
/// </remarks>
public static class PalettePages
{
    private const string Slot = "OBVOVIO.PalettePages.v1";

    private static Dictionary<string, object?> Store
    {
        get
        {
            var d = AppDomain.CurrentDomain;
            lock (typeof(AppDomain))
            {
                if (d.GetData(Slot) is Dictionary<string, object?> m) return m;
                m = new Dictionary<string, object?>
                {
                    ["list"] = new List<Dictionary<string, object?>>(),   // id, section, caption, icon, order, view
                    ["selected"] = new Dictionary<string, string>(),      // раздел → выбранный пункт
                    ["listeners"] = new List<System.Action>(),
                };
                d.SetData(Slot, m);
                return m;
            }
        }
    }

    private static List<Dictionary<string, object?>> List => (List<Dictionary<string, object?>>)Store["list"]!;

    /// <summary>Записать пункт. <paramref name="view"/> вызывается один раз, когда пункт открывают впервые; экран живёт дальше.</summary>
    public static void Add(string id, string section, string caption, string icon, int order, System.Func<object?> view, System.Action? activate = null)
    {
        var item = new Dictionary<string, object?>
        {
            ["id"] = id, ["section"] = section ?? "", ["caption"] = caption, ["icon"] = icon ?? "", ["order"] = order, ["view"] = view,
            ["activate"] = activate ?? new System.Action(() => { }),
        };
        lock (Store)
        {
            List.RemoveAll(x => (string?)x["id"] == id);
            List.Add(item);
        }
        Changed();
    }

    /// <summary>Пункты раздела по порядку; раздел «» — общее для всех.</summary>
    public static IReadOnlyList<string> Of(string section)
    {
        lock (Store) return List.Where(x => (string?)x["section"] == section).OrderBy(x => (int)x["order"]!).Select(x => (string)x["id"]!).ToList();
    }

    public static string Caption(string id) => Get(id, "caption") as string ?? id;
    public static string Icon(string id) => Get(id, "icon") as string ?? "";
    public static string Section(string id) => Get(id, "section") as string ?? "";

    public static object? View(string id)
    {
        Dictionary<string, object?>? item;
        lock (Store) item = List.FirstOrDefault(x => (string?)x["id"] == id);
        if (item == null) return null;
        if (item.TryGetValue("instance", out var keep)) return keep;
        try
        {
            var view = ((System.Func<object?>)item["view"]!)();
            lock (Store) item["instance"] = view;
            return view;
        }
        catch (System.Exception ex) { ErrorJournal.Report("палитра: экран " + id, ex); return null; }
    }

    /// <summary>Выполнить действие пункта, если раздел его задал.</summary>
    public static void Activate(string id)
    {
        try { (Get(id, "activate") as System.Action)?.Invoke(); }
        catch (System.Exception ex) { ErrorJournal.Report("палитра: пункт " + id, ex); }
    }

    /// <summary>Выбранный в сессии пункт раздела; если ещё не выбирали — первый. У общего раздела ключ другой.</summary>
    public static string Selected(string section)
    {
        var list = Of(section);
        lock (Store)
            return ((Dictionary<string, string>)Store["selected"]!).TryGetValue(section, out var s) && list.Contains(s) ? s
                : list.FirstOrDefault() ?? "";
    }

    /// <summary>Выбрать пункт: запомнить его для раздела, выполнить и перестроить полосу.</summary>
    public static void Select(string id)
    {
        var section = Section(id);
        lock (Store)
        {
            ((Dictionary<string, string>)Store["selected"]!)[section] = id;
            Store["common"] = section.Length == 0;
        }
        Activate(id);
        Changed();
    }

    /// <summary>Пометка у пункта — счётчик, как на плитке меню: сколько у раздела работы.</summary>
    public static void SetBadge(string id, string? text)
    {
        lock (Store)
        {
            var item = List.FirstOrDefault(x => (string?)x["id"] == id);
            if (item == null) return;
            var v = text ?? "";
            if (item.TryGetValue("badge", out var cur) && (string?)cur == v) return;
            item["badge"] = v;
        }
        Changed();
    }

    public static string Badge(string id) => Get(id, "badge") as string ?? "";

    /// <summary>Служебное действие раздела — у каждого раздела свои.</summary>
    public static void AddService(string id, string section, string group, string title, string note, int order,
        System.Action act, System.Func<bool>? isOn = null)
    {
        var item = new Dictionary<string, object?> { ["id"] = id, ["section"] = section ?? "", ["group"] = group ?? "", ["title"] = title,
            ["note"] = note ?? "", ["order"] = order, ["act"] = act };
        if (isOn != null) item["isOn"] = isOn;
        lock (Store)
        {
            if (!Store.ContainsKey("service")) Store["service"] = new List<Dictionary<string, object?>>();
            var list = (List<Dictionary<string, object?>>)Store["service"]!;
            list.RemoveAll(x => (string?)x["id"] == id);
            list.Add(item);
        }
        Changed();
    }

    /// <summary>Служебные действия раздела по порядку; отдаются копии, их можно менять.</summary>
    public static List<Dictionary<string, object?>> Service(string section)
    {
        lock (Store)
            return Store.TryGetValue("service", out var o)
                ? ((List<Dictionary<string, object?>>)o!).Where(x => (string?)x["section"] == section).OrderBy(x => (int)x["order"]!).Select(x => new Dictionary<string, object?>(x)).ToList()
                : new List<Dictionary<string, object?>>();
    }

    /// <summary>Выбран общий пункт — полоса пунктов показывает общее, для всех, и не спрашивает выбранный раздел.</summary>
    public static bool CommonShown
    {
        get
        {
            lock (Store)
                return (Store.TryGetValue("common", out var o) && o is bool b && b) && Of("").Count > 0;
        }
    }

    /// <summary>Подписка на изменения полосы: кто-то добавил или пометил пункт — полоса перестраивается.</summary>
    public static void Subscribe(System.Action listener)
    {
        lock (Store) ((List<System.Action>)Store["listeners"]!).Add(listener);
    }

    private static void Changed()
    {
        List<System.Action> listeners;
        lock (Store) listeners = new(((List<System.Action>)Store["listeners"]!));
        foreach (var l in listeners)
            try { l(); }
            catch (System.Exception ex) { ErrorJournal.Report("палитра: обновление", ex); }
    }

    private static object? Get(string id, string key)
    {
        lock (Store)
        {
            var item = List.FirstOrDefault(x => (string?)x["id"] == id);
            return item != null && item.TryGetValue(key, out var v) ? v : null;
        }
    }

    /// <summary>Сбросить пункты — для контрольной среды, чтобы опрос перечислил их заново (страницы живут в памяти сессии).</summary>
    public static void ResetForStands() => System.AppDomain.CurrentDomain.SetData(Slot, null);
}
