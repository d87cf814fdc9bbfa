/*
 * Decides whether calculations may run by checking a license key against a signing server and a
 * locally cached signed ticket. LicenseConfig loads the server address and RSA public key from an
 * embedded resource, and an empty modulus turns licensing off. Check posts the key, machine code
 * and a fresh nonce, verifies the signature in Read, matches nonce, key and machine, caches the
 * signed ticket and maps its status through Judge. If the server cannot be reached, it falls back
 * to the cached ticket within its grace window. Every result passes through Apply, which stores it
 * under a lock, sets CalcGate.Allowed and raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Elrotia.Domain.Calculators;
using Microsoft.Win32;

namespace Elrotia.Data.Licensing;

/// <summary>Result of the last license check.</summary>
internal sealed record LicenseStatus(LicenseState State, string Message,
    string? Holder = null, DateTime? Expires = null, DateTime? CheckedUtc = null)
{
    /// <summary>Calculations are allowed while the license is valid or licensing is disabled.</summary>
    public bool Allowed => State is LicenseState.Valid or LicenseState.NotRequired;
}

/// <summary>Server-side ticket: activation data plus server clock and a client nonce (anti-replay).</summary>
internal sealed class LicenseTicket
{
    /// <summary>
    /// Check rejects the ticket unless this equals the locally stored key, compared ordinally.
    /// </summary>
    public string Key { get; set; } = "";
    public string Status { get; set; } = "";
    public string Holder { get; set; } = "";
    /// <summary>
    /// Judge parses this with the invariant culture; an empty or unparsable value means no expiry
    /// date.
    /// </summary>
    public string Expires { get; set; } = "";
    public string Machine { get; set; } = "";
    /// <summary>
    /// Server clock at issue time; it is the base for both the offline grace window and the
    /// clock-rollback test.
    /// </summary>
    public DateTime CheckedUtc { get; set; }
    /// <summary>
    /// Hours after CheckedUtc that a cached ticket stays usable offline; a negative value is
    /// treated as zero in that test.
    /// </summary>
    public int GraceHours { get; set; }
    /// <summary>
    /// Must equal the nonce sent in the request, so a recorded older response fails the check.
    /// </summary>
    public string Nonce { get; set; } = "";
}

/// <summary>Signed file the server returns; the client verifies it with the embedded public key.</summary>
internal sealed class SignedTicket
{
    /// <summary>
    /// JSON of a LicenseTicket exactly as signed; the signature covers its UTF-8 bytes, so it must
    /// be stored unchanged.
    /// </summary>
    public string Payload { get; set; } = "";
    /// <summary>
    /// Base64 RSA PKCS#1 signature over Payload.
    /// </summary>
    public string Signature { get; set; } = "";
}

/// <summary>Embedded server address and verification key (licenseconfig.json, bake-in).</summary>
internal static class LicenseConfig
{
    public static string ServerUrl { get; private set; } = "";
    /// <summary>
    /// Base64 big-endian bytes, as RSAParameters expects; Exponent uses the same encoding.
    /// </summary>
    public static string Modulus { get; private set; } = "";
    public static string Exponent { get; private set; } = "";
    /// <summary>
    /// Only a non-empty modulus turns licensing on; ServerUrl is not checked here.
    /// </summary>
    public static bool Required => Modulus.Length > 0;
    public static string Module => LicenseStorage.StorageConstants.Code;

    /// <summary>
    /// Runs once before first use. Properties are assigned in order, so a missing property throws
    /// midway and leaves the ones before it set.
    /// </summary>
    static LicenseConfig()
    {
        try
        {
            using var s = typeof(LicenseConfig).Assembly.GetManifestResourceStream("licenseconfig.json");
            if (s is null) return;
            using var r = new StreamReader(s, Encoding.UTF8);
            using var doc = JsonDocument.Parse(r.ReadToEnd());
            var e = doc.RootElement;
            ServerUrl = e.GetProperty("serverUrl").GetString() ?? "";
            Modulus = e.GetProperty("modulus").GetString() ?? "";
            Exponent = e.GetProperty("exponent").GetString() ?? "";
        }
        catch { /* no resource / bad JSON: leave empty => licensing off */ }
    }

    /// <summary>Test/dev override.</summary>
    public static void Override(string serverUrl, string modulus, string exponent)
    {
        // Can replace the values after the static constructor has run; an empty modulus disables
        // licensing.
        ServerUrl = serverUrl; Modulus = modulus; Exponent = exponent;
    }
}

