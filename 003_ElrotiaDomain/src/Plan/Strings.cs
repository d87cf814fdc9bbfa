namespace Elrotia.Domain.Plan;

/// <summary>Culture and number format of the route texts.</summary>
internal static class Strings
{
    public const string RuCulture = "ru-RU";
    public const string OneDecimal = "0.0";
}
