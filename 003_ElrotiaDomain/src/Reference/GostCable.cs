namespace Elrotia.Domain.Reference;

/// <summary>Источник справочных данных по кабелям — ГОСТ 31996—2012 «Кабели силовые с пластмассовой изоляцией на напряжение 0,66; 1 и 3 кВ. Общие технические условия».</summary>
public static class GostCable
{
    public const string Source = "ГОСТ 31996-2012";
    public const double FireBarrierMm = 0.4; // толщина огнестойкого барьера, мм

    const double TapeCover = .75, WireCover = .9; // заполнение объёма при броне из стальной ленты / проволоки
    static readonly double[] Sections = { 1.5, 2.5, 4, 6, 10, 16, 25, 35, 50, 70, 95, 120, 150, 185, 240, 300, 400, 500, 630, 800, 1000 };
    const double FillShare = .8, SectorFill = .9;

    /// <summary>Стандартные сечения жилы по ГОСТ 31996.</summary>
    public static IReadOnlyList<double> StandardSections => Sections;

    static bool Near(double x, double y) => Math.Abs(x - y) < 1e-6;

    /// <summary>Толщина изоляции жилы (мм) для сшитого полиэтилена и ПВХ; на 0,66 кВ до 50 мм² — пониженные значения.</summary>
    public static double InsulationMm(CableInsulation kind, double sectionMm2, double voltageKv)
    {
        var low = voltageKv <= .66 + 1e-9 && sectionMm2 <= 50 + 1e-9;
        if (kind == CableInsulation.Xlpe)
        {
            if (low) return sectionMm2 <= 16 ? .6 : sectionMm2 <= 35 ? .8 : .9;
            return sectionMm2 <= 16 ? .7
                : sectionMm2 <= 35 ? .9
                : sectionMm2 <= 50 ? 1.0
                : sectionMm2 <= 95 ? 1.1
                : sectionMm2 <= 120 ? 1.2
                : sectionMm2 <= 150 ? 1.4
                : sectionMm2 <= 185 ? 1.6
                : sectionMm2 <= 240 ? 1.7
                : sectionMm2 <= 300 ? 1.8
                : sectionMm2 <= 400 ? 2.0
                : sectionMm2 <= 500 ? 2.2
                : sectionMm2 <= 630 ? 2.4
                : sectionMm2 <= 800 ? 2.6
                : 2.8;
        }
        if (low) return sectionMm2 <= 2.5 ? .6 : sectionMm2 <= 6 ? .7 : sectionMm2 <= 16 ? .9 : sectionMm2 <= 35 ? 1.1 : 1.3;
        return sectionMm2 <= 2.5 ? .8
            : sectionMm2 <= 16 ? 1.0
            : sectionMm2 <= 35 ? 1.2
            : sectionMm2 <= 70 ? 1.4
            : sectionMm2 <= 120 ? 1.6
            : sectionMm2 <= 150 ? 1.8
            : sectionMm2 <= 185 ? 2.0
            : sectionMm2 <= 240 ? 2.2
            : sectionMm2 <= 300 ? 2.4
            : sectionMm2 <= 400 ? 2.6
            : sectionMm2 <= 800 ? 2.8
            : 3.0;
    }

    /// <summary>Диаметр жилы (мм): однопроволочная, многопроволочная и уплотнённая.</summary>
    static readonly Dictionary<double, double> Solid = new() { [1.5] = 1.5, [2.5] = 1.9, [4] = 2.4, [6] = 2.9, [10] = 3.7, [16] = 4.6 };

    static readonly Dictionary<double, double> Stranded = new()
    {
        [16] = 5.3, [25] = 6.6, [35] = 7.9, [800] = 37.6, [1000] = 42.2
    };

    static readonly Dictionary<double, double> Compacted = new()
    {
        [50] = 8.6, [70] = 10.2, [95] = 12, [120] = 13.5, [150] = 15, [185] = 16.8, [240] = 19.2,
        [300] = 21.6, [400] = 24.6, [500] = 27.6, [630] = 32.5
    };

    public static double? ConductorMm(Models.ConductorMaterial material, double sectionMm2)
    {
        // GOST 31996: standard sections; solid up to 10 mm2 (aluminium up to 16 mm2), compacted 50 mm2 and above, stranded in between
        var s = Sections.FirstOrDefault(x => Near(x, sectionMm2));
        if (s <= 0) return null;
        var alu = material == Models.ConductorMaterial.Aluminium;
        if (alu && s < 2.5) return null;
        if (s <= (alu ? 16 : 10)) return Solid[s];
        if (Compacted.TryGetValue(s, out var compacted)) return compacted;
        return Stranded.TryGetValue(s, out var stranded) ? stranded : null;
    }

    /// <summary>Толщина внутренней оболочки многожильного кабеля (мм) по диаметру скрутки.</summary>
    public static double InnerSheathMm(double assemblyMm) =>
        assemblyMm <= 25 ? 1.0 : assemblyMm <= 35 ? 1.2 : assemblyMm <= 45 ? 1.4 : assemblyMm <= 60 ? 1.6 : assemblyMm <= 80 ? 1.8 : 2.0;

