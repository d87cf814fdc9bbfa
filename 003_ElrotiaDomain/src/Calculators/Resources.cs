namespace Elrotia.Domain.Calculators;

/// <summary>Тексты расчётов.</summary>
internal static class Resources
{
    /// <summary>Префикс имени общего УЗО щита («УЗО-1»).</summary>
    public const string RcdNeutral = "УЗО-";

    public static class S
    {
        public const string CurrentCalc_PowerFactorOutOfRange = "Коэффициент мощности должен быть в пределах (0; 1].";
    }
}
