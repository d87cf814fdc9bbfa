/*
 * Keeps one licence status for the whole app by checking stored keys against a server that returns
 * RSA-signed tickets, and falling back to cached signed tickets when the server can't be reached.
 * Activate and ActivateOffline write a key or an offline code into LicenseStore while holding
 * Gate, then run Validate. Validate orders the candidate keys, checks each one through
 * ValidateOne, and keeps the first result that allows use, or else the least severe refusal. Start
 * runs one offline Check and then a timer that repeats online checks. All status changes go
 * through Set, which swaps _current under Sync and raises Changed outside the lock only when the
 * status really differs.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using App.Text;
using LicenseStorage;

namespace Obvovio.Core.Licensing;

/// <summary>
/// هماهنگی فعال‌سازی/اعتبارسنجی مجوز برنامه.
///  • در شروع: Start → اعتبارسنجی آفلاین کلیدهای ذخیره‌شده و سپس بررسی دوره‌ای.
///  • فعال‌سازی: Activate(key) یا کُد آفلاین (ActivateOffline).
///  • UI Lock: Current.Allowed / IsOpen(name).
/// </summary>
public static class LicenseManager
{
    /// <summary>
    /// Sync guards only _current, while Gate serialises whole store-writing validation runs so that
    /// activations and timer checks can't interleave. Keeping them separate lets Current stay
    /// readable while a slow network call holds Gate.
    /// </summary>
    static readonly object Sync = new();
    static readonly object Gate = new();
    /// <summary>
    /// Stays NotRequired with an empty message until Start, Check or an activation calls Set.
    /// </summary>
    static LicenseStatus _current = new(LicenseState.NotRequired, "");

    /// <summary>
    /// The status reference is read under Sync, so callers always get one complete status object.
    /// </summary>
    public static LicenseStatus Current { get { lock (Sync) return _current; } }

    /// <summary>بعد از هر تغییر وضعیت فراخوانی می‌شود (روی ترد پس‌زمینه) — UI باید روی ترد خود جا بیاندازد.</summary>
    public static event Action<LicenseStatus>? Changed;

    /// <summary>
    /// Both shortcuts read Current once per call, so two calls in a row may see different statuses
    /// if a check finishes between them.
    /// </summary>
    public static bool ModuleOpen => Current.Allowed;
    public static bool IsOpen(string module) => Current.IsOpen(module);

    /// <summary>نسخهٔ برنامه (از خود اسمبلی خوانده می‌شود).</summary>
    public static string AppVersion { get; set; } = ReadVersion(typeof(LicenseManager).Assembly);

    /// <summary>نسخهٔ قابل نمایش: پیشوند «1.15.» با «ح۱۳» جایگزین می‌شود.</summary>
    public static string VersionText => AppVersion.StartsWith("1.15.", StringComparison.Ordinal)
        ? "ح۱۳" + AppVersion[5..]
        : AppVersion;

    /// <summary>نسخه‌ــــ کاملاً خودکار، فقط از خود فایل DLL:
    /// مقدار AssemblyInformationalVersionAttribute (پسوند «+…» پاک می‌شود)؛
    /// اگر چنین فیلدی نباشد، Version خود DLL.</summary>
    public static string ReadVersion(System.Reflection.Assembly asm)
    {
        // The informational version is preferred over the assembly version.
        var info = System.Attribute.GetCustomAttribute(
            asm, typeof(System.Reflection.AssemblyInformationalVersionAttribute))
            as System.Reflection.AssemblyInformationalVersionAttribute;
        if (!string.IsNullOrEmpty(info?.InformationalVersion))
        {
            // Build metadata after '+' is cut off, so "1.15.3+abc" becomes "1.15.3". A '+' at
            // index 0 leaves the string whole.
            var v = info!.InformationalVersion; var p = v.IndexOf('+');
            return p > 0 ? v[..p] : v;
        }
        // If there is no informational version, the assembly Version is used, or an empty string
        // when that is missing too.
        return asm.GetName().Version?.ToString() ?? "";
    }

    /// <summary>شناسهٔ پایدار این سخت‌افزار.</summary>
    public static string MachineCode { get; set; } = ComputeMachineCode();

    /// <summary>
    /// Reads MachineGuid through the 64-bit registry view so 32-bit and 64-bit processes get the
    /// same value. Any registry failure leaves guid empty, and the code then depends only on the
    /// machine name.
    /// </summary>
    static string ComputeMachineCode()
    {
        string guid = "";
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = key?.GetValue("MachineGuid") as string ?? "";
        }
        catch { }
        // SHA-256 of "obvovio|guid|name", of which only the first 8 bytes are kept: BitConverter
        // gives uppercase hex with dashes, and removing the dashes leaves 16 characters. Tickets
        // and server requests must carry exactly this value.
        using var sha = SHA256.Create();
        return BitConverter.ToString(
            sha.ComputeHash(Encoding.UTF8.GetBytes("obvovio|" + guid + "|" + Environment.MachineName)), 0, 8).Replace("-", "");
    }

    // ---------- فعال‌سازی‌های ذخیره‌شده‌ــــ (کلیدها) ----------
    /// <summary>کلید اصلی، به همان صورتی که ذخیره شده.</summary>
    public static string? Key { get { EnsureStore(); return LicenseStore.MainRaw; } }

    /// <summary>کلیدهای فعال‌سازی‌های اضافی، به همان ترتیبی که نوشته شده‌اند.</summary>
    public static IReadOnlyList<string> OtherKeys { get { EnsureStore(); return LicenseStore.Others; } }

    /// <summary>کلید را به صورت بدون فاصله و بزرگ می‌گیرد.</summary>
    public static string Normalize(string key) => new string((key ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    /// <summary>کلیدی را برای فعال‌سازی می‌گیرد: اگر کُد آفلاین باشد، آفلاین فعال می‌شود؛
    /// در غیر این‌صورت به عنوان کلید اصلی ذخیره و آنلاین اعتبارسنجی می‌شود.</summary>
    public static LicenseStatus Activate(string key)
    {
        // The offline prefix is looked for before Normalize runs, because uppercasing would
        // corrupt the case-sensitive base64url parts of an offline code.
        if ((key ?? "").IndexOf("OBVOVIO-OFF:", StringComparison.OrdinalIgnoreCase) >= 0)
            return ActivateOffline(key);
        var k = Normalize(key);
        // Keys under 8 or over 64 characters are rejected through SetIfLocked, so a typo never
        // locks an app that is already allowed.
        if (k.Length < 8) return SetIfLocked(new LicenseStatus(LicenseState.NoKey, "کلید وارد نشده است."));
        if (k.Length > 64) return SetIfLocked(new LicenseStatus(LicenseState.Invalid, "کلید نامعتبر است."));
        // When licensing isn't required, nothing is written to the store.
        if (!LicenseConfig.Required)
            return Set(new LicenseStatus(LicenseState.NotRequired, ""));
        LicenseStatus? blocked = null;      // نتیجهٔ کلید تازه، وقتی کلیدهای قبلی بازگردانده شدند
        LicenseStatus r;                    // نتیجهٔ همین تلاش
        lock (Gate)
        {
            EnsureStore();
            var oldMain = LicenseStore.MainRaw;                        // برای برگشت اگر کلید تازه برای این سخت‌افزار شناخته نشد
            var oldOthers = LicenseStore.Others;
            // The key must be stored as main before Validate runs, because Validate reads only
            // from the store. If the write fails, the method returns before anything is validated.
            try { LicenseStore.SetMainKey(k); }
            catch (Exception ex) { return SetIfLocked(new LicenseStatus(LicenseState.Invalid, "کلید نوشته نشد: " + ex.Message)); }

            var byKey = new Dictionary<string, LicenseStatus>();
            // mainFirst puts the new key ahead of the cached preferred key, and byKey records each
            // key's own result so the new key's outcome can be found even when another key grants
            // access.
            r = Validate(true, true, byKey);
            // mine stays null when k never reached ValidateOne, for instance when
            // LicenseStore.IsValidKey rejects it. In that case neither branch below applies and r
            // is used as is.
            byKey.TryGetValue(k, out var mine);
            // Unknown means this machine is not among the key's activations. The previous main and
            // other keys are then restored and revalidated. The caller gets the new key's refusal
            // with a note appended, while Current reflects the restored keys. If nothing usable
            // can be restored, the Unknown result itself becomes the status. When another key
            // granted access instead of k, the following branch rewrites the message to name the
            // module and include k's own result.
            if (mine?.State == LicenseState.Unknown && k != oldMain)
            {
                try { LicenseStore.SaveState(oldMain, oldOthers); } catch { }
                if (LicenseStore.IsValidKey(oldMain) || oldOthers.Count > 0)
                {
                    r = Validate(true, false);
                    blocked = mine.WithMessage(mine.Message + "\r\n\r\nپیکربندی سرور جاری حفظ و بازیابی شد؛ اگر چنین انتظاری نداشته باشید با پشتیبانی تماس بگیرید.");
                }
                else r = mine;
            }
            else if (r.Allowed && mine != null && r.Key != k)
                r = r.WithMessage($"{StringTable.Text139()}{LicenseModules.Name(LicenseConfig.Module)} — فعال شد ({mine.Message})");
        }
        Set(r);                                // بیرون از قفل، چون Changed ممکن است UI صدا بزند
        // blocked is non-null only after a restore, so the caller sees why the typed key failed
        // even though the app may still be allowed.
        return blocked ?? r;
    }

    /// <summary>اعتبارسنجی را دوباره انجام می‌دهد (برای زمان‌بند)؛
    /// اگر online نباشد فقط تیکت‌های ذخیره‌شده بررسی می‌شوند.</summary>
    public static LicenseStatus Check(bool online = true)
    {
        // Validation runs under Gate, but Set runs after the lock is released so Changed handlers
        // can't block other validations.
        if (!LicenseConfig.Required)
            return Set(new LicenseStatus(LicenseState.NotRequired, ""));
        LicenseStatus r;
        lock (Gate) { r = Validate(online, false); }
        return Set(r);
    }

    /// <summary>
    /// Hands LicenseStore the signature verifier and machine code so it can migrate older data.
    /// Errors are ignored. It runs before every store access, so it is called many times in one
    /// validation.
    /// </summary>
    static void EnsureStore()
    {
        if (!LicenseConfig.Required) return;
        try { LicenseStore.MigrateLegacy(Read, MachineCode); } catch { }
    }

    /// <param name="byKey">(اختیاری) نتیجهٔ اعتبارسنجی هر کلید.</param>
    static LicenseStatus Validate(bool online, bool mainFirst, Dictionary<string, LicenseStatus>? byKey = null)
    {
        EnsureStore();
        var module = LicenseConfig.Module;
        var mainRaw = LicenseStore.MainRaw;
        // A stored main that fails IsValidKey is not tried as a key.
        var main = LicenseStore.IsValidKey(mainRaw) ? mainRaw : null;
        var others = LicenseStore.Others;
        // A stored main over 64 characters is not a plain key. The first offline ticket that
        // verifies, belongs to this machine and carries a valid key has its key promoted to main
        // and removed from the local others list.
        if (mainRaw != null && mainRaw.Length > 64)
        {
            // مقدار ذخیره‌شده کلید عادی نیست: کلید معتبرِ این سخت‌افزار از تیکت‌های آفلاین برداشته می‌شود.
            try
            {
                var signed = LicenseStore.ReadOfflineTickets().Select(Read).FirstOrDefault(t =>
                    t != null && string.Equals(t.Machine, MachineCode, StringComparison.OrdinalIgnoreCase) && LicenseStore.IsValidKey(t.Key));
                if (signed != null)
                {
                    main = signed.Key;
                    LicenseStore.SetMainKey(main);
                    others.Remove(main);
                }
            }
            catch { }
            // If the promotion found nothing and there are no other keys, the result is NoKey
            // before any validation runs.
            if (main == null && others.Count == 0)
                return new LicenseStatus(LicenseState.NoKey, "کلید فعال‌سازی وارد نشده است.");
        }
        var keys = new List<string>();
        // وقتی کاربر همین حالا کلیدی نزده، کلیدِ تیکت ذخیره‌شدهٔ این امکان اول امتحان می‌شود.
        if (!mainFirst)
        {
            var prefKey = PreferredKey(module);
            // The cached preferred key is used only if it is already one of the stored keys, so a
            // ticket can reorder keys but never add one.
            if (prefKey != null && (prefKey == main || others.Contains(prefKey)))
                keys.Add(prefKey);
        }
        // Duplicates are skipped, so the order is: preferred key, then main, then others in stored
        // order. For example, preferred B, main A and others [B, C] give [B, A, C].
        if (main != null && !keys.Contains(main)) keys.Add(main);
        foreach (var o in others) if (!keys.Contains(o)) keys.Add(o);

        if (keys.Count == 0)
            return new LicenseStatus(LicenseState.NoKey, "کلید فعال‌سازی وارد نشده است.");

        // اوّلین کلیدی که مجوز بدهد؛ وگرنه بهترین وضعیت بین «رد»ها
        LicenseStatus? best = null;
        foreach (var k2 in keys)
        {
            var st = ValidateOne(k2, module, online);
            if (byKey != null) byKey[k2] = st;
            // A non-main key that this machine doesn't belong to is removed from the store. Once
            // some result exists, an Unknown never replaces it. If it is the first result, it
            // still becomes best so best is never null.
            if (st.State == LicenseState.Unknown && k2 != main)
            {
                try { LicenseStore.RemoveOther(k2); }     // کلیدی که این سخت‌افزار را نمی‌شناسد از فهرست پاک می‌شود
                catch { }
                if (best != null) continue;
            }
            // A lower Severity wins and ties keep the earlier key. For example, Offline (2)
            // followed by Expired (1) keeps Expired, and a Valid result (0) also ends the loop
            // below.
            if (best == null || Severity(st) < Severity(best)) best = st;
            if (st.Allowed) break;
        }
        // keys is non-empty and the first iteration always assigns best, so the null-forgiving
        // operator holds.
        return best!;
    }

    /// <summary>کلیدِ تیکت ذخیره‌شدهٔ این امکان، اگر معتبر و مال همین سخت‌افزار باشد.</summary>
    static string? PreferredKey(string module)
    {
        // Any failure yields null, so the preference is only a hint and never blocks validation.
        try
        {
            var p = LicenseStore.ReadSignedTicket(module);
            if (p == null) return null;
            var lt = Read(p);
            if (lt == null || lt.Status != "valid" || !string.Equals(lt.Machine, MachineCode, StringComparison.OrdinalIgnoreCase))
                return null;
            return lt.Key;
        }
        catch { return null; }
    }

    /// <summary>هرچقدر کوچکتر ⇒ «بهتر».</summary>
    static int Severity(LicenseStatus st) => st.State switch
    {
        LicenseState.NotRequired or LicenseState.Valid => 0,
        LicenseState.Revoked or LicenseState.Expired or LicenseState.MachineLimit => 1,
        LicenseState.Offline => 2,
        LicenseState.NoModule => 3,
        LicenseState.Invalid => 4,
        _ => 5
    };

    // اعتبارسنجی یک کلید: آنلاین، وگرنه از تیکت‌های ذخیره‌شده
    static LicenseStatus ValidateOne(string key, string module, bool online)
    {
        // Keeps the reason the online attempt failed, so it can be added to the final unreachable
        // message.
        string? netError = null;
        if (online)
        {
            try
            {
                // Each request gets a fresh nonce. The response must echo it together with the
                // exact key and machine, so a replayed ticket or one for another machine gives
                // Invalid instead of falling back to cached tickets.
                var nonce = Guid.NewGuid().ToString("N");
                var signed = PostValidate(key, nonce, module);
                var t = Read(signed);
                if (t == null || t.Nonce != nonce || t.Key != key || t.Machine != MachineCode)
                    return new LicenseStatus(LicenseState.Invalid, "پاسخ سرور نامعتبر است.", null, null, null, null, key);
                // The verified ticket is cached per module for later offline checks. A failed
                // write doesn't change the result.
                try { LicenseStore.WriteSignedTicket(module, signed); } catch { }
                return FromTicket(t, DateTime.UtcNow, module);
            }
            catch (Exception ex)
            {
                // Any failure here, whether network, HTTP status or an unparsable body, falls
                // through to the cached-ticket path below.
                netError = NetText(ex);
            }
        }
        try
        {
            var now = DateTime.UtcNow;
            var collected = new List<KeyValuePair<LicenseTicket, bool>>();       // (تیکت، از فهرست تیکت‌های آفلاین؟)
            var signedSet = new List<KeyValuePair<SignedTicket, bool>>();
            // Collects the module's cached ticket (flagged false) and every offline ticket
            // (flagged true). Only tickets that verify and match this key and machine are kept,
            // with the machine compared case-insensitively.
            var cur = LicenseStore.ReadSignedTicket(module);
            if (cur != null) signedSet.Add(new(cur, false));
            foreach (var s in LicenseStore.ReadOfflineTickets()) signedSet.Add(new(s, true));
            foreach (var kv in signedSet)
            {
                var t = Read(kv.Key);
                bool mine = t != null && t.Key == key && string.Equals(t.Machine, MachineCode, StringComparison.OrdinalIgnoreCase);
                if (mine) collected.Add(new(t!, kv.Value));
            }
            if (collected.Count > 0)
            {
                // The status comes from the most recently checked ticket, and a non-Valid result
                // such as Revoked is returned as is.
                var latest = collected.OrderByDescending(x => x.Key.CheckedUtc).First().Key;
                var st = FromTicket(latest, now, module);
                if (st.State != LicenseState.Valid) return st;
                // Any ticket checked more than 15 minutes after the current time forces Offline.
                // For example, a ticket checked at 12:00 UTC read at 11:40 UTC is refused.
                if (collected.Any(x => now < x.Key.CheckedUtc.AddMinutes(-15)))   // ساعت سیستم عقب‌تر از زمان بررسی تیکت است
                    return new LicenseStatus(LicenseState.Offline, StringTable.Text147(), null, null, null, null, key);
                // The latest ticket is Valid at this point, so the filter can't be empty. Among
                // the valid tickets, the one whose grace period ends last is chosen.
                var best = collected.Where(x => FromTicket(x.Key, now, module).State == LicenseState.Valid)
                                    .OrderByDescending(x => OfflineEnd(x.Key)).First();
                var end = OfflineEnd(best.Key).ToLocalTime();
                // OfflineEnd adds GraceHours, clamped at zero, to the check time. A ticket checked
                // at 10:00 with 72 grace hours stays Valid until 10:00 three days later, and the
                // message wording depends on whether it came from the offline list.
                if (now <= OfflineEnd(best.Key))
                    return st.WithMessage(best.Value
                        ? $"{StringTable.Text151()}{end:yyyy/MM/dd}."
                        : StringTable.Text148() + end.ToString(StringTable.Text149()) + StringTable.Text150());
                // Once the grace period has passed, the status becomes Offline but keeps the
                // holder and last check time for display.
                string advice = best.Value
                    ? $"{StringTable.Text154()}{end:yyyy/MM/dd}{StringTable.Text155()}"
                    : "کلیه اخبار پیش‌فرض شما بلوط است ولی:" +
                      $"\r\nبیشتر از {latest.GraceHours} ساعت سرور نتوانسته آن را بازدید کند — یا باید دسترسی یک باره آن در دسترس را چک کنید.";
                return new LicenseStatus(LicenseState.Offline, advice, latest.Holder, null, latest.CheckedUtc, null, key);
            }
        }
        catch { }
        // Reached when no matching ticket exists or reading the tickets threw an exception.
        return new LicenseStatus(LicenseState.Offline,
            "سرور در دسترس نیست" + (netError == null ? "." : "\r\n" + netError), null, null, null, null, key);
    }

    /// <summary>چرا به سرور نرسیدیم — پیام قابل‌فهم، با نام برنامه و آدرس سرور برای فایروال.</summary>
    public static string NetText(Exception ex)
    {
        // Becomes host:port from ServerUrl, or stays empty when the URL can't be parsed.
        string host = "";
        try { var u = new Uri(LicenseConfig.ServerUrl); host = $"{u.Host}:{u.Port}"; } catch { }
        string appName = "این برنامه";
        try { appName = System.Diagnostics.Process.GetCurrentProcess().ProcessName + ".exe"; } catch { }
        // Walks the inner exceptions, so a SocketException wrapped inside an HTTP exception is
        // still recognised. The first recognised exception decides the message.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is System.Net.Sockets.SocketException se)
            {
                switch (se.SocketErrorCode)
                {
                    case System.Net.Sockets.SocketError.AccessDenied:
                        return $"{appName} به اینترنت توسط فایروال باید شده است.\r\n" +
                               "راه‌حل: در Windows Insights ← جمع‌های برنامه‌های مجاز ← «تنظیمات است (بازنگیت بلافر) ← مناکاهان… ← افزودن…».\r\n" +
                               $"برنامه: {appName}   -   آدرس مجاز: {host}" + StringTable.Text163();
                    case System.Net.Sockets.SocketError.NetworkDown:
                    case System.Net.Sockets.SocketError.NetworkUnreachable:
                    case System.Net.Sockets.SocketError.TimedOut:
                    case System.Net.Sockets.SocketError.ConnectionRefused:
                    case System.Net.Sockets.SocketError.HostUnreachable:
                        return "اتصال به کامپیوتر برخی‌گیرنده خطا یافتند.\r\nوضعیت اینترنت و جمع/فیلترشکن را بررسی کنید." + host + StringTable.Text165();
                    case System.Net.Sockets.SocketError.HostNotFound:
                    case System.Net.Sockets.SocketError.TryAgain:
                    case System.Net.Sockets.SocketError.NoData:
                        return "ترجمه برخی‌گیرنده باز";
                }
            }
            // An HttpClient timeout surfaces as TaskCanceledException, so it is reported as a slow
            // server rather than a refusal.
            if (e is TaskCanceledException || e is TimeoutException)
                return "پاسخ سرور از " + host + " و اهل پس‌زمینه شد.";
        }
        // For anything else, the innermost exception's message is shown.
        return ex.GetBaseException().Message;
    }

    static LicenseStatus FromTicket(LicenseTicket t, DateTime now, string module)
    {
        // A missing or unparsable Expires gives null, which is treated as a licence with no end
        // date.
        DateTime? expires = DateTime.TryParse(t.Expires, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var e) ? e : null;
        switch (t.Status)
        {
            case "valid":
                // Calendar dates are compared, so a licence expiring on day D is still valid
                // during D and becomes Expired from D+1.
                if (expires.HasValue && now.Date > expires.Value.Date)
                    return new LicenseStatus(LicenseState.Expired, $"مجوز منقضی شده است ({expires.Value:yyyy/MM/dd}).", t.Holder, expires, t.CheckedUtc, null, t.Key);
                // A valid ticket that doesn't list the current module becomes NoModule through
                // Mismatch.
                var cleans = LicenseModules.Of(t);
                if (!LicenseModules.Has(cleans, module))
                    return Mismatch(t, expires, module, cleans);
                return new LicenseStatus(LicenseState.Valid,
                    expires.HasValue ? $"تا ‎{expires:yyyy/MM/dd}." : "اعتبار دائمی",
                    t.Holder, expires, t.CheckedUtc, cleans, t.Key);
            case "revoked": return new LicenseStatus(LicenseState.Revoked, "مجوز توسط فروشنده لغو شده است.", t.Holder, expires, t.CheckedUtc, null, t.Key);
            case "expired": return new LicenseStatus(LicenseState.Expired, "مجوز منقضی شده است.", t.Holder, expires, t.CheckedUtc, null, t.Key);
            case "machine": return new LicenseStatus(LicenseState.MachineLimit, "سقف تعداد سخت‌افزار این مجوز تکمیل شده.", t.Holder, expires, t.CheckedUtc, null, t.Key);
            case "module":
                return Mismatch(t, expires, module, LicenseModules.Clean(t.Modules));
            // Unknown carries no holder or expiry, because the ticket doesn't describe this
            // machine's activation.
            case "unknown":
                return new LicenseStatus(LicenseState.Unknown, "این سخت‌افزار در فعال‌سازی‌های این کلید نیست.", null, null, t.CheckedUtc, null, t.Key);
            default:
                // Any other status string becomes Invalid, with the raw status included in the
                // message.
                return new LicenseStatus(LicenseState.Invalid, "وضعیت مجوز: " + t.Status + ".", t.Holder, expires, t.CheckedUtc, null, t.Key);
        }
    }

    static LicenseStatus Mismatch(LicenseTicket t, DateTime? expires, string module, List<string> rawScope)
    {
        // An empty scope leaves the products text empty instead of showing empty quotes.
        var products = rawScope.Count > 0 ? "«" + LicenseModules.Text(rawScope) + "»" : "";
        return new LicenseStatus(LicenseState.NoModule,
            $"این مجوز برای امکان «{LicenseModules.Name(module)}» نیست.\r\n" +
            $"مجوز اعطا شده: برای {products} است.",
            t.Holder, expires, t.CheckedUtc, rawScope, t.Key);
    }

    static SignedTicket PostValidate(string key, string nonce, string module)
    {
        // The request blocks the calling thread for up to 10 seconds. Callers are activations or
        // the timer thread.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        var payload = new Dictionary<string, string>
        { {"key",key},{"machine",MachineCode},{"appVersion",AppVersion},{"nonce",nonce},{"module",module} };
        using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        using var resp = http.PostAsync(LicenseConfig.ServerUrl.TrimEnd('/') + "/api/v1/validate", content).GetAwaiter().GetResult();
        // A non-success HTTP status throws, which ValidateOne treats as a network failure.
        resp.EnsureSuccessStatusCode();
        var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        // A body that SignedTicket.ParseText can't handle also throws, and is reported the same
        // way.
        return SignedTicket.ParseText(body) ?? throw new InvalidOperationException("پاسخ سرور قابل پردازش نیست.");
    }

    /// <summary>
    /// Parses the payload only if its UTF-8 bytes carry a valid RSA PKCS#1 v1.5 SHA-256 signature
    /// under the configured public key. Null input or any exception gives null, so every caller
    /// treats a bad ticket like a missing one.
    /// </summary>
    public static LicenseTicket? Read(SignedTicket? s)
    {
        try
        {
            if (s == null) return null;
            using var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = Convert.FromBase64String(LicenseConfig.Modulus),
                Exponent = Convert.FromBase64String(LicenseConfig.Exponent),
            });
            var ok = rsa.VerifyData(Encoding.UTF8.GetBytes(s.Payload), Convert.FromBase64String(s.Signature),
                                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return ok ? LicenseTicket.Parse(s.Payload) : null;
        }
        catch { return null; }
    }

    static LicenseStatus Set(LicenseStatus s)
    {
        bool changed;
        // The new object is always stored, but Same decides whether subscribers are notified.
        lock (Sync) { changed = !_current.Same(s); _current = s; }
        if (changed)
        {
            // Handlers run on the caller's thread, which is the timer thread during periodic
            // checks, and their exceptions are ignored.
            try { Changed?.Invoke(s); } catch { }
        }
        return s;
    }

    /// <summary>وضعیت را فقط وقتی اعمال می‌کند که برنامه الان قفل است؛
    /// خطای ورود کلید، مجوزِ معتبرِ فعلی را از بین نمی‌برد.</summary>
    static LicenseStatus SetIfLocked(LicenseStatus s) => !Current.Allowed ? Set(s) : s;

    /// <summary>
    /// The period is clamped to at least one minute.
    /// </summary>
    public static void Start(int periodMinutes = 20)
    {
        if (!LicenseConfig.Required) {
            Set(new LicenseStatus(LicenseState.NotRequired, "")); return; }
        // An offline Check first gives the UI a status from cached tickets without waiting for the
        // network. The timer's zero due time then starts an online Check right away on a
        // thread-pool thread.
        Check(false);
        // The previous timer is disposed, so calling Start again doesn't stack timers.
        _timer?.Dispose();
        _timer = new Timer(_ => { try { Check(); } catch { } },
                           null, TimeSpan.Zero, TimeSpan.FromMinutes(Math.Max(1, periodMinutes)));
    }
    public static void Stop() { _timer?.Dispose(); _timer = null; }
    static Timer? _timer;

    /// <summary>
    /// Activate looks for the same text to route offline codes here.
    /// </summary>
    public const string OfflinePrefix = "OBVOVIO-OFF:";

    /// <summary>کُد آفلاین: پیشوند + payload و امضا، هر دو به base64 امن برای URL.</summary>
    public static string FormatOffline(SignedTicket s) =>
        OfflinePrefix + B64(Encoding.UTF8.GetBytes(s.Payload)) + "." + B64(Convert.FromBase64String(s.Signature));

    /// <summary>کُد آفلاین را به تیکت امضاشده برمی‌گرداند؛ اگر قالب درست نبود null.</summary>
    public static SignedTicket? ParseOffline(string code)
    {
        try
        {
            // Whitespace is removed but case is kept, so codes pasted across several lines still
            // parse. The prefix is matched case-insensitively and may follow other text.
            var s = new string((code ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
            int i = s.IndexOf(OfflinePrefix, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;
            var parts = s[(i + OfflinePrefix.Length)..].Split('.');
            // Exactly two non-empty parts separated by one dot are required.
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0) return null;
            // The signature is converted back to standard base64, so FormatOffline and
            // ParseOffline round-trip to the same SignedTicket.
            return new SignedTicket { Payload = Encoding.UTF8.GetString(UB64(parts[0])),
                                      Signature = Convert.ToBase64String(UB64(parts[1])) };
        }
        catch { return null; }
    }

    /// <summary>پایان اعتبار یک تیکت بدون تماس دوباره با سرور.</summary>
    static DateTime OfflineEnd(LicenseTicket t) => t.CheckedUtc.AddHours(Math.Max(0, t.GraceHours));

    /// <summary>فعال‌سازی آفلاین با کُدی که برای همین سخت‌افزار صادر شده است.</summary>
    public static LicenseStatus ActivateOffline(string code)
    {
        // Checks run in order: format, signature and key, machine, ticket status, then grace end.
        // Each failure goes through SetIfLocked.
        var signed = ParseOffline(code);
        if (signed == null) return SetIfLocked(new LicenseStatus(LicenseState.Invalid, "کُدِ آفلاین نامعتبر است."));
        var t = Read(signed);
        if (t == null || !LicenseStore.IsValidKey(t.Key))
            return SetIfLocked(new LicenseStatus(LicenseState.Invalid, "کُدِ آفلاین صالح نیست."));
        // The machine is compared case-insensitively, and the message shows both codes so the user
        // can request a matching code.
        if (!string.Equals(t.Machine, MachineCode, StringComparison.OrdinalIgnoreCase))
            return SetIfLocked(new LicenseStatus(LicenseState.MachineLimit,
                $"این کُد برای سخت‌افزار «{t.Machine}» صادر شده؛ و سخت‌افزار این دستگاه «{MachineCode}» است."));
        var now = DateTime.UtcNow;
        var full = FromTicket(t, now, LicenseConfig.Module);
        if (full.State != LicenseState.Valid) return SetIfLocked(full);
        // A ticket whose grace period has already ended is refused before anything is stored.
        if (now > OfflineEnd(t))
            return SetIfLocked(new LicenseStatus(LicenseState.Offline,
                $"مدتِ این کُد به پایان رسیده ‎{OfflineEnd(t).ToLocalTime():yyyy/MM/dd}، صلیب جدیدی از سرور صادر زده نشده… " +
                "باید شانکیاش به اینترنت وانمود، مجوز جدیدی ‌بگیرید و بزنید و باز این گزینه و ؛ سایه گزارش دیگری ؛ گال نه تعجیلنه نابیحیو و درآمد بلمتن.",
                t.Holder, null, t.CheckedUtc, null, t.Key));
        LicenseStatus r;
        lock (Gate)
        {
            try
            {
                EnsureStore();
                // The key becomes main and the ticket is added to the offline list. Validate then
                // tries the server first, and if the server is unreachable it falls back to the
                // ticket saved here.
                LicenseStore.SetMainKey(t.Key);
                LicenseStore.SaveOfflineTicket(signed, t.Key, Read, true);
                r = Validate(true, true);
            }
            catch (Exception ex) { return SetIfLocked(new LicenseStatus(LicenseState.Invalid, "کُدِ آفلاین نوشته نشد: " + ex.Message)); }
        }
        return Set(r);
    }

    /// <summary>
    /// Base64url without padding: the bytes {1,2,3,4} encode as "AQIDBA==" and come out as
    /// "AQIDBA".
    /// </summary>
    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static byte[] UB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Padding is restored from the length: 6 characters need (4-2)%4 = 2 '=' signs, while 8
        // characters need 0.
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }
    /// <summary>
    /// Passes straight through to LicenseStore, so a change here moves where every stored key and
    /// ticket is read and written.
    /// </summary>
    public static string Folder { get => LicenseStore.Folder; set => LicenseStore.Folder = value; }
}
