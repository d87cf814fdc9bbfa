/*
 * Works out which bought parts carry a cable tray run and lists them, with any problems and the
 * choices made along the way. Kit handles one support. It picks the mounting way, finds the gap
 * from tray to ceiling, and then branches to the wall console, stud, centre-stud or hanger-post
 * path, each of which looks up the smallest catalogue part that fits the tray width and checks it
 * against the load. DropKit does the same for a vertical drop and scales its parts by the number
 * of fixings along it. StudStock works out how many stock rods to buy.
 */
namespace Elrotia.Domain.Trays;

/// <summary>
/// The bought parts that carry a tray run: a wall console, threaded studs with a
/// bracket or traverse, a single centre stud, or a hanger post with its console.
/// </summary>
public static class TrayMount
{
    /// <summary>
    /// Added to the ceiling gap before the stud is rounded up to whole centimetres in Stud.
    /// </summary>
    public const double StudAllowanceM = 0.05;
    /// <summary>
    /// Added to the ceiling gap before a hanger post length is looked up, so the post is longer
    /// than the bare gap.
    /// </summary>
    public const double HangerAllowanceM = 0.15;

    /// <summary>The longest single rod a catalogue carries.</summary>
    public const double StudStockMaxM = 2.0;   // metres

    /// <summary>The centre stud's own bracket.</summary>
    public const string CenterBracket = "BML1007R";
    public const double CenterBracketLoadKg = 60.0;   // kg per bracket

    /// <summary>
    /// The spacing of fixings along a vertical drop, as used by VerticalFixings.
    /// </summary>
    public const double VerticalStepM = 1.0;

    private const string M5   = "M5 Combitech";

    /// <summary>
    /// Numbers in messages are formatted with this culture, so they show a decimal comma.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>The ways a tray can be mounted.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<TrayMountingWay> All =
    [
        new(TrayMounting.Wall,       "דרך קיר",      "חיפויים מברזל 3×הברגה — הפסוקיות של מזלוף מפוח העפעוץ", "נתלה על קיר"),
        new(TrayMounting.Studs,      "בהברגה",       "מד — כתושת, + מד הציר, כל שלושת הק״ג",                  "שני מד ומד העוגה, וחיבור מד ומד המד"),
        new(TrayMounting.CenterStud, "מפונה-במד",    "מד — כתושת, + מד הציר, נא שעה 60 ק״ג",              "הציר מד מד, בדי אפס 0.33 מ״מ"),
        new(TrayMounting.Hanger,     "תלויה קשיחה",  "מד שני מד-מד הברגה לגובה מלא — למד כ״ד מ״מ",       "הידיאני + ריחה שנאנחה, ריתוך + הבאה"),
    ];

    /// <summary>
    /// Each table below is sorted by ascending tube width. The First and FirstOrDefault lookups
    /// depend on this order to return the smallest part that covers the tray.
    /// </summary>
    private static readonly (int TubeMm, string Code)[] Brackets =
    [
        (100, "KB 100"),
        (150, "KB 150"),
        (200, "KB 200"),
        (300, "KB 300"),
    ];

    private static readonly (int TubeMm, string Code)[] Traverses =
    [
        (300, "TR 300"),
        (400, "TR 400"),
        (500, "TR 500"),
        (600, "TR 600"),
    ];

    /// <summary>
    /// The fields are tray width, load in kg, length in mm, mass in kg and code. Kit uses the
    /// length to work out the bending moment on the post.
    /// </summary>
    private static readonly HangerConsole[] HangerConsoles =
    [
        new(200, 370d, 231, 0.48, "HC 200"),
        new(300, 240d, 331, 0.67, "HC 300"),
        new(400, 350d, 433, 1.08, "HC 400"),
        new(500, 330d, 533, 1.27, "HC 500"),
        new(600, 287d, 633, 1.88, "HC 600"),
    ];

    /// <summary>
    /// Catalogued post lengths in millimetres, in ascending order. HangerPosts takes the first
    /// length that covers the gap, and a gap over 2000 mm finds none.
    /// </summary>
    private static readonly int[] HangerLengths = [200, 300, 400, 500, 600, 800, 1000, 1200, 1500, 2000];

