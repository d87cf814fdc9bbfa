using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Obvovio.Core.Lighting;

/// <summary>One lamp set of an EULUMDAT luminaire.</summary>
/// <param name="count">Number of lamps; negative when the luminaire is given in absolute photometry.</param>
/// <param name="type">A label only, nothing is computed from it.</param>
/// <param name="fluxLm">Luminous flux of the set.</param>
/// <param name="colourTemperature">The colour temperature as written in the file.</param>
/// <param name="colourRendering">The colour rendering as written in the file.</param>
/// <param name="powerW">Power of the set.</param>
public sealed class LampSet(int count, string type, double fluxLm, string colourTemperature, string colourRendering, double powerW)
{
    public int Count { get; } = count;
    public string Type { get; } = type;
    public double FluxLm { get; } = fluxLm;
    public string ColourTemperature { get; } = colourTemperature;
    public string ColourRendering { get; } = colourRendering;
    public double PowerW { get; } = powerW;
}

/// <summary>
/// A photometric description in EULUMDAT structure: luminous intensity by C plane and by
/// \u03B3 from nadir, with the luminaire's dimensions, lamp sets and direct ratios.
/// </summary>
public sealed class Photometry
{
    public string Manufacturer { get; set; } = zenmevel.avg.A();
    public string Name { get; set; } = zenmevel.avg.A();
    public string Number { get; set; } = zenmevel.avg.A();
    /// <summary>
    /// Ityp is the type indicator. Isym is the symmetry indicator: 0 none, 1 about the vertical axis,
    /// 2 about the C0-C180 plane, 3 about the C90-C270 plane, 4 about both planes. Mc is the number of C planes.
    /// </summary>
    public int Ityp { get; set; }
    public int Isym { get; set; }
    public int Mc { get; set; }
    /// <summary>Spacing between C planes, Dc\u00B0.</summary>
    public double Dc { get; set; }
    public int Ng { get; set; }
    /// <summary>Spacing between intensity angles, Dg\u00B0.</summary>
    public double Dg { get; set; }
    /// <summary>Length/diameter of the luminaire.</summary>
    public double LengthMm { get; set; }
    /// <summary>Width; 0 for a round luminaire.</summary>
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
    public double LumLengthMm { get; set; }
    public double LumWidthMm { get; set; }
    /// <summary>Downward flux fraction of the total in percent, and light output ratio in percent.</summary>
    public double Dff { get; set; }
    public double Lorl { get; set; }
    /// <summary>The factor the stored intensities are multiplied by; 1 when the file gives none.</summary>
    public double ConversionFactor { get; set; } = 1;
    public double TiltDeg { get; set; }
    public string Note { get; set; } = zenmevel.avg.A();
    public IReadOnlyList<LampSet> Lamps { get; set; } = [];
    /// <summary>The room indices the ten direct ratios are given for.</summary>
    public static readonly double[] DirectRatioIndices = [0.6, 0.8, 1.0, 1.25, 1.5, 2.0, 2.5, 3.0, 4.0, 5.0];
    public IReadOnlyList<double> DirectRatios { get; set; } = [];
    /// <summary>The stored C angles — the first index of <see cref="Intensity"/>.</summary>
    public IReadOnlyList<double> StoredC { get; set; } = [];
    /// <summary>The stored \u03B3 angles — the second index of <see cref="Intensity"/>.</summary>
    public IReadOnlyList<double> Gamma { get; set; } = [];
    /// <summary>Intensities, StoredC x Gamma.</summary>
    public double[,] Intensity { get; set; } = new double[0, 0];

    public double LampFluxLm => Lamps.Sum(static l => l.FluxLm);
    public double PowerW => Lamps.Sum(static l => l.PowerW);
    public bool IsAbsolute => Lamps.Any(static l => l.Count < 0);
    public double LuminaireFluxLm => IsAbsolute ? LampFluxLm : LampFluxLm * Lorl / 100;

    /// <summary>
    /// The data problems of the description, one per entry: the reading note, missing data, an
    /// integrated flux or downward fraction that disagrees with the stated one, a low efficacy.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        var warnings = new List<string>();
        if (Note.Length > 0) warnings.Add(Note);
        if (!IsComplete) { warnings.Add(zenmevel.avg.n()); return warnings; }

