/*
 * Holds two fixed in-memory tables of 3000 mm trays, built once when the type initializes from the
 * Std and Heavy factories, and answers LINQ queries over them. S5 has exactly one row for each
 * perforation, width and height, so the size-driven queries (Heights, Sizes, Find) read only S5
 * and see one execution per size. All chains S5 before S5Thick and feeds Executions, SameExecution
 * and ByCode, so those three also reach the heavier rows. For a perforated 200 wide, 50 high
 * order, Executions returns the 0.7 mm standard row and then the 1.0, 1.2, 1.5 and 2.0 mm rows.
 * SameExecution picks from that list by thickness and falls back to the standard row. No shown
 * code writes to the tables after initialization, so every call reads the same shared lists.
 */
namespace Elrotia.Domain.Trays;

/// <summary>
/// The tray catalogue: 3000 mm lengths in plain and perforated sheet steel.
/// <c>S5</c> holds the standard executions, <c>S5Thick</c> the same heights and
/// widths in 1.0 to 2.0 mm metal.
/// </summary>
public static class TrayCatalog
{
    /// <summary>
    /// Builds a standard row. Parameters are taken height before width, the way the rows below are
    /// written, but are passed to the constructor width before height. So a row written as (false,
    /// 50, 100, ...) is a tray 100 mm wide and 50 mm high. The code string fills two constructor
    /// slots and the length is always 3000. Standard is not set here, so it keeps whatever value
    /// the constructor gives it.
    /// </summary>
    private static TraySize Std(bool perforated, int heightMm, int widthMm, double thicknessMm,
        double massKgPerM, double sectionMm2, string code) =>
        new(code, perforated, widthMm, heightMm, thicknessMm, massKgPerM, sectionMm2, code, 3000);

    /// <summary>
    /// Same construction as Std, with the same height-then-width argument order and fixed 3000 mm
    /// length, but the object initializer then forces Standard to false. That flag sorts these rows
    /// behind the standard ones in Executions, and SameExecution uses it to tell a heavier
    /// execution from the standard, so every S5Thick row has to be made through this factory. For
    /// example, the 1.0 mm rows stop at 300 wide. SameExecution for a 400 wide standard and a 1.0
    /// mm heavier row therefore finds nothing and returns the standard.
    /// </summary>
    private static TraySize Heavy(bool perforated, int heightMm, int widthMm, double thicknessMm,
        double massKgPerM, double sectionMm2, string code) =>
        new(code, perforated, widthMm, heightMm, thicknessMm, massKgPerM, sectionMm2, code, 3000) { Standard = false };