    /// <summary>
    /// Added to every kit. DropKit multiplies the PerSupport count by the number of vertical
    /// fixings.
    /// </summary>
    private static readonly TraySupportItem[] TrayToSupport =
    [
        new("בורג מגש M6", "M6 × 12", 2, "بים ס PRJ 199", 4),
        new("אום מגש M6", "M6 DIN 934", 2, "بים ס PRJ 199", 4),
    ];

    private static readonly (int TubeMm, string Code)[] WallBrackets =
    [
        (100, "BML9100R"),
        (150, "BML9150R"),
        (200, "BML9200R"),
        (300, "BML9300R"),
        (400, "BML9400R"),
        (500, "BML9500R"),
    ];

    /// <summary>
    /// An unknown value falls back to the first entry in All, the wall way.
    /// </summary>
    public static TrayMountingWay Get(TrayMounting m) => All.FirstOrDefault(x => x.Value == m) ?? All[0];
    /// <summary>
    /// The key is trimmed and compared without regard to case. A null or unmatched key gives Wall.
    /// </summary>
    public static TrayMounting Parse(string key)      => All.FirstOrDefault(x => string.Equals(x.Key, key?.Trim(), System.StringComparison.OrdinalIgnoreCase))?.Value ?? TrayMounting.Wall;

    /// <summary>The hanger console that carries a tray of this width.</summary>
    public static HangerConsole? HangerConsoleFor(int trayWidthMm) => HangerConsoles.FirstOrDefault(c => c.TrayWidthMm >= trayWidthMm);

