/*
 * Turns named icon keys into frozen WPF Geometry objects built from path-markup strings. Src maps
 * each key to a string drawn in a 24-unit box. Many of these strings are composed with the C, R
 * and E helpers, which emit circle, rectangle and ellipse subpaths formatted invariantly through
 * F. Get parses a string on first request, freezes it and memoizes it in Cache under a lock, so
 * later calls for the same key return the same instance. Names exposes the keys of Src.
 */
namespace Obvovio.Ui.Controls;

using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

/// <summary>Иконки UI: контурные пиктограммы (path-данные) во вьюбоксе 24×24,
/// рисуются скруглённым штрихом.</summary>
public static class IconSet
{
    // ---- примитивы фигур: окружность, прямоугольник, эллипс ------------------

    private static string C(double cx, double cy, double r) => F($"M{cx - r},{cy} a{r},{r} 0 1 0 {2 * r},0 a{r},{r} 0 1 0 {-2 * r},0 ");

    /// <summary>
    /// Emits an absolute move to the top-left corner, then relative h/v steps and Z, so w and h are
    /// sizes rather than end coordinates: R(5, 3, 14, 18) gives "M5,3 h14 v18 h-14 Z ". The
    /// trailing space here, as in C and E, keeps pieces apart when helper output is concatenated.
    /// </summary>
    private static string R(double x, double y, double w, double h) => F($"M{x},{y} h{w} v{h} h{-w} Z ");

    /// <summary>
    /// Draws the ellipse as two half-arcs, from the left end (cx - rx) to the right end and back. A
    /// single arc whose start and end points coincide draws nothing in path markup. C does the same
    /// with rx = ry = r.
    /// </summary>
    private static string E(double cx, double cy, double rx, double ry) => F($"M{cx - rx},{cy} a{rx},{ry} 0 1 0 {2 * rx},0 a{rx},{ry} 0 1 0 {-2 * rx},0 ");

