using Elrotia.Domain.Calc.ShortCircuit;

namespace Elrotia.Domain.Models;

/// <summary>Профиль проектных решений.</summary>
public sealed record DesignSettings(
    AmpacitySource Ampacity = AmpacitySource.Pue6,
    double DuLightingPercent = 3.0,
    double DuOtherPercent = 5.0,
    string ProfileId = DesignSettings.ProfileBy2026,
    KudMethod Kud = KudMethod.Gost28249,
    /// <summary>Линейное 3-ф, 400 В.</summary>
    double Ik3VoltageV = 400.0,
    /// <summary>Метод проверки контура 1-п КЗ.</summary>
    Ik1Method Ik1Method = Ik1Method.Gost28249,
    /// <summary>Контакты в контуре 1-п КЗ.</summary>
    bool Ik1Contacts = true,
    /// <summary>Нагрев проводника при 1-п КЗ.</summary>
    bool Ik1Heating = false,
    /// <summary>Начальная температура проводника при расчёте Ik1.</summary>
    double Ik1ConductorTempC = 65.0,
    /// <summary>ДУ осветительной сети по средневзвешенному току.</summary>
    bool LightingByAverage = false,
    /// <summary>Расстояние светильника в ряду от стены, м.</summary>
    double LightingWallMarginM = 1.0,
    /// <summary>Лифты в зданиях выше 12 этажей.</summary>
    bool LiftsOver12Floors = false,
    /// <summary>Пожарная характеристика потолков.</summary>
    CeilingFire Ceiling = CeilingFire.Unknown,
    /// <summary>Кабелей в плотном пучке на лотке.</summary>
    int BundleTrayCables = 5
)
{
    /// <summary>Прежний профиль расчёта.</summary>
    public static DesignSettings Legacy => new(Ampacity: AmpacitySource.Catalog, ProfileId: ProfileLegacy, LightingWallMarginM: LightingWallMarginLegacyM);

    /// <summary>Текущий профиль.</summary>
    public static DesignSettings Current { get; set; } = Legacy;

    public bool IsLegacy => ProfileId == ProfileLegacy;

    /// <summary>ПУЭ 7-е изд. — за расчётный ток ВРУ берётся максимальный ток фазы.</summary>
    public bool PanelCurrentByMaxPhase => !IsLegacy;

    /// <summary>ПУЭ 7-е изд. — потери накапливаются нарастающим итогом по участкам.</summary>
    public bool CumulativeVoltageDrop => !IsLegacy;

    /// <summary>Осветительная нагрузка по средневзвешенному току.</summary>
    public bool LightingByAverage { get; init; } = LightingByAverage;

    /// <summary>Группа целиком из светильников.</summary>
    public static bool IsLighting(IEnumerable<ElectricalReceiver> receivers)
    {
        var rs = receivers.ToList();
        return rs.Count > 0 && rs.All(r =>
            r.EffectiveProtectionKind is ProtectionLoadKind.Lighting or ProtectionLoadKind.SafetyLighting);
    }

    /// <summary>ДУ группы: освещение — DuLightingPercent, остальное — DuOtherPercent.</summary>
    public double DuLimit(PanelGroup g) => IsLighting(g.Receivers) ? DuLightingPercent : DuOtherPercent;

    public const double LightingWallMarginLegacyM = 0.5;

    public double LightingWallMarginM { get; init; } = LightingWallMarginM;

    public static string Text(AmpacitySource s) => s switch
    {
        AmpacitySource.Pue6 => "ПУЭ 6",
        AmpacitySource.Gost31996 => "ГОСТ 31996",
        _ => "каталог",
    };

    public const string ProfileBy2026 = "by-2026";

    public const string ProfileLegacy = "legacy";
}
