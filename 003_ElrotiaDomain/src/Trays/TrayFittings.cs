/*
 * Maps a tray size, given as height and width in millimetres, to catalogue codes for its fittings
 * and covers, and returns null when a size has no code. Most codes are computed: the width's
 * position in Widths is added to a numeric base and a suffix is appended. FittingCode does this
 * when the base depends on height, and ByWidth does it for width-only covers. Vertical tees,
 * reducers and reducer covers are looked up in fixed tables instead. TrayParts turns any null
 * result into a note to order the part separately.
 */
using System.Globalization;

namespace Elrotia.Domain.Trays;

/// Справочник кодов фитингов и крышек лотков по типоразмеру (высота, ширина).
public static class TrayFittings
{
    /// <summary>
    /// The index in this list is the offset added to a base code, so the order matters: 50 is 0,
    /// 150 is 3 and 600 is 8. A width that is not in the list never gets a computed code.
    /// </summary>
    private static readonly int[] Widths = [50, 80, 100, 150, 200, 300, 400, 500, 600];

    /// Расходники: винт/гайка крепежные на каждый стык фитингов.
    public const string Screw = "CM010610";
    public const string Nut = "CM100600";
    public const string NutName = "Гайка с насечкой, препятствующей откручиванию, М6";
    public const int ScrewsPerJoint = 3;

    /// Стандартная секция поставки лотка — 3 м.
    public const double SectionM = 3;

    /// <summary>
    /// Picks the base for the tray's height row and adds the width index. Heights other than 50, 80
    /// and 100 have no code, and neither do 50×80, 80×50 or height 100 with a width under 100. The
    /// 100 row subtracts one, so 100×100 (index 2) gives base+1. Example for Tee at 80×200: 36140 +
    /// 4 = 36144, followed by the suffix from zenmevel.avg.iI().
    /// </summary>
    private static string? FittingCode(int height50Base, int height80Base, int height100Base, TraySize size)
    {
        var i = Array.IndexOf(Widths, size.WidthMm);
        if (i < 0)
            return null;
        int? v = size.HeightMm switch
        {
            50 => size.WidthMm == 80
                ? null
                : height50Base + i,
            80 => size.WidthMm == 50
                ? null
                : height80Base + i,
            100 => size.WidthMm >= 100
                ? height100Base + i - 1
                : null,
            _ => null
        };
        // Invariant culture keeps the number free of culture-specific formatting.
        return v is { } n
            ? n.ToString(CultureInfo.InvariantCulture) + zenmevel.avg.iI()
            : null;
    }

    /// Угол 90: для лотка 600x50 — отдельный код.
    public static string? Corner90(TraySize s) => s is { WidthMm: 600, HeightMm: 50 }
        ? zenmevel.avg.ii()
        : FittingCode(36000, 36020, 36040, s);

    /// <summary>
    /// Each family has three bases 20 apart, one per height row, and the next family starts 60
    /// higher. As a result, no computed code from one row or family reaches another's range.
    /// </summary>
    public static string? Corner45(TraySize s) => FittingCode(36060, 36080, 36100, s);
    public static string? Tee(TraySize s) => FittingCode(36120, 36140, 36160, s);
    public static string? Cross(TraySize s) => FittingCode(36180, 36200, 36220, s);
    public static string? VerticalInner(TraySize s) => FittingCode(36660, 36680, 36700, s);
    public static string? VerticalOuter(TraySize s) => FittingCode(36780, 36800, 36820, s);

    /// <summary>
    /// Vertical tee codes come from this table, not from a formula. 50×50, 50×80 and 80×50 have no
    /// entry, so VerticalTee returns null for them.
    /// </summary>
    private static readonly Dictionary<(int H, int W), string> Td = new()
    {
        [(50, 100)] = zenmevel.avg.ij(), [(50, 150)] = zenmevel.avg.iK(), [(50, 200)] = zenmevel.avg.ik(), [(50, 300)] = zenmevel.avg.iL(), [(50, 400)] = zenmevel.avg.il(), [(50, 500)] = zenmevel.avg.iM(), [(50, 600)] = zenmevel.avg.im(), [(80, 80)] = zenmevel.avg.iN(), [(80, 100)] = zenmevel.avg.@in(), [(80, 150)] = zenmevel.avg.iO(), [(80, 200)] = zenmevel.avg.io(), [(80, 300)] = zenmevel.avg.iP(), [(80, 400)] = zenmevel.avg.ip(), [(80, 500)] = zenmevel.avg.iQ(), [(80, 600)] = zenmevel.avg.iq(), [(100, 100)] = zenmevel.avg.iR(), [(100, 150)] = zenmevel.avg.ir(), [(100, 200)] = zenmevel.avg.iS(), [(100, 300)] = zenmevel.avg.@is(), [(100, 400)] = zenmevel.avg.iT(), [(100, 500)] = zenmevel.avg.it(), [(100, 600)] = zenmevel.avg.iU(),
    };