    /// <summary>
    /// Rows are grouped plain sheet first, then perforated, each by height 50, 80, 100 and by width
    /// within a height. The 50 and 80 heights start at widths 50 and 80 and run to 600; the 100
    /// height runs from 100 to 600, giving 23 rows per sheet type. Each perforation, width and
    /// height combination occurs once, which lets Find treat its first match as the only one. A
    /// second row with an existing size would make Find return whichever row comes first.
    /// </summary>
    public static readonly IReadOnlyList<TraySize> S5 = new[]
    {
        // 3000 mm, plain sheet
        Std(false,  50,  50, 0.7, 0.9, 2500,   "GTS 3050.50.70"),
        Std(false,  50, 100, 0.7, 1.27, 4900,  "GTS 3050.100.70"),
        Std(false,  50, 150, 0.7, 1.54, 7400,  "GTS 3050.150.70"),
        Std(false,  50, 200, 0.8, 2.08, 9800,  "GTS 3050.200.80"),
        Std(false,  50, 300, 0.8, 2.72, 14700, "GTS 3050.300.80"),
        Std(false,  50, 400, 1.0, 4.16, 19600, "GTS 3050.400.100"),
        Std(false,  50, 500, 1.0, 4.96, 24500, "GTS 3050.500.100"),
        Std(false,  50, 600, 1.0, 5.66, 30000, "GTS 3050.600.100"),
        Std(false,  80,  80, 0.7, 1.48, 6200,  "GTS 3080.80.70"),
        Std(false,  80, 100, 0.7, 1.60, 7800,  "GTS 3080.100.70"),
        Std(false,  80, 150, 0.7, 1.88, 11800, "GTS 3080.150.70"),
        Std(false,  80, 200, 0.8, 2.46, 15700, "GTS 3080.200.80"),
        Std(false,  80, 300, 0.8, 3.10, 23600, "GTS 3080.300.80"),
        Std(false,  80, 400, 1.0, 4.64, 31500, "GTS 3080.400.100"),
        Std(false,  80, 500, 1.0, 5.44, 39500, "GTS 3080.500.100"),
        Std(false,  80, 600, 1.0, 5.92, 48000, "GTS 3080.600.100"),
        Std(false, 100, 100, 0.7, 1.75, 9800,  "GTS 3100.100.70"),
        Std(false, 100, 150, 0.7, 2.10, 14800, "GTS 3100.150.70"),
        Std(false, 100, 200, 0.8, 2.71, 19700, "GTS 3100.200.80"),
        Std(false, 100, 300, 0.8, 3.36, 29600, "GTS 3100.300.80"),
        Std(false, 100, 400, 1.0, 4.96, 39500, "GTS 3100.400.100"),
        Std(false, 100, 500, 1.0, 5.76, 49500, "GTS 3100.500.100"),
        Std(false, 100, 600, 1.0, 6.72, 60000, "GTS 3100.600.100"),
        // 3000 mm, perforated sheet
        Std(true,   50,  50, 0.7, 0.80, 2500,  "GTS 3050.50.70P"),
        Std(true,   50, 100, 0.7, 1.03, 4900,  "GTS 3050.100.70P"),
        Std(true,   50, 150, 0.7, 1.23, 7400,  "GTS 3050.150.70P"),
        Std(true,   50, 200, 0.7, 1.70, 9800,  "GTS 3050.200.70P"),
        Std(true,   50, 300, 0.7, 2.23, 14700, "GTS 3050.300.70P"),
        Std(true,   50, 400, 1.0, 3.62, 19600, "GTS 3050.400.100P"),
        Std(true,   50, 500, 1.0, 4.72, 24500, "GTS 3050.500.100P"),
        Std(true,   50, 600, 1.0, 4.71, 30000, "GTS 3050.600.100P"),
        Std(true,   80,  80, 0.7, 1.20, 6200,  "GTS 3080.80.70P"),
        Std(true,   80, 100, 0.7, 1.27, 7800,  "GTS 3080.100.70P"),
        Std(true,   80, 150, 0.7, 1.50, 11800, "GTS 3080.150.70P"),
        Std(true,   80, 200, 0.7, 2.00, 15700, "GTS 3080.200.70P"),
        Std(true,   80, 300, 0.7, 2.53, 23600, "GTS 3080.300.70P"),
        Std(true,   80, 400, 1.0, 4.39, 31500, "GTS 3080.400.100P"),
        Std(true,   80, 500, 1.0, 5.17, 39500, "GTS 3080.500.100P"),
        Std(true,   80, 600, 1.0, 5.95, 48000, "GTS 3080.600.100P"),
        Std(true,  100, 100, 0.7, 1.47, 9800,  "GTS 3100.100.70P"),
        Std(true,  100, 150, 0.7, 1.67, 14800, "GTS 3100.150.70P"),
        Std(true,  100, 200, 0.7, 2.23, 19700, "GTS 3100.200.70P"),
        Std(true,  100, 300, 0.7, 2.27, 29600, "GTS 3100.300.70P"),
        Std(true,  100, 400, 1.0, 4.70, 39500, "GTS 3100.400.100P"),
        Std(true,  100, 500, 1.0, 5.48, 49500, "GTS 3100.500.100P"),
        Std(true,  100, 600, 1.0, 6.27, 60000, "GTS 3100.600.100P"),
    };