    /// <summary>Толщина наружной оболочки (мм) по диаметру под оболочкой, не менее 1.4 для одножильных и 1.8 для многожильных.</summary>
    public static double SheathMm(double underMm, int cores)
    {
        var t = underMm <= 6 ? 1.2 : underMm <= 15 ? 1.5 : underMm <= 20 ? 1.7 : underMm <= 30 ? 1.9 : underMm <= 40 ? 2.1 : underMm <= 50 ? 2.3 : underMm <= 60 ? 2.5 : 3.0;
        return Math.Max(t, cores <= 1 ? 1.4 : 1.8);
    }

    /// <summary>Толщина стальной ленты брони (мм) по диаметру под бронёй: 0.3 … 0.8.</summary>
    public static double ArmorTapeMm(double underMm) => underMm <= 30 ? .3 : underMm <= 70 ? .5 : .8;

    /// <summary>Диаметр проволоки брони (мм) по диаметру под бронёй: 0.8 … 3.15.</summary>
    public static double ArmorWireMm(double underMm) => underMm <= 10 ? .8 : underMm <= 15 ? 1.25 : underMm <= 25 ? 1.6 : underMm <= 35 ? 2.0 : underMm <= 60 ? 2.5 : 3.15;

    /// <summary>Толщина защитного шланга поверх брони (мм): полиэтиленового — 1.8 … 2.8; поливинилхлоридного — 1.8 … 3.1.</summary>
    public static double HoseMm(double underArmorMm, bool polyethylene)
    {
        var under = underArmorMm;
        return polyethylene
            ? under <= 30 ? 1.8 : under <= 40 ? 2.1 : under <= 50 ? 2.4 : under <= 60 ? 2.5 : 2.8
            : under <= 20 ? 1.8 : under <= 30 ? 2.0 : under <= 40 ? 2.2 : under <= 50 ? 2.4 : under <= 60 ? 2.6 : 3.1;
    }

    /// <summary>Конструкция кабеля по маркировке: материал жилы, изоляция, броня, защитный шланг, огнестойкость, пониженное дымовыделение.</summary>
    public static CableDesign? Design(string mark)
    {
        if (string.IsNullOrWhiteSpace(mark)) return null;
        var m = mark.Replace(" ", "").Replace('A', 'А').Replace('B', 'В').Replace('K', 'К');
        if (m.IndexOf('Э') >= 0) return null; // экранированные не входят в ГОСТ 31996
        var rx = MarkRx.Match(m);
        if (!rx.Success) return null;
        var tail = rx.Groups[5].Value;
        if (tail.StartsWith("PH3", StringComparison.Ordinal)) return null;
        // Допустимы только известные суффиксы маркировки.
        if (tail.Length > 0
            && !tail.StartsWith("Pg", StringComparison.Ordinal)
            && !tail.StartsWith("Pm", StringComparison.Ordinal)
            && !tail.StartsWith("Ch", StringComparison.Ordinal)) return null;
        CableInsulation insulation = rx.Groups[2].Value.TrimStart('Y') switch
        {
            "хппъ" => CableInsulation.Xlpe,
            "пэпъ" => CableInsulation.HalogenFree,
            _ => CableInsulation.Pvc,
        };
        var armorGroup = rx.Groups[4].Value;
        var armor = armorGroup.Length == 0 ? CableArmor.None
            : armorGroup[0] == 'Б' ? CableArmor.Tapes : CableArmor.Wires;
        return new CableDesign(
            rx.Groups[1].Length > 0 ? Models.ConductorMaterial.Aluminium : Models.ConductorMaterial.Copper,
            insulation,
            armor,
            rx.Groups[3].Value is "г" or "G",
            tail.Contains("A", StringComparison.OrdinalIgnoreCase),
            tail.Contains("LS", StringComparison.OrdinalIgnoreCase) || tail.IndexOf('б', StringComparison.OrdinalIgnoreCase) >= 0);
    }

    public static GostCableResult? Compute(string mark, int cores, double sectionMm2, double? voltageKv = null)
        => Design(mark) is { } d ? Compute(d, cores, sectionMm2, voltageKv) : null;

