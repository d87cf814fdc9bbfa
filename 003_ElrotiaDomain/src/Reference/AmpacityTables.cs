using Elrotia.Domain.Models;

namespace Elrotia.Domain.Reference;

/// <summary>
/// Per-conductor-size current-carrying capacity (допустимый длительный ток) for
/// every currently-loadable material AND installation method in the app — engineering
/// reference tables, not a calculation: the selection slider on the cable-load
/// workspace needs an amp limit per size, and each standard publishes a different
/// number for the same construction (that's why preferring КПЭ over ПУЭ can move a
/// size below the line, which the workspace already explains).
///
/// Copper
/// <list type="bullet">
/// <item>ПУЭ 7-е изд. табл. 1.3.4 (КПЭ-18/25, РУСАЛКАБЕЛЬ)</item>
/// <item>ГОСТ IEC 60502-1:2021 табл. Б.52–13 — 30 °C ambient, 90 °C XLPE (КПЭ-23/38)</item>
/// </list>
///
/// Aluminium
/// <list type="bullet">
/// <item>ПУЭ 7-е изд. табл. 1.3.5 (КПЭ-19/26, РУСАЛКАБЕЛЬ)</item>
/// <item>ГОСТ IEC 60502-1:2021 табл. Б.52–27 — 30 °C ambient, 90 °C XLPE (КПЭ-32/39)</item>
/// </list>
///
/// ГОСТ cable tables run to 1000 mm², so its S list is the full 500–1000 grid; the PUE
/// tables stop at 240 (copper) / 240 (aluminium), exactly as in the standard.
/// </summary>
public static class AmpacityTables
{
    /// <summary>ПУЭ source for <see cref="Pue"/>'s rows, per material (for the UI footnote).</summary>
    public static string PueTableNo(ConductorMaterial m) =>
        m == ConductorMaterial.Aluminium
        ? "ПУЭ 7-е изд. табл. 1.3.5 / КПЭ-19/26"
        : "ПУЭ 7-е изд. табл. 1.3.4 / КПЭ-18/25";

    /// <summary>ГОСТ/IEC source for <see cref="Gost"/>'s rows, per material × insulation.</summary>
    public static string GostTableNo(ConductorMaterial m, bool xlpe) => (m, xlpe) switch
    {
        (ConductorMaterial.Copper,    false) => "ГОСТ IEC 60502-1 табл. Б.52–13 (ПВХ) / КПЭ-23/38",
        (ConductorMaterial.Copper,    true)  => "ГОСТ IEC 60502-1 табл. Б.52–13 (XLPE) / КПЭ-23/38",
        (ConductorMaterial.Aluminium, false) => "ГОСТ IEC 60502-1 табл. Б.52–27 (ПВХ) / КПЭ-32/39",
        _                                    => "ГОСТ IEC 60502-1 табл. Б.52–27 (XLPE) / КПЭ-32/39",
    };

    /// <summary>Cross-sections covered by the PUE table (the Pue column's x-values).</summary>
    public static IEnumerable<double> PueSections(ConductorMaterial m) => Rows(m).Select(r => r.S);

    /// <summary>Cross-sections covered by the ГОСТ table (the Gost column's x-values).</summary>
    public static IEnumerable<double> GostSections(ConductorMaterial m, bool xlpe)
        => GostRows(m, xlpe).Select(r => r.S);

    /// <summary>
    /// Current-carrying capacity per ПУЭ: copper for CU, aluminium for AL cable.
    /// The row nearest to <paramref name="s"/> (within 1e-9 mm²), or null when that
    /// exact size isn't in the table — the slider then degrades to "no reference
    /// line" rather than extrapolating.
    /// <para/>
    /// <paramref name="loadedCores"/>: cores actually carrying current, where a
    /// single-core's neutral/shield and a multicore's loaded cores are the same thing
    /// — this function must not look at <paramref name="c"/>'s total core count
    /// itself. Three-phase (non-SingleCore) picks the three-line column at
    /// <c>loadedCores &gt; 2</c>, using the single number ПУЭ prints for the neutral
    /// too; two loaded cores (single phase + neutral, or phase + shield) use the
    /// two-loaded-line column.
    /// </summary>
    public static double? Pue(ConductorMaterial m, CableConstruction c, int loadedCores, bool ground, double s)
    {
        var row = Rows(m).FirstOrDefault(r => Near(r.S, s));
        if (row.S == 0) return null;
        return c == CableConstruction.SingleCore
            ? (ground ? null : row.Single)
            : loadedCores > 2
                ? (ground ? row.ThreeGround : row.ThreeAir)
                : (ground ? row.TwoGround : row.TwoAir);
    }

