using System;
using System.Collections.Generic;
using System.Linq;
using Elrotia.Domain.Models;

namespace Elrotia.Domain.Reference
{
    /// <summary>
    /// Каталог кабелей.
    /// Системные марки: допустимые токи кабелей с медными и алюминиевыми жилами
    /// при прокладке в воздухе и в земле, активное и индуктивное сопротивление.
    /// Пользовательские и проектные марки добавляются к системным.
    /// </summary>
    public static partial class CableCatalog
    {
        public const string DefaultName = "ВВГнг(А)-LS";   // ВВГнг(А)-LS — по умолчанию
        public const int MaxParallel = 6;                     // макс. параллельных линий в одной трассе
        public const double PreferredMaxSectionMm2 = 240.0;    // до этого сечения по умолчанию; больше — ставим параллельно

        private const double RhoCopper = 22.5;       // ρ медных жил, Ом·мм²/км
        private const double RhoAluminium = 36.0;    // ρ алюминиевых жил, Ом·мм²/км
        private const double DefaultReactance = 0.08;   // индуктивное сопротивление X по умолчанию, Ом/км
        private const double AluminiumFactor = 0.78;    // множитель тока для алюминиевых жил
        private const double AluminiumMinSection = 2.5; // алюминиевые жилы — только от 2,5 мм²

        /// <summary>Индуктивное сопротивление X, Ом/км, при отсутствии точных данных</summary>
        public static double DefaultReactanceOhmPerKm => DefaultReactance;

        /// <summary>
        /// Коэффициент k для проверки на термическую стойкость при КЗ:
        /// Cu/ПВХ 107, Cu/XLPE 137, Al/ПВХ 70, Al/XLPE 89.
        /// </summary>
        public static double ShortCircuitCoefficient(ConductorMaterial material, bool xlpe) => (material, xlpe) switch
        {
            (ConductorMaterial.Copper, false)    => 107,
            (ConductorMaterial.Copper, true)     => 137,
            (ConductorMaterial.Aluminium, false) => 70,
            (ConductorMaterial.Aluminium, true)  => 89,
            _ => 107,
        };

        public static void SetUserMarks(IEnumerable<CableMark> marks) => _user = marks.ToList();
        public static IReadOnlyList<CableMark> User => _user;

        /// <summary>Только проектные марки: совпадающие по названию с системными и пользовательскими отбрасываются.</summary>
        public static void SetProjectMarks(IEnumerable<CableMark> marks) =>
            _project = marks.Where(m => !System.Concat(_user).Any(c => string.Equals(c.Name, m.Name, StringComparison.OrdinalIgnoreCase))).ToList();

        public static IReadOnlyList<CableMark> ProjectOnly => _project;

        public static IEnumerable<CableMark> All()
        {
            var systemOnly = System.Where(c => !FromCatalog(c) || !_user.Any(m => string.Equals(m.Name, c.Name, StringComparison.OrdinalIgnoreCase)));
            return systemOnly.Concat(_user).Concat(_project);
        }

        /// <summary>Это марка из встроенного (глобального) каталога по названию.</summary>
        public static bool FromCatalog(CableMark m) => m.IsSystem && CatalogNames.Contains(m.Name);

        public static IReadOnlyList<string> Names() => All().Select(m => m.Name).ToList();