    public static GostCableResult? Compute(CableDesign design, int cores, double sectionMm2, double? voltageKv = null)
    {
        if (cores < 1 || cores > 5) return null;
        if (cores == 1 && design.Armor != CableArmor.None) return null; // бронированные — только многожильные

        var section = sectionMm2; // жила, мм²
        var kv = voltageKv is { } v && (Near(v, .66) || Near(v, 1)) ? v : (section <= 50 + 1e-9 ? .66 : 1.0);
        if (Near(kv, .66) && section > 50 + 1e-9) return null; // 0,66 кВ допускает сечение не выше 50 мм²

        if (ConductorMm(design.Material, section) is not { } dj) return null;
        var di = InsulationMm(design.Insulation, section, kv);
        var ksi = design.FireResistant ? FireBarrierMm : 0d;
        var sector = cores >= 3 && section >= 70 - 1e-9; // сектор 3—5 жил от 70 мм²
        double du, diam;
        if (sector)
        {
            if (!SectorR[cores].TryGetValue(section, out var rsec)) return null;
            du = rsec; // размер секторной жилы, мм
            diam = 2 * (rsec + ksi + di);
        }
        else
        {
            du = dj;
            diam = (dj + 2 * ksi + 2 * di) * Trays.CableGeometry.BundleFactor(cores);
        }

        // Внутренняя оболочка — под общей, если жил несколько.
        var dohg = cores > 1 ? InnerSheathMm(diam) : 0d;
        var underSheath = diam + 2 * dohg; // диаметр под наружной оболочкой, мм
        double dpvh, overSheath, armorMm = 0, ploskLenty = 0;
        if (design.Armor == CableArmor.None)
        {
            dpvh = SheathMm(underSheath, cores);
            overSheath = underSheath + 2 * dpvh;
        }
        else
        {
            double overArmor;
            if (design.Armor == CableArmor.Tapes)
            {
                armorMm = ArmorTapeMm(underSheath);
                overArmor = underSheath + 4 * armorMm; // две ленты
                ploskLenty = Math.PI * (underSheath + 2 * armorMm) * 2 * armorMm * TapeCover;
            }
            else
            {
                armorMm = ArmorWireMm(underSheath);
                overArmor = underSheath + 2 * armorMm;
                ploskLenty = Math.PI * (underSheath + armorMm) * armorMm * Math.PI / 4 * WireCover;
            }
            // Полиэтиленовый / ПВХ-защитный шланг поверх брони (ГОСТ 31996).
            dpvh = HoseMm(underSheath, design.PolyethyleneHose);
            overSheath = overArmor + 2 * dpvh;
            underSheath = overArmor;
        }

        overSheath = Math.Round(overSheath, 1); // наружный диаметр, мм — с точностью до 0.1
        // Площади сечения элементов, мм².
        var assembly = cores * section; // жилы, мм²
        var insSquare = design.Insulation == CableInsulation.Xlpe ? .93 : design.LowSmoke ? 1.55 : 1.45; // плотность изоляции, г/см³
        var insolin = sector
            ? Math.Max(0d, Math.PI * diam * diam / 4 - assembly / .9) // межжильный зазор сектора
            : cores * Math.PI / 4 * (Math.Pow(dj + 2 * ksi + 2 * di, 2) - dj * dj);
        var insLy = sector ? Math.PI * diam * diam / 4 : cores * Math.PI / 4 * Math.Pow(dj + 2 * ksi + 2 * di, 2);
        var du2 = diam + 2 * dohg;
        var vnohg = cores > 1
            ? Math.Max(0d, Math.PI * du2 * du2 / 4 - insLy) * (sector ? 1.0 : FillShare) // зазор под скруткой заполнен не полностью
            : 0d;
        var vnopvh = 0.7853981633974483 * (overSheath * overSheath - underSheath * underSheath);
        var vnu = design.LowSmoke ? 1.65 : 1.5;
        double MetalDensity() => design.Material == Models.ConductorMaterial.Copper ? 8.89 : 2.7;
        double SheathDensity() => design.PolyethyleneHose ? .95 : vnu;

        var m = assembly * MetalDensity()
            + insolin * insSquare
            + vnohg * vnu
            + ploskLenty * 7.85
            + vnopvh * SheathDensity();

        return new GostCableResult(design, kv, cores, section, du, sector, ksi, di, Math.Round(diam, 2), dohg, armorMm, dpvh, overSheath, Math.Round(m));
    }

    // Размер секторной жилы (мм) по числу жил и сечению.
    static readonly Dictionary<int, Dictionary<double, double>> SectorR = new()
    {
        [3] = new() { [25] = 6.7, [35] = 7.5, [50] = 8.8, [70] = 10.1, [95] = 11.5, [120] = 12.7, [150] = 14.2, [185] = 15.8, [240] = 17.9, [300] = 20.0, [400] = 22.9 },
        [4] = new() { [25] = 7.6, [35] = 8.7, [50] = 10.2, [70] = 11.8, [95] = 13.7, [120] = 15.1, [150] = 16.8, [185] = 18.7, [240] = 21.2, [300] = 23.6, [400] = 27.0 },
        [5] = new() { [25] = 8.9, [35] = 10.1, [50] = 11.8, [70] = 13.5, [95] = 15.7, [120] = 17.3, [150] = 19.3, [185] = 21.4, [240] = 24.3 },
    };

    /// <summary>Разбор маркировки кабеля по ГОСТ 31996.</summary>
    static readonly System.Text.RegularExpressions.Regex MarkRx = new(@"^([AА])?К[ГG][пвPV][123]?(W|(?:(?:Y)?(?:пвпъ|пэпъ|хппъ|Yпвпъ)))?([гG])?([aа])?Нг(?:\((?:HF|ХП)\)|-(?:HF|ХП)|(?:lsj|LSJ|ls|LS(?![A-Z])|ЛС)?(?![A-Z]))(.*)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
