namespace Elrotia.Data;

/// <summary>Names the data layer shows: the built-in library is listed under the module's name.</summary>
public static class Strings
{
    public static string ModuleName => Obvovio.Core.Support.ModuleData.Name;
}
