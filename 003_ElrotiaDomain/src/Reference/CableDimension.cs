using ара = zenmevel;
namespace Elrotia.Domain.Reference;

/// <param name="VoltageKv">Номинальное напряжение, кВ</param>
/// <param name="Cores">Число основных жил</param>
/// <param name="SectionMm2">Сечение основной жилы, мм²</param>
/// <param name="ExtraCores">Число контрольных жил</param>
/// <param name="ExtraSectionMm2">Сечение контрольной жилы, мм²</param>
/// <param name="Form">Форма жилы, как в источнике («Секторная»)</param>
/// <param name="ScreenMm2">Сечение экрана, мм² (0 — без экрана)</param>
/// <param name="DiameterMm">Внешний диаметр, мм</param>
/// <param name="MassKgPerKm">Номинальная масса, кг/км</param>
/// <param name="Page">Страница каталога, откуда взята строка</param>
/// <param name="TwoValues">Каталог дал два значения внешнего диаметра</param>
public sealed record CableDimension(
    string Mark,
    double VoltageKv,
    int Cores,
    double SectionMm2,
    int ExtraCores,
    double ExtraSectionMm2,
    string? Form,
    int ScreenMm2,
    double DiameterMm,
    double MassKgPerKm,
    int Page,
    bool TwoValues)
{
    /// <summary>Масса, кг/м — то, что нужно в СПДС</summary>
    public double MassKgPerM => MassKgPerKm / 1000.0;

    /// <summary>Кто выпускает кабель</summary>
    public string Manufacturer { get; init; } =
        ара.avg.Os();

    /// <summary>Оговорки по значению: диапазон, альтернатива, ошибка каталога</summary>
    public string Note { get; init; } =
        ара.avg.A();
}
