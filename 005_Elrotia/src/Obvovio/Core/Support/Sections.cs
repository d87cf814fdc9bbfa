namespace Obvovio.Core.Support;

/// <summary>
/// Разделы программы (плагины одной ленты): регистрация, какие разделы видны в чертеже, текущий раздел,
/// замки лицензии и подписки на смену раздела/замков. Общий для всех копий сборки в процессе — через AppDomain.
/// </summary>
public static class Sections
{
    private sealed class Entry
    {
        public string Id = "", Title = "", Description = "", Build = "";
        public string[] Tabs = Array.Empty<string>();
        public Func<object, int>? Claim;
        public Func<bool>? Open;
        public Func<string>? Reason;
        public Action? OpenKey, Request;
    }

    private sealed class State
    {
        public readonly List<Entry> All = new();
        public List<string> Visible = new();
        public string Current = "";
        public readonly List<Action<string>> Switched = new();
        public readonly List<Action> Locks = new();
    }

    private static State S
    {
        get
        {
            lock (typeof(AppDomain))
            {
                if (AppDomain.CurrentDomain.GetData("OBVOVIO.Sections.v1") is State s) return s;
                s = new State();
                AppDomain.CurrentDomain.SetData("OBVOVIO.Sections.v1", s);
                return s;
            }
        }
    }

    private static Entry? Find(string id) { lock (S) return S.All.FirstOrDefault(e => e.Id == id); }

    public static void Register(string id, string title, string description, string[] ribbonTabs,
        Func<object, int>? claim = null, Func<bool>? open = null)
    {
        lock (S)
        {
            var e = S.All.FirstOrDefault(x => x.Id == id);
            if (e == null) S.All.Add(e = new Entry { Id = id });
            e.Title = title; e.Description = description; e.Tabs = ribbonTabs ?? Array.Empty<string>();
            e.Claim = claim; e.Open = open;
            if (S.Current.Length == 0) S.Current = id;
        }
    }

    public static IReadOnlyList<string> Ids { get { lock (S) return S.All.Select(e => e.Id).ToList(); } }
    public static IReadOnlyList<string> Visible { get { lock (S) return S.Visible.ToList(); } }
    public static string Current { get { lock (S) return S.Current; } }
    public static string Title(string id) => Find(id)?.Title ?? id;
    public static string Description(string id) => Find(id)?.Description is { Length: > 0 } d ? d : Title(id);
    public static IReadOnlyList<string> RibbonTabs(string id) => Find(id)?.Tabs ?? Array.Empty<string>();
    /// <summary>Модуль лицензии раздела — его id.</summary>
    public static string Module(string id) => id;
    public static string Build(string id) => Find(id)?.Build ?? "";
    public static void SetBuild(string id, string text) { if (Find(id) is { } e) e.Build = text ?? ""; }

    public static void SetLock(string id, Func<string> reason, Action openKey, Func<bool> open, Action? request = null)
    {
        if (Find(id) is not { } e) { Register(id, id, "", Array.Empty<string>()); e = Find(id)!; }
        e.Reason = reason; e.OpenKey = openKey; e.Open = open; e.Request = request;
    }

    /// <summary>Раздел закрыт, если его замок говорит «нет лицензии».</summary>
    public static bool Locked(string id) { var o = Find(id)?.Open; try { return o != null && !o(); } catch { return true; } }
    public static string LockReason(string id) { var r = Find(id)?.Reason; try { return r?.Invoke() ?? ""; } catch { return ""; } }
    public static bool CanRequest(string id) => Find(id)?.Request != null;
    public static void OpenKey(string id) => Find(id)?.OpenKey?.Invoke();
    public static void Request(string id) => Find(id)?.Request?.Invoke();

    public static void Subscribe(Action<string> onSwitch) { lock (S) S.Switched.Add(onSwitch); }
    public static void SubscribeLocks(Action onLocks) { lock (S) S.Locks.Add(onLocks); }
    public static void LocksChanged() { List<Action> l; lock (S) l = S.Locks.ToList(); foreach (var a in l) Safe(a); }

    /// <summary>Сколько объектов чертежа принадлежит каждому разделу.</summary>
    public static IReadOnlyDictionary<string, int> Claims(object? database)
    {
        var res = new Dictionary<string, int>();
        List<Entry> all; lock (S) all = S.All.ToList();
        foreach (var e in all)
        {
            int n = 0;
            if (database != null && e.Claim != null) try { n = e.Claim(database); } catch (Exception ex) { ErrorJournal.Report("раздел " + e.Id, ex); }
            res[e.Id] = n;
        }
        return res;
    }

    /// <summary>Видимые разделы: со своими объектами в чертеже и добавленные вручную; активный — выбранный,
    /// иначе тот, у кого больше объектов, иначе первый.</summary>
    public static void Arrange(IReadOnlyDictionary<string, int> claims, IEnumerable<string>? added, string? chosen,
        out IReadOnlyList<string> ids, out string active)
    {
        var order = Ids;
        var shown = order.Where(id => claims.TryGetValue(id, out var n) && n > 0 || (added?.Contains(id) ?? false) || id == chosen).ToList();
        if (shown.Count == 0 && order.Count > 0) shown.Add(order[0]);
        ids = shown;
        active = chosen is { Length: > 0 } && shown.Contains(chosen) ? chosen
            : shown.OrderByDescending(id => claims.TryGetValue(id, out var n) ? n : 0).FirstOrDefault() ?? "";
    }

    /// <summary>Показать разделы и сделать активным <paramref name="active"/>. true — что-то изменилось.</summary>
    public static bool Show(IReadOnlyList<string> ids, string active)
    {
        bool changed;
        lock (S)
        {
            changed = !S.Visible.SequenceEqual(ids) || S.Current != active;
            S.Visible = ids.ToList();
            if (active.Length > 0) S.Current = active;
        }
        if (changed) Raise();
        return changed;
    }

    public static void Switch(string id)
    {
        lock (S)
        {
            if (S.Current == id) return;
            S.Current = id;
            if (!S.Visible.Contains(id)) S.Visible.Add(id);
        }
        Raise();
    }

    public static void Log(string drawing, IReadOnlyDictionary<string, int> claims, IReadOnlyList<string> ids, string active, string command) =>
        ErrorJournal.Write("разделы", $"{drawing} [{command}]: " + string.Join(", ", claims.Select(c => c.Key + "=" + c.Value))
            + " → " + string.Join(", ", ids) + "; активный " + active);

    private static void Raise()
    {
        string cur; List<Action<string>> l;
        lock (S) { cur = S.Current; l = S.Switched.ToList(); }
        foreach (var a in l) Safe(() => a(cur));
    }

    private static void Safe(Action a) { try { a(); } catch (Exception ex) { ErrorJournal.Report("разделы: подписчик", ex); } }
}