        public static CableMark? TryFind(string name)
            => string.IsNullOrWhiteSpace(name) ? null : All().FirstOrDefault(m => string.Equals(m.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>Найти марку по названию, иначе — каталожный кабель по умолчанию</summary>
        public static CableMark Find(string name) => TryFind(name) ?? TryFind(DefaultName)!;

        /// <summary>Материал токопроводящих жил; known — марка найдена в каталоге, иначе эвристика по имени.</summary>
        public static ConductorMaterial MaterialOf(string? mark, out bool known)
        {
            var found = TryFind(mark ?? string.Empty);
            if (found is not null) { known = true; return found.Material; }
            known = false;
            var d = (mark ?? string.Empty).Trim().ToUpperInvariant();
            var aluminium = d.StartsWith("А") || d.StartsWith("A") || d.Contains("АС") || d.Contains("AС");
            return aluminium ? ConductorMaterial.Aluminium : ConductorMaterial.Copper;
        }

        public static ConductorMaterial MaterialOf(string? mark) => MaterialOf(mark, out _);   // Cу по умолчанию, если не опознана

        public static string MaterialText(ConductorMaterial m) => m == ConductorMaterial.Aluminium ? "Алюминий" : "Медь";

        /// <summary>Строка таблицы по сечению (null — нет в таблице)</summary>
        public static CableSizeData? GetRow(CableMark mark, double sectionMm2)
            => mark.Sizes.FirstOrDefault(s => Math.Abs(s.SectionMm2 - sectionMm2) < 1e-9);

        /// <summary>
        /// Активное и индуктивное сопротивление линии, Ом/км.
        /// Если марка задана и не найдена в каталоге — используется обобщённая модель:
        /// R = ρ/S (ρ = 22,5 Ом·мм²/км — медная, 36 — алюминиевая жила), X = 0,08 Ом/км, иначе — из найденной марки/строки каталога.
        /// </summary>
        public static (double R, double X) GetImpedance(string? markName, double sectionMm2)
        {
            if (!string.IsNullOrWhiteSpace(markName) && TryFind(markName!) is null)
                return (Resistivity(MaterialOf(markName)) / sectionMm2, DefaultReactance);
            var mark = Find(markName);
            var row = GetRow(mark, sectionMm2);
            if (row is not null && row.ResistanceOhmPerKm > 0) return (row.ResistanceOhmPerKm, row.ReactanceOhmPerKm);
            return (Resistivity(mark.Material) / sectionMm2, DefaultReactance);
        }

        /// <summary>Удельное сопротивление материала жил, Ом·мм²/км</summary>
        public static double Resistivity(ConductorMaterial m) => m == ConductorMaterial.Aluminium ? RhoAluminium : RhoCopper;

        /// <summary>Поправка по числу параллельных линий в одной трассе: 2 — 0,9; 3 — 0,85; 4 — 0,8; 5 — 0,78; 6 и больше — 0,75.</summary>
        public static double ParallelFactor(int n) => n switch
        {
            <= 1 => 1.0,
            2 => 0.9,
            3 => 0.85,
            4 => 0.8,
            5 => AluminiumFactor,
            _ => 0.75
        };

        /// <summary>Подпись кабеля: «ВВГнг(А)-LS 5×16» или «3х ВВГнг(А)-LS 5×240»</summary>
        public static string Label(string cableType, int cores, string sectionText, int parallel = 1)
        {
            var one = $"{cableType} {cores}×{sectionText}";
            return parallel <= 1 ? one : $"{parallel}х {one}";
        }

        private static IReadOnlyList<CableMark> BuildSystemCatalog() =>
        [
            Build(DefaultName,        ConductorMaterial.Copper,    "ПВХ",  armored: false),
            Build(CableMarks.VvgZ,    ConductorMaterial.Copper,    "ПВХ",  armored: false),
            Build(CableMarks.VvgNg,   ConductorMaterial.Copper,    "XLPE", armored: false),
            Build(CableMarks.Avvg,    ConductorMaterial.Aluminium, "XLPE", armored: false),
            Build(CableMarks.AvvgZ,   ConductorMaterial.Aluminium, "ПВХ",  armored: false),
            Build(CableMarks.Vvge,    ConductorMaterial.Copper,    "XLPE", armored: true),
            Build(CableMarks.Auvvg,   ConductorMaterial.Aluminium, "XLPE", armored: true),
            .. Build(new[]
            {
                DefaultName, CableMarks.VvgZ, CableMarks.VvgNg, CableMarks.Avvg,
                CableMarks.AvvgZ, CableMarks.Vvge, CableMarks.Auvvg,
            }),
        ];

        private static int SeriesOrder(string name)
        {
            var series = new[]
            {
                CableMarks.Vvg,   CableMarks.VvgZ,  CableMarks.VvgNg, CableMarks.Avvg,  CableMarks.AvvgZ,
                CableMarks.Vvge,  CableMarks.Auvvg, CableMarks.Vvngd, CableMarks.Vvngdp,
                CableMarks.Nym,   CableMarks.Nyy,   CableMarks.Nye,   CableMarks.Ngshvbng, CableMarks.Ngshvb,
                CableMarks.NgshvbPlus,
            };
            var index = global::System.Array.IndexOf(series, name);
            return index >= 0 ? index : series.Length + (name.StartsWith("А", StringComparison.Ordinal) ? 1 : name.Contains("А") ? 2 : 0);
        }

        private static CableMark Build(string name, ConductorMaterial material, string insulation, bool armored, bool xlpe = false)
        {
            var alu = material == ConductorMaterial.Aluminium;
            var rows = new List<CableSizeData>();
            foreach (var (s, airCopper, groundCopper) in CopperBase)
            {
                if (alu && s < AluminiumMinSection) continue;
                var se = AmpacityTables.GostMultiCore(material, xlpe || insulation == "XLPE", s);
                rows.Add(new CableSizeData
                {
                    SectionMm2 = s,
                    CurrentA1Ph = alu ? Math.Floor(airCopper * AluminiumFactor) : airCopper,
                    CurrentA3Ph = alu ? Math.Floor(groundCopper * AluminiumFactor) : groundCopper,
                    ResistanceOhmPerKm = Math.Round(Resistivity(material) / s, 4),
                    ReactanceOhmPerKm = DefaultReactance,
                    CurrentA_Air = se?.Item1,
                    CurrentA_Ground = se?.Item2,
                });
            }
            return new CableMark
            {
                Name = name, Material = material, Insulation = insulation, Armored = armored,
                IsSystem = true, Source = CableCatalogInfo.Source, Note = CableCatalogInfo.Note, Sizes = rows
            };
        }

        /// <summary>Стандартный ряд сечений, мм² (медь Cu, алюминий Al).</summary>
        public static readonly double[] StandardSections =
        {
            1.5, 2.5, 4, 6, 10, 16, 25, 35, 50, 70, 95, 120, 150, 185, 240, 300, 400, 500, 630, 800,
        };

        /// <summary>Допустимые токи, медь: (сечение мм², ток airCopper, ток groundCopper, А). Для алюминиевых жил ток умножается на 0,78</summary>
        private static readonly (double s, double airCopper, double groundCopper)[] CopperBase =
        {
            ( 1.5, 16,  14),
            ( 2.5, 25,  20),
            ( 4,   32,  27),
            ( 6,   40,  34),
            (10,   55,  46),
            (16,   75,  60),
            (25,   95,  80),
            (35,  120, 100),
            (50,  145, 125),
            (70,  180, 155),
            (95,  220, 190),
            (120, 260, 220),
            (150, 305, 255),
            (185, 350, 295),
            (240, 410, 345),
            (300, 465, 395),
            (400, 550, 465),
            (500, 630, 535),
            (630, 730, 620),
            (800, 840, 715),
        };

        private static readonly HashSet<string> CatalogNames = new(StringComparer.OrdinalIgnoreCase);

        public static IReadOnlyList<CableMark> System { get; } = BuildSystemCatalog();

        // ------------------------------------------------------------
        //  Хранение
        // ------------------------------------------------------------

        private static IReadOnlyList<CableMark> _user = Array.Empty<CableMark>();
        private static IReadOnlyList<CableMark> _project = Array.Empty<CableMark>();
    }
}