    // Heavier sheet: the heights and widths of S5 in 1.0-2.0 mm metal.
    public static readonly IReadOnlyList<TraySize> S5Thick = new[]
    {
        // 1.0 mm, perforated sheet
        Heavy(true,   50,  50, 1.0, 1.33, 2500,  "GTS 3050.50.100"),
        Heavy(true,   50, 100, 1.0, 1.65, 4900,  "GTS 3050.100.100"),
        Heavy(true,   50, 150, 1.0, 1.89, 7400,  "GTS 3050.150.100"),
        Heavy(true,   50, 200, 1.0, 2.30, 9800,  "GTS 3050.200.100"),
        Heavy(true,   50, 300, 1.0, 3.00, 14700, "GTS 3050.300.100"),
        // 1.2 mm, perforated sheet
        Heavy(true,   50,  50, 1.2, 1.44, 2500,  "GTS 3050.50.120"),
        Heavy(true,   50, 100, 1.2, 2.06, 4900,  "GTS 3050.100.120"),
        Heavy(true,   50, 150, 1.2, 2.46, 7400,  "GTS 3050.150.120"),
        Heavy(true,   50, 200, 1.2, 2.46, 9800,  "GTS 3050.200.120"),
        Heavy(true,   50, 300, 1.2, 3.40, 14700, "GTS 3050.300.120"),
        Heavy(true,   50, 400, 1.2, 4.58, 19600, "GTS 3050.400.120"),
        Heavy(true,   50, 500, 1.2, 4.83, 24500, "GTS 3050.500.120"),
        Heavy(true,   50, 600, 1.2, 6.32, 30000, "GTS 3050.600.120"),
        // 1.5 mm, perforated sheet
        Heavy(true,   50,  50, 1.5, 1.86, 2500,  "GTS 3050.50.150"),
        Heavy(true,   50, 100, 1.5, 2.40, 4900,  "GTS 3050.100.150"),
        Heavy(true,   50, 150, 1.5, 2.64, 7400,  "GTS 3050.150.150"),
        Heavy(true,   50, 200, 1.5, 3.22, 9800,  "GTS 3050.200.150"),
        Heavy(true,   50, 300, 1.5, 4.19, 14700, "GTS 3050.300.150"),
        Heavy(true,   50, 400, 1.5, 5.51, 19600, "GTS 3050.400.150"),
        Heavy(true,   50, 500, 1.5, 6.60, 24500, "GTS 3050.500.150"),
        Heavy(true,   50, 600, 1.5, 5.97, 30000, "GTS 3050.600.150"),
        // 2.0 mm, perforated sheet
        Heavy(true,   50,  50, 2.0, 2.66, 2500,  "GTS 3050.50.200"),
        Heavy(true,   50, 100, 2.0, 2.89, 4900,  "GTS 3050.100.200"),
        Heavy(true,   50, 150, 2.0, 3.78, 7400,  "GTS 3050.150.200"),
        Heavy(true,   50, 200, 2.0, 4.60, 9800,  "GTS 3050.200.200"),
        Heavy(true,   50, 300, 2.0, 6.00, 14700, "GTS 3050.300.200"),
        Heavy(true,   50, 400, 2.0, 7.25, 19600, "GTS 3050.400.200"),
        Heavy(true,   50, 500, 2.0, 8.84, 24500, "GTS 3050.500.200"),
        Heavy(true,   50, 600, 2.0, 9.69, 30000, "GTS 3050.600.200"),
        // 1.0 mm, perforated sheet, 80 high
        Heavy(true,   80,  80, 1.0, 1.89, 6200,  "GTS 3080.80.100"),
        Heavy(true,   80, 100, 1.0, 2.08, 7800,  "GTS 3080.100.100"),
        Heavy(true,   80, 150, 1.0, 2.33, 11800, "GTS 3080.150.100"),
        Heavy(true,   80, 200, 1.0, 2.72, 15700, "GTS 3080.200.100"),
        Heavy(true,   80, 300, 1.0, 3.42, 23600, "GTS 3080.300.100"),
        // 1.2 mm, perforated sheet, 80 high
        Heavy(true,   80,  80, 1.2, 2.32, 6200,  "GTS 3080.80.120"),
        Heavy(true,   80, 100, 1.2, 2.43, 7800,  "GTS 3080.100.120"),
        Heavy(true,   80, 150, 1.2, 2.72, 11800, "GTS 3080.150.120"),
        Heavy(true,   80, 200, 1.2, 3.18, 15700, "GTS 3080.200.120"),
        Heavy(true,   80, 300, 1.2, 4.00, 23600, "GTS 3080.300.120"),
        Heavy(true,   80, 400, 1.2, 5.14, 31500, "GTS 3080.400.120"),
        Heavy(true,   80, 500, 1.2, 6.05, 39500, "GTS 3080.500.120"),
        Heavy(true,   80, 600, 1.2, 6.96, 48000, "GTS 3080.600.120"),
        // 1.5 mm, perforated sheet, 80 high
        Heavy(true,   80,  80, 1.5, 2.64, 6200,  "GTS 3080.80.150"),
        Heavy(true,   80, 100, 1.5, 2.91, 7800,  "GTS 3080.100.150"),
        Heavy(true,   80, 150, 1.5, 3.26, 11800, "GTS 3080.150.150"),
        Heavy(true,   80, 200, 1.5, 3.92, 15700, "GTS 3080.200.150"),
        Heavy(true,   80, 300, 1.5, 5.07, 23600, "GTS 3080.300.150"),
        Heavy(true,   80, 400, 1.5, 6.53, 31500, "GTS 3080.400.150"),
        Heavy(true,   80, 500, 1.5, 7.46, 39500, "GTS 3080.500.150"),
        Heavy(true,   80, 600, 1.5, 9.69, 48000, "GTS 3080.600.150"),
        // 2.0 mm, perforated sheet, 80 high
        Heavy(true,   80,  80, 2.0, 3.78, 6200,  "GTS 3080.80.200"),
        Heavy(true,   80, 100, 2.0, 4.16, 7800,  "GTS 3080.100.200"),
        Heavy(true,   80, 150, 2.0, 4.66, 11800, "GTS 3080.150.200"),
        Heavy(true,   80, 200, 2.0, 5.44, 15700, "GTS 3080.200.200"),
        Heavy(true,   80, 300, 2.0, 6.47, 23600, "GTS 3080.300.200"),
        Heavy(true,   80, 400, 2.0, 8.11, 31500, "GTS 3080.400.200"),
        Heavy(true,   80, 500, 2.0, 9.59, 39500, "GTS 3080.500.200"),
        Heavy(true,   80, 600, 2.0, 13.00, 48000, "GTS 3080.600.200"),
        // 1.0 mm, perforated sheet, 100 high
        Heavy(true,  100, 100, 1.0, 2.23, 9800,  "GTS 3100.100.100"),
        Heavy(true,  100, 150, 1.0, 2.64, 14800, "GTS 3100.150.100"),
        Heavy(true,  100, 200, 1.0, 3.03, 19700, "GTS 3100.200.100"),
        Heavy(true,  100, 300, 1.0, 3.74, 29600, "GTS 3100.300.100"),
        // 1.2 mm, perforated sheet, 100 high
        Heavy(true,  100, 100, 1.2, 2.80, 9800,  "GTS 3100.100.120"),
        Heavy(true,  100, 150, 1.2, 3.09, 14800, "GTS 3100.150.120"),
        Heavy(true,  100, 200, 1.2, 3.54, 19700, "GTS 3100.200.120"),
        Heavy(true,  100, 300, 1.2, 4.38, 29600, "GTS 3100.300.120"),
        Heavy(true,  100, 400, 1.2, 5.50, 39500, "GTS 3100.400.120"),
        Heavy(true,  100, 500, 1.2, 6.41, 49500, "GTS 3100.500.120"),
        Heavy(true,  100, 600, 1.2, 7.33, 60000, "GTS 3100.600.120"),
        // 1.5 mm, perforated sheet, 100 high
        Heavy(true,  100, 100, 1.5, 3.34, 9800,  "GTS 3100.100.150"),
        Heavy(true,  100, 150, 1.5, 3.69, 14800, "GTS 3100.150.150"),
        Heavy(true,  100, 200, 1.5, 4.24, 19700, "GTS 3100.200.150"),
        Heavy(true,  100, 300, 1.5, 5.23, 29600, "GTS 3100.300.150"),
        Heavy(true,  100, 400, 1.5, 6.57, 39500, "GTS 3100.400.150"),
        Heavy(true,  100, 500, 1.5, 7.67, 49500, "GTS 3100.500.150"),
        Heavy(true,  100, 600, 1.5, 8.58, 60000, "GTS 3100.600.150"),
        // 2.0 mm, perforated sheet, 100 high
        Heavy(true,  100, 100, 2.0, 4.38, 9800,  "GTS 3100.100.200"),
        Heavy(true,  100, 150, 2.0, 5.28, 14800, "GTS 3100.150.200"),
        Heavy(true,  100, 200, 2.0, 5.73, 19700, "GTS 3100.200.200"),
        Heavy(true,  100, 300, 2.0, 6.95, 29600, "GTS 3100.300.200"),
        Heavy(true,  100, 400, 2.0, 8.33, 39500, "GTS 3100.400.200"),
        Heavy(true,  100, 500, 2.0, 12.08, 49500, "GTS 3100.500.200"),
        Heavy(true,  100, 600, 2.0, 11.80, 60000, "GTS 3100.600.200"),
        // 1.0 mm, plain sheet
        Heavy(false,  50,  50, 1.0, 1.20, 2500,  "GTS 3050.50.100P"),
        Heavy(false,  50, 100, 1.0, 1.71, 4900,  "GTS 3050.100.100P"),
        Heavy(false,  50, 150, 1.0, 2.20, 7400,  "GTS 3050.150.100P"),
        Heavy(false,  50, 200, 1.0, 2.60, 9800,  "GTS 3050.200.100P"),
        Heavy(false,  50, 300, 1.0, 3.40, 14700, "GTS 3050.300.100P"),
        // 1.2 mm, plain sheet
        Heavy(false,  50,  50, 1.2, 1.44, 2500,  "GTS 3050.50.120P"),
        Heavy(false,  50, 100, 1.2, 2.10, 4900,  "GTS 3050.100.120P"),
        Heavy(false,  50, 150, 1.2, 2.64, 7400,  "GTS 3050.150.120P"),
        Heavy(false,  50, 200, 1.2, 3.12, 9800,  "GTS 3050.200.120P"),
        Heavy(false,  50, 300, 1.2, 4.08, 14700, "GTS 3050.300.120P"),
        Heavy(false,  50, 400, 1.2, 5.00, 19600, "GTS 3050.400.120P"),
        Heavy(false,  50, 500, 1.2, 5.96, 24500, "GTS 3050.500.120P"),
        Heavy(false,  50, 600, 1.2, 6.80, 30000, "GTS 3050.600.120P"),
        // 1.5 mm, plain sheet
        Heavy(false,  50,  50, 1.5, 1.98, 2500,  "GTS 3050.50.150P"),
        Heavy(false,  50, 100, 1.5, 2.48, 4900,  "GTS 3050.100.150P"),
        Heavy(false,  50, 150, 1.5, 3.30, 7400,  "GTS 3050.150.150P"),
        Heavy(false,  50, 200, 1.5, 3.90, 9800,  "GTS 3050.200.150P"),
        Heavy(false,  50, 300, 1.5, 5.10, 14700, "GTS 3050.300.150P"),
        Heavy(false,  50, 400, 1.5, 6.24, 19600, "GTS 3050.400.150P"),
        Heavy(false,  50, 500, 1.5, 7.44, 24500, "GTS 3050.500.150P"),
        Heavy(false,  50, 600, 1.5, 8.49, 30000, "GTS 3050.600.150P"),
        // 2.0 mm, plain sheet
        Heavy(false,  50,  50, 2.0, 2.40, 2500,  "GTS 3050.50.200P"),
        Heavy(false,  50, 100, 2.0, 3.41, 4900,  "GTS 3050.100.200P"),
        Heavy(false,  50, 150, 2.0, 4.40, 7400,  "GTS 3050.150.200P"),
        Heavy(false,  50, 200, 2.0, 5.20, 9800,  "GTS 3050.200.200P"),
        Heavy(false,  50, 300, 2.0, 6.80, 14700, "GTS 3050.300.200P"),
        Heavy(false,  50, 400, 2.0, 8.32, 19600, "GTS 3050.400.200P"),
        Heavy(false,  50, 500, 2.0, 9.92, 24500, "GTS 3050.500.200P"),
        Heavy(false,  50, 600, 2.0, 11.32, 30000, "GTS 3050.600.200P"),
        // 1.0 mm, plain sheet, 80 high
        Heavy(false,  80,  80, 1.0, 2.12, 6200,  "GTS 3080.80.100P"),
        Heavy(false,  80, 100, 1.0, 2.29, 7800,  "GTS 3080.100.100P"),
        Heavy(false,  80, 150, 1.0, 2.69, 11800, "GTS 3080.150.100P"),
        Heavy(false,  80, 200, 1.0, 3.08, 15700, "GTS 3080.200.100P"),
        Heavy(false,  80, 300, 1.0, 3.88, 23600, "GTS 3080.300.100P"),
        // 1.2 mm, plain sheet, 80 high
        Heavy(false,  80,  80, 1.2, 2.36, 6200,  "GTS 3080.80.120P"),
        Heavy(false,  80, 100, 1.2, 2.75, 7800,  "GTS 3080.100.120P"),
        Heavy(false,  80, 150, 1.2, 3.23, 11800, "GTS 3080.150.120P"),
        Heavy(false,  80, 200, 1.2, 3.69, 15700, "GTS 3080.200.120P"),
        Heavy(false,  80, 300, 1.2, 4.65, 23600, "GTS 3080.300.120P"),
        Heavy(false,  80, 400, 1.2, 5.57, 31500, "GTS 3080.400.120P"),
        Heavy(false,  80, 500, 1.2, 6.53, 39500, "GTS 3080.500.120P"),
        Heavy(false,  80, 600, 1.2, 7.95, 48000, "GTS 3080.600.120P"),
        // 1.5 mm, plain sheet, 80 high
        Heavy(false,  80,  80, 1.5, 3.18, 6200,  "GTS 3080.80.150P"),
        Heavy(false,  80, 100, 1.5, 3.43, 7800,  "GTS 3080.100.150P"),
        Heavy(false,  80, 150, 1.5, 4.03, 11800, "GTS 3080.150.150P"),
        Heavy(false,  80, 200, 1.5, 4.62, 15700, "GTS 3080.200.150P"),
        Heavy(false,  80, 300, 1.5, 5.82, 23600, "GTS 3080.300.150P"),
        Heavy(false,  80, 400, 1.5, 6.96, 31500, "GTS 3080.400.150P"),
        Heavy(false,  80, 500, 1.5, 8.16, 39500, "GTS 3080.500.150P"),
        Heavy(false,  80, 600, 1.5, 9.95, 48000, "GTS 3080.600.150P"),
        // 2.0 mm, plain sheet, 80 high
        Heavy(false,  80,  80, 2.0, 4.24, 6200,  "GTS 3080.80.200P"),
        Heavy(false,  80, 100, 2.0, 4.58, 7800,  "GTS 3080.100.200P"),
        Heavy(false,  80, 150, 2.0, 5.38, 11800, "GTS 3080.150.200P"),
        Heavy(false,  80, 200, 2.0, 6.16, 15700, "GTS 3080.200.200P"),
        Heavy(false,  80, 300, 2.0, 7.76, 23600, "GTS 3080.300.200P"),
        Heavy(false,  80, 400, 2.0, 9.28, 31500, "GTS 3080.400.200P"),
        Heavy(false,  80, 500, 2.0, 10.88, 39500, "GTS 3080.500.200P"),
        Heavy(false,  80, 600, 2.0, 11.83, 48000, "GTS 3080.600.200P"),
        // 1.0 mm, plain sheet, 100 high
        Heavy(false, 100, 100, 1.0, 2.45, 9800,  "GTS 3100.100.100P"),
        Heavy(false, 100, 150, 1.0, 3.00, 14800, "GTS 3100.150.100P"),
        Heavy(false, 100, 200, 1.0, 3.39, 19700, "GTS 3100.200.100P"),
        Heavy(false, 100, 300, 1.0, 4.20, 29600, "GTS 3100.300.100P"),
        // 1.2 mm, plain sheet, 100 high
        Heavy(false, 100, 100, 1.2, 3.12, 9800,  "GTS 3100.100.120P"),
        Heavy(false, 100, 150, 1.2, 3.60, 14800, "GTS 3100.150.120P"),
        Heavy(false, 100, 200, 1.2, 4.07, 19700, "GTS 3100.200.120P"),
        Heavy(false, 100, 300, 1.2, 5.04, 29600, "GTS 3100.300.120P"),
        Heavy(false, 100, 400, 1.2, 5.96, 39500, "GTS 3100.400.120P"),
        Heavy(false, 100, 500, 1.2, 6.92, 49500, "GTS 3100.500.120P"),
        Heavy(false, 100, 600, 1.2, 8.07, 60000, "GTS 3100.600.120P"),
        // 1.5 mm, plain sheet, 100 high
        Heavy(false, 100, 100, 1.5, 3.90, 9800,  "GTS 3100.100.150P"),
        Heavy(false, 100, 150, 1.5, 4.50, 14800, "GTS 3100.150.150P"),
        Heavy(false, 100, 200, 1.5, 4.81, 19700, "GTS 3100.200.150P"),
        Heavy(false, 100, 300, 1.5, 6.30, 29600, "GTS 3100.300.150P"),
        Heavy(false, 100, 400, 1.5, 7.44, 39500, "GTS 3100.400.150P"),
        Heavy(false, 100, 500, 1.5, 8.64, 49500, "GTS 3100.500.150P"),
        Heavy(false, 100, 600, 1.5, 9.58, 60000, "GTS 3100.600.150P"),
        // 2.0 mm, plain sheet, 100 high
        Heavy(false, 100, 100, 2.0, 4.90, 9800,  "GTS 3100.100.200P"),
        Heavy(false, 100, 150, 2.0, 6.00, 14800, "GTS 3100.150.200P"),
        Heavy(false, 100, 200, 2.0, 6.78, 19700, "GTS 3100.200.200P"),
        Heavy(false, 100, 300, 2.0, 7.83, 29600, "GTS 3100.300.200P"),
        Heavy(false, 100, 400, 2.0, 9.92, 39500, "GTS 3100.400.200P"),
        Heavy(false, 100, 500, 2.0, 11.52, 49500, "GTS 3100.500.200P"),
        Heavy(false, 100, 600, 2.0, 12.53, 60000, "GTS 3100.600.200P"),
    };

