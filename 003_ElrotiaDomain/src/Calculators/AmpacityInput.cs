using Elrotia.Domain.Models;

namespace Elrotia.Domain.Calculators;

/// <summary>Вход расчёта нагрузочной способности.</summary>
public sealed record AmpacityInput
{
	/// <summary>Материал жилы: медь или алюминий.</summary>
	public ConductorMaterial Material { get; init; }

	/// <summary>Изоляция из сшитого полиэтилена (XLPE), иначе ПВХ.</summary>
	public bool Xlpe { get; init; }

	/// <summary>Конструкция жилы.</summary>
	public CableConstruction Construction { get; init; }

	/// <summary>Число жил.</summary>
	public int Cores { get; init; } = 3;

	/// <summary>Трёхфазная нагрузка.</summary>
	public bool ThreePhase { get; init; }

	/// <summary>Способ прокладки.</summary>
	public InstallationMethod Method { get; init; }

	/// <summary>Температура окружающей среды, °C.</summary>
	public double? AmbientC { get; init; }

	/// <summary>Число параллельных кабелей.</summary>
	public int Parallel { get; init; } = 1;

	/// <summary>Число кабелей в группе.</summary>
	public int CablesNearby { get; init; } = 1;

	/// <summary>Расстояние между кабелями в группе, мм.</summary>
	public int SpacingMm { get; init; } = 100;

	/// <summary>Удельное термическое сопротивление грунта.</summary>
	public double SoilResistivity { get; init; } = 1.2;

	/// <summary>Режим загрузки трубопровода.</summary>
	public DuctLoadMode DuctMode { get; init; }

	/// <summary>Кабель проходит рядом с другими на воздухе.</summary>
	public bool AirTouching { get; init; } = true;

	/// <summary>Ручное значение поправки на группу; <c>null</c> — без ручного значения.</summary>
	public double? GroupFactorOverride { get; init; }
}

/// <summary>Результат расчёта допустимой нагрузки для одного участка кабеля.</summary>
public sealed record AmpacityResult
{
	/// <summary>Сечение жилы, мм².</summary>
	public double SectionMm2 { get; init; }

	/// <summary>Длительно допустимый ток по таблице, А.</summary>
	public double? TableA { get; init; }

	/// <summary>Поправка на температуру.</summary>
	public double Kt { get; init; } = 1;

	/// <summary>Поправка на группу кабелей; <c>null</c> — не определена.</summary>
	public double? Kgroup { get; init; } = 1;

	/// <summary>Поправка на удельное сопротивление грунта.</summary>
	public double Ksoil { get; init; } = 1;

	/// <summary>Поправка на число жил.</summary>
	public double Kcores { get; init; } = 1;

	/// <summary>Число параллельных кабелей.</summary>
	public int Parallel { get; init; } = 1;

	/// <summary>Допустимая нагрузка, А.</summary>
	public double? AllowedA { get; init; }

	/// <summary>Как считали — пояснение пользователю.</summary>
	public string Basis { get; init; } = "";

	/// <summary>Причина отсутствия табличного тока.</summary>
	public string? NoData { get; init; }

	/// <summary>Совместный множитель: <c>Kt · Kgroup · Ksoil · Kcores</c>; <c>null</c>, если Kgroup не определена.</summary>
	public double? K => Kgroup is { } g ? Kt * g * Ksoil * Kcores : null;
}
