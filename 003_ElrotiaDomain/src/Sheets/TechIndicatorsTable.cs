/*
 * Builds the technical-indicators table of a project: one column per supply input panel and five
 * fixed indicator rows. Inputs come from the panel ids listed in the project's supply, and only
 * when none resolve does the code fall back to `NetworkTopology.Mains`. Numbers are formatted with
 * the invariant culture. `Sample` builds a small two-panel project for trying the table out.
 */
using Elrotia.Domain.Models;
using System.Linq;

namespace Elrotia.Domain.Sheets;

/// <summary>Строка таблицы технологических показателей: наименование, значения по вводам, единица.</summary>
public sealed record TechIndicatorRow(
    string Name, IReadOnlyList<string> Values, string Unit);

/// <summary>Таблица технологических показателей: столбцы — вводы, строки — показатели.</summary>
public sealed record TechIndicatorsTable(
    IReadOnlyList<string> Columns, IReadOnlyList<TechIndicatorRow> Rows);

public static class TechIndicators
{
    /// <summary>
    /// The invariant culture keeps a point as the decimal separator, so 31.46 with "0.0" gives
    /// "31.5" whatever the thread culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;
    public const string EarthingTnCs = "TN-C-S", EarthingTnS = "TN-S";

    /// <summary>Римская цифра категории — для первых двух; остальное — прочерк.</summary>
    public static string Roman(int category) => category switch
    {
        1 => "I",
        2 => "II",
        _ => "—",
    };

    /// <summary>Таблица по проекту: столбцы = вводы, строки — напряжение, категория, мощность,
    /// коэффициент мощности, расчётный ток. Без вводов — пустая таблица.</summary>
    public static TechIndicatorsTable Build(Project project)
    {
        var panels = project.Panels;
        // Вводы — из подключения проекта; нет их — главные щиты сети.
        var inputs = new List<Panel>();
        var supply = project.Supply;
        if (supply is not null)
            foreach (var inp in supply.Inputs)
            {
                // An input with no panel id, or with an id matching no panel, is skipped. A panel
                // listed twice is kept once, in its first position, and that order becomes the
                // column order.
                if (inp.PanelId is not { } pid) continue;
                var p = panels.FirstOrDefault(x => x.Id == pid);
                if (p is not null && !inputs.Contains(p)) inputs.Add(p);
            }
        // The fallback runs only when the supply lists no usable inputs, including when `supply`
        // is null.
        if (inputs.Count == 0) inputs.AddRange(Network.NetworkTopology.Mains(panels, supply));
        if (inputs.Count == 0)
            return new TechIndicatorsTable([], []);

        // A single input gets the main-board title; with several inputs, the columns are numbered
        // "Ввод 1", "Ввод 2" and so on in input order.
        var names = inputs.Select((p, i) =>
            inputs.Count == 1 ? "Главный распределительный щит" : $"Ввод {i + 1}").ToList();
        var voltage = $"{Models.Mains.PhaseV(project.MainsVoltage):0}/{Models.Mains.LineV(project.MainsVoltage):0}";

        // Without supply data the category defaults to 3, which `Roman` renders as "—". The same
        // value fills every column.
        var reliability = project.Supply?.ReliabilityCategory ?? 3;
        // Each row's `Values` is built from `inputs` in the same order as `names`, so value i
        // belongs to column i. With `Sample`'s first panel, the current row shows "31.5" and the
        // power-factor row shows "0.92".
        var rows = new List<TechIndicatorRow>
        {
            new("Напряжение сети (В) и коэффициент мощности вводного УЗО/ВРУ",
                inputs.Select(_ => voltage).ToList(), "В"),
            new("Категория надежности электроснабжения (1/1б/2/иная)",
                inputs.Select(_ => Roman(reliability)).ToList(), ""),
            new("Установленная мощность (кВт)",
                inputs.Select(p => p.CalculatedPowerKw.ToString("0.0", Inv)).ToList(), "кВт"),
            new("Максимальная расчётная нагрузка (вводной/|годовой макс.)",
                inputs.Select(p => p.CalculatedPowerFactor.ToString("0.00", Inv)).ToList(), ""),
            new("Расчётный ток (А)",
                inputs.Select(p => p.CalculatedCurrentA.ToString("0.0", Inv)).ToList(), "А"),
        };
        // `Columns` and every row's `Values` have the same length, which equals the number of
        // inputs.
        return new TechIndicatorsTable(names, rows);
    }

    /// <summary>Тестовый проект: два щита, первый — вводной, второй — дополнительный ввод.</summary>
    public static Project Sample() => new()
    {
        Id = 1,
        Name = "Шина",
        MainsVoltage = MainsVoltage.V400_230,
        Panels =
        {
            new Panel { Id = 1, Name = "ЩО", CalculatedPowerKw = 20.05, CalculatedPowerFactor = 0.92, CalculatedCurrentA = 31.46 },
            new Panel { Id = 2, Name = "ЩТО", CalculatedPowerKw = 15.42, CalculatedPowerFactor = 0.93, CalculatedCurrentA = 23.83 },
        },
        Supply = new SupplyData
        {
            ReliabilityCategory = 3,
            IntakePanelId = 1, // ЩО — с подачей
            MoreInputs = { new SupplyInput { PanelId = 2 } },
        },
    };

}
