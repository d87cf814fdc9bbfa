/*
 * Russian texts of the insert palette's plan commands: Dbg_ entries name an operation that failed,
 * and Rating_ entries are status lines.
 */
namespace Elrotia.AcadPlugin.Properties;

/// <summary>Texts of the insert palette's plan commands (route build, session walls, recolouring).</summary>
internal static class Strings
{
    public const string Dbg_RouteBuildFailed = "построение маршрутов щита";
    public const string Dbg_WallsToggle = "переключение стен сессии";
    public const string Dbg_EarlyReassignRedraw = "перерисовка после переназначения";
    public const string Dbg_FullRecolorFailed = "полная перекраска маршрутов";
    /// <summary>
    /// Ends with a colon and a space, so the error text can follow it.
    /// </summary>
    public const string Rating_RouteError = "Ошибка маршрутов: ";
    public const string Rating_AllWallsOn = "Стены: все включены";
    public const string Rating_AllWallsOff = "Стены: все выключены";
}