/// <summary>License service: startup, server check and periodic re-validation.</summary>
internal static class LicenseManager
{
    /// <summary>
    /// Guards only _current; Changed handlers run outside the lock.
    /// </summary>
    static readonly object Sync = new();
    /// <summary>
    /// Reports NotRequired until the first Apply.
    /// </summary>
    static LicenseStatus _current = new(LicenseState.NotRequired, "");
    static System.Threading.Timer? _timer;

    public static LicenseStatus Current { get { lock (Sync) return _current; } }
    /// <summary>
    /// Raised only when a new status differs by record value equality, on whichever thread called
    /// Apply, which may be the timer thread.
    /// </summary>
    public static event Action<LicenseStatus>? Changed;

    /// <summary>License file folder (global): %AppData%\Elrotia *.key / *.dat.</summary>
    public static string Folder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Elrotia");
    /// <summary>
    /// Both paths are derived from Folder on every access, so changing Folder moves them.
    /// </summary>
    static string KeyPath => Path.Combine(Folder, "license.key");
    static string TicketPath => Path.Combine(Folder, "license.dat");

    /// <summary>Current version.</summary>
    public static string AppVersion { get; set; } = "";

    /// <summary>Version text for the UI, e.g. "5.0 0958"; AppVersion itself stays as is.</summary>
    public static string VersionText => AppVersion.StartsWith("2026.", StringComparison.Ordinal)
        ? "5.0 " + AppVersion.Substring(5)
        : AppVersion;

    /// <summary>Application version: AssemblyInformationalVersion without the "+..." suffix; the assembly version when missing.</summary>
    public static string ReadVersion(System.Reflection.Assembly asm)
    {
        var v = (Attribute.GetCustomAttribute(asm, typeof(System.Reflection.AssemblyInformationalVersionAttribute))
                     as System.Reflection.AssemblyInformationalVersionAttribute)
                    ?.InformationalVersion;
        if (!string.IsNullOrEmpty(v))
        {
            var plus = v.IndexOf('+');
            // Example: "1.2.3+abc" gives "1.2.3"; because of plus > 0, a leading '+' returns the
            // whole string.
            return plus > 0 ? v[..plus] : v;
        }
        return asm.GetName().Version?.ToString() ?? "";
    }

    /// <summary>Machine code (fingerprint): registry MachineGuid + machine name, hashed.</summary>
    public static string MachineCode { get; set; } = ComputeMachineCode();

    /// <summary>
    /// The 64-bit registry view lets 32-bit and 64-bit processes read the same value. Only the
    /// first 8 hash bytes are kept, giving 16 upper-case hex characters once the dashes are
    /// removed.
    /// </summary>
    static string ComputeMachineCode()
    {
        var guid = "";
        try
        {
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                     .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = k?.GetValue("MachineGuid") as string ?? "";
        }
        catch { /* unreadable => computer name only */ }
        using var sha = SHA256.Create();
        var h = sha.ComputeHash(Encoding.UTF8.GetBytes($"v1|{guid}|{Environment.MachineName}"));
        return BitConverter.ToString(h, 0, 8).Replace("-", "");
    }

    /// <summary>Current key (local file), null if absent.</summary>
    public static string? Key
    {
        get
        {
            // Only surrounding whitespace is trimmed; any read error returns null, which Check
            // reports as NoKey.
            try { return File.Exists(KeyPath) ? File.ReadAllText(KeyPath).Trim() : null; }
            catch { return null; }
        }
    }

