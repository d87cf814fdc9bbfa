namespace Elrotia.Domain.Lighting;

/// <summary>
/// Luminaire control groups and emergency lights: assigning points to groups
/// by a layout, distributing the groups over switch keys and checking the
/// result. All coordinates are unscaled (metres).
/// </summary>
public static class ControlGroups
{
    /// <summary>Number of control groups in one room.</summary>
    public const int MaxGroups = 7;

    /// <summary>
    /// Luminaire tolerance with respect to a row, in metres: luminaires whose
    /// coordinates differ by less belong to the same row.
    /// </summary>
    public const double RowToleranceM = 0.3;

    private static readonly string[] Romans =
        { "", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X" };

    public static string Roman(int n)
    {
        return n >= 1 && n < Romans.Length ? Romans[n] : n.ToString();
    }

    public static IReadOnlyList<ControlLayout> Layouts { get; } = new[]
    {
        ControlLayout.All,
        ControlLayout.ByRows,
        ControlLayout.RowsAlternate,
        ControlLayout.Across,
        ControlLayout.Quarters,
        ControlLayout.Checker
    };

    public static string Text(ControlLayout l) => l switch
    {
        ControlLayout.All => "Iisti kaikki",
        ControlLayout.ByRows => "Rivikohtainen: jokaisen rivin oma ryhmä",
        ControlLayout.RowsAlternate => "Joka toinen rivi (rivit ryhmittäin)",
        ControlLayout.Across => "Koko huone poikki: pituuden ryhmät",
        ControlLayout.Quarters => "Neljännekset (2 × 2)",
        ControlLayout.Checker => "Ruutukuvio",
        _ => ""
    };

    /// <summary>
    /// Maps the points to rows and columns from the same unscaled
    /// coordinates: points within the tolerance belong to the same row.
    /// </summary>
    public static (int row, int col)[] Grid(
        IReadOnlyList<(double X, double Y)> pts, bool rowsAlongX)
    {
        var rows = Rows(pts.Select(p => rowsAlongX ? p.Y : p.X).ToList());
        var cols = new int[pts.Count];
        foreach (var g in Enumerable.Range(0, pts.Count)
                     .GroupBy(f => rows[f]))
        {
            var i = 0;
            foreach (var f in g.OrderBy(f => rowsAlongX ? pts[f].X : pts[f].Y))
                cols[f] = i++;
        }

        return pts.Select((p, f) => (rows[f], cols[f])).ToArray();
    }

    /// <summary>
    /// Divides sorted values into rows: a new row starts where the gap to
    /// the previous value exceeds the tolerance.
    /// </summary>
    private static int[] Rows(List<double> v)
    {
        var order = Enumerable.Range(0, v.Count).OrderBy(f => v[f]).ToList();
        var rows = new int[v.Count];
        var row = -1;
        var last = double.NegativeInfinity;
        foreach (var f in order)
        {
            if (v[f] - last > RowToleranceM)
                row++;
            rows[f] = row;
            last = v[f];
        }

        return rows;
    }

    /// <summary>Number of rows and columns in the layout, for the preview.</summary>
    public static (int rows, int cols) Size(
        IReadOnlyList<(double X, double Y)> pts, bool rowsAlongX)
    {
        if (pts.Count == 0)
            return (0, 0);
        var g = Grid(pts, rowsAlongX);
        return (g.Max(t => t.row) + 1, g.Max(t => t.col) + 1);
    }

    /// <summary>
    /// Group number for each point, 1–<see cref="MaxGroups"/>. "All"
    /// places everything in group 1.
    /// </summary>
    public static int[] Assign(
        IReadOnlyList<(double X, double Y)> pts, ControlLayout layout, int groups, bool rowsAlongX)
    {
        if (pts.Count == 0)
            return Array.Empty<int>();
        var n = Math.Max(1, Math.Min(MaxGroups, groups));
        var g = Grid(pts, rowsAlongX);
        var rows = g.Max(t => t.row) + 1;
        var cols = g.Max(t => t.col) + 1;
        var raw = g.Select(t => layout switch
        {
            ControlLayout.ByRows => Section(t.row, rows, Math.Min(n, rows)),
            ControlLayout.RowsAlternate => t.row % n,
            ControlLayout.Across => Section(t.col, cols, Math.Min(n, cols)),
            ControlLayout.Quarters => Section(t.row, rows, 2) * 2 + Section(t.col, cols, 2),
            ControlLayout.Checker => (t.row + t.col) % n,
            _ => 0
        }).ToArray();

        // Renumber the used keys from one upward in ascending order, so
        // that the groups do not skip a number.
        var map = raw.Distinct().OrderBy(i => i)
            .Select((k, i) => (k, i)).ToDictionary(t => t.k, t => t.i + 1);
        return raw.Select(k => map[k]).ToArray();
    }

    /// <summary>Divides the range fairly into the given number of parts.</summary>
    private static int Section(int i, int count, int sections) =>
        Math.Min(sections - 1, i * sections / Math.Max(1, count));

    /// <summary>
    /// Marks for each group in each row the first point along the row as
    /// the anchor for the group label.
    /// </summary>
    public static List<int> MarkAnchors(
        IReadOnlyList<(double X, double Y)> pts, IReadOnlyList<int> groups, bool rowsAlongX)
    {
        var grid = Grid(pts, rowsAlongX);
        return Enumerable.Range(0, pts.Count)
            .Where(f => groups[f] > 0)
            .GroupBy(f => (grid[f].row, groups[f]))
            .Select(g => g.OrderBy(f => rowsAlongX ? pts[f].X : pts[f].Y).First())
            .OrderBy(f => f)
            .ToList();
    }

    /// <summary>
    /// Number of keys per switch for the given number of groups: up to three
    /// groups fit one switch, four give 2 + 2, five 3 + 2, six 3 + 3 and
    /// more 3 + 2 + 2.
    /// </summary>
    public static IReadOnlyList<int> SwitchKeys(int groups) => groups switch
    {
        <= 0 => Array.Empty<int>(),
        <= 3 => new[] { groups },
        4 => new[] { 2, 2 },
        5 => new[] { 3, 2 },
        6 => new[] { 3, 3 },
        _ => new[] { 3, 2, 2 }
    };

    /// <summary>
    /// Groups assigned to the keys of a new switch. For a two-way switch the
    /// groups that are on exactly one existing two-way switch come first;
    /// after them come the groups that no existing switch has a key for.
    /// Keys left over stay 0.
    /// </summary>
    public static int[] KeysFor(
        IEnumerable<int> groups,
        IReadOnlyList<(IReadOnlyList<int> keys, bool twoWay)> existing,
        int keyCount, bool twoWay)
    {
        var queue = groups.Where(g => g > 0).Distinct()
            .OrderBy(g => g).ToList();
        // Groups that already have a key on some switch.
        var taken = existing
            .SelectMany(s => s.keys).Where(k => k > 0).ToList();
        var keys = new int[Math.Max(1, keyCount)];
        var seat = new List<int>();
        if (twoWay)
            seat.AddRange(queue.Where(g =>
                existing.Count(s => s.twoWay && s.keys.Contains(g)) == 1));
        seat.AddRange(queue.Where(g => !taken.Contains(g) && !seat.Contains(g)));
        for (var i = 0; i < keys.Length && i < seat.Count; i++)
            keys[i] = seat[i];
        return keys;
    }

    /// <summary>
    /// Checks the switches against the luminaire groups and returns the
    /// problems found as messages.
    /// </summary>
    public static List<string> Check(
        IReadOnlyCollection<int> luminaireGroups,
        IReadOnlyList<(IReadOnlyList<int> keys, bool twoWay)> switches)
    {
        var r = new List<string>();
        if (luminaireGroups.Count == 0)
            return r;
        var free = luminaireGroups.Count(g => g <= 0);

        var groups = luminaireGroups.Where(g => g > 0).Distinct()
            .OrderBy(g => g).ToList();
        if (groups.Count == 0)
            return r;
        if (free > 0)
            r.Add($"Kohtia, joita valvomislinja ei ohjaa: {free}");
        if (switches.Count == 0)
        {
            r.Add("Valvomislinjassa ei ole harppauksia: kytkin puuttuu"
                  + SwitchText(groups.Count) + ".");
            return r;
        }

        foreach (var g in groups)
        {
            var ways = switches.Count(s => !s.twoWay && s.keys.Contains(g));
            var two = switches.Count(s => s.twoWay && s.keys.Contains(g));
            if (ways + two == 0)
                r.Add($"Ryhmä {Roman(g)} ei ole minkään kytkimen takana.");
            else if (ways > 1 || (ways == 1 && two > 0))
                r.Add($"Ryhmä {Roman(g)} on kahden tai useamman kytkimen (tai "
                      + "nipun ja erillisen kytkimen) takana: kolme johdinta "
                      + "rakennuksen halki ja kaksi valonsäätimen hintaan.");
            else if (two == 1)
            {
                r.Add($"Ryhmä {Roman(g)} on vain toisen kytkimen takana: "
                      + "valoa ei voi sytyttää kaksisuuntaisesta kytkimestä "
                      + "(rappu/avara tila).");
            }
            else if (two > 2)
                r.Add($"Ryhmä {Roman(g)} on työmaalla kolmen tai useamman "
                      + "kytkimen takana: kolmen johdin syöttö rakennuksen halki "
                      + $"ja {two} valonsäätimen työt.");
        }

        foreach (var orphan in switches.SelectMany(s => s.keys)
                     .Where(k => k > 0).Distinct().OrderBy(k => k))
            if (!groups.Contains(orphan))
                r.Add($"Ryhmä {Roman(orphan)} halutaan valvomislinjaan, vaikka "
                      + "sille ei ole valaisinta.");

        var empty = switches.Sum(s => s.keys.Count(k => k <= 0));
        if (empty > 0)
            r.Add($"Tyhjiä kytkinpaikkoja: {empty}");
        return r;
    }

    /// <summary>
    /// Short summary of the groups with their luminaire counts, the switches
    /// and the emergency lights, one part per line.
    /// </summary>
    public static string Summary(
        IReadOnlyCollection<int> luminaireGroups, IReadOnlyCollection<string> switchStates, string newLine = "\n",
        // Counts of built-in and separate emergency lights.
        int builtIn = 0, int separate = 0)
    {
        var r = new List<string>();
        var groups = luminaireGroups.Where(g => g > 0).GroupBy(g => g)
            .OrderBy(g => g.Key).ToList();
        if (groups.Count > 0)
            r.Add(string.Join(" ", groups.Select(g => $"{Roman(g.Key)}:{g.Count()}")));
        if (switchStates.Count > 0)
            r.Add("Kytkimet: " + string.Join(", ",
                SwitchCounts(switchStates)
                    .Select(s => (s.count > 1 ? s.count + " × " : "") + s.state)));
        if (builtIn + separate > 0)
        {
            r.Add("Hätävalot: " + string.Join(" ",
                new[] { builtIn > 0 ? builtIn + " sisään" : "",
                    separate > 0 ? separate + " erillään" : "" }
                    .Where(s => s.Length > 0)));
        }
        return string.Join(newLine, r);
    }

    /// <summary>
    /// Next group after the given ones, at most <see cref="MaxGroups"/>.
    /// </summary>
    public static int SeparateGroup(IEnumerable<int> workingGroups)
    {
        var groups = workingGroups.DefaultIfEmpty(0);
        return Math.Min(MaxGroups, groups.Max() + 1);
    }

    public static string Text(EmergencyKind k) => k switch
    {
        EmergencyKind.BuiltIn => "Valaisimeen sisäänrakennettu hätävalo",
        EmergencyKind.Separate => "Erillinen hätävalo: oma merkkinsä",
        _ => "Lamppu"
    };

    /// <summary>
    /// Picks every <paramref name="n"/>-th point in a diagonal pattern over
    /// the same row grid as <see cref="Assign"/>; n of 1 or less picks all.
    /// </summary>
    public static List<int> EveryNth(
        IReadOnlyList<(double X, double Y)> pts, int n, bool rowsAlongX)
    {
        if (n <= 1)
            return Enumerable.Range(0, pts.Count).ToList();
        var grid = Grid(pts, rowsAlongX);
        return Enumerable.Range(0, pts.Count)
            .Where(f => (grid[f].row + grid[f].col) % n == 0).ToList();
    }

    public static string NeedText(int free)
    {
        return free switch
        {
            <= 0 => "",
            1 => "Avain yksilöidään yhdellä symbolilla.",
            2 => "Avain yksilöidään kahdella symbolilla.",
            3 => "Avain yksilöidään kolmella kytkimellä.",
            _ => $"Ryhmiä {free}: avain yksilöidään{SwitchText(free)}."
        };
    }

    /// <summary>
    /// Describes the switches needed for the given number of groups.
    /// </summary>
    public static string SwitchText(int groups)
    {
        var keys = SwitchKeys(groups);
        return keys.Count == 0 ? ""
            : string.Join(" + ", keys.Select(k => k switch
            {
                1 => "Điện",
                2 => "Điện + Key",
                _ => "Điện + Key + Control"
            }));
    }

    /// <summary>
    /// Counts equal switch states, ordered by their number of keys and then
    /// by name.
    /// </summary>
    public static List<(string state, int count)> SwitchCounts(
        IEnumerable<string> switchStates) =>
        switchStates.GroupBy(s => s).Select(g => (g.Key, g.Count()))
            .OrderBy(s => SwitchSymbol.KeyCount(s.Key)).ThenBy(s => s.Key,
                StringComparer.Ordinal).ToList();

    /// <summary>
    /// The groups that no existing switch has a key for yet.
    /// </summary>
    public static List<int> FreeGroups(
        IEnumerable<int> groups,
        IReadOnlyList<(IReadOnlyList<int> keys, bool twoWay)> existing)
    {
        var taken = new HashSet<int>(existing.SelectMany(s => s.keys).Where(k => k > 0));
        return groups.Where(g => g > 0).Distinct()
            .Where(g => !taken.Contains(g)).OrderBy(g => g).ToList();
    }
}
