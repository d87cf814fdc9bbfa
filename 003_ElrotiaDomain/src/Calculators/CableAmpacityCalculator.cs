using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;

namespace Elrotia.Domain.Calculators;

/// <summary>Calculation engine for the ampacity (allowed current) of a cable by PUE 7 and GOST 31996-2012.</summary>
public static class CableAmpacityCalculator
{
    /// <summary>Nominal (design) conductor temperature of the table: 65 °C for PUE; for GOST — 90 °C for XLPE, otherwise 70 °C.</summary>
    public static double ConductorTempC(AmpacityStandard std, bool xlpe) =>
        std == AmpacityStandard.Pue ? 65.0 : xlpe ? 90.0 : 70.0;

    /// <summary>Reference ambient temperature of the table's K multiplier (°C).</summary>
    public static double BaseAmbientC(InstallationMethod m) => UsesGroundColumn(m) ? 15.0 : 25.0;

    /// <summary>The default ambient temperature (°C) with no input: 15 °C for ground/in a pipe in the ground, otherwise 25 °C.</summary>
    public static double DefaultAmbientC(InstallationMethod m) =>
        m is InstallationMethod.Ground or InstallationMethod.PipeInGround ? 15.0 : 25.0;

    /// <summary>Whether the current load-capacity table uses the “in-ground” column for the method.</summary>
    public static bool UsesGroundColumn(InstallationMethod m) => m == InstallationMethod.Ground;

    /// <summary>
    /// Temperature derating factor Kt = √[(θ_conductor − θ_ambient)/(θ_conductor − θ_base)];
    /// 0 when the ambient or the base temperature is not below the conductor temperature.
    /// </summary>
    public static double TemperatureFactor(double conductorC, double baseC, double ambientC)
    {
        if (ambientC >= conductorC || baseC >= conductorC) return 0.0;
        return Math.Sqrt((conductorC - ambientC) / (conductorC - baseC));
    }

    /// <summary>
    /// Group correction factor for cables laid directly in the ground, by spacing between cables
    /// (under 200 mm, 200 mm and more, 300 mm and more). More than 6 cables — no data.
    /// </summary>
    public static double? GroundGroupFactor(int count, int spacingMm)
    {
        if (count <= 1) return 1.0;
        if (count > 6) return null; // more than 6 cables — outside the table

        double[] row = spacingMm >= 300 ? [1.00, 0.93, 0.90, 0.87, 0.86, 0.85]
                     : spacingMm >= 200   ? [1.00, 0.92, 0.87, 0.84, 0.82, 0.81]
                     :                   [1.00, 0.90, 0.85, 0.80, 0.78, 0.75];
        return row[count - 1];
    }

    /// <summary>
    /// Group correction factor for cables in ducts/bundles.
    /// <see cref="DuctLoadMode.HighUtilization"/> — 0.67 for up to 4 cables, 0.6 for 5, no data for more;
    /// otherwise by the cable construction, up to 18 cables.
    /// </summary>
    public static double? DuctGroupFactor(int count, CableConstruction c, DuctLoadMode mode) => mode switch
    {
        _ when count <= 1 => 1.0,
        DuctLoadMode.HighUtilization => count switch { <= 4 => 0.67, 5 => 0.60, _ => null },
        _ when c == CableConstruction.SingleCore => count switch
        {
            <= 4 => 1.00, <= 6 => 0.85, <= 9 => 0.75,
            <= 11 => 0.70, <= 14 => 0.65, <= 18 => 0.60, _ => null,
        },
        _ => count switch
        {
            2 => 0.85, <= 9 => 0.75,
            <= 11 => 0.70, <= 14 => 0.65, <= 18 => 0.60, _ => null,
        },
    };