    /// <summary>
    /// Formats the interpolated numbers with the invariant culture so decimals always use a dot.
    /// Under a culture with a decimal comma, C(12, 12, 2.5) would yield "9,5", and the parser would
    /// read 9 and 5 as two separate coordinates.
    /// </summary>
    private static string F(System.FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Key-to-path-data table; entries mix raw strings and helper output joined with +. The
    /// initializer uses indexer assignment, so a repeated key would silently replace the earlier
    /// entry instead of throwing. Lookups use the default comparer, so keys are case-sensitive.
    /// Different keys may carry identical data, such as xls and excel.
    /// </summary>
    private static readonly Dictionary<string, string> Src = new()
    {
        // --- сущности панели ---
        ["ep"] = C(12, 12, 8) + "M9.5,9 v4 M14.5,9 v4",
        ["panel"] = R(5, 3, 14, 18) + "M5,8 h14 M9,12 h6 M9,15.5 h6",
        ["plan"] = R(3, 4, 18, 16) + "M11,4 v7 H3 M11,15 v5 M15,11 h6",
        ["route"] = C(5, 18, 2) + C(19, 6, 2) + "M7,18 h5 V9 h5",
        ["room"] = "M4,20 V4 h16 v16 H14 M4,20 h4 M8,20 a6,6 0 0 1 6,-6 M14,14 v6",
        ["doc"] = "M6,3 h8 l4,4 v14 H6 Z M14,3 v4 h4 M9,12 h6 M9,16 h6",
        ["check"] = "M12,3 l7,3 v6 c0,4.5 -3,7.5 -7,9 c-4,-1.5 -7,-4.5 -7,-9 V6 Z M9,12 l2,2 l4,-4",
        ["db"] = E(12, 6, 7, 3) + "M5,6 v12 c0,1.7 3.1,3 7,3 s7,-1.3 7,-3 V6 M5,12 c0,1.7 3.1,3 7,3 s7,-1.3 7,-3",
        ["gear"] = C(12, 12, 3) + "M12,2.5 v3 M12,18.5 v3 M2.5,12 h3 M18.5,12 h3 M5.3,5.3 l2.1,2.1 M16.6,16.6 l2.1,2.1 M5.3,18.7 l2.1,-2.1 M16.6,7.4 l2.1,-2.1",
        ["bulb"] = "M9,18 h6 M10,21 h4 M12,3 a6,6 0 0 0 -3.5,10.9 c0.7,0.5 1,1.2 1,2 V16 h5 v-0.1 c0,-0.8 0.3,-1.5 1,-2 A6,6 0 0 0 12,3 Z",
        ["box"] = R(5, 5, 14, 14) + "M5,5 L19,19",
        ["tray"] = "M4,7 V18 H20 V7 M2,7 h2 M20,7 h2" + C(9, 14, 2) + C(15, 14, 2),
        ["mount"] = "M4,20 V4 M4,8 h12 l4,4 l-4,4 H4",
        // --- командные / общие ---
        ["plus"] = "M12,5 v14 M5,12 h14",
        ["down"] = "M7,10 l5,5 l5,-5",
        ["up"] = "M7,14 l5,-5 l5,5",
        ["right"] = "M10,7 l5,5 l-5,5",
        ["left"] = "M14,7 l-5,5 l5,5",
        ["undo"] = "M9,7 L4,12 l5,5 M4,12 h10 a5,5 0 0 1 0,10 h-2",
        ["redo"] = "M15,7 l5,5 l-5,5 M20,12 H10 a5,5 0 0 0 0,10 h2",
        ["save"] = "M5,4 h11 l3,3 v13 H5 Z M8,4 v5 h7 V4 M8,20 v-6 h8 v6",
        ["folder"] = "M3,7 a2,2 0 0 1 2,-2 h4 l2,2 h8 a2,2 0 0 1 2,2 v8 a2,2 0 0 1 -2,2 H5 a2,2 0 0 1 -2,-2 Z",
        ["search"] = C(11, 11, 6) + "M20,20 l-4.5,-4.5",
        ["expand"] = "M14,4 h6 v6 M10,20 H4 v-6 M20,4 l-7,7 M4,20 l7,-7",
        ["eye"] = "M2,12 s3.5,-6 10,-6 s10,6 10,6 s-3.5,6 -10,6 S2,12 2,12 Z" + C(12, 12, 2.5),
        ["bolt"] = "M13,3 L5,13 h6 l-1,8 l8,-10 h-6 Z",
        ["more"] = C(6, 12, 1.1) + C(12, 12, 1.1) + C(18, 12, 1.1),
        ["play"] = "M8,5 l11,7 l-11,7 Z",
        // --- инструменты / действия ---
        ["pen"] = "M4,20 l4,-1 L19,8 l-3,-3 L5,16 Z M14,6 l3,3",
        ["cut"] = C(6, 17, 3) + C(18, 17, 3) + "M8.5,15.5 L19,4 M15.5,15.5 L5,4",
        ["tag"] = "M3,12 V4 h8 l10,10 l-8,8 Z" + C(7.5, 8.5, 1.3),
        ["layers"] = "M12,3 l9,5 l-9,5 l-9,-5 Z M3,13 l9,5 l9,-5",
        ["lock"] = R(5, 11, 14, 10) + "M8,11 V8 a4,4 0 0 1 8,0 v3",
        ["unlock"] = R(5, 11, 14, 10) + "M8,11 V8 a4,4 0 0 1 7.5,-2",
        ["key"] = C(8, 16, 4) + "M11,13 L20,4 M16.5,7.5 l3,3 M13.5,10.5 l2.5,2.5",
        ["dwg"] = R(3, 5, 18, 14) + "M7,15 l3,-6 l3,6 M16,9 v6",
        ["xls"] = R(4, 4, 16, 16) + "M8,8 l8,8 M16,8 l-8,8",
        ["iso"] = "M4,16 c3,-6 13,-6 16,0 M7,16 c2,-3.5 8,-3.5 10,0" + C(12, 16, 1.2),
        ["calc"] = R(5, 3, 14, 18) + "M8,7 h8 M8,12 h2 M12,12 h2 M8,16 h2 M12,16 h2 M16,12 v4",
        ["palette"] = R(3, 4, 18, 16) + "M8,4 v16",
        ["ruler"] = "M3,17 L17,3 l4,4 L7,21 Z M7,13 l2,2 M10,10 l2,2 M13,7 l2,2",
        ["filter"] = "M4,5 h16 l-6,8 v6 l-4,-2 v-4 Z",
        ["arrow"] = "M5,12 h14 M13,6 l6,6 l-6,6",
        ["cable"] = "M4,7 h7 a4,4 0 0 1 0,8 H8 a3,3 0 0 0 0,6 h12",
        ["help"] = C(12, 12, 9) + "M9.5,9.5 a2.5,2.5 0 1 1 3.5,2.3 c-0.7,0.3 -1,1 -1,1.7 M12,17 v0.01",
        ["refresh"] = "M20,11 a8,8 0 1 0 -2.3,5.7 M20,4 v7 h-7",
        ["close"] = "M6,6 l12,12 M18,6 L6,18",
        ["trash"] = "M4,7 h16 M9,7 V4 h6 v3 M6,7 l1,13 h10 l1,-13 M10,11 v6 M14,11 v6",
        ["copy"] = R(8, 8, 12, 12) + "M16,8 V4 H4 v12 h4",
        ["group"] = R(3, 5, 7, 5) + R(14, 5, 7, 5) + R(3, 14, 7, 5) + R(14, 14, 7, 5),
        ["pool"] = "M4,8 h16 M4,12 h10 M4,16 h13",
        ["target"] = C(12, 12, 8) + C(12, 12, 3),
        ["height"] = "M12,3 v18 M8,7 l4,-4 l4,4 M8,17 l4,4 l4,-4",
        ["link"] = "M10,14 a4,4 0 0 0 5.7,0 l3,-3 a4,4 0 0 0 -5.7,-5.7 l-1,1 M14,10 a4,4 0 0 0 -5.7,0 l-3,3 a4,4 0 0 0 5.7,5.7 l1,-1",
        ["excel"] = R(4, 4, 16, 16) + "M8,8 l8,8 M16,8 l-8,8",
        ["book"] = "M4,5 a2,2 0 0 1 2,-2 h13 v16 H6 a2,2 0 0 0 -2,2 Z M4,19 a2,2 0 0 1 2,-2 h13",
        ["chat"] = "M4,5 h16 v11 H9 l-5,4 Z",
        ["info"] = C(12, 12, 9) + "M12,11 v6 M12,7.5 v0.01",
        ["star"] = "M12,3 l2.7,5.6 l6.1,0.9 l-4.4,4.3 l1,6.1 l-5.4,-2.9 l-5.4,2.9 l1,-6.1 l-4.4,-4.3 l6.1,-0.9 Z",
        ["phase"] = "M3,12 c2,-6 4,-6 6,0 s4,6 6,0 s4,-6 6,0",
        ["import"] = "M12,3 v12 M7,10 l5,5 l5,-5 M4,19 h16",
        ["export"] = "M12,15 V3 M7,8 l5,-5 l5,5 M4,19 h16",
        // --- документы и оформление ---
        ["card"] = R(3, 5, 18, 14) + "M3,9 h18 M7,13 h5 M7,16 h8",
        ["spec"] = R(4, 4, 16, 16) + "M4,9 h16 M4,14.5 h16 M9,4 v16",
        ["trayspec"] = "M3,4 v6 h8 V4 M14,5 h7 M14,9 h7 M3,15 h18 M3,19.5 h18",
        ["laytable"] = "M3,7 h3 l2,-3 l3,6 l2,-3 h8 M4,13 h16 M4,17 h16 M4,21 h10",
        ["lighttable"] = C(7, 7, 3.5) + "M13,5 h8 M13,9 h8 M4,15 h17 M4,19.5 h17",
        ["bars"] = "M4,20 h16 M7,20 v-6 M12,20 v-12 M17,20 v-8",
        ["notes"] = "M4,6 h2 M9,6 h11 M4,12 h2 M9,12 h11 M4,18 h2 M9,18 h8",
        ["note"] = "M5,4 h14 v11 l-5,5 H5 Z M19,15 h-5 v5 M8,9 h8 M8,13 h4",
        ["frame"] = R(3, 4, 18, 16) + "M13,20 v-5 h8",
        ["sheets"] = R(8, 3, 13, 14) + "M4,7 v14 h12 M11,7 h7 M11,11 h7",
        ["sheetlist"] = R(5, 3, 14, 18) + "M8,8 h1 M11.5,8 h4.5 M8,12 h1 M11.5,12 h4.5 M8,16 h1 M11.5,16 h4.5",
        ["general"] = R(3, 4, 18, 16) + "M9,4 v16 M15,4 v16",
        ["tep"] = "M4,17 a8,8 0 0 1 16,0 M12,17 l4,-6 M3,17 h18",
        ["pdf"] = "M12,21 H6 V3 h8 l4,4 v6 M14,3 v4 h4 M13,18 h8 M18,15 l3,3 l-3,3",
        ["floor"] = "M4,20 V9 l8,-6 l8,6 v11 Z M10,20 v-6 h4 v6",
        ["showcopy"] = R(3, 6, 7, 12) + R(14, 6, 7, 12) + "M10,12 h4 M12.5,10.5 l1.5,1.5 l-1.5,1.5",
        ["shelf"] = "M4,20 L10,8 h10 M10,12 h10 M10,16 h10",
        ["arrange"] = "M3,19 l4,-5 h5 M9,11 l4,-5 h8 M14,21 l3,-4 h4",
        ["leader"] = "M4,20 L10,11 h10 M12,7.5 h6 M12,15 h6",
        ["boxlabel"] = R(3, 13, 7, 7) + "M10,13 l4,-6 h7",
        ["seglabel"] = "M3,18 h18 M8,13 h8 M8,9 h8",
        ["text"] = "M5,20 L12,4 l7,16 M8,14 h8",
        ["fill"] = "M4,5 V19 H20 V5 M4,12 h16 M8,15.5 h8",
        ["move"] = "M12,3 v18 M3,12 h18 M9.5,5.5 l2.5,-2.5 l2.5,2.5 M9.5,18.5 l2.5,2.5 l2.5,-2.5 M5.5,9.5 l-2.5,2.5 l2.5,2.5 M18.5,9.5 l2.5,2.5 l-2.5,2.5",
        ["transfer"] = R(3, 4, 8, 8) + R(13, 12, 8, 8) + "M11,8 h6 v4 M15,10 l2,2 l2,-2",
        ["linemove"] = "M4,7 h16 M4,17 h16 M12,9 v6 M9.5,12.5 l2.5,2.5 l2.5,-2.5",
        ["task"] = "M7,5 h10 v16 H7 Z M10,3 h4 v3.5 h-4 Z M10,12 h4 M10,16 h4",
        ["socket"] = "M5,15 a7,7 0 0 1 14,0 M3,15 h18 M12,8 v-5 M9,3 h6",
        // --- сегменты и трассы ---
        ["free"] = C(5, 17, 2) + C(19, 7, 2) + "M7,16 c3,-9 7,3 10,-8",
        ["laying"] = "M3,16 h18 M15,13 v6" + C(8, 9.5, 2.8),
        ["unlink"] = "M3,12 h6 M15,12 h6 M10,7 l4,10",
        ["boxes"] = R(3, 3, 7, 7) + R(14, 14, 7, 7) + "M10,6.5 h7.5 v7.5",
        ["trayline"] = "M3,11 h18 M8,8 v8 h8 V8",
        ["continue"] = "M3,12 h8 M13.5,12 h1 M17,12 h3 M17.5,8.5 l3.5,3.5 l-3.5,3.5",
        ["tier"] = "M5,3 v6 h14 V3 M5,13 v6 h14 V13",
        // Римские цифры
        ["roman"] = "M6,6 h12 M6,18 h12 M9.5,6 v12 M14.5,6 v12",
        ["keys"] = R(5, 4, 14, 16) + "M12,4 v16 M8.5,9 v4 M15.5,11 v4",
        ["control"] = C(7, 7, 3) + C(17, 7, 3) + "M7,13 v7 M15.5,13 v7 M18.5,13 v7",
        // Аварийное освещение
        ["emergency"] = C(12, 12, 9) + "M8,17 L12,7 l4,10 M9.6,13.5 h4.8",
        // Выключатель
        ["switch"] = C(7, 17, 3) + "M9,14.5 L18,5 M18,5 l3,3",
        ["lightroute"] = C(6, 7.5, 2.5) + C(18, 7.5, 2.5) + "M6,10 v6 h12 v-6 M12,16 v5",
        // Изометрия (3D-вид)
        ["cube"] = "M12,3 l8,4.5 v9 l-8,4.5 l-8,-4.5 v-9 Z M4,7.5 l8,4.5 l8,-4.5 M12,12 v9",
        ["explication"] = R(3, 3, 8, 8) + "M14,5 h7 M14,9 h7 M3,15 h18 M3,19.5 h18",
        ["tree"] = "M5,4 v15 M5,8 h5 M5,15 h5" + R(10, 5, 10, 5) + R(10, 12.5, 10, 5),
        ["scheme"] = "M12,3 v4 M9,8 l5,5 M12,13 v3 M5,16 h14 M7,16 v5 M12,16 v5 M17,16 v5",
        ["reel"] = C(12, 12, 8.5) + C(12, 12, 2.5) + "M12,3.5 v6 M12,14.5 v6",
        ["kznet"] = "M12,3 v4 M5,7 h14 M5,7 v4 M19,7 v4 M13.5,10 l-3.5,5 h4 l-3,6",
        ["windows"] = R(3, 4, 18, 16) + "M15,4 v16 M3,10 h12",
    };

    /// <summary>
    /// Parsed, frozen geometries keyed like Src. Get fills it lazily and touches it only inside
    /// lock (Cache), because Dictionary does not support concurrent writes.
    /// </summary>
    private static readonly Dictionary<string, Geometry> Cache = new();

    /// <summary>Все ключи иконок.</summary>
    public static IEnumerable<string> Names => Src.Keys;

    /// <summary>Замороженная геометрия по ключу; null, если ключа нет.</summary>
    public static Geometry? Get(string? kind)
    {
        // Null and empty keys return null before the lock is taken.
        if (string.IsNullOrEmpty(kind))
        {
            return null;
        }

        // The whole check-parse-store sequence runs under one lock, so two threads asking for the
        // same new key cannot both parse it and store different instances. As a result, a parse in
        // progress blocks every other caller.
        lock (Cache)
        {
            // On a cache hit, every caller for that key gets the same frozen instance.
            if (Cache.TryGetValue(kind, out var g))
            {
                return g;
            }

            // Unknown keys return null and are not cached, so each later request for them repeats
            // both lookups.
            if (!Src.TryGetValue(kind, out var data))
            {
                return null;
            }

            // Each key is parsed only once. Malformed data would make Geometry.Parse throw out of
            // Get with nothing stored, so the next call would try again.
            g = Geometry.Parse(data);
            // Freezing makes the geometry immutable and usable from any thread, which lets one
            // cached instance be shared by all callers.
            g.Freeze();
            // The geometry is stored only after Freeze succeeds, so the cache never holds an
            // unfrozen geometry.
            Cache[kind] = g;
            return g;
        }
    }
}
