namespace Obvovio.Acad;

/// <summary>The heading of the module's messages and service entries: the module's name.</summary>
internal static class Branding
{
    public static string JopHead => Obvovio.Core.Support.ModuleData.Name;
}