    /// <summary>
    /// Current-carrying capacity per ГОСТ: copper for CU, aluminium for AL cable,
    /// PVC or XLPE insulation. Single-core ↔ SingleCore column, otherwise multicore.
    /// Null when this exact size isn't in the ГОСТ table.
    /// </summary>
    public static double? Gost(ConductorMaterial m, bool xlpe, CableConstruction c, bool ground, double s)
    {
        var row = GostRows(m, xlpe).FirstOrDefault(r => Near(r.S, s));
        if (row.S == 0) return null;
        return c == CableConstruction.SingleCore
            ? (ground ? row.SingleGround : row.SingleAir)
            : (ground ? row.MultiGround : row.MultiAir);
    }

    /// <summary>
    /// The multicore-cable ГОСТ column, whatever the panel's actual core count is —
    /// a 5-core feed loads only N+PE, which ГОСТ (unlike the multiplied ПУЭ figure)
    /// reads straight off this column. Null when the size isn't in the table, same
    /// as <see cref="Gost"/> — a null pair signals "no reference line", never a
    /// meaningless 0.
    /// </summary>
    public static (double Air, double Ground)? GostMultiCore(ConductorMaterial m, bool xlpe, double s)
    {
        var row = GostRows(m, xlpe).FirstOrDefault(r => Near(r.S, s));
        return row.S != 0 && row.MultiAir is { } a && row.MultiGround is { } g ? (a, g) : null;
    }

    private static PueRow[] Rows(ConductorMaterial m) =>
        m == ConductorMaterial.Aluminium ? PueAluminium : PueCopper;

    private static GostRow[] GostRows(ConductorMaterial m, bool xlpe) => (m, xlpe) switch
    {
        (ConductorMaterial.Copper,    false) => GostCuPvc,
        (ConductorMaterial.Copper,    true)  => GostCuXlpe,
        (ConductorMaterial.Aluminium, false) => GostAlPvc,
        _                                    => GostAlXlpe,
    };

    private static bool Near(double a, double b) => Math.Abs(a - b) < 1e-9;

    // Column order for every multicore table here: AIR then GROUND.

    private static readonly PueRow[] PueCopper = [
        new(1.5,   23,  19,    33,  19, 27),
        new(2.5,   30,  27,    44,  25, 38),
        new(4,     41,  38,    55,  35, 49),
        new(6,     50,  50,    70,  42, 60),
        new(10,    80,  70,   105,  55, 90),
        new(16,   100,  90,   135,  75, 115),
        new(25,   140, 115,   175,  95, 150),
        new(35,   170, 140,   210, 120, 180),
        new(50,   215, 175,   265, 145, 225),
        new(70,   270, 215,   320, 180, 275),
        new(95,   325, 260,   385, 220, 330),
        new(120,  385, 300,   445, 260, 385),
        new(150,  440, 350,   505, 305, 435),
        new(185,  510, 405,   570, 350, 500),
        new(240,  605, default, default, default, default),
    ];

    private static readonly PueRow[] PueAluminium = [
        new(2.5,   23, 21,    34, 19,  29),
        new(4,     31, 29,    42, 27,  38),
        new(6,     38, 38,    55, 32,  46),
        new(10,    60, 55,    80, 42,  70),
        new(16,    75, 70,   105, 60,  90),
        new(25,   105, 90,   135, 75, 115),
        new(35,   130, 105,  160, 90, 140),
        new(50,   165, 135,  205, 110, 175),
        new(70,   210, 165,  245, 140, 210),
        new(95,   250, 200,  295, 170, 255),
        new(120,  295, 230,  340, 200, 295),
        new(150,  340, 270,  390, 235, 335),
        new(185,  390, 310,  440, 270, 385),
        new(240,  465, default, default, default, default),
    ];

