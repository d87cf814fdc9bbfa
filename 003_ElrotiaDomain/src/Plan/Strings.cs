namespace Elrotia.Domain.Plan;

/// <summary>Culture and number format of the route texts.</summary>
internal static class Strings
{
    public const string ru = "ru-RU";
    public const string f1 = "0.0";
}
