using Elrotia.Domain.Models;

namespace Elrotia.Domain.Calculators;

/// <summary>
/// Проверки совместной прокладки кабелей «по плану».
/// Одинаковые пучки (тот же состав семейств, число кабелей и признак лотка)
/// объединяются, их длины суммируются. По каждому пучку строятся строки
/// проверок: [1] поправка на пучок не определена или меньше единицы;
/// [2] лоток с лейблом этажа при числе кабелей не ниже порога.
/// </summary>
public static class BundleChecks
{
	/// Раздел выписки, в который попадают строки этих проверок.
	public const string Section = "6. Совместная прокладка (с плана)";

	/// Нормативное основание проверок.
	public const string NormK = "ПУЭ-6 табл. 1.3.12 (ТКП 339-2022 → ПУЭ-6 гл. 1.3; пункт сверить по тексту)";

	/// <summary>
	/// Связка «по плану»: номера семейств, число кабелей, суммарная длина и
	/// признак прокладки в лотке с лейблом этажа.
	/// </summary>
	public sealed record Bundle(IReadOnlyList<int> Groups, int Cables, double LengthM, bool Ceiling);

	/// <summary>
	/// Строки проверок над готовыми связками. <paramref name="groupName"/> —
	/// имя семейства по его номеру. <paramref name="trayThreshold"/> — порог
	/// числа кабелей в лотке с лейблом этажа.
	/// </summary>
	public static List<(string Id, string Sheet, string Object, string Reading, CheckStatus Status, string Note, string Basis)> Rows(
		IEnumerable<Bundle> bundles, Func<int, string> groupName, int trayThreshold)
	{
		var ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
		var rows = new List<(string, string, string, string, CheckStatus, string, string)>();
		// Связки из двух и более кабелей; одинаковый пучок — одна строка с суммой длин,
		// по убыванию числа кабелей.
		var merged =
			from d in bundles
			where d.Cables >= 2
			group d by (Members: string.Join(", ", d.Groups.OrderBy(n => n)), d.Cables, d.Ceiling)
		into g select g.First() with { LengthM = g.Sum(d => d.LengthM) };
		foreach (var b in merged.OrderByDescending(d => d.Cables))
		{
			string members = string.Join(" + ", b.Groups.Select(groupName));
			string length = members + ", " + b.LengthM.ToString("F0", ru) + " м";
			// [1] Несколько кабелей в одном пучке греют друг друга: поправка
			// не определена или меньше единицы — строка-допущение.
			var factor = CableAmpacityCalculator.DuctGroupFactor(b.Cables, CableConstruction.MultiCore, DuctLoadMode.LowUtilization);
			if (factor is null or < 1.0)
			{
				rows.Add((length, "П. А. Профиль связки",
					CableWord(b.Cables),
					factor is null
						? "поправка на пучок не определена: " + members
						: "поправка на пучок k = " + factor.Value.ToString("F2", ru) + " не учтена: " + members,
					CheckStatus.Assumption, "просить", NormK));
			}
			// [2] Лоток с лейблом этажа при числе кабелей не ниже порога.
			if (b.Ceiling && b.Cables >= trayThreshold)
			{
				rows.Add((length, "П. З. К. Лоток с лейблом этажа",
					CableWord(b.Cables),
					"план: от " + CableWord(trayThreshold) + " в одном лотке с лейблом — " +
					"просим сложить суммарную ёмкость и указать её на лейбле",
					CheckStatus.Info, "просить", NormK));
			}
		}
		return rows;
	}

	/// Существительное «кабель» по-русски: 1/21 кабель, 2-4/22-24 кабеля,
	/// 5-20/25-30 кабелей (11-14 — исключение внутри своих десятков).
	private static string CableWord(int n)
	{
		string stem = n + " ";
		int m = n % 100;
		if (m is >= 11 and <= 14) return stem + "кабелей";
		return stem + (n % 10) switch { 1 => "кабель", 2 or 3 or 4 => "кабеля", _ => "кабелей" };
	}
}