    /// <summary>
    /// Every tray: the standard executions followed by the heavier ones.
    /// </summary>
    public static IEnumerable<TraySize> All => S5.Concat(S5Thick);

    /// <summary>
    /// The executions offered for a width-by-height order: the standard
    /// execution first, then the others in increasing thickness.
    /// </summary>
    public static IReadOnlyList<TraySize> Executions(
        bool perforated, int widthMm, int heightMm) =>
        All.Where(d => d.Perforated == perforated && d.WidthMm == widthMm &&
                       d.HeightMm == heightMm)
           .OrderBy(d => d.Standard ? 0 : 1)
           .ThenBy(d => d.ThicknessMm)
           .ToList();

    /// <summary>
    /// The execution of <paramref name="standard"/> in the thickness of
    /// <paramref name="like"/>, or the standard itself when the thickness is
    /// not planned at that width and height.
    /// </summary>
    public static TraySize SameExecution(
        TraySize standard, TraySize like) =>
        like.Standard
            ? standard
            : Executions(standard.Perforated, standard.WidthMm, standard.HeightMm)
                .FirstOrDefault(d => !d.Standard &&
                    Math.Abs(d.ThicknessMm - like.ThicknessMm) < 1e-6)
              ?? standard;

    /// <summary>
    /// Collects the distinct heights in S5 for one sheet type, in ascending order. With the rows as
    /// they stand, both sheet types give 50, 80, 100. S5Thick is not consulted, so a height that
    /// existed only in heavier sheet would not be listed.
    /// </summary>
    public static IReadOnlyList<int> Heights(bool perforated) =>
        S5.Where(d => d.Perforated == perforated)
          .Select(d => d.HeightMm).Distinct().OrderBy(h => h).ToList();