    public static string? VerticalTee(TraySize s) =>
        Td.TryGetValue((s.HeightMm, s.WidthMm), out var r)
            ? r
            : null;

    /// <summary>
    /// Width-only version of FittingCode: the base plus the width index, then the suffix, which is
    /// "K" unless one is passed. Example: Cover(200) gives 35520 + 4 = 35524, followed by the
    /// suffix from zenmevel.avg.A().
    /// </summary>
    private static string? ByWidth(int baseCode, int widthMm, string suffix = "K")
    {
        var i = Array.IndexOf(Widths, widthMm);
        return i >= 0
            ? (baseCode + i).ToString(CultureInfo.InvariantCulture) + suffix
            : null;
    }

    /// <summary>
    /// Only trays 80 high get a code. Width 600 returns the fixed value from zenmevel.avg.iJ().
    /// Width 50 returns null even though ByWidth would produce a number. Other listed widths give
    /// 38300 plus the index; for example, 80×150 gives 38303 with the iI suffix.
    /// </summary>
    public static string? VerticalTeeCover(TraySize s)
    {
        if (s.HeightMm != 80)
            return null;
        return s.WidthMm != 600
            ? ByWidth(38300, s.WidthMm, zenmevel.avg.iI()) is { } a && s.WidthMm != 50
                ? a
                : null
            : zenmevel.avg.iJ();
    }

    /// Переходник: порядок ширин не важен, ключ — (высота, большая ширина, меньшая ширина).
    private static readonly Dictionary<(int H, int W, int N), string> Rrc = new()
    {
        [(50, 100, 50)] = zenmevel.avg.iu(), [(50, 150, 100)] = zenmevel.avg.iV(), [(50, 200, 100)] = zenmevel.avg.iv(), [(50, 200, 150)] = zenmevel.avg.iW(), [(50, 300, 100)] = zenmevel.avg.iw(), [(50, 300, 150)] = zenmevel.avg.iX(), [(50, 300, 200)] = zenmevel.avg.ix(), [(50, 400, 200)] = zenmevel.avg.iY(), [(50, 400, 300)] = zenmevel.avg.iy(), [(50, 500, 200)] = zenmevel.avg.iZ(), [(50, 500, 300)] = zenmevel.avg.iz(), [(50, 500, 400)] = zenmevel.avg.JA(), [(50, 600, 300)] = zenmevel.avg.Ja(), [(50, 600, 400)] = zenmevel.avg.JB(), [(50, 600, 500)] = zenmevel.avg.Jb(), [(80, 100, 80)] = zenmevel.avg.JC(), [(80, 150, 80)] = zenmevel.avg.Jc(), [(80, 150, 100)] = zenmevel.avg.JD(), [(80, 200, 80)] = zenmevel.avg.Jd(), [(80, 200, 100)] = zenmevel.avg.JE(), [(80, 200, 150)] = zenmevel.avg.Je(), [(80, 300, 80)] = zenmevel.avg.JF(), [(80, 300, 100)] = zenmevel.avg.Jf(), [(80, 300, 150)] = zenmevel.avg.JG(), [(80, 300, 200)] = zenmevel.avg.Jg(), [(80, 400, 200)] = zenmevel.avg.JH(), [(80, 400, 300)] = zenmevel.avg.Jh(), [(80, 500, 200)] = zenmevel.avg.JI(), [(80, 500, 300)] = zenmevel.avg.Ji(), [(80, 500, 400)] = zenmevel.avg.JJ(), [(80, 600, 300)] = zenmevel.avg.Jj(), [(80, 600, 400)] = zenmevel.avg.JK(), [(80, 600, 500)] = zenmevel.avg.Jk(), [(100, 150, 100)] = zenmevel.avg.JL(), [(100, 200, 100)] = zenmevel.avg.Jl(), [(100, 200, 150)] = zenmevel.avg.JM(), [(100, 300, 100)] = zenmevel.avg.Jm(), [(100, 300, 150)] = zenmevel.avg.JN(), [(100, 300, 200)] = zenmevel.avg.Jn(), [(100, 400, 200)] = zenmevel.avg.JO(), [(100, 400, 300)] = zenmevel.avg.Jo(), [(100, 500, 200)] = zenmevel.avg.JP(), [(100, 500, 300)] = zenmevel.avg.Jp(), [(100, 500, 400)] = zenmevel.avg.JQ(), [(100, 600, 300)] = zenmevel.avg.Jq(), [(100, 600, 400)] = zenmevel.avg.JR(), [(100, 600, 500)] = zenmevel.avg.Jr(),
    };