    /// <summary>
    /// Soil correction factor for <b>ground</b> laying (thermal resistance of the soil):
    /// up to 1.0 K·m/W — 1.05; up to 1.6 — 1.0; up to 2.5 — 0.87; more — 0.75.
    /// </summary>
    public static double SoilFactor(double resistivity) => resistivity switch
    {
        <= 1.0 => 1.05,
        <= 1.6 => 1.0,
        <= 2.5 => 0.87,
        _ => 0.75,
    };

    /// <summary>Sections table of the chosen standard, ascending: PUE by conductor material; GOST by material and insulation.</summary>
    public static IReadOnlyList<double> Sections(AmpacityStandard std, AmpacityInput inp) => (std == AmpacityStandard.Pue
        ? AmpacityTables.PueSections(inp.Material)
        : AmpacityTables.GostSections(inp.Material, inp.Xlpe)).OrderBy(x => x).ToList();

    /// <summary>Allowed current for one cable of the specified standard and section (PUE 7 or GOST 31996-2012). Returns components of the calculation too.</summary>
    public static AmpacityResult Calculate(AmpacityStandard std, AmpacityInput inp, double sectionMm2)
    {
        int parallel = Math.Max(1, inp.Parallel);
        bool ground = UsesGroundColumn(inp.Method);
        var r = new AmpacityResult { SectionMm2 = sectionMm2, Parallel = parallel };

        double? table;
        string basis;
        double kCores = 1.0; // core-count correction factor of the table
        string groundTag = ground ? "в грунте" : "на воздухе";
        if (std == AmpacityStandard.Pue)
        {
            if (inp.Xlpe) return r with { Basis = "ПУЭ 7, табл. 1.3.7—1.3.12 (табл. 1.3.16, 1.3.18) — только ПВХ; группы с изоляцией из сшитого полиэтилена отсутствуют", NoData = "для кабелей с изоляцией из сшитого полиэтилена данные о длительно допустимом токе по ПУЭ 7 отсутствуют" };
            string tableNo = $"ПУЭ 7, табл. {AmpacityTables.PueTableNo(inp.Material)}";
            if (inp.Construction == CableConstruction.SingleCore)
            {
                if (ground) return r with { Basis = tableNo, NoData = "для одножильного кабеля таблица «в земле» не предусмотрена (ПУЭ 7, табл. 1.3.18, 1.3.25, 1.3.27)" };
                table = AmpacityTables.Pue(inp.Material, CableConstruction.SingleCore, 1, false, sectionMm2);
                basis = tableNo + " (одножильный кабель, на воздухе)";
            }
            else
            {
                int column = inp.ThreePhase ? 3 : 2; // loaded cores: 3 for a three-phase line, 2 for a single-phase one
                table = AmpacityTables.Pue(inp.Material, CableConstruction.MultiCore, column, ground, sectionMm2);
                basis = inp.ThreePhase
                    ? $"{tableNo}, «3 нагруженные жилы» {groundTag}"
                    : $"{tableNo}, «2 нагруженные жилы» {groundTag}";
                if (inp.Material == ConductorMaterial.Aluminium && inp.Cores == 4) { kCores = 0.92; basis += "; Ктабл=0,92 (4-жильный алюминиевый)"; }
            }
        }
        else // GOST 31996-2012
        {
            string tableNo = $"ГОСТ 31996, табл. {AmpacityTables.GostTableNo(inp.Material, inp.Xlpe)}";
            table = AmpacityTables.Gost(inp.Material, inp.Xlpe, inp.Construction, ground, sectionMm2);
            if (inp.Construction == CableConstruction.SingleCore)
            {
                basis = $"{tableNo}, одножильный кабель {groundTag}";
            }
            else
            {
                basis = $"{tableNo}, многожильный кабель {groundTag}";
                // correction k = 0.93 for cables with 5 or more cores and for four-core cables of a three-phase line
                if (inp.Cores >= 5 || (inp.Cores == 4 && inp.ThreePhase)) { kCores = 0.93; basis += $"; Ктабл=0,93 ({inp.Cores} жил(ы))"; }
            }
        }
        if (inp.Method == InstallationMethod.PipeInGround) basis += "; в трубе — прокладка до 2-х кабелей в одной трубе ПНД Ø160 мм, в табличной зоне – табличная таблица «в земле», с коэффициентами Kп=0,9 — под полом, Kтр=1,04/0,901 – 3/1-фаз";
        if (inp.Method == InstallationMethod.DuctBundle) basis += "; в пучке в блоках — Ктаб=0,89 (4-жильный), Ктаб=0,85 (однофазный) для кабелей в трубах и каналах при нагрузке не выше 30 % (ГОСТ 31996, табл. 7.7 – до 6 кабелей, проложенных рядом)";

        r = r with { TableA = table, Basis = basis, Kcores = kCores };

        if (table is null)
            return r with { NoData = inp.Construction == CableConstruction.SingleCore
                ? (std == AmpacityStandard.Pue ? "для одножильного кабеля таблица «в земле» не предусмотрена (ПУЭ 7, табл. 1.3.18, 1.3.25, 1.3.27)" : "для одножильного кабеля таблица «в земле» в ГОСТ 31996 не предусмотрена")
                : "в выбранном наборе жил кабеля в таблицах данный кабель не представлен" };

        double ambient = inp.AmbientC ?? DefaultAmbientC(inp.Method);
        double kT = TemperatureFactor(ConductorTempC(std, inp.Xlpe), BaseAmbientC(inp.Method), ambient);
        r = r with { Kt = kT };
        if (kT <= 0) return r with { NoData = $"расчётная температура окружающей среды ({ambient:0.#} °C) не ниже длительно допустимой температуры жилы — нагрузочная способность по таблице токов неприменима; для такого режима применимы расчётные методы согласно ПУЭ" };

        // number of cables laid nearby — at least the own parallel cables
        int count = Math.Max(parallel, inp.CablesNearby);
        double? kGroup = inp.GroupFactorOverride ?? GroupFactor(inp, count);
        r = r with { Kgroup = kGroup };
        if (kGroup is null) return r with { NoData = $"{count} кабелей, проложенных рядом, в выбранном способе прокладки ({GroupTableName(inp.Method)}) — таблица поправочных коэффициентов не рассчитана на такое число кабелей" };

        double kSoil = inp.Method == InstallationMethod.Ground ? SoilFactor(inp.SoilResistivity) : 1.0;
        r = r with { Ksoil = kSoil };

        return r with { AllowedA = parallel * table.Value * kT * kGroup.Value * kSoil * kCores };
    }

