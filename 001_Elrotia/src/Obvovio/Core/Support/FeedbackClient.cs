/*
 * Posts user feedback (a kind, text, contact details and at most one JPEG as base64) as JSON to
 * the server's /complaint endpoint and maps failure statuses to messages. It also fetches chat and
 * help links from /meta. Both use the licensing server address when it is set, otherwise a
 * fallback that accepts only https addresses. The key sent with feedback comes from the license
 * when licensing is required, otherwise from a saved "api_key" file.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using App.Text;
using Obvovio.Core.Licensing;

namespace Obvovio.Core.Support
{
    public static class FeedbackClient
    {
        private static string _fallback = "";

        public static string FallbackServerUrl
        {
            get { return _fallback; }
            set { _fallback = (value ?? "").StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? value.TrimEnd('/') : ""; }
        }

        public static string ServerUrl
        {
            // The licensing address is used without an https check; only the trailing slash is
            // trimmed.
            get { return LicenseConfig.ServerUrl.Length > 0 ? LicenseConfig.ServerUrl.TrimEnd('/') : _fallback; }
        }

        public static bool Available
        {
            get { return ServerUrl.Length > 0; }
        }

        private static string Endpoint(string path)
        {
            return ServerUrl + path;
        }

        public static string Key
        {
            get
            {
                // With licensing required: the key of an allowed current status, else the stored
                // license key, else the saved file even if empty.
                if (LicenseConfig.Required)
                {
                    LicenseStatus s = LicenseManager.Current;
                    if (s.Allowed && !string.IsNullOrEmpty(s.Key)) return s.Key;
                    string locked = LicenseManager.Key;
                    if (!string.IsNullOrEmpty(locked)) return locked;
                }
                string saved = ModuleData.Read("api_key");
                if (saved.Length > 0 || LicenseConfig.Required) return saved;
                string line = LicenseManager.Key;
                // Without licensing, the saved key wins; otherwise the license key is used only
                // when 8 to 64 characters long.
                return line != null && line.Length >= 8 && line.Length <= 64 ? line : "";
            }
            // Ignored while licensing is required.
            set { if (!LicenseConfig.Required) ModuleData.Write("api_key", (value ?? "").Trim()); }
        }

        public static string Contact
        {
            get { return ModuleData.Read("contact"); }
            set { ModuleData.Write("contact", (value ?? "").Trim()); }
        }

        public static string MachineCode
        {
            get { return LicenseManager.MachineCode; }
        }

        public static string VersionText
        {
            get { return (ModuleData.Name + " " + LicenseManager.VersionText).Trim(); }
        }

        // jpeg is optional, one picture at most.
        public static (bool ok, string message) Send(string kind, string text, string contact, byte[] jpeg)
        {
            if (!Available) return (false, "آدرس برای ارسال تنظیم نشده است.");
            try
            {
                var fields = new Dictionary<string, string>
                {
                    ["key"] = Key,
                    ["machine"] = MachineCode,
                    ["version"] = VersionText,
                    ["environment"] = ErrorJournal.EnvironmentText,
                    ["kind"] = kind ?? "",
                    [StringTable.Text031()] = text ?? "",
                    [StringTable.Text044()] = contact ?? "",
                    ["code"] = ModuleData.Code
                };
                // The image field is added only for a non-empty array.
                if (jpeg != null && jpeg.Length > 0) fields["image"] = Convert.ToBase64String(jpeg);

                ModuleData.Initialize();
                // Blocks up to 40 seconds; timeouts and network errors go to the catch below.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(40) })
                using (var content = new StringContent(JsonSerializer.Serialize(fields), Encoding.UTF8, StringTable.Text036()))
                using (var response = http.PostAsync(Endpoint("/complaint"), content).GetAwaiter().GetResult())
                {
                    // On success the message is null.
                    if (response.IsSuccessStatusCode) return (true, null);
                    // Known statuses get fixed messages; any other failure gets a message with its
                    // numeric code.
                    switch ((int)response.StatusCode)
                    {
                        case 403: return (false, StringTable.Text047());
                        case 413: return (false, StringTable.Text048());
                        case 429: return (false, StringTable.Text049());
                        case 400: return (false, StringTable.Text050());
                        case 404: return (false, StringTable.Text051());
                        default: return (false, StringTable.Text052() + (int)response.StatusCode + StringTable.Text053());
                    }
                }
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred, since HTTP failures usually wrap the
                // underlying cause.
                return (false, "ناموفق: " + (ex.InnerException?.Message ?? ex.Message));
            }
        }

        // The addresses the server hands out; empty strings when unavailable.
        private static (string chat, string help) _links;
        public static (string chat, string help) Links()
        {
            // The default tuple has a null chat, so null means not yet loaded; a failed fetch
            // stores nothing and retries on the next call.
            if (_links is var cached && cached.chat != null) return cached;
            if (!Available) return ("", "");
            try
            {
                ModuleData.Initialize();
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) })
                using (var doc = JsonDocument.Parse(http.GetStringAsync(Endpoint("/meta")).GetAwaiter().GetResult()))
                {
                    _links = (Str(doc.RootElement, "telegram_url"), Str(doc.RootElement, "help_url"));
                    return _links;
                }
            }
            catch { return ("", ""); }
        }

        public static string ChatUrl() { return Links().chat; }

        private static string Str(JsonElement e, string name)
        {
            // A missing property, a non-string value or a non-https address gives "".
            string value = e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
                ? (v.GetString() ?? "") : "";
            return value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? value : "";
        }

        internal static void ClearLinks()
        {
            // Resetting to default makes the next Links call fetch again.
            _links = default;
        }
    }
}
