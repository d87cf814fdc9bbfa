using System;
using System.Text.Json.Serialization;
using Elrotia.Domain.Models;

namespace Elrotia.Domain.Plan;

/// <summary>
/// Настройки эвристики расчёта вывода кабеля. Значения — из UI (поля
/// ввода настроек); отдельного неизменяемого дефолта нет: приложение после инициализации
/// обязано раздать актуальные значения всем документам. <see cref="K"/> вычисляется из
/// «запаса», домены не дублируют формулы.
/// </summary>
public sealed record RouteSettings(
    double ReservePercent = 2.0,         // запас кабеля, % — вход в K
    double PanelCutM = 1.5,              // высота разреза от верха, м
    double EpCutM = 0.5,                 // высота разреза для ЭП на полу, м
    double FloorHeightM = 3.0,           // высота пола A, м
    double PanelHeightM = 1.5,           // до ВУ (верх корпуса электрощита), м
    double DropReserveM = 0.0,           // добавка ко «спуску к стене» — VZ
    double SnapM = 0.2,                  // порог встречи двух свободных концов, м
    double EpSnapM = 0.4,                // радиус захвата свободного конца (ЭП/абонент/водяной пол)
    double PanelSnapM = 0.6,             // радиус захвата свободного конца к району НА СТЕНЕ
    // Короб (электроплинтус) вывода: точка окончания влипает в короб радиусом
    // BoxCutM, всё, что уже влипло в короб, — в радиусе BoxSnapM (отдельный от SnapM).
    double BoxCutM = 0.15,               // точка в короб — в какой близи к его линии брать
    double BoxSnapM = 0.3,               // «бесшовный» захват линий — в ядре короба
    // Высота установки по типу символа.
    double SocketHeightM = 0.3,          // 30 см
    double OtherHeightM = 1.0,           // 1 м
    double HeaterHeightM = 1.5,          // 1.5 м
    double WallOffsetMm = 2.0,           // захват точки на линии внешней стены (внутренняя грань)
    double SymbolWallCaptureMm = 10.0,   // захват символа по внешней грани стены A в мм
    bool LabelHeight = true              // бирки ШХ/ЭЩ высоты списка
)
{
    /// <summary>Маршрутный коэффициент: 1 + запас/100 (2% → 1.02).</summary>
    public double K => 1.0 + this.ReservePercent / 100.0;

    /// <summary>Спуск панели (свой ЭЩ): max(0, FloorHeightM − PanelHeightM) + DropReserveM.</summary>
    public double PanelDropM => Math.Max(0.0, FloorHeightM - PanelHeightM) + DropReserveM;

    /// <summary>Спуск кабеля к стене для точки на высоте <paramref name="installHeightM"/>:
    /// max(0, A − h) + DropReserve.</summary>
    public double DropToM(double installHeightM)
        => Math.Max(0.0, this.FloorHeightM - installHeightM) + this.DropReserveM;

    /// <summary>Спуск к чужому щиту в точку врезки:
    /// max(0, A − BoxHeightM). Нет высоты — 0.</summary>
    public double BoxDropM(double? boxHeightM)
        => boxHeightM is { } h ? Math.Max(0.0, this.FloorHeightM - h) : 0.0;

    /// <summary>Высота установки по типу символа: по
    /// <see cref="PlanSymbol"/> берёт соответствующее поле; default — <c>OtherHeightM</c>.</summary>
    public double InstallHeightM(PlanSymbol symbol) => symbol switch
    {
        PlanSymbol.Socket => this.SocketHeightM,
        PlanSymbol.Lamp => this.FloorHeightM,
        PlanSymbol.Heater => this.HeaterHeightM,
        PlanSymbol.OwnPanel => this.PanelHeightM,
        _ => this.OtherHeightM,
    };

    /// <summary>Спуск к ЭП: max(0, A − h) + DropReserveM, где h — высота установки по типу
    /// символа (<see cref="InstallHeightM"/>). Для Lamp <c>h = FloorHeightM</c>, и спуск
    /// равен только DropReserveM.</summary>
    public double EpDropM(PlanSymbol symbol)
        => Math.Max(0.0, FloorHeightM - InstallHeightM(symbol)) + DropReserveM;
}
