/*
 * Loads a catalogue of overhead conductors from an embedded JSON resource on the first call to
 * All, Find, Source or Note, and keeps the conductors, source names and notes in static fields.
 * Read fills the source-name and note dictionaries before it builds the conductors, so that Src
 * can turn each column's source code into a name. Figures that are absent or not numbers become
 * NaN through Num. Complete checks for them, and Find returns only complete conductors.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Obvovio.Core.Conductors;

/// <summary>
/// An overhead line conductor: its mark, core count and cross-sections, the per-kilometre
/// resistances and reactances of phase and neutral, its current ratings and where each figure comes from.
/// </summary>
public sealed class OverheadConductor
{
    public string Mark { get; set; } = "";
    public int Cores { get; set; }
    public double PhaseMm2 { get; set; }
    public double NeutralMm2 { get; set; }
    /// <summary>
    /// Each figure is NaN when the catalogue entry lacks it or gives a non-number, because Read
    /// fills it through Num.
    /// </summary>
    public double R20OhmPerKm { get; set; }
    public double R20NeutralOhmPerKm { get; set; }
    public double X0OhmPerKm { get; set; }
    /// <summary>
    /// When the entry has no neutral reactance of its own, Read fills this from the same key it
    /// uses for X0OhmPerKm.
    /// </summary>
    public double X0NeutralOhmPerKm { get; set; }
    public double AllowableCurrentA { get; set; }
    public double OneSecondKa { get; set; }
    public double R90OhmPerKm { get; set; }

    // Per-column provenance.
    public string AssortmentSource { get; set; } = "";
    /// <summary>
    /// Holds the name that Src resolved from the entry's source code. When the code or its name
    /// cannot be found, it holds Src's fallback value.
    /// </summary>
    public string R20Source { get; set; } = "";
    /// <summary>
    /// The neutral's own source; where the catalogue gives none, the phase's R20 source.
    /// </summary>
    public string R20NeutralSource { get; set; } = "";
    public string CurrentSource { get; set; } = "";
    public string X0Source { get; set; } = "";
    public string R90Source { get; set; } = "";

    /// <summary>
    /// Read overwrites a zero-length title with one composed from mark, cores and phase
    /// cross-section.
    /// </summary>
    public string Title { get; set; } = zenmevel.avg.A();

    /// <summary>Whether every resistance, reactance and current figure is present.</summary>
    public bool Complete => !double.IsNaN(R20OhmPerKm) && !double.IsNaN(R20NeutralOhmPerKm)
                            && !double.IsNaN(X0OhmPerKm) && !double.IsNaN(X0NeutralOhmPerKm)
                            && !double.IsNaN(AllowableCurrentA) && !double.IsNaN(OneSecondKa);

    public override string ToString() => Title;
}

/// <summary>
/// The overhead conductors, read once from the embedded catalogue resource.
/// </summary>
public static class OverheadConductors
{
    /// <summary>
    /// EnsureLoaded throws InvalidOperationException when the assembly does not embed a resource by
    /// this name.
    /// </summary>
    public const string Resource = "obvovio.provoda_vl.json";

    /// <summary>
    /// EnsureLoaded assigns _all after the two dictionaries and tests it as its loaded flag. So
    /// once _all is non-null, _sources and _notes are set too.
    /// </summary>
    private static List<OverheadConductor>? _all;
    private static Dictionary<string, string>? _sources;
    private static Dictionary<string, string>? _notes;

    public static IReadOnlyList<OverheadConductor> All { get { EnsureLoaded(); return _all!; } }

    /// <summary>
    /// The complete conductor of a given mark, core count and phase cross-section;
    /// a positive <paramref name="neutralMm2"/> also selects the neutral cross-section.
    /// null when no conductor matches.
    /// </summary>
    public static OverheadConductor? Find(string mark, int cores, double phaseMm2, double neutralMm2 = 0) =>
        All.FirstOrDefault(c => c.Complete && string.Equals(c.Mark, mark, StringComparison.OrdinalIgnoreCase)
                                && c.Cores == cores && Math.Abs(c.PhaseMm2 - phaseMm2) < 1e-6
                                && (neutralMm2 <= 0 || Math.Abs(c.NeutralMm2 - neutralMm2) < 1e-6));

    public static string Source(string code)
    {
        EnsureLoaded();
        // An unknown code comes back unchanged, so Source("x") with no "x" entry returns "x".
        return _sources!.TryGetValue(code, out string? source) ? source : code;
    }

    public static string Note(string key)
    {
        EnsureLoaded();
        // A missing key yields the same default that Read uses for absent strings.
        return _notes!.TryGetValue(key, out string? note) ? note : zenmevel.avg.A();
    }

    private static void EnsureLoaded()
    {
        // The early return makes loading happen once. If reading throws, _all stays null and the
        // next access tries again.
        if (_all != null) return;
        var all = new List<OverheadConductor>();
        var sources = new Dictionary<string, string>();
        var notes = new Dictionary<string, string>();

        using Stream stream = typeof(OverheadConductors).Assembly.GetManifestResourceStream(Resource)
            ?? throw new InvalidOperationException($"Resource '{Resource}' is not embedded.");
        // Read fills local collections, and the fields are published only after the whole resource
        // has parsed.
        Read(stream, all, sources, notes);
        _sources = sources; _notes = notes; _all = all;
    }

    /// <summary>
    /// Reads a conductor catalogue from a JSON stream: its source names, its notes and its marks.
    /// </summary>
    public static void Read(Stream s, List<OverheadConductor> into, Dictionary<string, string> sources, Dictionary<string, string> notes)
    {
        // The using disposes the parsed document when Read returns, so only copied strings and
        // numbers outlive it.
        using var d = JsonDocument.Parse(s);
        JsonElement root = d.RootElement;
        // The source-name object is required: GetProperty throws KeyNotFoundException when it is
        // missing. A repeated name keeps its last value.
        foreach (JsonProperty source in root.GetProperty(zenmevel.avg.b()).EnumerateObject())
            sources[source.Name] = source.Value.GetString() ?? zenmevel.avg.A();
        // The notes object is optional; without it the notes dictionary stays as passed in.
        if (root.TryGetProperty(zenmevel.avg.C(), out JsonElement notesElement))
            foreach (JsonProperty note in notesElement.EnumerateObject())
                notes[note.Name] = note.Value.GetString() ?? zenmevel.avg.A();

        // Conductors are appended to the caller's list, which is not cleared first.
        foreach (JsonElement m in root.GetProperty(zenmevel.avg.c()).EnumerateArray())
        {
            // Unlike the Num fields, Cores is read with GetInt32, so a missing or non-integer
            // value throws instead of becoming NaN.
            var conductor = new OverheadConductor
            {
                Mark = m.GetProperty(zenmevel.avg.D()).GetString() ?? zenmevel.avg.A(),
                Cores = m.GetProperty(zenmevel.avg.d()).GetInt32(),
                PhaseMm2 = Num(zenmevel.avg.E(), in m),
                NeutralMm2 = Num(zenmevel.avg.e(), in m),
                R20OhmPerKm = Num(zenmevel.avg.F(), in m),
                R20NeutralOhmPerKm = Num(zenmevel.avg.f(), in m),
                X0OhmPerKm = Num(zenmevel.avg.G(), in m),
                X0NeutralOhmPerKm = m.TryGetProperty(zenmevel.avg.L(), out _) ? Num(zenmevel.avg.L(), in m) : Num(zenmevel.avg.G(), in m),
                AllowableCurrentA = Num(zenmevel.avg.g(), in m),
                OneSecondKa = Num(zenmevel.avg.H(), in m),
                R90OhmPerKm = Num(zenmevel.avg.h(), in m),
                AssortmentSource = Src(zenmevel.avg.I(), ref sources, in m),
                R20Source = Src(zenmevel.avg.i(), ref sources, in m),
                CurrentSource = Src(zenmevel.avg.J(), ref sources, in m),
                X0Source = Src(zenmevel.avg.j(), ref sources, in m),
                R90Source = Src(zenmevel.avg.K(), ref sources, in m),
                Title = m.TryGetProperty(zenmevel.avg.k(), out JsonElement title) ? title.GetString() ?? zenmevel.avg.A() : zenmevel.avg.A(),
            };
            // This is set outside the initializer because its fallback needs R20Source to be
            // filled first.
            conductor.R20NeutralSource = Src(zenmevel.avg.l(), ref sources, in m);
            if (conductor.R20NeutralSource.Length == 0) conductor.R20NeutralSource = conductor.R20Source;
            // PhaseMm2 is formatted with the invariant culture, so a section of 16.5 prints as
            // 16.5 whatever the current culture.
            if (conductor.Title.Length == 0)
                conductor.Title = $"{conductor.Mark}{zenmevel.avg.M()}{conductor.Cores}{zenmevel.avg.m()}{conductor.PhaseMm2.ToString(CultureInfo.InvariantCulture)}";
            into.Add(conductor);
        }
    }

    /// <summary>
    /// Any value kind other than Number, such as a string or null, yields NaN. That NaN makes
    /// Complete false, so Find skips the conductor.
    /// </summary>
    private static double Num(string key, in JsonElement m) =>
        m.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : double.NaN;

    /// <summary>
    /// Resolves a source in two steps: the entry's source object gives a code under key, and the
    /// catalogue's source dictionary maps that code to a name. If any step is missing, the result
    /// is the default.
    /// </summary>
    private static string Src(string key, ref Dictionary<string, string> s, in JsonElement m) =>
        m.TryGetProperty(zenmevel.avg.N(), out JsonElement sources) && sources.TryGetProperty(key, out JsonElement code)
        && s.TryGetValue(code.GetString() ?? zenmevel.avg.A(), out string? name)
            ? name : zenmevel.avg.A();
}