    /// <summary>A post length in millimetres as the part-number suffix, in decimetres.</summary>
    private static string LengthCode(int lengthMm) => (lengthMm / 100).ToString("00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The format string passes through as given. Only the culture is fixed here.
    /// </summary>
    internal static string Format(double value, string format = "0") => value.ToString(format, Ru);

    /// <summary>Stock posts at the first catalogued length that covers the gap, lightest first.</summary>
    public static IEnumerable<HangerPost> HangerPosts(double lengthM)
    {
        // The small tolerance lets a gap of exactly a catalogue length match it. For example, 0.75
        // m is 750 mm, and the first length at or above that is 800. A result of 0 means no length
        // is long enough.
        var length = HangerLengths.FirstOrDefault(l => l >= lengthM * 1000d - 1e-6);
        if (length == 0)
            yield break;
        // Yields three posts of the same length, in rising moment capacity. The lightest post's
        // capacity falls as the post gets longer: 18 below 1500 mm, 16.4 up to 2000 mm, and 12.3
        // at 2000 mm. Callers that take the first post that is strong enough rely on this order.
        yield return new("קל", length, length >= 2000 ? 12.3 : length >= 1500 ? 16.4 : 18d, "AA SA JTL L " + LengthCode(length));
        yield return new("על-עבר", length, 52d, "AA SA JTL A " + LengthCode(length));
        yield return new("כבד", length, 140d, "AA SA JTL H " + LengthCode(length));
    }

    /// <summary>
    /// Both thread sizes give the same anchor name. Only the diameter differs: 11.7 mm below M10
    /// and 13.5 mm from M10 up.
    /// </summary>
    public static (string Anchor, double AnchorDiaMm) DropInAnchor(int threadMm) => threadMm < 10 ? ("מונוס לבטון", 11.7) : ("מונוס לבטון", 13.5);

    /// <summary>The threaded stud as a part number.</summary>
    public static string StudCode(int threadMm, int stockM) => $"AAAA{threadMm:00}{stockM:00}";

    /// <summary>
    /// Returns one kit per support. Problems collect blocking issues and decisions collect notes on
    /// automatic choices. Every failure still returns a kit, with no supports and the problems
    /// filled in.
    /// </summary>
    public static TrayMountKit Kit(TrayLine tray, double loadKg)
    {
        var width = tray.Size.WidthMm;
        var fixings = new List<TraySupportItem>();
        var problems = new List<string>();
        var decisions = new List<string>();

        var mounting = tray.Mounting;
        // A tray narrower than the smallest bracket (100 mm) cannot use the stud brackets, so it
        // switches to the single centre stud and the switch is noted.
        if (mounting == TrayMounting.Studs && width < Brackets[0].TubeMm)
        {
            mounting = TrayMounting.CenterStud;
            decisions.Add($"שלשת מד {width} זה ציר — מד מד והמד של מד מ״מ, לא מד");
        }

        double? studM = null;
        // Every way except wall needs the drop from the ceiling. The gap must exceed the tray
        // height plus 20 mm. For example, a 3.0 m ceiling, a 2.5 m elevation and a 100 mm tray
        // need 0.12 m, so studM becomes 0.5. A missing or too-small gap leaves studM null and adds
        // a problem.
        if (mounting != TrayMounting.Wall)
        {
            if (tray.CeilingM is not { } ceiling)
                problems.Add("בזדון המשרד של המפונה");
            else if (ceiling - tray.ElevationM < tray.Size.HeightMm / 1000.0 + 0.02)
                problems.Add($"המגבש של {Format(tray.ElevationM, "m.0")} מטר, וחבירה לGBPירָבדה של {Format(ceiling, "m.0")} מטר הן בזה — המפונה הלא מבקש אין בה");
            else
                studM = ceiling - tray.ElevationM;
        }

        switch (mounting)
        {
            case TrayMounting.Wall:
            {
                // A null console here drops out through break to the final empty kit.
                var console = TraySupports.ConsoleFor(width);
                if (console is null)
                    problems.Add($"אין כמות למד של {width} מ״מ");
                else
                {
                    fixings.Add(new(console.Name, console.Code, 1, "\"M8 BFZ 15 mm\"", 5));
                    fixings.Add(new("\"FFZ 5 מ\"", "3M BFRX 5>", 2, "\"M8 BFZ 15 mm\"", 5));
                    fixings.Add(new("\"FFZ 5 - M8\"", "543 A0870218", 2, "\"M8 BFZ 15 mm\"", 5));
                    fixings.AddRange(TrayToSupport);
                    // The 1e-9 margin keeps a load exactly equal to the rating from being reported
                    // as an overload.
                    if (loadKg > console.LoadKg + 1e-9)
                        problems.Add($"מד {console.Code} ת״ב ת\"כ {Format(loadKg, "m.0")} ק״ג מת\"כ מזהד {Format(console.LoadKg, "m.0")} ק״ג — כל ריתוך לא עומד");
                    return new(mounting, fixings, null, console.LoadKg, $"מד מד {console.Code}", null, problems, decisions) { Title = console.Code };
                }
                break;
            }
            case TrayMounting.Studs:
            {
                // Widths up to 300 mm use a bracket on M8 studs. Wider trays, up to 600 mm, use a
                // traverse on M10 studs. Anything wider is rejected.
                var light  = width <= Brackets[^1].TubeMm;
                if (!light && width > Traverses[^1].TubeMm)
                {
                    problems.Add($"אין כמות למד של {width} מ״מ");
                    break;
                }
                var tube   = light ? Brackets.First(b => b.TubeMm >= width).Code : Traverses.First(t => t.TubeMm >= width).Code;
                fixings.Add(light ? new($"גטישה GO {Brackets.First(b => b.TubeMm >= width).TubeMm} מ״מ", tube, 1, "\"M8 BFZ 20 mm\"", 5)
                                  : new($"מד {width}", tube, 1, "\"M8 BFZ 20 mm\"", 5));
                if (!light)
                {
                    fixings.Add(new("קושר M8 30 מ״מ", "543 A0870230", 2, "\"M8 BFZ 20 mm\"", 5));
                    fixings.Add(new("\"FFZ 5 מ\"", "3M BFRX 5>", 4, "\"M8 BFZ 20 mm\"", 5));
                    fixings.Add(new("\"FFZ 4 - M8\"", "543 A0870218", 2, "\"M8 BFZ 20 mm\"", 4));
                }
                else
                {
                    fixings.Add(new("\"FFZ 5 מ\"", "3M BFRX 5>", 4, "\"M8 BFZ 20 mm\"", 5));
                }
                // The thread size picks the anchor: 8 mm for brackets and 10 mm for traverses.
                var (anchor, aDia) = DropInAnchor(threadMm: light ? 8 : 10);
                fixings.Add(new($"מד מ״מ {(light ? 8 : 10)}", anchor, 2, "\"M8 BFZ 20 mm\"", 5));
                fixings.AddRange(TrayToSupport);
                // Two rods per support. The decision note splits the load evenly, so each rod
                // carries loadKg/2.
                var stud = Stud(studM, light ? 8 : 10, 2, problems);
                decisions.Add($"מד מד — מד {(light ? 8 : 10)} כ״ל {Format(loadKg / 2, "m.0")} ק״ג ת\"כ, מד {(light ? 8 : 10)} ק״ל {Format(aDia, "m.0")} מ״מ");
                // A stud that could not be sized (null) shows as a dash in the title instead of a
                // length.
                return new(mounting, fixings, stud, null, "—", null, problems, decisions) { Title = tube + (stud is null ? "—" : $" • M{(light ? 8 : 10)} × {Format(stud.LengthM, "m.00")} מ׳")};
            }
            case TrayMounting.CenterStud:
            {
                fixings.Add(new("BML 1007 R", CenterBracket, 1, "\"M8 BFZ 15 mm\"", 5));
                fixings.Add(new("\"FFZ 5 מ\"", "3M BFRX 5>", 2, "\"M8 BFZ 20 mm\"", 5));
                fixings.Add(new("\"FFZ 5 - M8\"", "543 A0870218", 2, "\"M8 BFZ 20 mm\"", 5));
                var (anchor, aDia) = DropInAnchor(threadMm: 8);
                fixings.Add(new("מד מ״מ 8", anchor, 1, "\"M8 BFZ 20 mm\"", 5));
                // One M8 rod carries the whole load, which is checked against the bracket's fixed
                // 60 kg rating, not a console table.
                var stud = Stud(studM, 8, 1, problems);
                if (loadKg > CenterBracketLoadKg + 1e-9) problems.Add($"{Format(loadKg, "m.0")} ק״ל ת\"כ מד {Format(CenterBracketLoadKg, "m.0")} ק״ל — מד {CenterBracket}, או שמד משופט לאל");
                decisions.Add($"מד מד — מ״מ מעל הציר, מ״מ {Format(aDia, "m.0")} מ״מ");
                return new(mounting, fixings, stud, CenterBracketLoadKg, CenterBracket, null, problems, decisions) { Title = CenterBracket + (stud is null ? "—" : $" • {Format(stud.LengthM, "m.00")} מ׳")};
            }
            default:
            {
                var console = HangerConsoleFor(width);
                if (console is null)
                    problems.Add($"אין כמות למד של {width} מ״מ");
                else
                {
                    // The load acts at half the console length, converted to metres: loadKg ×
                    // LengthMm / 2000. For example, 100 kg on a 331 mm console gives 16.55 kg·m.
                    var moment = System.Math.Round(loadKg * console.LengthMm / 2000d, 2);
                    HangerPost? post = null; (double Moment, double Max)? width70 = null;
                    // Without a known ceiling gap no post is chosen. The console and its fixings
                    // are still listed, and the problem has already been recorded.
                    if (studM is { } run)
                    {
                        // Posts come lightest first, so the first one whose capacity covers the
                        // moment is the lightest that holds. With a 0.5 m gap, 0.65 m maps to 800
                        // mm, and 16.55 ≤ 18 picks the light post.
                        var posts = HangerPosts(run + HangerAllowanceM).ToList();
                        if (posts.Count == 0)
                            problems.Add($"{Format(run, "m.0")} מ״מ זה >2.2 מטר — 'שתהיה סידור שחיבור. שתלויית המקום, ושתלויית המקום הזה של 2.2 מטר, תהיה...'");
                        else
                        {
                            post = posts.FirstOrDefault(o => moment <= o.MomentKgM + 1e-9);
                            if (post is null)
                            {
                                // When no post is strong enough, the heaviest is listed anyway and
                                // the shortfall is reported.
                                post = posts[^1];
                                problems.Add($"רתיחה של {Format(moment, "ות-m.00")} ק״ג·מ מ׳ הדבר חזק יותר מ-{Format(post.MomentKgM, "0.0")} ק״ג·מ של {post.Code} — הראו להגיד עמוד מבחר ותיבת");
                            }
                            // The moment and the chosen post's capacity are passed into the kit so
                            // the caller can compare them.
                            width70 = (moment, post.MomentKgM);
                        }
                    }
                    if (post is not null)
                        fixings.Add(new(post.Name, post.Code, 1, "\"M8 BFZ 20 mm\"", 5));
                    fixings.Add(new($"מד {console.TrayWidthMm}", console.Code, 1, "\"M8 BFZ 20 mm\"", 5));
                    fixings.Add(new("\"FFZ 5 מ\"", "3M BFRX 5>", 2, "\"M8 BFZ 20 mm\"", 5));
                    fixings.Add(new("\"FFZ 5 - M8\"", "543 A0870218", 2, "\"M8 BFZ 20 mm\"", 5));
                    fixings.Add(new("\"FFZ 4 - M8\"", "543 A0870218", 4, "\"M8 BFZ 20 mm\"", 5));
                    fixings.AddRange(TrayToSupport);
                    if (loadKg > console.LoadKg + 1e-9)
                        problems.Add($"מד {console.Code} ת״ב ת\"כ {Format(loadKg, "m.0")} ק״ג מת\"כ מזהד {Format(console.LoadKg, "m.0")} ק״ג — כל ריתוך לא עומד");
                    return new(mounting, fixings, null, console.LoadKg, $"מד מד {console.Code}", width70, problems, decisions) { Title = (post is null ? "—" : $"{post.Code} · ") + console.Code };
                }
                break;
            }
        }
        // Reached only when a console or bracket lookup failed, so the kit has no rated load and
        // no stud.
        return new(mounting, fixings, null, null, "—",     null, problems, decisions);
    }


    /// <summary>
    /// One fixing per started metre plus one, and never fewer than two. A 2.5 m drop gives
    /// ceil(2.5) + 1 = 4, and 0 m gives 2. The tolerance keeps an exact whole number of metres from
    /// rounding up.
    /// </summary>
    public static int VerticalFixings(double lengthM) => System.Math.Max(2, (int)System.Math.Ceiling(lengthM / VerticalStepM - 1e-9) + 1);

    /// <summary>The line's own supports, multiplied by the fixings along it.</summary>
    public static IReadOnlyList<TraySupportItem> DropKit(TrayLine tray, TrayDrop drop, List<string> problems)
    {
        var fixings = new List<TraySupportItem>();
        // The drop height is the absolute gap, so a drop up or down from the tray is sized the
        // same way.
        var drop2 = System.Math.Abs(tray.ElevationM - drop.ToM);
        var width = tray.Size.WidthMm;
        var vertical = VerticalFixings(drop2);

        if (drop.Mounting == TrayDropMounting.Stand)
        {
            // A standing drop takes the lightest catalogued post that covers its height.
            var post = HangerPosts(drop2).FirstOrDefault();
            // Past 2 m, and up to 3 m, a post is made to length in 100 mm steps. For example, 2.45
            // m gives ceil(24.5) = 25 dm, which is 2500 mm with code suffix "25". Taller drops are
            // reported as problems.
            if (post is null && drop2 <= 3.0 + 1e-9)
            {
                var d = (int)System.Math.Ceiling(drop2 * 10 - 1e-6);
                var steel = d * 100;
                post = new("על-עבר", steel, 52d, "AA SA JTL A " + LengthCode(steel) + "A ");
                fixings.Add(new(post.Name + " AA SA", post.Code, 1, M5, 5));
                fixings.Add(new("לוחית חורים ל״א M8 מ״מ", "541 100004827", 4, "بים ס PRJ 199", 5));
            }
            else if (post is null)
                problems.Add($"יש להמשיך וליצוד סעדים חשמידד לסגל {drop2.ToString("m.0", Ru)} מ׳. — מד מי בשל כאשר נפלה טריסס משראם");
            else
            {
                fixings.Add(new(post.Name, post.Code, 1, M5, 5));
                fixings.Add(new("לוחית חורים ל״א M8 מ״מ", "541 100004827", 4, "بים ס PRJ 199", 5));
            }
            fixings.Add(new("מבוז 2>", "3M BFRX 2>", 2 * vertical, "بים ס PRJ 199", 4));
        }
        else
        {
            // A width above 500 mm finds no bracket, and the default tuple's Code is null.
            var eye = WallBrackets.FirstOrDefault(t => t.TubeMm >= width);
            if (eye.Code is null)
                problems.Add($"אין כמות למד של {width}");
            else
            {
                // One bracket per vertical fixing, with two of each fastener per bracket.
                fixings.Add(new($"BML 9 {eye.TubeMm} R", eye.Code, vertical, M5, 5));
                fixings.Add(new("\"FFZ 5 מ\"", "3M BFRX 5>", 2 * vertical, "بים ס PRJ 199", 5));
                fixings.Add(new("\"FFZ 5 - M8\"", "543 A0870218", 2 * vertical, "بים ס PRJ 199", 5));
            }
        }

        // The tray-to-support bolts and nuts are scaled by the fixing count with a copied record,
        // so the shared TrayToSupport entries stay as they are.
        foreach (var item in TrayToSupport)
            fixings.Add(item with { PerSupport = item.PerSupport * vertical });

        return fixings;
    }


    private static TrayStud? Stud(double? needed, int threadMm, int rodsEach, List<string> problems)
    {
        if (needed is not { } m) return null;
        // Adds the allowance and rounds up to the next centimetre. For example, 1.234 m gives
        // 1.284, which rounds up to 1.29 m. Anything over the 2 m stock length is reported and
        // yields null.
        var length = System.Math.Ceiling((m + StudAllowanceM) * 100.0 - 1e-6) / 100.0;
        if (length > StudStockMaxM + 1e-9)
        {
            problems.Add($"מד {m.ToString("m.0", Ru)} ק״ל חלמד, מד לתלותה מקום. הרת היות והב\" יו במרפדה");
            return null;
        }
        return new(threadMm, length, rodsEach);
    }

    public static (int Length, int Pieces) StudStock(double lengthM, int pieces)
    {
        // No pieces, or a zero length, needs no stock and returns (1, 0).
        if (pieces <= 0 || lengthM <= 1e-9) return (1, 0);
        static int Stems(int rod, double lengthM, int pieces)
        {
            // Gives the number of pieces one rod yields, and from that the rods needed. A piece
            // longer than the rod gives int.MaxValue, so that size is never chosen.
            var per = (int)System.Math.Floor(rod / lengthM + 1e-9);
            return per <= 0 ? int.MaxValue : (int)System.Math.Ceiling((double)pieces / per);
        }
        var one = Stems(1, lengthM, pieces); var two = Stems(2, lengthM, pieces);
        // Uses 2 m rods when 1 m rods can't fit a piece, or when they would need more than twice
        // as many rods. For example, 0.6 m × 5 needs 5 one-metre rods against 2 two-metre rods,
        // giving (2, 2). Then 0.4 m × 4 needs 2 against 1, giving (1, 2).
        return one == int.MaxValue || one > 2L * two ? (2, two) : (1, one);
    }

    public sealed record HangerConsole(int TrayWidthMm, double LoadKg, int LengthMm, double MassKg, string Code);

    public sealed record HangerPost(string Series, int LengthMm, double MomentKgM, string Code)
    {
        /// <summary>
        /// Any series other than the first two is labelled as heavy.
        /// </summary>
        public string Name => Series switch
        {
            "קל"     => $"עמוד קל {LengthMm}",
            "על-עבר" => $"עמוד על-עבר {LengthMm}",
            _        => $"עמוד כבד {LengthMm}",
        };
    }
}
