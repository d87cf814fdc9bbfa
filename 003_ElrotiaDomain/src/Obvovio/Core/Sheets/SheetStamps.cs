/*
 * Reads and fills the title-block attributes of drawing sheet frames. Frames are recognised by
 * their tags, and sign rows are classified by the words in their captions. Sheets are numbered
 * inside groups keyed by the section suffix of their document code. Common stamp values are chosen
 * by majority vote across frames. Values turns a sheet number, a total and a StampData (from Read,
 * or from Merge of a project card with Read's result) into the attribute values for one frame.
 * StampFields moves StampData to and from a dictionary and merges a card with stamp values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Obvovio.Core.Sheets
{
    /// <summary>Правила чтения штамповых надписей листов раздела ЭОМ.</summary>
    public static class SheetStamps
    {
        /// <summary>
        /// Attribute tags of the sheet frame block; IsFrame and the dictionary built by Values
        /// compare them ignoring case.
        /// </summary>
        public const string TagTitle = "НАЗВАНИЕ_ЛИСТА";
        public const string TagSheet = "ЛИСТ";
        public const string TagSheets = "ЛИСТОВ";
        public const string TagDocument = "ДОКУМЕНТ";
        public const string TagFormat = "ФОРМАТ";
        public const string TagObject = "ОБЪЕКТ_СТРОИТЕЛЬСТВА";
        public const string TagBuilding = "ЗДАНИЕ(СООРУЖЕНИЕ)";
        public const string TagOrganization = "ОРГАНИЗАЦИЯ";
        public const string TagStage = "СТАДИЯ";
        /// <summary>
        /// Labels.Code is only another name for TagDocument, so the document code is read and
        /// written under the same attribute.
        /// </summary>
        public static class Labels { public const string Code = TagDocument; }

        /// <summary>Число строк подписей в штампе.</summary>
        public const int SignRows = 6;

        /// <summary>
        /// Matches one of the three section letter pairs only at the very end and only when a digit
        /// does not come right before it; the match is case-sensitive. For example, "АБ-ЭМ" gives
        /// "ЭМ", but "12ЭМ" gives no suffix.
        /// </summary>
        static readonly Regex SuffixRx = new Regex(
            @"(?<!\d)(?:ЭС|ЭМ|ЭО)$",
            RegexOptions.CultureInvariant);

        /// <summary>Лист «Общие данные» — определяется по названию, а не по номеру.</summary>
        public static bool IsGeneralData(string title)
            => (title ?? "").TrimStart().StartsWith("Общие данные", StringComparison.OrdinalIgnoreCase);

        /// <summary>Рамка листа — блок, в котором есть поля названия и номера листа.</summary>
        public static bool IsFrame(IEnumerable<string> tags)
        {
            // Duplicate tags and differences in case do not matter. A block counts as a frame only
            // when it has both the sheet title tag and the sheet number tag.
            var set = new HashSet<string>(tags, StringComparer.OrdinalIgnoreCase);
            return set.Contains(TagTitle) && set.Contains(TagSheet);
        }

        /// <summary>Признак раздела в конце обозначения документа.</summary>
        public static string Suffix(string document)
        {
            // A null code is treated as empty, and the code is trimmed before matching. No match
            // returns "", never null.
            var m = SuffixRx.Match((document ?? "").Trim());
            return m.Success ? m.Value : "";
        }

        /// <summary>Основа обозначения — обозначение без признака раздела.</summary>
        public static string BaseCode(string document)
        {
            var doc = (document ?? "").Trim();
            var suffix = Suffix(doc);
            // Cuts only the suffix letters, so separators stay: "АБ-ЭМ" gives "АБ-". A code
            // without a suffix comes back trimmed but otherwise unchanged.
            return suffix.Length > 0 ? doc[..^suffix.Length] : doc;
        }

        /// <summary>Роль штампового поля — по начальным буквам подписи.</summary>
        public static StampRole Role(string caption)
        {
            // Keeps only letters and lowercases them, so punctuation and spaces in captions do not
            // matter. For example, "Н. контр." becomes "нконтр" and "Ст. пров." becomes "стпров".
            var letters = new string((caption ?? "").Where(char.IsLetter).ToArray()).ToLowerInvariant();

            // Prefixes are tested in this order, and the first hit wins. "ГИП" → "гип" gives
            // ChiefEngineer; a caption with no known prefix gives None.
            if (letters.StartsWith("главн", StringComparison.Ordinal)
             || letters.StartsWith("гип", StringComparison.Ordinal)) return StampRole.ChiefEngineer;
            if (letters.StartsWith("разраб", StringComparison.Ordinal)) return StampRole.Designer;
            if (letters.StartsWith("пров", StringComparison.Ordinal)) return StampRole.Checker;
            if (letters.StartsWith("нконт", StringComparison.Ordinal)
             || letters.StartsWith("стпров", StringComparison.Ordinal)) return StampRole.NormController;
            if (letters.StartsWith("утв", StringComparison.Ordinal)) return StampRole.Approver;
            return StampRole.None;
        }

        /// <summary>Порядок листов: сначала листы без признака раздела, затем по признаку;
        /// внутри группы — по номеру, порядку вкладок, сверху вниз и слева направо.</summary>
        public static List<SheetEntry> Order(IEnumerable<SheetFrame> frames)
        {
            var entries = new List<SheetEntry>();
            // Groups frames by suffix. The group without a suffix sorts first because false orders
            // before true, and the lettered groups follow in ordinal order of their suffix.
            foreach (var group in frames.GroupBy(f => Suffix(f.Document), StringComparer.OrdinalIgnoreCase)
                                        .OrderBy(g => g.Key.Length > 0)
                                        .ThenBy(g => g.Key, StringComparer.Ordinal))
            {
                // Numbering restarts at 1 in each group, so a group with suffix "ЭМ" and a group
                // with suffix "ЭО" both start from sheet 1.
                var number = 1;
                // A frame without its own Number goes first when its title is "Общие данные" and
                // last otherwise. Ties are broken by tab order, then higher Y first, then lower X.
                foreach (var fr in group.OrderBy(f => f.Number ?? (IsGeneralData(f.Title) ? int.MinValue : int.MaxValue))
                                        .ThenBy(f => f.TabOrder)
                                        .ThenByDescending(f => f.Y)
                                        .ThenBy(f => f.X))
                    entries.Add(new SheetEntry { Frame = fr, Number = number++, Title = fr.Title });
            }
            return entries;
        }

        /// <summary>Листы без признака раздела и по одному первому листу на каждый признак раздела.</summary>
        public static (List<(int N, string Tt)> Sec, List<(string Dc, string Tt)> Gen)
            Lists(IEnumerable<SheetFrame> frames)
        {
            var all = Order(frames);
            // Sec lists every sheet without a suffix with its new number. Gen keeps only the
            // first-numbered sheet of each suffix group, in the group order that Order produced.
            return (all.Where(e => Suffix(e.Frame.Document).Length == 0).Select(e => (e.Number, e.Title)).ToList(),
                    all.Where(e => Suffix(e.Frame.Document).Length > 0)
                       .GroupBy(e => Suffix(e.Frame.Document), StringComparer.OrdinalIgnoreCase)
                       .Select(g => g.OrderBy(e => e.Number).First()).Select(e => (e.Frame.Document, e.Title)).ToList());
        }

        /// <summary>Значения из штампов: для каждого поля берётся самое частое непустое значение.</summary>
        public static StampData Read(IReadOnlyCollection<SheetFrame> frames)
        {
            // For each frame, finds the sign rows 1–6 whose caption field (key "1"…"6") has the
            // wanted role. It then takes that row's name field (for example "3_Имя3") or date
            // field ("ДАТА3") and votes over all frames.
            string Sign(StampRole role, bool date) => First(frames.SelectMany(f =>
                Enumerable.Range(1, SignRows).Where(n => Role(f.Get(Key(n))) == role)
                    .Select(n => f.Get(date ? "ДАТА" + Key(n) : Key(n) + "_Имя" + Key(n)))));

            // The stamp date is the most frequent one among the five per-role winning dates. On a
            // tie, the earlier role in this list wins.
            var roles = new[] { StampRole.ChiefEngineer, StampRole.Designer, StampRole.Checker,
                StampRole.NormController, StampRole.Approver };
            return new StampData
            {
                Object = First(frames.Select(f => f.Get(TagObject))),
                Building = First(frames.Select(f => f.Get(TagBuilding))),
                Code = First(frames.Select(f => BaseCode(f.Document))),
                Stage = First(frames.Select(f => f.Get(TagStage))),
                Organization = First(frames.Select(f => f.Get(TagOrganization))),
                Date = First(roles.Select(r => Sign(r, true))),
                ChiefEngineer = Sign(StampRole.ChiefEngineer, false),
                Designer = Sign(StampRole.Designer, false),
                Checker = Sign(StampRole.Checker, false),
                NormController = Sign(StampRole.NormController, false),
                Approver = Sign(StampRole.Approver, false),
            };
        }

        /// <summary>
        /// Drops blank values and groups the rest by trimmed text, taking the largest group. Ties
        /// go to the value seen first, since GroupBy keeps first-appearance order and
        /// OrderByDescending is stable. For example, "А", "Б", " Б " gives "Б". With no values it
        /// returns "".
        /// </summary>
        static string First(IEnumerable<string> values)
            => values.Where(v => !string.IsNullOrWhiteSpace(v))
                     .GroupBy(v => v!.Trim(), StringComparer.Ordinal)
                     .OrderByDescending(g => g.Count())
                     .Select(g => g.Key)
                     .FirstOrDefault()
               ?? "";

        /// <summary>
        /// Row keys are invariant-culture digits, so "ДАТА" + Key(n) and the name keys do not
        /// depend on the user's locale.
        /// </summary>
        internal static string Key(int n) => n.ToString(CultureInfo.InvariantCulture);

        /// <summary>Все значения одного кадра.</summary>
        public static Dictionary<string, string> Values(SheetFrame frame, int number, int total,
            string title, StampData data)
        {
            var res = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            void Put(string tag, string value)
            {
                // Writes only tags the frame actually has, so the result never holds keys that the
                // block lacks. Null becomes "".
                if (frame.Has(tag)) res[tag] = value ?? "";
            }
            Put(SheetStamps.TagTitle, (title ?? "").Trim());
            Put(SheetStamps.TagSheet, number.ToString(CultureInfo.InvariantCulture));
            // The total sheet count is shown on sheet 1 only; on every other sheet the field is
            // cleared to "".
            Put(SheetStamps.TagSheets, number == 1 ? total.ToString(CultureInfo.InvariantCulture) : "");
            Put(SheetStamps.TagObject, data.Object.Trim());
            Put(SheetStamps.TagBuilding, data.Building.Trim());
            Put(SheetStamps.TagOrganization, data.Organization.Trim());
            Put(SheetStamps.TagStage, data.Stage.Trim());
            // With a non-empty base code, each frame gets that code plus its own suffix, for
            // example "АБ-" + "ЭО" → "АБ-ЭО". With an empty code the document tag is left out of
            // the result.
            if (data.Code.Trim().Length > 0)
                Put(SheetStamps.TagDocument, data.Code.Trim() + Suffix(frame.Document));

            for (var n = 1; n <= SignRows; n++)
            {
                var key = Key(n);
                // The role comes from this frame's own caption in row n, so names follow the
                // captions even if rows appear in a different order on different frames.
                var name = Role(frame.Get(key)) switch
                {
                    StampRole.ChiefEngineer => data.ChiefEngineer,
                    StampRole.Designer => data.Designer,
                    StampRole.Checker => data.Checker,
                    StampRole.NormController => data.NormController,
                    StampRole.Approver => data.Approver,
                    _ => null,
                };
                // Rows with an unknown caption get no entries at all, so their fields are not
                // overwritten.
                if (name is null) continue;
                Put(key + "_Имя" + key, name.Trim());
                // A date is written only next to a non-empty name; a row with no name gets its
                // date cleared.
                Put("ДАТА" + key, name.Trim().Length > 0 ? data.Date.Trim() : "");
            }
            return res;
        }
    }

    /// <summary>Поля основной надписи чертежей.</summary>
    public static class StampFields
    {
        /// <summary>
        /// Dictionary keys used by ToDict, FromDict and Merge. These are separate from the frame's
        /// per-row attribute tags.
        /// </summary>
        public const string Date = "ДАТА";
        public const string Chief = "ГИП";
        public const string Designer = "Разраб.";
        public const string Checker = "Пров.";
        public const string Norm = "Н. контр.";
        public const string Approver = "Утв.";
        public const string Address = "АДРЕС", Customer = "ЗАКАЗЧИК", TechConditions = "ТУ";

        /// <summary>Поля надписи словарём.</summary>
        public static Dictionary<string, string> ToDict(StampData d) => new(StringComparer.OrdinalIgnoreCase)
        {
            [SheetStamps.TagObject] = d.Object,
            [SheetStamps.TagBuilding] = d.Building,
            [SheetStamps.TagDocument] = d.Code,
            [SheetStamps.TagStage] = d.Stage,
            [SheetStamps.TagOrganization] = d.Organization,
            [Date] = d.Date,
            [Chief] = d.ChiefEngineer,
            [Designer] = d.Designer,
            [Checker] = d.Checker,
            [Norm] = d.NormController,
            [Approver] = d.Approver,
        };

        /// <summary>
        /// Every value is trimmed, and a missing key gives "". A null dictionary gives a StampData
        /// with all fields empty.
        /// </summary>
        public static StampData FromDict(IReadOnlyDictionary<string, string> f)
        {
            string V(string k)
            {
                if (f is null) return "";
                // Tries the dictionary's own lookup first. If that fails, it scans for a key that
                // differs only in case, which helps dictionaries built with an ordinal comparer.
                return f.TryGetValue(k, out var v)
                    ? (v ?? "").Trim()
                    : f.FirstOrDefault(p => string.Equals(p.Key, k, StringComparison.OrdinalIgnoreCase)).Value?.Trim() ?? "";
            }
            return new StampData
            {
                Object = V(SheetStamps.TagObject),
                Building = V(SheetStamps.TagBuilding),
                Code = V(SheetStamps.TagDocument),
                Stage = V(SheetStamps.TagStage),
                Organization = V(SheetStamps.TagOrganization),
                Date = V(Date),
                ChiefEngineer = V(Chief),
                Designer = V(Designer),
                Checker = V(Checker),
                NormController = V(Norm),
                Approver = V(Approver),
            };
        }

        /// <summary>Пустые поля карточки берутся из надписей; при расхождении остаётся
        /// значение карточки, а расхождение отмечается.</summary>
        public static StampData Merge(StampData card, StampData stamps,
            out List<string> taken, out List<string> differs)
        {
            var t = new List<string>();
            var d = new List<string>();
            string Pick(string tag, string projectValue, string textValue)
            {
                // Both sides are trimmed first, so the returned value is always trimmed, and
                // whitespace alone counts as empty.
                projectValue = (projectValue ?? "").Trim();
                textValue = (textValue ?? "").Trim();
                if (projectValue.Length == 0)
                {
                    // An empty card value takes the stamp value. The tag is listed in taken only
                    // when something was actually filled in.
                    if (textValue.Length > 0) t.Add(tag);
                    return textValue;
                }
                if (textValue.Length > 0 && !string.Equals(textValue, projectValue, StringComparison.Ordinal))
                    d.Add(tag + ": хотели «" + (textValue.Length > 28 ? textValue[..28] + "…" : textValue) + "»");
                return projectValue;
            }
            var res = new StampData
            {
                Object = Pick(SheetStamps.TagObject, card.Object, stamps.Object),
                Building = Pick(SheetStamps.TagBuilding, card.Building, stamps.Building),
                Code = Pick(SheetStamps.TagDocument, card.Code, stamps.Code),
                Stage = Pick(SheetStamps.TagStage, card.Stage, stamps.Stage),
                Organization = Pick(SheetStamps.TagOrganization, card.Organization, stamps.Organization),
                Date = Pick(Date, card.Date, stamps.Date),
                ChiefEngineer = Pick(Chief, card.ChiefEngineer, stamps.ChiefEngineer),
                Designer = Pick(Designer, card.Designer, stamps.Designer),
                Checker = Pick(Checker, card.Checker, stamps.Checker),
                NormController = Pick(Norm, card.NormController, stamps.NormController),
                Approver = Pick(Approver, card.Approver, stamps.Approver),
            };
            // Both lists follow the field order of the initializer above, because Pick runs once
            // per field in that order.
            taken = t;
            differs = d;
            return res;
        }
    }
}