        double integrated = IntegratedFlux(stepDeg: 5);
        double claimed = IsAbsolute ? 1000 : 10 * Lorl;
        if (claimed > 0 && Math.Abs(integrated / claimed - 1) > 0.05)
            warnings.Add($"{zenmevel.avg.O()}{integrated:0}{zenmevel.avg.P()}{claimed:0}{zenmevel.avg.p()}");
        else if (integrated > 0)
        {
            double downward = 100 * IntegratedFlux(downwardOnly: true, stepDeg: 5) / integrated;
            if (Math.Abs(downward - Dff) > 3)
                warnings.Add($"{zenmevel.avg.Q()}{downward:0.0}{zenmevel.avg.R()}{Dff:0.0}{zenmevel.avg.r()}");
        }
        if (EfficacyLmPerW < 80)
            warnings.Add($"{zenmevel.avg.S()}{EfficacyLmPerW:0}{zenmevel.avg.s()}");
        return warnings;
    }

    /// <summary>
    /// Luminaire flux per watt; 0 when no power is stated.
    /// </summary>
    public double EfficacyLmPerW => PowerW > 0 ? LuminaireFluxLm / PowerW : 0;

    /// <summary>Whether the description has flux, power and a non-empty intensity grid.</summary>
    public bool IsComplete => LampFluxLm >= 50 && PowerW >= 0.5 && Intensity.Length > 0;

    /// <summary>A round luminaire: no width given.</summary>
    public bool IsRound => WidthMm <= 0;

    /// <summary>
    /// Luminous intensity in any direction: the C angle wrapped into 360\u00B0 and reduced per the
    /// symmetry, \u03B3 clamped to the stored range, linear between the grid nodes in both.
    /// </summary>
    public double I(double cDeg, double gDeg)
    {
        if (StoredC.Count == 0 || Gamma.Count == 0) return 0;
        double gamma = Math.Max(Gamma[0], Math.Min(Gamma[Gamma.Count - 1], gDeg));
        double c = primaryArc(wrap(cDeg));
        if (StoredC.Count == 1) return columnAt(0, gamma);
        IReadOnlyList<double> stored = StoredC;
        int n = stored.Count;
        for (int i = 0; i < n - 1; i++)
        {
            double c0 = stored[i];
            double span = wrap(stored[i + 1] - c0);
            double offset = wrap(c - c0);
            if (offset <= span + 1e-9)
            {
                double t = span < 1e-12 ? 0 : offset / span;
                return columnAt(i, gamma) * (1 - t) + columnAt(i + 1, gamma) * t;
            }
        }
        double lastC = stored[n - 1];
        double lastSpan = wrap(stored[0] - lastC);
        double lastOffset = wrap(c - lastC);
        double lastT = lastSpan < 1e-12 ? 0 : lastOffset / lastSpan;
        return columnAt(n - 1, gamma) * (1 - lastT) + columnAt(0, gamma) * lastT;
    }

    private double columnAt(int ci, double gDeg)
    {
        IReadOnlyList<double> angles = Gamma;
        for (int i = 0; i < angles.Count - 1; i++)
            if (gDeg <= angles[i + 1] + 1e-9)
            {
                double t = (gDeg - angles[i]) / (angles[i + 1] - angles[i]);
                return Intensity[ci, i] * (1 - t) + Intensity[ci, i + 1] * t;
            }
        return Intensity[ci, angles.Count - 1];
    }

    /// <summary>An angle reduced into 0..360.</summary>
    private static double wrap(double cDeg)
    {
        cDeg %= 360;
        return cDeg < 0 ? cDeg + 360 : cDeg;
    }

    /// <summary>
    /// The stored C angle a C angle's intensity is read from, per the symmetry indicator.
    /// </summary>
    private double primaryArc(double cDeg)
    {
        return Isym switch
        {
            1 => 0,
            2 => cDeg > 180 ? 360 - cDeg : cDeg,
            3 => cDeg > 90 && cDeg < 270 ? wrap(180 - cDeg) : cDeg,
            4 => quadrant(cDeg),
            _ => cDeg,
        };
    }

    /// <summary>Reduce any angle into 0..90\u00B0: mirror about the C0-C180 plane, then about the C90-C270 plane.</summary>
    private static double quadrant(double cDeg)
    {
        double c = cDeg > 180 ? 360 - cDeg : cDeg;
        return c > 90 ? 180 - c : c;
    }

    /// <summary>
    /// Total flux, \u222B\u222B I(\u03B3,C)·sin\u03B3 d\u03B3 dC, summed in steps of <paramref name="stepDeg"/>.
    /// With <paramref name="downwardOnly"/> only the half below the luminaire (\u03B3 \u2264 90\u00B0).
    /// </summary>
    public double IntegratedFlux(bool downwardOnly = false, double stepDeg = 1)
    {
        const double toRad = Math.PI / 180;
        double sum = 0;
        for (double c = stepDeg / 2; c < 360; c += stepDeg)
            for (double g = stepDeg / 2; g < (downwardOnly ? 90 : 180); g += stepDeg)
                sum += I(c, g) * Math.Sin(g * toRad) * (stepDeg * toRad) * (stepDeg * toRad);
        return sum;
    }
}

