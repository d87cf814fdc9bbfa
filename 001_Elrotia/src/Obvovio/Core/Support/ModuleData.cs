/*
 * Holds the module's code, display name and data folder, and reads and writes small trimmed text
 * files in that folder. Settings such as the saved key and contact live there, and so does the
 * error log. Read returns "" and Write does nothing when the file system fails, so callers never
 * see I/O errors. The folder is resolved once from environment variables and cached unless it is
 * assigned.
 */
using System;
using System.IO;
using System.Linq;
using App.Text;

namespace Obvovio.Core.Support
{
    public static class ModuleData
    {
        private static string _code;
        private static string _folder;

        public static string Code
        {
            // Falls back to the default code while none is assigned.
            get { return _code ?? "obvovio".Trim().ToLowerInvariant(); }
            internal set { _code = value; }
        }

        public static string Name
        {
            get
            {
                // Three known codes map to fixed names; any other code gets a fixed prefix before
                // the code itself.
                return Code == "obvovio"
                    ? StringTable.Text061()
                    : Code == "bidwar"
                    ? "بید وار"
                    : Code == "soosanban"
                    ? "سوسانبان"
                    : "شینا" + Code;
            }
        }

        private static readonly string[] FolderVariables = new[] { "LOCALAPPDATA", "HOME", "XDG_DATA_HOME", "TEMP" };

        public static string Folder
        {
            get
            {
                if (_folder != null) return _folder;
                // Takes the first non-empty variable in order, e.g. HOME when LOCALAPPDATA is
                // unset, used as is; ApplicationData/.obvovio is used only when all four are
                // empty.
                string data = FolderVariables.Select(Environment.GetEnvironmentVariable).FirstOrDefault(s => !string.IsNullOrEmpty(s))
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".obvovio");
                _folder = data;
                return data;
            }
            // Assigning null makes the next read resolve the folder again.
            set { _folder = value; }
        }

        public static string Read(string name)
        {
            try
            {
                string path = Path.Combine(Folder, name);
                // Contents are trimmed; a missing file or any error gives "".
                return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            }
            catch { return ""; }
        }

        public static void Write(string name, string value)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // Errors are swallowed, so a failed write leaves the old value silently.
                File.WriteAllText(Path.Combine(Folder, name), value ?? "");
            }
            catch { }
        }

        internal static void Initialize() { }
    }
}