    /// <summary>Normalization: whitespace removed, upper case.</summary>
    public static string Normalize(string? key)
        => new string((key ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    /// <summary>Activation dialog: verify with the server and save; returns the result.</summary>
    public static LicenseStatus Activate(string key)
    {
        key = Normalize(key);
        // Length is measured after normalization, so "ab cd-12" becomes "ABCD-12", seven
        // characters, and is rejected.
        if (key.Length < 8)
            return Apply(new LicenseStatus(LicenseState.NoKey, "Anahtar çok kısa."));
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(KeyPath, key);
            // Removes the cached ticket so the offline fallback cannot run on a ticket issued for
            // the previous key.
            if (File.Exists(TicketPath)) File.Delete(TicketPath);   // old ticket invalid for the new key
        }
        catch (Exception ex)
        {
            return Apply(new LicenseStatus(LicenseState.Invalid, "Anahtar kaydedilemedi: " + ex.Message));
        }
        // Activation always goes online.
        return Check(online: true);
    }

    /// <summary>Check: server ticket (online) → anti-replay + signature + offline grace → local signed ticket. online=false: local only.</summary>
    public static LicenseStatus Check(bool online = true)
    {
        if (!LicenseConfig.Required)
            return Apply(new LicenseStatus(LicenseState.NotRequired, ""));
        var key = Key;
        if (string.IsNullOrEmpty(key))
            return Apply(new LicenseStatus(LicenseState.NoKey, "Lisans anahtarı girilmemiş."));

        string? whyOffline = null;
        if (online)
        {
            // Anti-replay: fresh nonce per request; mismatching nonce/key/machine → ticket rejected.
            try
            {
                // 32 hex characters without dashes.
                var nonce = Guid.NewGuid().ToString("N");
                var signed = FetchTicket(key, nonce);
                var t = Read(signed);                                 // signature check
                // A verified response that does not match returns Invalid at once, without trying
                // the offline path.
                if (t is null || t.Nonce != nonce || t.Key != key || t.Machine != MachineCode)
                    return Apply(new LicenseStatus(LicenseState.Invalid, "Sunucu yanıtı doğrulanamadı."));
                // A failure to cache is ignored; the live result still applies.
                try { File.WriteAllText(TicketPath, JsonSerializer.Serialize(signed)); } catch { }
                return Apply(Judge(t, DateTime.UtcNow));
            }
            catch (Exception ex) { whyOffline = ex.GetBaseException().Message; }
        }

        // Offline grace: valid signed local ticket, grace window from the server-issued GraceHours; public-key signature check prevents tampering.
        try
        {
            if (File.Exists(TicketPath))
            {
                // Default, case-sensitive options match here because the file was written with the
                // same default names.
                var s = JsonSerializer.Deserialize<SignedTicket>(File.ReadAllText(TicketPath));
                var t = s is null ? null : Read(s);
                // A ticket for another key or machine is skipped and ends in the generic Offline
                // result.
                if (t is not null && t.Key == key && t.Machine == MachineCode)
                {
                    var r = Judge(t, DateTime.UtcNow);
                    // Revoked, expired or unknown results apply at once; grace only extends a
                    // Valid judgement.
                    if (r.State != LicenseState.Valid) return Apply(r);
                    // Clock rollback protection: a local clock set back before the server's CheckedUtc is Offline, not a valid grace.
                    var now = DateTime.UtcNow;
                    // Allows 15 minutes of clock skew. Example: with CheckedUtc at 12:00, a clock
                    // reading 11:50 passes, but 11:40 gives Offline.
                    if (now < t.CheckedUtc.AddMinutes(-15))
                        return Apply(new LicenseStatus(LicenseState.Offline,
                            "Sistem saati sunucudakinden geride — lisans çevrimdışı kontrol edilemiyor."));
                    // Example: with CheckedUtc at 12:00 and GraceHours 72, the ticket stays Valid
                    // until 12:00 three days later.
                    if (now <= t.CheckedUtc.AddHours(Math.Max(0, t.GraceHours)))
                        return Apply(r with { Message =
                            $"Sunucuya ulaşılamadı; {t.CheckedUtc.AddHours(t.GraceHours).ToLocalTime():g} tarihine kadar çevrimdışı kullanılabilir." });
                    // Keeps the holder and check time so the UI can still show them.
                    return Apply(new LicenseStatus(LicenseState.Offline,
                        $"Sunucuya {t.GraceHours} saatten uzun süredir bağlanılamadı — lisans kontrol edilemiyor.",
                        t.Holder, null, t.CheckedUtc));
                }
            }
        }
        catch { /* ticket unreadable => treat as offline */ }

        // Reached when there is no ticket, the ticket does not match, or it cannot be read.
        return Apply(new LicenseStatus(LicenseState.Offline,
            "Lisans sunucusuna ulaşılamadı." + (whyOffline is null ? "" : " (" + whyOffline + ")")));
    }

    /// <summary>Take the server's decision on the ticket.</summary>
    static LicenseStatus Judge(LicenseTicket t, DateTime now)
    {
        // Only the date part is used below, so the license stays valid through the whole expiry
        // day.
        DateTime? exp = DateTime.TryParse(t.Expires, CultureInfo.InvariantCulture,
                                          DateTimeStyles.None, out var e) ? e : (DateTime?)null;
        // An "active" ticket whose expiry day has passed on the local clock becomes Expired.
        // Example: with expiry day D, a check on D gives Valid and a check on D+1 gives Expired.
        return t.Status switch
        {
            "active" when exp is { } d && now.Date > d.Date =>
                new LicenseStatus(LicenseState.Expired, $"Lisans yerel olarak {d:yyyy-MM-dd} tarihinde sona erdi.", t.Holder, exp, t.CheckedUtc),
            "active" => new LicenseStatus(LicenseState.Valid,
                            exp is { } gd ? $"Lisanslı — son tarih {gd:yyyy-MM-dd}." : "Lisanslı.", t.Holder, exp, t.CheckedUtc),
            "revoked" => new LicenseStatus(LicenseState.Revoked, "Bu lisans iptal edilmiş.", t.Holder, exp, t.CheckedUtc),
            "expired" => new LicenseStatus(LicenseState.Expired, "Lisans süresi dolmuş.", t.Holder, exp, t.CheckedUtc),
            "machine" => new LicenseStatus(LicenseState.MachineLimit, "Bu lisans için kota dolu — bu makine yetkili değil.", t.Holder, exp, t.CheckedUtc),
            _         => new LicenseStatus(LicenseState.Unknown, "Lisans anahtarı tanınmıyor.", null, null, t.CheckedUtc),
        };
    }

    /// <summary>POST /api/activate; signed response.</summary>
    static SignedTicket FetchTicket(string key, string nonce)
    {
        // A 10-second timeout applies; the synchronous waits below block the calling thread.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        var body = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["key"] = key, ["machine"] = MachineCode,
            ["version"] = AppVersion, ["nonce"] = nonce
        });
        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var resp = http.PostAsync(LicenseConfig.ServerUrl.TrimEnd('/') + "/api/activate", content).GetAwaiter().GetResult();
        // A non-success status throws, which Check treats as offline.
        resp.EnsureSuccessStatusCode();
        var json = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        // Case-insensitive matching accepts "payload" and "signature" from the server.
        return JsonSerializer.Deserialize<SignedTicket>(json,
               new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
               ?? throw new InvalidOperationException("Boş yanıt");
    }