/// <summary>
/// Reads EULUMDAT (.ldt) photometry files.
/// </summary>
public static class Eulumdat
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Reads a file's lines in windows-1251, registering the code-page provider where the
    /// runtime does not offer that encoding.
    /// </summary>
    public static string[] ReadLines(string path)
    {
        return File.ReadAllLines(path, codepage());

        static Encoding codepage()
        {
            try { return Encoding.GetEncoding(1251); }
            catch (Exception e) when (e is NotSupportedException or ArgumentException)
            {
                var provider = Type.GetType(zenmevel.avg.T())?.GetProperty(zenmevel.avg.t())?.GetValue(null) as EncodingProvider;
                if (provider != null) Encoding.RegisterProvider(provider);
                return Encoding.GetEncoding(1251);
            }
        }
    }

    /// <param name="path">An .ldt file.</param>
    public static Photometry Load(string path) => Parse(ReadLines(path));

    /// <summary>
    /// Parses the lines of an EULUMDAT file.
    /// </summary>
    public static Photometry Parse(IReadOnlyList<string> l)
    {
        int isym = integer(2), nc = integer(3), ng = integer(5);
        int nLamps = integer(25);
        var lamps = new List<LampSet>();
        int i = 26;
        for (int k = 0; k < nLamps; k++)
        {
            lamps.Add(new(integer(i + k), text(i + nLamps + k), number(i + 2 * nLamps + k),
                text(i + 3 * nLamps + k), text(i + 4 * nLamps + k), number(i + 5 * nLamps + k)));
        }
        i += 6 * nLamps;
        var ratios = new double[10];
        for (int k = 0; k < 10; k++) ratios[k] = number(i + k);
        i += 10;
        var cAngles = new double[nc];
        for (int k = 0; k < nc; k++) cAngles[k] = number(i + k);
        i += nc;
        var gAngles = new double[ng];
        for (int k = 0; k < ng; k++) gAngles[k] = number(i + k);
        i += ng;
        int k0;
        int k1;
        switch (isym)
        {
            case 1: k0 = 1; k1 = 1; break;                            // 360
            case 2: k0 = 1; k1 = nc / 2 + 1; break;                   // about 0-180
            case 3: k0 = 3 * nc / 4 + 1; k1 = k0 + nc / 2; break;     // about 90-270
            case 4: k0 = 1; k1 = nc / 4 + 1; break;                   // about both planes
            default: k0 = 1; k1 = nc; break;
        }
        int nKept = k1 - k0 + 1;
        double conversion = number(23);
        double factor = conversion > 0 ? conversion : 1;
        var intensity = new double[nKept, ng];
        var storedC = new double[nKept];
        for (int s = 0; s < nKept; s++)
        {
            int c = (k0 - 1 + s) % Math.Max(1, nc);
            storedC[s] = nc > 0 ? cAngles[c] : 0;
            for (int gi = 0; gi < ng; gi++) intensity[s, gi] = number(i + s * ng + gi) * factor;
        }
        var result = new Photometry
        {
            Manufacturer = text(0),
            Name = text(8),
            Number = text(9),
            Ityp = integer(1),
            Isym = isym,
            Mc = nc,
            Dc = number(4),
            Ng = ng,
            Dg = number(6),
            LengthMm = number(12),
            WidthMm = number(13),
            HeightMm = number(14),
            LumLengthMm = number(15),
            LumWidthMm = number(16),
            Dff = number(21),
            Lorl = number(22),
            ConversionFactor = factor,
            TiltDeg = number(24),
            Lamps = lamps,
            DirectRatios = ratios,
            StoredC = storedC,
            Gamma = gAngles,
            Intensity = intensity,
        };
        neutralHeight(result);
        return result;

        double number(int k)
        {
            string s = l[k].Trim().Replace(',', '.');
            return double.TryParse(s, NumberStyles.Float, Inv, out double v) ? v : 0;
        }

        // An integer reading: a non-numeric value reads as 0.
        int integer(int k) => (int)Math.Round(number(k));

        string text(int k)
        {
            return k < l.Count ? l[k].Trim() : zenmevel.avg.A();
        }
    }

    /// <summary>
    /// A height under 10 mm on a luminaire whose name matches the pattern is noted and
    /// replaced with 53 mm.
    /// </summary>
    private static void neutralHeight(Photometry p)
    {
        if (p.HeightMm > 0 && p.HeightMm < 10
            && Regex.IsMatch(p.Name, zenmevel.avg.U(), RegexOptions.IgnoreCase))
        {
            p.Note = $"{zenmevel.avg.u()}{p.HeightMm:0}{zenmevel.avg.V()}";
            p.HeightMm = 53;
        }
    }
}

