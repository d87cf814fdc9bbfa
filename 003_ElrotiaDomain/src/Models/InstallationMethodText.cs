/*
 * Turns an InstallationMethod into the short or full text for a schedule column, taking each
 * string from zenmevel.avg.
 */
namespace Elrotia.Domain.Models;

/// <summary>Текст "Способа установки" для колонки ведомости: краткий и полный.</summary>
public static class InstallationMethodText
{
    public static string Short(InstallationMethod m) => m switch
    {
        InstallationMethod.Air => zenmevel.avg.aAJ(),
        InstallationMethod.DuctBundle => zenmevel.avg.aAj(),
        InstallationMethod.Ground => zenmevel.avg.aAK(),
        InstallationMethod.PipeInGround => zenmevel.avg.aAk(),
        _ => m.ToString()
    };

    /// <summary>
    /// Covers the same four values as Short, each with its own string; any other value falls back
    /// to its enum name.
    /// </summary>
    public static string Full(InstallationMethod m) => m switch
    {
        InstallationMethod.Air => zenmevel.avg.aAL(),
        InstallationMethod.DuctBundle => zenmevel.avg.aAl(),
        InstallationMethod.Ground => zenmevel.avg.aAM(),
        InstallationMethod.PipeInGround => zenmevel.avg.aAm(),
        _ => m.ToString()
    };
}