    /// <summary>
    /// Returns the S5 rows for one sheet type and height, ordered by width. For example, perforated
    /// at 80 mm yields the eight rows from 80 to 600 wide. A height with no rows gives an empty
    /// list rather than an error. Heavier executions are never included, because only S5 is read.
    /// </summary>
    public static IReadOnlyList<TraySize> Sizes(bool perforated, int heightMm) =>
        S5.Where(d => d.Perforated == perforated && d.HeightMm == heightMm)
          .OrderBy(d => d.WidthMm).ToList();

    /// <summary>
    /// Looks up the single standard row for a sheet type, width and height. Its arguments come
    /// width before height, the reverse of Std and Heavy, so callers must not copy the row order
    /// from the tables. When no S5 row has that size, FirstOrDefault yields the default of
    /// TraySize.
    /// </summary>
    public static TraySize Find(bool perforated, int widthMm, int heightMm) =>
        S5.FirstOrDefault(d => d.Perforated == perforated &&
                               d.WidthMm == widthMm && d.HeightMm == heightMm);

    /// <summary>
    /// Resolves an article code typed as free text against every row, standard and heavier. After
    /// normalization it compares with Code by exact ordinal equality, and it yields
    /// FirstOrDefault's default when nothing matches.
    /// </summary>
    public static TraySize? ByCode(string code)
    {
        // Null is coalesced before Trim, so it does not throw. Surrounding spaces are dropped and
        // letters are upper-cased with the invariant culture, so ' gts 3050.50.70 ' becomes 'GTS
        // 3050.50.70' whatever the current culture is.
        var c = (code ?? "").Trim().ToUpperInvariant();
        // A code that matches a row as typed is returned before any suffix is removed.
        var exact = All.FirstOrDefault(d => d.Code == c);
        if (exact is not null)
            return exact;
        // The suffixes are tried in order on the shrinking string, so '-P' is removed whole before
        // a bare 'P' is checked, and each is removed at most once. Traced: ' gts 3080.100.100p '
        // becomes 'GTS 3080.100.100P', which matches the 1.0 mm plain 80 high row of S5Thick as
        // typed, so no suffix is removed. With 'GTS 3080.100.100-P',
        // the '-P' is cut and the rest no longer ends in 'P'.
        foreach (var suffix in new[] { "-P", "P" })
            if (c.EndsWith(suffix, StringComparison.Ordinal))
                c = c[..^suffix.Length];
        // All yields S5 before S5Thick, so if both tables ever held the same code, the standard
        // row would be returned.
        return All.FirstOrDefault(d => d.Code == c);
    }
}
