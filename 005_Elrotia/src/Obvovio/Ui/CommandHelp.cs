/*
 * Loads command help texts from embedded JSON catalogs into a case-insensitive dictionary on first
 * use, and turns each entry into tooltip text or a WPF panel. Get feeds Attach and Apply. Each of
 * them puts a Tip on an element and then sets its tooltip timing; Apply walks the logical tree and
 * finds buttons by their Tag. Tip shows the full layout only while TrainingMode.Enabled is on.
 * That flag and its listener list live in the AppDomain, so every copy of the assembly in the
 * process sees the same value. Problems checks the loaded texts against the length limits and the
 * banned wording.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obvovio.Core.Support;

namespace Obvovio.Ui
{
    // Подсказки к кнопкам на ленте: что делает команда, как ею пользоваться и что получится.
    public static class CommandHelp
    {
        /// <summary>
        /// Both catalogs are read in this order, Resource first. The first entry for a command
        /// wins, so an entry here hides a CoreResource entry with the same name.
        /// </summary>
        private const string Resource = "podskazki.json";
        public const string CoreResource = "obvovio.podskazki.json";

        /// <summary>
        /// Filled on the first read of All and kept for the life of the process. A catalog that
        /// failed to load stays missing until restart.
        /// </summary>
        private static Dictionary<string, HelpEntry> _all;
        public static IReadOnlyDictionary<string, HelpEntry> All
        {
            get { return _all ?? (_all = Load()); }
        }

        /// <summary>
        /// Lookup ignores case because the dictionary uses OrdinalIgnoreCase. A null command
        /// returns null instead of throwing.
        /// </summary>
        public static HelpEntry Get(string command)
        {
            HelpEntry e;
            return command != null && All.TryGetValue(command, out e) ? e : null;
        }

        private static Dictionary<string, HelpEntry> Load()
        {
            Dictionary<string, HelpEntry> dict = new Dictionary<string, HelpEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in new[] { Resource, CoreResource })
            {
                try
                {
                    // A resource that isn't embedded gives a null stream and is skipped without a
                    // report. Parse errors are reported per catalog, and entries already added
                    // from a half-read catalog remain.
                    using (Stream s = typeof(CommandHelp).Assembly.GetManifestResourceStream(name))
                    {
                        if (s != null) Read(s, dict);
                    }
                }
                catch (Exception x) { ErrorJournal.Report("каталог подсказок " + name, x); }
            }
            return dict;
        }

        /// <summary>
        /// Expects a root object with a "commands" array; a missing property or a non-array throws,
        /// which Load catches. Entries are added to the given dictionary without clearing it.
        /// </summary>
        public static void Read(Stream s, Dictionary<string, HelpEntry> into)
        {
            using (JsonDocument doc = JsonDocument.Parse(s))
            {
                JsonElement items = doc.RootElement.GetProperty("commands");
                foreach (JsonElement it in items.EnumerateArray())
                {
                    // Missing or non-string fields become trimmed empty strings, so later code can
                    // test Length instead of checking for null.
                    Func<string, string> Str = (name) =>
                    {
                        JsonElement v;
                        return it.TryGetProperty(name, out v) && v.ValueKind == JsonValueKind.String
                            ? (v.GetString() ?? "").Trim() : "";
                    };
                    HelpEntry e = new HelpEntry
                    {
                        Command = Str("command"),
                        Title = Str("title"),
                        What = Str("what"),
                        Before = Str("before"),
                        Result = Str("result"),
                        Next = Str("next")
                    };
                    JsonElement steps;
                    if (it.TryGetProperty("steps", out steps) && steps.ValueKind == JsonValueKind.Array)
                    {
                        // Non-string and blank steps are dropped, so ["Pick", 5, " "] yields the
                        // single step "Pick".
                        e.Steps = steps.EnumerateArray()
                            .Select(x => x.ValueKind == JsonValueKind.String ? (x.GetString() ?? "").Trim() : "")
                            .Where(x => x.Length > 0).ToArray();
                    }
                    // Entries without a command name are ignored, and a duplicate name keeps the
                    // earlier entry.
                    if (e.Command.Length > 0 && !into.ContainsKey(e.Command)) into[e.Command] = e;
                }
            }
        }

        // Единственный шаг выводится без номера.
        public static IEnumerable<string> StepLines(HelpEntry e)
        {
            if (e.Steps.Length == 1) return e.Steps;
            // For example, steps "A" and "B" become "1. A" and "2. B"; an empty step array gives
            // an empty sequence.
            return e.Steps.Select((s, i) => (i + 1) + ". " + s);
        }

        // Краткое описание для всплывашки (в подсказках подробнее: Expanded).
        public static string Short(HelpEntry e, bool training)
        {
            // Before is appended on a second line only in training mode and only when it is
            // non-empty; otherwise the result is What alone.
            if (!training || e.Before.Length <= 0) return e.What;
            return e.What + "\nСначала: " + e.Before;
        }

        /// <summary>
        /// Joins only the non-empty sections, with a blank line between them. An entry with no
        /// steps, result or next text gives an empty string.
        /// </summary>
        public static string Expanded(HelpEntry e)
        {
            List<string> parts = new List<string>();
            if (e.Steps.Length > 0) parts.Add("Как пользоваться:\n" + string.Join("\n", StepLines(e)));
            if (e.Result.Length > 0) parts.Add("Получится: " + e.Result);
            if (e.Next.Length > 0) parts.Add("Дальше: " + e.Next);
            return string.Join("\n\n", parts);
        }

        // Проверка текста подсказок: имена функций, внутренние значения (AVERAGE_Y)
        // и слово «функция» врут — помощник говорит только про действие.
        public static IReadOnlyList<string> Problems()
        {
            List<string> res = new List<string>();
            // Matches an upper-case run of two or more letters or digits followed by an underscore
            // and a capital letter, as in AVERAGE_Y. "A_B" does not match because only one
            // character precedes the underscore.
            System.Text.RegularExpressions.Regex internalName =
                new System.Text.RegularExpressions.Regex(@"\b[A-Z0-9]{2,}_[A-Z]");
            foreach (HelpEntry e in All.Values)
            {
                // Declared inside the loop so that it captures the current entry and prefixes each
                // message with its command.
                Action<string, string, int> Len = delegate (string what, string text, int max)
                {
                    if (text.Length > max)
                        res.Add(e.Command + ": «" + what + "» длиннее " + max + " знаков (" + text.Length + ")");
                };
                if (e.Title.Length == 0) res.Add(e.Command + ": нет заголовка");
                if (e.What.Length == 0) res.Add(e.Command + ": не сказано, что делает");
                if (e.Result.Length == 0) res.Add(e.Command + ": не сказано, что получится");
                Len("что делает", e.What, MaxWhat);
                Len("сначала", e.Before, MaxBefore);
                Len("получится", e.Result, MaxResult);
                Len("дальше", e.Next, MaxNext);
                if (e.Steps.Length > MaxSteps) res.Add(e.Command + ": шагов больше 4");
                foreach (string s in e.Steps) Len("шаг", s, MaxStep);
                // Steps are checked too. Each offending text adds one message quoting the whole
                // text, even when it breaks several rules.
                foreach (string text in new[] { e.What, e.Before, e.Result, e.Next }.Concat(e.Steps))
                    if (internalName.IsMatch(text) || text.Contains("функци") || text.Contains("опци") || text.Contains("диалог"))
                        res.Add(e.Command + ": рабочее слово в тексте — «" + text + "»");
            }
            return res;
        }

        /// <summary>
        /// A frozen brush can't be changed, so this one instance is shared by every tip built here.
        /// </summary>
        private static readonly Brush HeadBrush = Frozen(107, 116, 128);

        private static Brush Frozen(byte r, byte g, byte b)
        {
            SolidColorBrush z = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            z.Freeze();
            return z;
        }

        // Короткий или полный вариант — решает обучающий режим.
        public static FrameworkElement Tip(HelpEntry e) { return Tip(e, TrainingMode.Enabled); }
        /// <summary>
        /// Without full, only the title and What are shown. Sections with empty text get no heading
        /// either.
        /// </summary>
        public static FrameworkElement Tip(HelpEntry e, bool full)
        {
            StackPanel panel = new StackPanel { MaxWidth = 320, Margin = new Thickness(2) };
            Action<string, string> Section = delegate (string head, string text)
            {
                if (text.Length == 0) return;
                panel.Children.Add(new TextBlock { Text = head, FontSize = 10, Foreground = HeadBrush,
                    Margin = new Thickness(0, 7, 0, 1) });
                panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
            };
            panel.Children.Add(new TextBlock { Text = e.Title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new TextBlock { Text = e.What, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
            if (!full) return panel;
            Section("СНАЧАЛА", e.Before);
            // With no steps the joined text is empty, so Section skips the whole "how to use"
            // block.
            Section("КАК ПОЛЬЗОВАТЬСЯ", string.Join("\n", StepLines(e)));
            Section("ПОЛУЧИТСЯ", e.Result);
            Section("ДАЛЬШЕ", e.Next);
            return panel;
        }

        /// <summary>
        /// Tooltips open after one second and stay up for up to two minutes, which leaves time to
        /// read the full training text.
        /// </summary>
        public const int ShowDelayMs = 1000;
        public const int ShowDurationMs = 120000;
        // Лимиты длины текстов подсказок.
        public const int MaxWhat = 160;
        public const int MaxBefore = 140;
        public const int MaxResult = 160;
        public const int MaxNext = 100;
        public const int MaxSteps = 4;
        public const int MaxStep = 110;

        /// <summary>
        /// The tooltip is replaced only when an entry exists. Timing is still applied to a tooltip
        /// the element already has.
        /// </summary>
        public static void Attach(FrameworkElement element, string command)
        {
            HelpEntry e = Get(command);
            if (e != null) element.ToolTip = Tip(e);
            Timing(element);
        }

        public static void Timing(FrameworkElement element)
        {
            if (element.ToolTip == null) return;
            ToolTipService.SetInitialShowDelay(element, ShowDelayMs);
            ToolTipService.SetShowDuration(element, ShowDurationMs);
            ToolTipService.SetBetweenShowDelay(element, 300);
        }

        /// <summary>
        /// Recurses through root and its logical descendants. Only buttons get help, looked up by a
        /// string Tag with an optional "cmd:" prefix; for example, "cmd:X" looks up "X". Other
        /// elements only get timing on tooltips they already carry. Parts that exist only inside
        /// templates are not logical children and are not visited.
        /// </summary>
        public static void Apply(DependencyObject root)
        {
            FrameworkElement fe = root as FrameworkElement;
            if (fe != null)
            {
                string tag = (fe as System.Windows.Controls.Primitives.ButtonBase)?.Tag as string;
                if (tag != null && tag.StartsWith("cmd:", StringComparison.Ordinal)) tag = tag.Substring(4);
                HelpEntry e = Get(tag);
                if (e != null) fe.ToolTip = Tip(e);
                Timing(fe);
            }
            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                DependencyObject d = child as DependencyObject;
                if (d != null) Apply(d);
            }
        }
    }

    // Обучающий режим: подсказки «кнопка + зачем + как », подробный порядок действий.
    // Файл — общий для всех модулей Шины и активации.
    public static class TrainingMode
    {
        private const string FileName = "training.txt";
        /// <summary>
        /// Key of the AppDomain data slot. Every copy of the assembly that uses this key shares one
        /// bag.
        /// </summary>
        private const string Slot = "OBVOVIO.Training.v1";

        // Тестовый стенд: режим включён и в файл не записывается.
        static bool Stand
        {
            get { return Environment.GetEnvironmentVariable("OBVOVIO_UI_TEST") == "1"
                      || Environment.GetEnvironmentVariable("ELROTIA_UI_TEST") == "1"; }
        }

        // Переключатель и обработчики хранятся в AppDomain: общие для всех копий сборки в процессе,
        // иначе включение в одном окне не меняет подсказки в соседних.
        static Dictionary<string, object> Shared
        {
            get
            {
                // typeof(AppDomain) is the same object for every copy of this assembly, so two
                // copies can't both create a bag.
                lock (typeof(AppDomain))
                {
                    Dictionary<string, object> bag = AppDomain.CurrentDomain.GetData(Slot) as Dictionary<string, object>;
                    if (bag != null) return bag;
                    bag = new Dictionary<string, object>();
                    // The bag holds only core library types (Dictionary, List<Action>, bool), so
                    // every copy of the assembly can cast what it reads back.
                    bag["listeners"] = new List<Action>();
                    AppDomain.CurrentDomain.SetData(Slot, bag);
                    return bag;
                }
            }
        }

        private static string CommonFile
        {
            get { return Path.Combine(Obvovio.Core.Licensing.LicenseManager.Folder, FileName); }
        }

        public static event Action Changed
        {
            // Handlers go into the shared list, so a change made through one copy notifies
            // subscribers from all copies. Null handlers are ignored.
            add { if (value != null) lock (Shared) ((List<Action>)Shared["listeners"]).Add(value); }
            remove { if (value != null) lock (Shared) ((List<Action>)Shared["listeners"]).Remove(value); }
        }

        public static bool Enabled
        {
            get
            {
                lock (Shared)
                {
                    object v;
                    if (Shared.TryGetValue("on", out v) && v is bool) return (bool)v;
                    // The first read in the process decides the value and caches it. Stand mode
                    // forces it on; otherwise anything except exactly "0" from Read, including
                    // null, means on.
                    bool on = Stand || Read() != "0";
                    Shared["on"] = on;
                    return on;
                }
            }
            set
            {
                List<Action> listeners;
                lock (Shared)
                {
                    // Setting the current value returns early, without writing the file or calling
                    // listeners.
                    if (Enabled == value) return;
                    Shared["on"] = value;
                    // Listeners are copied under the lock and called after it is released. A
                    // handler can therefore subscribe, unsubscribe or read Enabled without
                    // altering the list being iterated.
                    listeners = new List<Action>((List<Action>)Shared["listeners"]);
                }
                // The stand never writes the file. Write failures are swallowed, and the in-memory
                // value has already changed.
                if (!Stand)
                {
                    try
                    {
                        Directory.CreateDirectory(Obvovio.Core.Licensing.LicenseManager.Folder);
                        File.WriteAllText(CommonFile, value ? "1" : "0");
                    }
                    catch { }
                }
                // Each listener runs in its own try, so one failing handler is reported and the
                // rest still run.
                foreach (Action a in listeners)
                {
                    try { a(); }
                    catch (Exception x) { ErrorJournal.Report("обучающий режим: обновление подсказок", x); }
                }
            }
        }

        private static string Read()
        {
            // The shared file takes precedence. If it is missing or can't be read, the value comes
            // from ModuleData.
            try { if (File.Exists(CommonFile)) return File.ReadAllText(CommonFile).Trim(); }
            catch { }
            // Иначе — прежнее значение из данных модуля.
            return Obvovio.Core.Support.ModuleData.Read(FileName);
        }
    }
}