    /// <summary>Signed ticket verification (RSA/SHA256, PKCS1).</summary>
    public static LicenseTicket? Read(SignedTicket s)
    {
        try
        {
            // Any failure, such as bad base64, a bad key or bad JSON, returns null.
            using var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = Convert.FromBase64String(LicenseConfig.Modulus),
                Exponent = Convert.FromBase64String(LicenseConfig.Exponent)
            });
            var ok = rsa.VerifyData(Encoding.UTF8.GetBytes(s.Payload),
                                    Convert.FromBase64String(s.Signature),
                                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The payload is deserialized only after a successful verify, with default
            // case-sensitive options.
            return ok ? JsonSerializer.Deserialize<LicenseTicket>(s.Payload) : null;
        }
        catch { return null; }
    }

    static LicenseStatus Apply(LicenseStatus st)
    {
        bool changed;
        // Uses record value equality, so an identical repeat result does not raise Changed.
        lock (Sync) { changed = _current != st; _current = st; }
        // The gate is updated on every call, even when the status is unchanged.
        CalcGate.Allowed = st.Allowed;
        // Handler exceptions are swallowed so that a subscriber cannot break the check.
        if (changed) try { Changed?.Invoke(st); } catch { }
        return st;
    }

    /// <summary>Backend startup: local check first, then a server check every periodMinutes.</summary>
    public static void Start(int periodMinutes = 20)
    {
        if (!LicenseConfig.Required) { Apply(new LicenseStatus(LicenseState.NotRequired, "")); return; }
        // Reads only the local ticket at startup; the first server check follows from the timer.
        Check(online: false);   // first start: local ticket only
        // Calling Start again disposes the previous timer so only one timer is left.
        _timer?.Dispose();
        // A due time of zero starts the first online check immediately on a thread-pool thread;
        // the period is at least one minute.
        _timer = new System.Threading.Timer(_ =>
        {
            try { Check(); } catch { /* grace decides; gate stays as it is */ }
        }, null, TimeSpan.Zero, TimeSpan.FromMinutes(Math.Max(1, periodMinutes)));
    }
}