    /// <summary>
    /// The widths are reordered as (larger, smaller), so Reducer(50, 100, 200) and Reducer(50, 200,
    /// 100) find the same entry. Equal widths, or pairs missing from Rrc such as (50, 150, 50),
    /// return null.
    /// </summary>
    public static string? Reducer(int heightMm, int widthA, int widthB) =>
        Rrc.TryGetValue((heightMm, Math.Max(widthA, widthB), Math.Min(widthA, widthB)), out var r)
            ? r
            : null;

    /// Крышка переходника: ключ — (большая ширина, меньшая ширина).
    private static readonly Dictionary<(int W, int N), string> RrcCover = new()
    {
        [(100, 50)] = zenmevel.avg.JS(), [(100, 80)] = zenmevel.avg.Js(),
        [(150, 80)] = zenmevel.avg.JT(), [(150, 100)] = zenmevel.avg.Jt(), [(200, 80)] = zenmevel.avg.JU(), [(200, 100)] = zenmevel.avg.Ju(), [(200, 150)] = zenmevel.avg.JV(), [(300, 80)] = zenmevel.avg.Jv(), [(300, 100)] = zenmevel.avg.JW(), [(300, 150)] = zenmevel.avg.Jw(), [(300, 200)] = zenmevel.avg.JX(), [(400, 200)] = zenmevel.avg.Jx(), [(400, 300)] = zenmevel.avg.JY(), [(500, 200)] = zenmevel.avg.Jy(), [(500, 300)] = zenmevel.avg.JZ(), [(500, 400)] = zenmevel.avg.Jz(), [(600, 300)] = zenmevel.avg.jA(), [(600, 400)] = zenmevel.avg.ja(), [(600, 500)] = zenmevel.avg.jB(),
    };

    /// <summary>
    /// Uses the same larger/smaller ordering as Reducer, but the key has no height, so one cover
    /// code serves a width pair at every height.
    /// </summary>
    public static string? ReducerCover(int widthA, int widthB) =>
        RrcCover.TryGetValue((Math.Max(widthA, widthB), Math.Min(widthA, widthB)), out var r)
            ? r
            : null;

    public static string? Cover(int widthMm) =>
        ByWidth(35520, widthMm, zenmevel.avg.A());

    /// <summary>
    /// Corner, tee and cross covers differ only in their base (38000, 38020, 38040, 38060). For
    /// example, the 90° corner cover for width 300 is 38005.
    /// </summary>
    public static string? Corner90Cover(int widthMm) => ByWidth(38000, widthMm, zenmevel.avg.iI());
    public static string? Corner45Cover(int widthMm) => ByWidth(38020, widthMm, zenmevel.avg.iI());

    /// Крышка T-образного отвода.
    public static string? TeeCover(int widthMm) => ByWidth(38040, widthMm, zenmevel.avg.iI());

    /// Крышка крестовины.
    public static string? CrossCover(int widthMm) => ByWidth(38060, widthMm, zenmevel.avg.iI());

    /// <summary>
    /// Width 600 returns null. Width 50 takes the iI suffix and every other width takes the A
    /// suffix; for example, width 100 gives 38202.
    /// </summary>
    public static string? VerticalInnerCover(int widthMm) =>
        widthMm != 600
            ? ByWidth(38200, widthMm, widthMm == 50 ? zenmevel.avg.iI() : zenmevel.avg.A())
            : null;

    public static string? VerticalOuterCover(int widthMm) => ByWidth(38240, widthMm, zenmevel.avg.A());
}