    private static readonly GostRow[] GostCuPvc = [
        new(1.5,   22,   30,    21, 27),
        new(2.5,   30,   39,    27, 36),
        new(4,     39,   50,    36, 47),
        new(6,     50,   62,    46, 59),
        new(10,    68,   83,    63, 79),
        new(16,    89,  107,    84, 102),
        new(25,   121,  137,   112, 133),
        new(35,   147,  163,   137, 158),
        new(50,   179,  194,   167, 187),
        new(70,   226,  237,   211, 231),
        new(95,   280,  285,   261, 279),
        new(120,  326,  324,   302, 317),
        new(150,  373,  364,   346, 358),
        new(185,  431,  412,   397, 405),
        new(240,  512,  477,   472, 471),
        new(300,  591,  539,   542, 533),
        new(400,  685,  612,   633, 611),
        new(500,  792,  690,   null, null),
        new(630,  910,  774,   null, null),
        new(800, 1030,  856,   null, null),
        new(1000,1143,  933,   null, null),
    ];

    private static readonly GostRow[] GostCuXlpe = [
        new(1.5,   28,   33,    25, 31),
        new(2.5,   36,   42,    34, 40),
        new(4,     47,   54,    45, 52),
        new(6,     59,   67,    56, 64),
        new(10,    82,   89,    78, 86),
        new(16,   108,  115,   104, 112),
        new(25,   146,  147,   141, 144),
        new(35,   180,  176,   172, 173),
        new(50,   220,  208,   209, 205),
        new(70,   279,  255,   265, 253),
        new(95,   345,  306,   327, 304),
        new(120,  403,  348,   381, 347),
        new(150,  464,  392,   437, 391),
        new(185,  538,  443,   504, 442),
        new(240,  641,  515,   598, 515),
        new(300,  739,  575,   688, 583),
        new(400,  860,  661,   807, 669),
        new(500,  997,  746,   null, null),
        new(630, 1149,  840,   null, null),
        new(800, 1302,  932,   null, null),
        new(1000,1451, 1019,   null, null),
    ];

    private static readonly GostRow[] GostAlPvc = [
        new(2.5,   22,   30,    21, 28),
        new(4,     30,   39,    29, 37),
        new(6,     37,   48,    37, 44),
        new(10,    50,   63,    50, 59),
        new(16,    68,   82,    67, 77),
        new(25,    92,  106,    87, 102),
        new(35,   113,  127,   106, 123),
        new(50,   139,  150,   126, 143),
        new(70,   176,  184,   161, 178),
        new(95,   217,  221,   197, 214),
        new(120,  253,  252,   229, 244),
        new(150,  290,  283,   261, 274),
        new(185,  336,  321,   302, 312),
        new(240,  401,  374,   359, 363),
        new(300,  464,  423,   424, 417),
        new(400,  544,  485,   501, 482),
        new(500,  636,  556,   null, null),
        new(630,  744,  633,   null, null),
        new(800,  858,  713,   null, null),
        new(1000, 972,  793,   null, null),
    ];

    private static readonly GostRow[] GostAlXlpe = [
        new(2.5,   26,   34,    24, 32),
        new(4,     35,   44,    34, 42),
        new(6,     43,   54,    43, 50),
        new(10,    58,   71,    58, 67),
        new(16,    79,   93,    78, 87),
        new(25,   112,  114,   108, 112),
        new(35,   138,  136,   134, 135),
        new(50,   171,  161,   158, 157),
        new(70,   216,  198,   203, 195),
        new(95,   267,  237,   248, 233),
        new(120,  313,  271,   290, 267),
        new(150,  360,  304,   330, 299),
        new(185,  419,  346,   382, 341),
        new(240,  501,  403,   453, 397),
        new(300,  580,  455,   538, 455),
        new(400,  682,  523,   636, 527),
        new(500,  800,  599,   null, null),
        new(630,  936,  685,   null, null),
        new(800, 1081,  773,   null, null),
        new(1000,1227,  862,   null, null),
    ];

    /// <summary>One ПУЭ table row: <see cref="Single"/> is the SingleCore
    /// air column; the others are air/ground ×two-line/three-line. Null where
    /// ПУЭ prints no value (fewer than that many power cores).</summary>
    private readonly record struct PueRow(double S, double? Single, double? TwoAir, double? TwoGround, double? ThreeAir, double? ThreeGround);

    /// <summary>One ГОСТ table row: SingleCore ↔ SingleAir/SingleGround, multicore ↔ MultiAir/MultiGround.</summary>
    private readonly record struct GostRow(double S, double SingleAir, double SingleGround, double? MultiAir, double? MultiGround);
}
