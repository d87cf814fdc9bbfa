/*
 * Turns electrical receivers into plan label text and symbols, and checks the marks placed on a
 * drawing. Label text is built from a receiver's position, an optional installation height taken
 * from the static LabelRoutes settings, and its power. LabelParts and LabelFromParts split that
 * text and join it back, so a group label can put a position range in place of one position. Check
 * groups marks by receiver and by instance, reports unknown, surplus and duplicate marks, and
 * collects every mark whose stored label differs from what LabelFor now gives.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Elrotia.Domain.Models;

namespace Elrotia.Domain.Plan;

/// <summary>
/// Propojení značek v plánu se spotřebiči: štítky, značky, způsob připojení a kontrola umístění.
/// </summary>
public static class PlanLinker
{
    /// <summary>
    /// Nejvyšší výkon, do kterého se spotřebič ve výchozím stavu připojuje zásuvkou.
    /// </summary>
    public const double SocketDefaultMaxKw = 5.0;

    /// <summary>
    /// Shared settings read by every height-aware label method; while null, or while LabelHeight is
    /// off, labels carry no height.
    /// </summary>
    public static RouteSettings? LabelRoutes { get; set; }

    /// <summary>
    /// Returns the height in metres, or null when heights are disabled or the symbol is a lamp;
    /// otherwise asks the settings for the symbol's install height.
    /// </summary>
    public static double? LabelHeightM(ElectricalReceiver r, double? ownHeightM = null)
    {
        var routes = LabelRoutes;
        if (routes is null || !routes.LabelHeight) return null;
        // Vlastní výška prvku (PlanMark.OwnHeightM) přebíjí vzor z nastavení.
        if (ownHeightM is { } own) return own;
        var symbol = SymbolFor(r);
        return symbol == PlanSymbol.Lamp ? null : routes.InstallHeightM(symbol);
    }

    /// <summary>
    /// Falls back to the numeric Id when Position is blank, so every receiver has some position
    /// text.
    /// </summary>
    public static string PositionOf(ElectricalReceiver r) =>
        string.IsNullOrWhiteSpace(r.Position) ? r.Id.ToString(CultureInfo.InvariantCulture) : r.Position!.Trim();

    public static string PositionFromLabel(string? firstLine) =>
        Regex.Replace(firstLine ?? "", "", "", RegexOptions.IgnoreCase).Trim();

    /// <summary>
    /// Appends the formatted height straight after the name with no separator; the mark's own
    /// height wins over the settings' panel height.
    /// </summary>
    public static string PanelLabel(string name, double? ownHeightM = null)
    {
        var routes = LabelRoutes;
        if (routes is null || !routes.LabelHeight) return name;
        return name + (ownHeightM ?? routes.PanelHeightM).ToString("0.#", Ru);
    }

    /// <summary>
    /// Czech culture, so decimals in labels use a comma, e.g. 1.5 becomes "1,5".
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("cs-CZ");
    
    /// <summary>
    /// Popisek štítku: pozice, případně výška a výkon v kW.
    /// </summary>
    public static string Label(ElectricalReceiver r, double? ownHeightM = null)
    {
        // Builds "position|height|power" or "position|power" when there is no height. Example:
        // position 12, height 1.2, power 2.5 gives "12|1,2|2,5". Power below 0.1 keeps two
        // decimals, so 0.05 prints as "0,05".
        var h = LabelHeightM(r, ownHeightM);
        return PositionOf(r) + (h is { } ? "|" + h.Value.ToString("0.#", Ru) : "") + "|"
             + r.PowerKw.ToString(r.PowerKw < 0.1 ? "0.##" : "0.#", Ru);
    }

    /// <summary>
    /// Splits at the first "|" only, so with a height present Bottom holds "height|power". If the
    /// pattern matches the top, group 1 becomes Top and group 2 becomes Right; otherwise Right is
    /// empty.
    /// </summary>
    public static (string Top, string Bottom, string Right) LabelParts(string? label)
    {
        var s = label ?? "";
        var separator = "|";
        var i = s.IndexOf(separator, StringComparison.Ordinal);
        var top = i < 0 ? s : s.Substring(0, i);
        var bottom = i < 0 ? "" : s.Substring(i + separator.Length);
        var match = Regex.Match(top, "", RegexOptions.IgnoreCase);
        if (!match.Success) return (top.Trim(), bottom.Trim(), "");
        return (match.Groups[1].Value.Trim(), bottom.Trim(), match.Groups[2].Value.Trim());
    }

    /// <summary>
    /// Reverses LabelParts: Right follows Top after a space, and Bottom is added after "|" only
    /// when it is non-empty.
    /// </summary>
    public static string LabelFromParts(string top, string bottom, string right) =>
        top + (right.Length > 0 ? " " + right : "") + (bottom.Length > 0 ? "|" + bottom : "");

    public static string GroupLabel(ElectricalReceiver lead, IEnumerable<ElectricalReceiver> covered,
        double? ownHeightM = null)
    {
        // Keeps the lead's bottom and right parts but swaps its position for the range of all
        // covered receivers plus the lead.
        var parts = LabelParts(Label(lead, ownHeightM));
        return LabelFromParts(PositionRange(covered.Append(lead).Select(PositionOf)), parts.Bottom, parts.Right);
    }

    /// <summary>
    /// LabelMode 1 gives the position only, 2 gives a group label, and any other value gives the
    /// full label. Covered ids that equal the lead or are not in byId are dropped before grouping.
    /// </summary>
    public static string LabelFor(ElectricalReceiver r, PlanMark m,
        IReadOnlyDictionary<int, ElectricalReceiver> byId) => m.LabelMode switch
    {
        1 => ShortLabel(r),
        2 => GroupLabel(r,
            m.Covers?.Where(id => id != r.Id && byId.ContainsKey(id)).Select(id => byId[id])
            ?? Enumerable.Empty<ElectricalReceiver>(), m.OwnHeightM),
        _ => Label(r, m.OwnHeightM),
    };

    public static string ShortLabel(ElectricalReceiver r) => PositionOf(r);

    public static PlanSymbol SymbolFor(ElectricalReceiver r)
    {
        // Explicit Socket, OwnPanel and TerminalBox connections fix the symbol. Other connections
        // use the override if one is set, else AutoSymbol, which may pick a socket only when the
        // connection is not Direct.
        return r.Connection switch
        {
            PlanConnection.Socket => PlanSymbol.Socket,
            PlanConnection.OwnPanel => PlanSymbol.OwnPanel,
            PlanConnection.TerminalBox => PlanSymbol.TerminalBox,
            _ => r.PlanSymbolOverride ?? AutoSymbol(r, r.Connection != PlanConnection.Direct),
        };
    }

    /// <summary>
    /// Chooses Socket for power above 0 and up to 5 kW, with 1e-9 tolerance, unless the receiver
    /// would be drawn as a lamp. Example: a 2 kW heater gives Socket, while 0 kW or 6 kW gives
    /// Auto.
    /// </summary>
    public static PlanConnection DefaultConnection(ElectricalReceiver r) =>
        r.PowerKw is > 0 and <= SocketDefaultMaxKw + 1e-9 && AutoSymbol(r) != PlanSymbol.Lamp
            ? PlanConnection.Socket
            : PlanConnection.Auto;

    /// <summary>
    /// Category and name are lower-cased first, so the Czech keyword checks ignore case. Unknown
    /// and Lighting protection both map to Lamp, before any heater keywords are tried.
    /// </summary>
    public static PlanSymbol AutoSymbol(ElectricalReceiver r, bool allowSocket = true)
    {
        var cat = (r.Category?.Name ?? "").ToLowerInvariant();
        var name = (r.Name ?? "").ToLowerInvariant();
        if (allowSocket && (cat.Contains("zásuv") || name.StartsWith("zásuv")))
            return PlanSymbol.Socket;
        return r.EffectiveProtectionKind switch
        {
            ProtectionLoadKind.Unknown or ProtectionLoadKind.Lighting => PlanSymbol.Lamp,
            ProtectionLoadKind.Motor => PlanSymbol.Motor,
            _ when IsHeater(cat) || IsHeater(name) => PlanSymbol.Heater,
            _ => PlanSymbol.Other,
        };
    }

    /// <summary>Český název způsobu připojení.</summary>
    public static string Text(PlanConnection c) => c switch
    {
        PlanConnection.Socket => "zásuvka",
        PlanConnection.OwnPanel => "vlastní rozvaděč",
        PlanConnection.TerminalBox => "svorkovnice",
        PlanConnection.Direct => "napevno",
        _ => "automaticky",
    };

    public static string Text(PlanSymbol s) => s switch
    {
        PlanSymbol.Motor => "motor",
        PlanSymbol.Heater => "topidlo",
        PlanSymbol.Socket => "zásuvka",
        PlanSymbol.Lamp => "svítidlo",
        PlanSymbol.OwnPanel => "vlastní rozvaděč",
        PlanSymbol.TerminalBox => "svorkovnice",
        PlanSymbol.AcOutdoor => "tepelné čerpadlo – venkovní",
        PlanSymbol.AcIndoor => "tepelné čerpadlo – vnitřní",
        _ => "ostatní zařízení",
    };

    /// <summary>
    /// Each of the three digits comes from one flag: phase count (3 or not), surface mounting, and
    /// IP44.
    /// </summary>
    public static string SocketText(ElectricalReceiver r) =>
        $"{(r.PhaseCount == 3 ? "3" : "1")} {(r.SocketSurface ? "2" : "1")} {(r.SocketIp44 ? "1" : "2")}";

    /// <summary>
    /// Plain substring checks on already lower-cased text, so e.g. "Elektrický kotel" counts as a
    /// heater.
    /// </summary>
    private static bool IsHeater(string d) =>
        d.Contains("kotel") || d.Contains("bojler") || d.Contains("ohřev") || d.Contains("boiler")
        || d.Contains("heater") || d.Contains("sauna") || d.Contains("vařič");

    /// <summary>
    /// Nejmenší volné pořadové číslo značky spotřebiče.
    /// </summary>
    public static int NextInstance(int receiverId, IEnumerable<PlanMark> marks)
    {
        // Example: instances 1, 2 and 4 taken gives 3; with no marks for the receiver the result
        // is 1.
        var taken = new HashSet<int>(marks.Where(m => m.ReceiverId == receiverId).Select(m => m.Instance));
        var n = 1;
        while (taken.Contains(n)) n++;
        return n;
    }

    /// <summary>
    /// Seznam pozic: souvislá řada aspoň tří čísel jako rozsah, jinak oddělené čárkami.
    /// </summary>
    public static string PositionRange(IEnumerable<string> positions)
    {
        // Blank entries and exact duplicates are removed; integers are sorted numerically, and all
        // other text is sorted case-insensitively and listed after them.
        var ps = positions.Select(p => (p ?? "").Trim()).Where(p => p.Length > 0).Distinct().ToList();
        var nums = ps.Where(p => int.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture,
            out _)).Select(p => int.Parse(p, CultureInfo.InvariantCulture)).OrderBy(i => i).ToList();
        var rest = ps.Where(p => !int.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture,
            out _)).OrderBy(p => p, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (nums.Count == 0) return string.Join(",", rest);
        // Because the numbers are distinct and sorted, last minus first equal to count minus 1
        // means there are no gaps. Example: 1,2,3 plus "A" gives "1-3,A", while 1,2 stays "1,2"
        // and 1,3,4 stays "1,3,4".
        var contiguous = nums.Count >= 3 && nums.Last() - nums.First() == nums.Count - 1;
        var range = nums.Count == 1 ? nums[0].ToString(CultureInfo.InvariantCulture)
            : contiguous ? $"{nums[0]}-{nums[^1]}"
            : string.Join(",", nums.Select(n => n.ToString(CultureInfo.InvariantCulture)));
        return rest.Count == 0 ? range : range + "," + string.Join(",", rest);
    }

    public static PlanCheckResult Check(IEnumerable<ElectricalReceiver> receivers, IEnumerable<PlanMark> marks)
    {
        // When several receivers share an Id, only the first is used.
        var byId = receivers.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First());
        var placed = new Dictionary<int, int>();
        var issues = new List<PlanIssue>();
        var relabel = new Dictionary<long, string>();
        foreach (var group in marks.GroupBy(m => m.ReceiverId).OrderBy(g => g.Key))
        {
            if (!byId.TryGetValue(group.Key, out var r))
            {
                issues.Add(new PlanIssue(PlanIssueKind.UnknownReceiver, group.Key,
                    $"{group.Key}{group.First().Label}",
                    group.Select(m => m.Handle).ToList()));
                continue;
            }
            // A quantity of zero or less is treated as 1, so instance 1 is always allowed.
            var quantity = Math.Max(1, r.Quantity);
            var count = 0;
            foreach (var instance in group.GroupBy(m => m.Instance).OrderBy(g => g.Key))
            {
                var instanceMarks = instance.OrderBy(m => m.Handle).ToList();
                // Instances numbered above the quantity are reported with all their marks and do
                // not add to the placed count.
                if (instance.Key > quantity)
                {
                    issues.Add(new PlanIssue(PlanIssueKind.OverQuantity, r.Id,
                        $"{PositionOf(r)}{r.Name}{instance.Key}{quantity}",
                        instanceMarks.Select(m => m.Handle).ToList()));
                    continue;
                }
                count++;
                // Repeat marks may appear any number of times. Among the originals, the one with
                // the lowest Handle is kept and the rest are reported.
                var originals = instanceMarks.Where(m => !m.Repeat).ToList();
                if (originals.Count > 1)
                {
                    issues.Add(new PlanIssue(PlanIssueKind.Duplicate, r.Id,
                        $"{PositionOf(r)}{r.Name}{originals.Count}",
                        originals.Skip(1).Select(m => m.Handle).ToList()));
                }
                foreach (var mark in instanceMarks)
                {
                    // Marks with an empty label are left as they are and never relabelled.
                    if (mark.Label == "") continue;
                    var label = LabelFor(r, mark, byId);
                    if (!string.Equals(mark.Label, label, StringComparison.Ordinal))
                        relabel[mark.Handle] = label;
                }
            }
            // Counts placed instances within the quantity; receivers with no marks get no entry
            // here.
            placed[r.Id] = count;
        }
        return new PlanCheckResult(placed, issues, relabel);
    }

    /// <summary>
    /// A receiver missing from placed shows 0 placed, against its quantity clamped to at least 1.
    /// </summary>
    public static string StatusText(ElectricalReceiver r, IReadOnlyDictionary<int, int> placed) =>
        $"{(placed.TryGetValue(r.Id, out var n) ? n : 0)}{Math.Max(1, r.Quantity)}";
}

/// <summary>
/// Carries the current drawing unit, a likely unit, and a median with a count.
/// </summary>
public sealed record UnitsVerdict(DrawingUnit Current, DrawingUnit Likely, double Median, int Count);
