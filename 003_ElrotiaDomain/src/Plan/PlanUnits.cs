/*
 * Flags a drawing unit that is probably wrong by comparing the median segment length, converted to
 * millimetres, with a typical 1000 mm. Check produces a UnitsVerdict, and Question turns it into
 * message text and button captions. Human and Number format lengths in the culture named by
 * avg.w().
 */
using System.Globalization;
using zenmevel;

namespace Elrotia.Domain.Plan;

/// <summary>
/// Çertyojun vahidini seqment uzunluqlarından yoxlayan və istifadəçiyə sual quran köməkçi.
/// </summary>
public static class PlanUnits
{
    public const int MinSegments = 8;

    private const double WrongDecades = 2;

    private const double FitDecades = 1.5;

    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo(avg.w());

    /// <summary>
    /// Millimetres per drawing unit; any unit other than Cm and M counts as mm.
    /// </summary>
    public static double MmPer(DrawingUnit u) => u is DrawingUnit.Cm ? 10 : u is DrawingUnit.M ? 1000 : 1;

    /// <summary>
    /// DXF <c>$INSUNITS</c> kodu → vahid. Naməlum kodda mm.
    /// </summary>
    public static DrawingUnit FromInsunits(int insunits) => insunits switch
    {
        5 => DrawingUnit.Cm,
        6 => DrawingUnit.M,
        _ => DrawingUnit.Mm,
    };

    /// <summary>
    /// Anything other than Cm or M writes code 4, so an unknown code that was read as Mm is written
    /// back as 4.
    /// </summary>
    public static int ToInsunits(DrawingUnit u) => u switch
    {
        DrawingUnit.Cm => 5,
        DrawingUnit.M => 6,
        _ => 4,
    };

    /// <summary>Tipik seqment uzunluğu mm-də.</summary>
    private const double TypicalMm = 1000;

    /// <summary>
    /// Seqmentlərin medianı cari vahiddə tipik ölçüdən 2+ onluq uzaqdırsa və mm ya m
    /// 1,5 onluq daxilindədirsə, həmin vahidi təklif edir; əks halda null.
    /// </summary>
    public static UnitsVerdict? Check(DrawingUnit current, IEnumerable<double> lengths)
    {
        // Only positive, finite lengths count, and fewer than MinSegments of them gives no
        // verdict.
        var v = lengths.Where(l => l > 0 && !double.IsNaN(l) && !double.IsInfinity(l)).OrderBy(l => l).ToList();
        if (v.Count < MinSegments)
        {
            return null;
        }
        var median = v.Count % 2 == 1 ? v[v.Count / 2] : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2;

        // Number of decades between the median, read in unit u, and 1000 mm.
        double Away(DrawingUnit u) => Math.Abs(Math.Log10(median * MmPer(u) / TypicalMm));

        if (Away(current) < WrongDecades)
        {
            return null;
        }

        // Only Mm and M are candidates, and on a tie Mm wins. Example: with current Mm and a
        // median of 0.5, Away(Mm) is 3.3 and Away(M) is 0.3, so M is suggested.
        var likely = new[] { DrawingUnit.Mm, DrawingUnit.M }.OrderBy(Away).First();
        if (likely == current || Away(likely) > FitDecades) { return null; }

        return new UnitsVerdict(current, likely, median, v.Count);
    }

    public static string Plural(DrawingUnit u) => u is DrawingUnit.Cm ? avg.Vy() : u is DrawingUnit.M ? avg.VY() : avg.VZ();

    private static string UnitName(DrawingUnit b) => b == DrawingUnit.Cm ? avg.Vz() : b == DrawingUnit.M ? avg.vA() : avg.va();

    public static string Human(double mm)
    {
        var a = Math.Abs(mm);
        // From a million millimetres the value is shown in km, otherwise in m from 1000 mm. A
        // different format string applies from 10,000,000 mm and from 10,000 mm respectively. For
        // example, 2500 mm becomes 2.5 formatted with avg.q(), followed by avg.ch().
        if (a >= TypicalMm * 1000) { var km = mm / 1_000_000; return km.ToString(mm >= TypicalMm * 10000 ? avg.o() : avg.q(), Ru) + avg.vB(); }

        if (a >= TypicalMm) { var m = mm / TypicalMm; return m.ToString(a >= 10_000 ? avg.o() : avg.q(), Ru) + avg.ch(); }

        return a >= 1 ? mm.ToString(avg.o(), Ru) + avg.Z() : mm.ToString(avg.gW(), Ru) + avg.Z();
    }

    /// <summary>
    /// Replaces U+00A0 with a plain space so that culture group separators appear as ordinary
    /// spaces.
    /// </summary>
    private static string Number(double b) => b.ToString(Math.Abs(b) >= 100 ? avg.gD() : avg.gW(), Ru).Replace('\u00A0', ' ');

    /// <summary>Vahid sualı: başlıq, mətn və iki düymənin yazısı.</summary>
    public static (string Text, string Fix, string Likely, string Current) Question(UnitsVerdict v)
    {
        // k is the ratio between the two units. factor is always at least 1, and dir gives the
        // direction: Mm to M gives k=1000, M to Mm gives k=0.001, and both give a factor of 1000.
        var k = MmPer(v.Likely) / MmPer(v.Current);
        var dir = k > 1 ? avg.vC() : avg.vb();
        var factor = k > 1 ? k : 1 / k;
        // The current unit's name is capitalised by its first character. The median appears both
        // as read in the current unit and as read in the likely one.
        var text = $"{avg.vc()}{Plural(v.Current)}{avg.vD()}{UnitName(v.Likely)}{avg.vd()}{Number(v.Median)}{avg.vE()}{char.ToUpper(UnitName(v.Current)[0])}{UnitName(v.Current)[1..]}{avg.ve()}{Human(v.Median * MmPer(v.Current))}{avg.aB()}{UnitName(v.Likely)}{avg.vF()}{Human(v.Median * MmPer(v.Likely))}{avg.vf()}{avg.vG()}{factor.ToString(avg.o())}{avg.vg()}{dir}{avg.vH()}{avg.vh()}{Plural(v.Current)}{avg.vI()}";
        return (avg.vi(), text, avg.vJ() + Plural(v.Likely), avg.vj() + Plural(v.Current));
    }

    /// <summary>Simvolların və yazıların miqyasını dəyişmə sualı: başlıq, mətn və iki düymənin yazısı.</summary>
    public static (string Title, string Text, string Fix, string Keep) RescaleQuestion(int symbols, int labels, int scale, DrawingUnit u)
    {
        var title = avg.vK();
        var text = $"{avg.vk()}{scale}{avg.aB()}{Plural(u)}{avg.vL()}{symbols}{avg.vl()}{labels}{avg.vf()}"
            + avg.vM();
        return (title, text, avg.vm(), avg.vN());
    }
}