    /// <summary>Correction factor for several cables installed nearby, by the installation method.</summary>
    public static double? GroupFactor(AmpacityInput inp, int count) => inp.Method switch
    {
        InstallationMethod.DuctBundle => DuctGroupFactor(count, inp.Construction, inp.DuctMode),
        InstallationMethod.Ground or InstallationMethod.PipeInGround => GroundGroupFactor(count, inp.SpacingMm),
        _ => inp.AirTouching ? DuctGroupFactor(count, inp.Construction, inp.DuctMode) : 1.0, // touching cables in the air
    };

    public static string GroupTableName(InstallationMethod m) => m is InstallationMethod.Ground or InstallationMethod.PipeInGround
        ? "табл. 1.3.27, десятка «в земле»" : "табл. 1.3.21—1.3.23 / 1.3.26, десятка «на воздухе / в пучке»";

    /// <summary>Minimum conductor section (mm²) by the thermal strength criterion of a phase conductor for SC current <paramref name="ikzKa"/> (kA) during time <paramref name="tSeconds"/> (s).</summary>
    public static double MinSectionForShortCircuit(double ikzKa, double tSeconds, ConductorMaterial m, bool xlpe) =>
        ikzKa <= 0 || tSeconds <= 0 ? 0.0
        : ikzKa * 1000.0 * Math.Sqrt(tSeconds) / CableCatalog.ShortCircuitCoefficient(m, xlpe);
}