/// <summary>
/// One catalogue luminaire: its series, size, flux, colour and power, and the EULUMDAT file
/// of its photometry.
/// </summary>
public sealed class LuminaireEntry
{
    public string Series { get; set; } = zenmevel.avg.A();
    public string Variant { get; set; } = zenmevel.avg.A();
    public string Name { get; set; } = zenmevel.avg.A();
    public string File { get; set; } = zenmevel.avg.A();
    public double LengthMm { get; set; }
    public double WidthMm { get; set; }          // 0 for a round luminaire
    public double HeightMm { get; set; }
    public string ColourTemperature { get; set; } = zenmevel.avg.A();
    public string ColourRendering { get; set; } = zenmevel.avg.A();
    public string LampType { get; set; } = zenmevel.avg.A();
    public string Manufacturer { get; set; } = zenmevel.avg.A();
    public double PowerW { get; set; }
    public double FluxLm { get; set; }
    public double EfficacyLmPerW { get; set; }
    public bool Favorite { get; set; }
    public double? CosPhi { get; set; }
    public double? MountDiameterMinMm { get; set; }
    public double? MountDiameterMaxMm { get; set; }
    /// <summary>Data problems found for the luminaire.</summary>
    public List<string> Warnings { get; set; } = [];
    /// <summary>Placeable unless a warning marks its data as unusable.</summary>
    public bool Usable => !Warnings.Any(static w => w.StartsWith(zenmevel.avg.aoN(), StringComparison.Ordinal) || w.StartsWith(zenmevel.avg.aon(), StringComparison.Ordinal));
    /// <summary>length x width x height; diameter x height for a round luminaire.</summary>
    public string Size => WidthMm > 0
        ? $"{LengthMm:0}{zenmevel.avg.W()}{WidthMm:0}{zenmevel.avg.W()}{HeightMm:0}"
        : $"{zenmevel.avg.v()}{LengthMm:0}{zenmevel.avg.W()}{HeightMm:0}";

    /// <summary>A name composed from the catalogue data: type, watts, lumens, colour, size.</summary>
    public string SpecName()
    {
        System.Globalization.CultureInfo c = System.Globalization.CultureInfo.GetCultureInfo(zenmevel.avg.w());
        var parts = new List<string>();
        if (PowerW > 0) parts.Add(PowerW.ToString(zenmevel.avg.q(), c) + zenmevel.avg.X());
        if (FluxLm > 0) parts.Add(FluxLm.ToString(zenmevel.avg.o(), c) + zenmevel.avg.x());
        if (ColourTemperature.Trim().Length > 0) parts.Add(ColourTemperature.Trim().TrimEnd('K', 'К', ' ') + zenmevel.avg.Y());
        if (ColourRendering.Trim().Length > 0) parts.Add(zenmevel.avg.y() + ColourRendering.Trim());
        if (LengthMm > 0) parts.Add(Size + zenmevel.avg.Z());
        string type = LampType.IndexOf(zenmevel.avg.z(), StringComparison.OrdinalIgnoreCase) >= 0 ? zenmevel.avg.aa() : zenmevel.avg.aA();
        return parts.Count == 0 ? type : type + zenmevel.avg.aB() + string.Join(zenmevel.avg.aB(), parts);
    }
}
