/*
 * Appends each reported error as a timestamped entry to a log file in the module folder. When an
 * https server address is known and neither opt-out variable is "1", it also posts the entry as
 * JSON to the server's /error endpoint on a thread-pool worker. A ".sent" file beside the log
 * holds the log length in bytes up to which entries are known delivered. A successful upload
 * advances that mark only if nothing before the entry was still pending, and SendPending later
 * posts whatever lies past the mark. Flush waits for queued uploads, and ResetSession clears the
 * per-session duplicate and count limits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using App.Text;
using Obvovio.Core.Licensing;

namespace Obvovio.Core.Support
{
    public static class ErrorJournal
    {
        /// <summary>
        /// Guards Seen, _sent, each log append and every read-modify-write of the mark file.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Duplicate keys already counted for upload this session.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>();
        /// <summary>
        /// Reports queued for upload this session, capped at MaxPerSession.
        /// </summary>
        private static int _sent;
        /// <summary>
        /// Background jobs queued but not yet finished; Flush polls this.
        /// </summary>
        private static int _busy;

        /// <summary>
        /// Upload limit per session; later reports are still written to the log.
        /// </summary>
        private const int MaxPerSession = 30;
        /// <summary>
        /// Upload limit for details; Send keeps only the tail beyond this.
        /// </summary>
        private const int MaxChars = 20000;

        public static string LogPath
        {
            // Follows ModuleData.Folder, so assigning Folder moves both the log and the mark file.
            get { return Path.Combine(ModuleData.Folder, "errors.log"); }
        }

        private static string MarkPath
        {
            // Holds a decimal byte count of the log.
            get { return LogPath + ".sent"; }
        }

        private static string _environment;

        public static string EnvironmentText
        {
            get
            {
                // A value assigned through the setter wins; otherwise the text is rebuilt on every
                // read and never stored.
                if (_environment != null) return _environment;
                string framework = "";
                string idiom = "";
                try { framework = RuntimeInformation.FrameworkDescription; } catch { }
                try { idiom = Environment.OSVersion.VersionString; } catch { }
                // Trimming spaces and semicolons drops the separator when one part is empty, e.g.
                // "" and "Windows 10" give "Windows 10".
                return (framework + "; " + idiom).Trim(' ', ';');
            }
            set { _environment = value; }
        }

        public static bool Sends
        {
            get
            {
                // Uploads are on only with a usable https address and neither opt-out variable set
                // to "1".
                return ServerUrl.Length > 0
                    && Environment.GetEnvironmentVariable("OBVOVIO_NO_TELEMETRY") != "1"
                    && Environment.GetEnvironmentVariable("OBVOVIO_NO_FEEDBACK") != "1";
            }
        }

        private static string ServerUrl
        {
            get
            {
                string url;
                // Any exception from the licensing lookup falls back to the URL in the embedded
                // resource; an empty licensing URL does not.
                try { url = ServerUrlInside(); } catch { url = EmbeddedServerUrl(); }
                return url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? url.TrimEnd('/') : "";
            }
        }

        /// <summary>
        /// NoInlining keeps the licensing reference in its own method, so a failure to load it is
        /// raised at this call inside ServerUrl's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ServerUrlInside()
        {
            // Returns "" when licensing is not required, which leaves uploads off.
            return LicenseConfig.Required ? LicenseConfig.ServerUrl : "";
        }

        private static string EmbeddedServerUrl()
        {
            // The resource is read once and cached; a missing or unreadable resource caches "".
            if (_resource == null)
            {
                try
                {
                    using (Stream s = typeof(ErrorJournal).Assembly.GetManifestResourceStream(StringTable.Text008()))
                    {
                        if (s == null) { _resource = ""; }
                        else
                        {
                            using (var reader = new StreamReader(s, Encoding.UTF8))
                            {
                                _resource = reader.ReadToEnd();
                            }
                        }
                    }
                }
                catch { _resource = ""; }
            }
            // Takes the first quoted value after `Url = ` and turns escaped "\/" back into "/".
            Match m = Regex.Match(_resource, "Url = \"(.*?)\"");
            return m.Success ? m.Groups[1].Value.Replace("\\/", "/") : "";
        }

        private static string _resource;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string AppVersion() { return LicenseManager.AppVersion; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string MemberKey()
        {
            // Prefers the key of the current status, then the stored key, then "".
            return LicenseManager.Current.Key ?? LicenseManager.Key ?? "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string MachineCodeInside() { return LicenseManager.MachineCode; }

        private static string Version
        {
            // If the version lookup throws, the module name is used alone.
            get { try { return (ModuleData.Name + " " + AppVersion()).Trim(); } catch { return ModuleData.Name; } }
        }

        public static void Report(string context, Exception ex)
        {
            // Exceptions marked as user messages are neither logged nor sent.
            if (UserMessageException.Is(ex)) return;
            string details;
            // ToString can throw from overridden members, so the type name and message are used
            // instead.
            try { details = ex.ToString(); }
            catch { details = ex.GetType().FullName + ": " + ex.Message; }
            Report(context, details);
        }

        public static void Report(string context, string details)
        {
            // Report is called out of a `catch`. If writing the log itself throws,
            // the error it was reporting is replaced by the error in the logger and
            // the member sees the second one.
            try
            {
                long before, after;
                // before and after carry the log length around this entry so a successful upload
                // can advance the mark.
                Write(context, details, out before, out after);
                // Nulls become "" so the duplicate key and the JSON are never built from null.
                Send(context ?? "", details ?? "", before, after);
            }
            catch { }
        }

        public static void Write(string context, string details)
        {
            long before, after;
            Write(context, details, out before, out after);
        }

        private static void Write(string context, string details, out long before, out long after)
        {
            // Appends are serialized so that entries never interleave and the measured lengths
            // bracket exactly this entry.
            lock (Sync)
            {
                try
                {
                    Directory.CreateDirectory(ModuleData.Folder);
                    before = File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;
                    // Local time, version, environment and context on one line, then the details
                    // and a blank line, in UTF-8 without a byte-order mark.
                    File.AppendAllText(LogPath,
                        "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + Version + StringTable.Text017()
                        + EnvironmentText + StringTable.Text017() + context + Environment.NewLine + details
                        + Environment.NewLine + Environment.NewLine,
                        new UTF8Encoding(false));
                    // A failed append yields -1 for both lengths, which keeps Send from moving the
                    // mark.
                    after = new FileInfo(LogPath).Length;
                }
                catch { before = -1; after = -1; }
            }
        }

        private static long ReadMark()
        {
            try
            {
                long v;
                // A missing, unreadable or non-numeric mark counts as 0, meaning the whole log is
                // unsent.
                return File.Exists(MarkPath) && long.TryParse(File.ReadAllText(MarkPath).Trim(), out v) ? v : 0;
            }
            catch { return 0; }
        }

        private static void WriteMark(long value)
        {
            // Failures are ignored; the mark then stays behind and entries may be sent again.
            try { File.WriteAllText(MarkPath, value.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
            catch { }
        }

        private static void Send(string context, string details, long before, long after)
        {
            if (!Sends) return;
            // Reports match when the context and the first 300 characters of details are equal, so
            // a repeated identical stack is sent once.
            string key = context + "\n" + (details.Length > 300 ? details.Substring(0, 300) : details);
            lock (Sync)
            {
                // The cap is tested first, so a key is recorded only when it is also counted.
                if (_sent >= MaxPerSession || !Seen.Add(key)) return;
                _sent++;
            }
            RunTracked(delegate
            {
                if (!Send(context, details)) return;
                lock (Sync)
                {
                    // Advances only if the mark still equals the length before this entry, e.g.
                    // mark 1200, before 1200, after 1850 gives 1850; with mark 800 older entries
                    // are unsent and it stays.
                    if (before >= 0 && ReadMark() == before) WriteMark(after);
                }
            });
        }

        public static void SendPending()
        {
            if (!Sends) return;
            RunTracked(delegate
            {
                if (!File.Exists(LogPath)) return;
                long mark = ReadMark();
                long size = new FileInfo(LogPath).Length;
                // A log shorter than the mark was replaced or truncated, so the whole file counts
                // as unsent.
                if (size < mark) mark = 0;
                if (size == mark) return;

                string text;
                using (var fs = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Reads at most the last 60000 bytes, e.g. mark 0 and size 100000 start at
                    // 40000; Send then keeps only the last 20000 characters.
                    fs.Seek(Math.Max(mark, size - 60000), SeekOrigin.Begin);
                    using (var reader = new StreamReader(fs, Encoding.UTF8))
                    {
                        text = reader.ReadToEnd();
                    }
                }

                // The mark moves only when the entries went somewhere. If they did
                // not, the next start reads them.
                if (Send("(پایان برنامه)", text))
                {
                    // Stores the size measured before reading, so entries appended since then are
                    // left for the next run.
                    lock (Sync) { WriteMark(size); }
                }
            });
        }

        private static void RunTracked(System.Action work)
        {
            // Counting before queueing keeps Flush from seeing zero between queueing and the start
            // of the work.
            Interlocked.Increment(ref _busy);
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Failures in the work are swallowed and the counter is released either way.
                try { work(); }
                catch { }
                finally { Interlocked.Decrement(ref _busy); }
            });
        }

        public static bool Flush(int milliseconds = 20000)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            // Polls every 20 ms; returns false once the deadline passes with jobs still running,
            // true when none remain.
            while (Volatile.Read(ref _busy) > 0)
            {
                if (DateTime.UtcNow > until) return false;
                System.Threading.Thread.Sleep(20);
            }
            return true;
        }

        private static bool Send(string context, string details)
        {
            // Keeps the tail, e.g. 25000 characters leave the last 20000.
            if (details.Length > MaxChars) details = details.Substring(details.Length - MaxChars);

            string key = "";
            string machine = "";
            try
            {
                // If licensing lookups throw, key and machine are sent empty.
                key = MemberKey();
                machine = MachineCodeInside();
            }
            catch { }

            var dict = new[]
            {
                new KeyValuePair<string, string>("key", key),
                new KeyValuePair<string, string>("machine", machine),
                new KeyValuePair<string, string>("version", Version),
                new KeyValuePair<string, string>("environment", EnvironmentText),
                new KeyValuePair<string, string>("context", context),
                new KeyValuePair<string, string>("details", details),
                new KeyValuePair<string, string>("code", ModuleData.Code)
            };
            // Builds a flat JSON object by hand, each key and value escaped by Jstr.
            string json = "{" + string.Join(",", dict.Select(p => Jstr(p.Key) + ":" + Jstr(p.Value))) + "}";

            ModuleData.Initialize();
            // Blocks the calling thread for up to 15 seconds; network exceptions go to the caller,
            // and only a 2xx status counts as delivered.
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
            using (var content = new StringContent(json, Encoding.UTF8, StringTable.Text036()))
            using (var response = http.PostAsync(ServerUrl + "/error", content).GetAwaiter().GetResult())
            {
                return response.IsSuccessStatusCode;
            }
        }

        private static string Jstr(string s)
        {
            var b = new StringBuilder(s.Length + 16).Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (c < ' ') b.Append("\\u").Append(((int)c).ToString("x4"));
                        else b.Append(c);
                        break;
                }
            }
            return b.Append('"').ToString();
        }

        // For the console's "send a test" button — returns whether it arrived.
        public static bool SendTest(string note)
        {
            // Unlike Report, this ignores the opt-out variables, the duplicate check and the
            // session cap, and runs on the calling thread.
            if (ServerUrl.Length == 0) return false;
            // Uses a fixed context label so the server can tell manual tests apart.
            try { return Send("آزمایش دستی", note ?? ""); }
            catch { return false; }
        }

        /// <summary>
        /// Clears the duplicate set, the session counter and any assigned environment text; the
        /// cached resource and the mark file are kept.
        /// </summary>
        internal static void ResetSession()
        {
            lock (Sync)
            {
                Seen.Clear();
                _sent = 0;
            }
            _environment = null;
        }
    }
}
