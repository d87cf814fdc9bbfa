using System.Globalization;
using Elrotia.Domain.Plan;

namespace Elrotia.Domain.Models;

/// <summary>Этаж: набор щитов под общим уровнем чертежа и высотой потолка.</summary>
public sealed class Floor
{
    /// <summary>Формат рамок этажей.</summary>
    public const int FrameFormat = 2;

    public int Id { get; set; }

    public string Name { get; set; } = "Этаж";

    /// <summary>Уровень чертежа этажа, м.</summary>
    public double LevelM { get; set; }

    /// <summary>Высота потолка, м.</summary>
    public double CeilingHeightM { get; set; } = 3.0;

    public double MinX { get; set; }

    public double MinY { get; set; }

    public double MaxX { get; set; }

    public double MaxY { get; set; }

    /// <summary>Имя слоя в подложке.</summary>
    public string LayerName { get; set; } = string.Empty;

    public bool Contains(double x, double y) => x >= MinX && x <= MaxX && y >= MinY && y <= MaxY;

    public List<int> PanelIds { get; set; } = new();

    public List<EpRef> Eps { get; set; } = new();

    /// <summary>Id мастер-этажа типа; null — не копия.</summary>
    public int? MasterId { get; set; }

    public bool IsCopy => MasterId != null;

    /// <summary>Смещение копии в общих координатах чертежа, м.</summary>
    public double OffsetX { get; set; }

    public double OffsetY { get; set; }

    public bool AllPanels { get; set; }

    /// <summary>Копия с комнатами.</summary>
    public bool Rooms { get; set; }

    /// <summary>Подпись рамки этажа.</summary>
    public string FrameCaption(string? masterName) =>
        $"{Name} {Level(LevelM)} м, потолок {CeilingHeightM.ToString("0.#", CultureInfo.GetCultureInfo("ru-RU"))} м" + (masterName is null ? "" : $", тип: {masterName}");

    /// <summary>Подсказка о копии этажа.</summary>
    public string CopyHint(string masterName) => $"По нему встанет копия «{masterName}» {(Rooms ? "с комнатами" : "")}. Переименование тоже делает копии.";

    public string Title => $"{Name} · {Level(LevelM)} м · потолок {CeilingHeightM.ToString("0.#", CultureInfo.GetCultureInfo("ru-RU"))} м";

    /// <summary>Ноль без знака, остальное со знаком.</summary>
    public static string Level(double m) => Math.Abs(m) < 0.0005 ? "0.000" : (m > 0 ? "+" : "−") + Math.Abs(m).ToString("0.000", CultureInfo.InvariantCulture);

    public static Floor? At(IEnumerable<Floor> floors, double x, double y) => floors.FirstOrDefault(f => f.Contains(x, y));

    /// <summary>Настройки трассировки с высотой этажа точки; вне этажей — исходные.</summary>
    public static RouteSettings RoutesAt(IEnumerable<Floor> floors, RouteSettings s, double x, double y) =>
        At(floors, x, y) is { } f ? s with { FloorHeightM = f.CeilingHeightM } : s;

    /// <summary>Имя слоя этажа в подложке.</summary>
    public static string LayerFor(string name)
    {
        var Numbers = new string((name ?? string.Empty).Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
        return "EP_" + (Numbers.Length == 0 ? "0" : Numbers);
    }
}
