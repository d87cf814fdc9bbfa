/*
 * Models one short-circuit point as an immutable record that holds positive- and zero-sequence
 * impedances for the maximum and minimum modes, and derives three-, two- and single-phase fault
 * currents, peak current and the time constant from them. Each public Extend variant turns its
 * conductor data into per-metre Z₁ and Z₀ plus a loop resistance, copies the notes list, and hands
 * off to the private Extend. That private method scales by length and parallel count, applies the
 * minimum-mode resistance factor and contacts, and returns a copy through `with`. The copy has
 * summed impedances and loops and one more ScElement, so extensions can be chained from a source
 * point.
 */
using System.Globalization;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Obvovio.Core.Conductors;

namespace Elrotia.Domain.Calc.ShortCircuit;

/// <summary>
/// Расчётные параметры КЗ для одной точки схемы по ГОСТ 28249-93.
///
/// Участки линии добавляются поэлементно через <see cref="Extend"/> / <see cref="ExtendWire"/> / <see cref="ExtendOverhead"/>.
/// Каждое расширение возвращает новый экземпляр с дополненным списком <see cref="Elements"/>.
///
/// Виды КЗ:
/// - <see cref="Ik3Max"/> — трёхфазное замыкание в максимальном режиме.
/// - <see cref="Ik2Min"/> — двухфазное КЗ, считается от <see cref="Ik3Min"/>.
/// - <see cref="Ik1Max"/> и <see cref="Ik1Min"/> — однофазное КЗ в максимальном и минимальном режиме.
/// </summary>
public sealed record ScPoint(string Name,
    Zc Z1Max, Zc? Z0Max,
    Zc Z1Min, Zc? Z0Min,
    bool AtTransformerBus,
    IReadOnlyList<ScNote> Notes) {
    /// <summary>
    /// Фазное напряжение 400/√3 В для расчёта Iкз₁ по методу петли.
    /// </summary>
    public const double U0 = 230.94010767585033;

    /// <summary>Сопротивление контактов автоматического выключателя, мОм.</summary>
    public const double FromBreakerContacts = 1.2;

    /// <summary>Сопротивление контактного соединения, мОм.</summary>
    public const double JointContacts = 0.2;

    /// <summary>Сопротивление цепи КЗ в максимальном режиме.</summary>
    public Zc Z1Max { get; init; } = Z1Max;

    /// <summary>Сопротивление нулевой последовательности в максимальном режиме; null, если неизвестно.</summary>
    public Zc? Z0Max { get; init; } = Z0Max;

    /// <summary>Сопротивление цепи КЗ в минимальном режиме.</summary>
    public Zc Z1Min { get; init; } = Z1Min;

    /// <summary>Сопротивление нулевой последовательности в минимальном режиме; null, если неизвестно.</summary>
    public Zc? Z0Min { get; init; } = Z0Min;

    /// <summary>
    /// Only the private Extend changes this value: it always sets it to false, so Kud treats any
    /// extended point as away from the transformer bus.
    /// </summary>
    public bool AtTransformerBus { get; init; } = AtTransformerBus;

    /// <summary>
    /// By default the single-phase method is GOST 28249-93, so the loop values below are ignored
    /// until Method is switched to LoopArithmetic.
    /// </summary>
    public ScOptions Opts { get; init; } = new ScOptions(Ik1Method.Gost28249, true, false, 65.0);

    public bool Ik1Unknown { get; init; }

    public bool Ik3Unknown { get; init; }

    /// <summary>
    /// Each extension appends one record, in order from the source, with that segment's own
    /// impedances and loops rather than running totals.
    /// </summary>
    public IReadOnlyList<ScElement> Elements { get; init; } = Array.Empty<ScElement>();

    /// <summary>
    /// Running sum of the segment loop resistances; it stays 0 on an unextended point, so the loop
    /// method falls back to the GOST formula there.
    /// </summary>
    public double LoopArithMax { get; init; }

    /// <summary>
    /// The same sum as LoopArithMax plus each segment's contact resistance; the minimum-mode factor
    /// is not applied to it.
    /// </summary>
    public double LoopArithMin { get; init; }

    /// <summary>
    /// Ik(3) ГОСТ 28249-93 Трёхфазное замыкание.
    /// </summary>
    public double Ik3Max(double uV = 400.0) => Gost28249.Ik3(Z1Max, uV);

    /// <summary>
    /// Ik(3) в минимальном режиме.
    /// </summary>
    public double Ik3Min => Gost28249.Ik3(Z1Min);

    /// <summary>Ik(3), кА; null — ток не определён.</summary>
    public double? Ik3Ka => Ik3Unknown ? null : Ik3Max();

    /// <summary>
    /// Ik(1) однофазное КЗ в максимальном режиме: по методу петли (U0 / LoopArithMax), если он выбран,
    /// иначе по ГОСТ 28249-93; null, если Z₀ неизвестно.
    /// </summary>
    public double? Ik1Max {
        get {
            // Without a known Z₀ no single-phase current is given, even when the loop method could
            // compute one from LoopArithMax.
            if (Z0Max is not { } z0) return null;
            // The loop branch needs a positive accumulated loop, which rules out division by zero
            // on a point with no segments.
            return Opts.Method == Ik1Method.LoopArithmetic && LoopArithMax > 0.0
                ? U0 / LoopArithMax
                : Gost28249.Ik1(Z1Max, z0);
        }
    }

    /// <summary>Ik(1) однофазное КЗ в минимальном режиме: по методу петли (U0 / LoopArithMin), если он выбран, иначе по ГОСТ 28249-93.</summary>
    public double? Ik1Min {
        get {
            // Mirrors Ik1Max but uses the minimum-mode Z₀, Z₁ and loop.
            if (Z0Min is not { } z0) return null;
            return Opts.Method == Ik1Method.LoopArithmetic && LoopArithMin > 0.0
                ? U0 / LoopArithMin
                : Gost28249.Ik1(Z1Min, z0);
        }
    }

    /// <summary>
    /// Ik(2) двухфазное КЗ
    /// </summary>
    public double Ik2Min => Gost28249.Ik2(Ik3Min);

    /// <summary>
    /// Кud и Iud — ударный коэффициент и ударный ток
    /// </summary>
    public double Kud(KudMethod m) => Gost28249.Kud(Z1Max, m, AtTransformerBus);
    /// <summary>
    /// Takes Ik3Max at the same voltage and multiplies it through Gost28249.Iud by Kud, so both
    /// depend on the maximum-mode Z₁.
    /// </summary>
    public double Iud(KudMethod m, double uV = 400.0) => Gost28249.Iud(Ik3Max(uV), Kud(m));

    /// <summary>
    /// Постоянная времени затухания апериодической составляющей.
    /// </summary>
    public double Ta => Gost28249.Ta(Z1Max);

    /// <summary>Наибольший ток КЗ для проверки отключающей способности: максимум из Ik3Max и Ik1Max.</summary>
    public double IkBreaking(double uV = 400.0) => Math.Max(Ik3Max(uV), Ik1Max ?? 0);

    /// <summary>Модуль сопротивления петли в минимальном режиме: по методу петли — LoopArithMin,
    /// иначе (2Z₁ + Z₀)/3, а без Z₀ — |Z₁|.</summary>
    public double LoopMinAbs {
        // The result comes from the same source as Ik1Min: the loop sum when that method applies,
        // otherwise the symmetrical-component loop; for example Z₁ = 30 + j10 and Z₀ = 90 + j30
        // give (150 + j50)/3, modulus about 52.7.
        get {
            if (Opts.Method == Ik1Method.LoopArithmetic && LoopArithMin > 0.0) return LoopArithMin;
            if (Z0Min is not { } z0) return Z1Min.Abs;
            return (2.0 * Z1Min + z0).Abs / 3.0;
        }
    }

    /// <summary>
    /// Дополняет эту точку участком медного или алюминиевого кабеля.
    /// </summary>
    /// <param name="peMm2">Сечение PE или PEN; null — как у фазы.</param>
    /// <param name="parallel">Число параллельных кабелей — сопротивление делится между ними.</param>
    /// <param name="contactsMOhm">Сопротивление контактов, мОм; учитывается, если включено в <see cref="Opts"/>.</param>
    public ScPoint Extend(string name, ConductorMaterial m, double sectionMm2,
        double? peMm2, double lengthM, int parallel = 1, double contactsMOhm = FromBreakerContacts)
    {
        // The notes are copied so the original point's list stays unchanged when an assumption
        // note is added.
        var notes = new List<ScNote>(Notes);
        (Zc z1, Zc z0, bool standard) = CableImpedance.PerMeter(m, sectionMm2, peMm2);
        // A parallel count of zero or less is treated as one cable.
        int par = Math.Max(1, parallel);
        // A non-standard section yields data for the next higher nominal section, and this note
        // records that assumption for the user.
        if (!standard)
            notes.Add(new ScNote(ValueOrigin.Assumption,
                $"{name}: кабель не по ГОСТ 28249 1993, ГОСТ 28249-93 табл. 1, фаза {sectionMm2:0.#} мм² — взят ближайший более высокий nominal"));
        // The loop resistance is scaled by length and divided among parallel cables the same way
        // the impedances are.
        double petlya = CableImpedance.LoopRecommendations1986(m, sectionMm2, peMm2) * lengthM / par;
        CultureInfo ru = CultureInfo.GetCultureInfo("ru-RU");
        string Fmt(double d, string format = "0.###") => d.ToString(format, ru);
        // The PE section is shown only when it differs from the phase section by more than 1e-6,
        // and the parallel count only when it is above one.
        return Extend(name, z1, z0, petlya, lengthM, par, contactsMOhm, notes,
            $"{(m == ConductorMaterial.Aluminium ? "Al" : "Cu")} {Fmt(sectionMm2)}{(peMm2 is double pe && Math.Abs(pe - sectionMm2) > 1e-6 ? $"; PE {Fmt(pe)}" : "")} мм², L = {Fmt(lengthM)} м{(par <= 1 ? "" : $", {par} кабеля параллельно")}; Z₁ = (R {Fmt(z1.R, "pn")} + jX {Fmt(z1.X, "gW")}) мОм/м, Z₀ = (R {Fmt(z0.R, "pn")} + jX {Fmt(z0.X, "gW")}) мОм/м",
            "прямая экстенсия по ГОСТ 28249-93 табл. 1");
    }

    /// <summary>
    /// Дополняет эту точку участком провода с заданными погонными сопротивлениями.
    /// </summary>
    /// <param name="r0">Активное погонное сопротивление фазы.</param>
    /// <param name="x0">Индуктивное погонное сопротивление фазы.</param>
    /// <param name="r0Neutral">Активное погонное сопротивление нулевого проводника; null — как у фазы.</param>
    /// <param name="parallel">Число параллельных линий — сопротивление делится между ними.</param>
    /// <param name="contactsMOhm">Сопротивление контактов, мОм; учитывается, если включено в <see cref="Opts"/>.</param>
    public ScPoint ExtendWire(string name, double r0, double x0, double? r0Neutral, double lengthM, int parallel = 1, double contactsMOhm = 1.2)
    {
        var notes = new List<ScNote>(Notes);
        int par = Math.Max(1, parallel);
        // A missing neutral resistance defaults to the phase value, so the neutral is taken to be
        // identical to the phase.
        double rN = r0Neutral ?? r0;
        CultureInfo ru = CultureInfo.GetCultureInfo("ru-RU");
        string Fmt(double d, string format = "0.###") => d.ToString(format, ru);
        notes.Add(new ScNote(ValueOrigin.Assumption, $"{name}: r₀ {Fmt(r0, "gW")}, x₀ {Fmt(x0, "gW")}, нейтраль {Fmt(rN, "gW")} мА/м, ГОСТ 28249-93"));
        // Z₀ per metre is (r₀ + rN) + j2x₀, so after the private Extend the segment's
        // zero-sequence term becomes (r₀ + 3rN) + j4x₀ per metre; with r₀ = rN = 1, x₀ = 0.1 and L
        // = 10 that is 40 + j4.
        return Extend(name, new Zc(r0, x0), new Zc(r0 + rN, 2.0 * x0),
            (r0 + rN) * 1.18 * lengthM / par, lengthM, par, contactsMOhm, notes,
            $"r₀ {Fmt(r0, "gW")}, x₀ {Fmt(x0, "gW")} мА/м, нейтраль {Fmt(rN, "gW")} мА/м, L = {Fmt(lengthM)} м{(par <= 1 ? "" : $", {par} линии параллельно")}",
            "прямая экстенсия по ГОСТ 28249-93 табл. 1");
    }

    /// <summary>
    /// Дополняет эту точку участком воздушной линии.
    /// </summary>
    public ScPoint ExtendOverhead(string name, OverheadConductor c, double lengthM,
        int parallel = 1, double contactsMOhm = 1.2)
    {
        // The overhead-line assumption note is always added, whatever the conductor data.
        var notes = new List<ScNote>(Notes) { new(ValueOrigin.Assumption, $"{name}: проводники болтовой разводки ГОСТ 839-80") };
        int par = Math.Max(1, parallel);
        CultureInfo ru = CultureInfo.GetCultureInfo("ru-RU");
        string Fmt(double d, string format = "0.###") => d.ToString(format, ru);
        // The zero-sequence input is the phase value plus the neutral value, for both R and X.
        return Extend(name, new Zc(c.R20OhmPerKm, c.X0OhmPerKm),
            new Zc(c.R20OhmPerKm + c.R20NeutralOhmPerKm, c.X0OhmPerKm + c.X0NeutralOhmPerKm),
            (c.R20OhmPerKm + c.R20NeutralOhmPerKm) * 1.18 * lengthM / par, lengthM, par, contactsMOhm, notes,
            $"{c.Title}: r₀ {Fmt(c.R20OhmPerKm, "gW")}+{Fmt(c.R20NeutralOhmPerKm, "gW")}, x₀ {Fmt(c.X0OhmPerKm, "pn")}+{Fmt(c.X0NeutralOhmPerKm, "pn")} Ом/км, L = {Fmt(lengthM)} м{(par <= 1 ? "" : $", {par} линии параллельно")}",
            $"r₀: {c.R20Source}; r₀ нейтрали: {c.R20NeutralSource}; x₀: {c.X0Source}." + " ГОСТ 839-80 табл. 19");
    }

    private ScPoint Extend(string name, Zc z1, Zc z0, double loop, double lengthM, int par, double contactsMOhm,
        List<ScNote> notes, string lineDesc, string basis)
    {
        // Length times per-metre impedance, divided by the parallel count, gives this segment's
        // impedance.
        Zc add1 = lengthM * z1 / par;
        Zc add0 = lengthM * z0 / par;
        // Converts the per-metre Z₀ input into the segment's zero-sequence term as 3·Z₀ − 2·Z₁, so
        // the Z₁ part cancels out of the loop (2Z₁ + Z₀)/3.
        Zc z0m = 3.0 * add0 + -2.0 * add1;
        double kr = Opts.MinRFactor;
        // Contact resistance is added only in the minimum mode and only when contacts are enabled
        // in the options.
        double contacts = Opts.Contacts ? contactsMOhm : 0.0;
        // Минимальный режим: R с коэффициентом Opts.MinRFactor плюс сопротивление контактов.
        Zc zMin1 = new Zc(add1.R * kr + contacts, add1.X);
        Zc z0Min = new Zc(add0.R * kr + contacts, add0.X);
        // Contacts added to both R values end up in z0mm's R with a net weight of one (3c − 2c).
        Zc z0mm = 3.0 * z0Min + -2.0 * zMin1;
        CultureInfo ru = CultureInfo.GetCultureInfo("ru-RU");
        string Fmt(double d, string format = "0.###") => d.ToString(format, ru);
        string heating = Opts.Heating ? "; по минимальным" : $"; ({Fmt(Opts.TempC)} °C, kr={Fmt(kr, "hG")})";
        // The element keeps null zero-sequence values when the point's Z₀ is unknown, which
        // matches the totals below.
        ScElement element = new(name, lineDesc, basis + heating +
            (contacts > 0.0 ? $"; контакты {Fmt(contacts)} мА" : ""),
            add1, Z0Max is not null ? z0m : null, zMin1,
            Z0Min is not null ? z0mm : null, loop, loop + contacts);
        // A null Z₀ stays null through every later extension, so single-phase currents stay
        // unavailable downstream of an unknown source.
        return this with
        {
            Name = name, Z1Max = Z1Max + add1, Z0Max = Z0Max is { } a0 ? a0 + z0m : null,
            Z1Min = Z1Min + zMin1, Z0Min = Z0Min is { } a0m ? a0m + z0mm : null,
            AtTransformerBus = false, Notes = notes, LoopArithMax = LoopArithMax + loop,
            LoopArithMin = LoopArithMin + loop + contacts,
            Elements = Elements.Append(element).ToList()
        };
    }
}
