/*
 * Keeps the user's cable manufacturer choice as one text file in the module data folder. Get and
 * Set both pass the value through CableDimensions.Normalize, so what is stored and what is
 * returned share the same form.
 */
using System.IO;
using App.Text;

namespace Elrotia.Data;

/// <summary>
/// Fabricant de cable choisi par l'utilisateur. Preference
/// locale du poste, pas une donnee de projet.
/// </summary>
public static class CableManufacturerStore
{
    private static string FilePath
        => Path.Combine(Obvovio.Core.Support.ModuleData.Folder, StringTable.Text209());

    public static string Get()
    {
        try
        {
            return Elrotia.Domain.Reference.CableDimensions.Normalize(
                File.Exists(FilePath) ? File.ReadAllText(FilePath) : null);
        }
        catch
        {
            // Any read or normalize failure falls back to a fixed string-table default instead of
            // throwing.
            return StringTable.Text210();
        }
    }

    public static void Set(string? preference)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Failures are swallowed, so a choice that cannot be written is lost without notice.
            File.WriteAllText(FilePath, Elrotia.Domain.Reference.CableDimensions.Normalize(preference));
        }
        catch
        {
        }
    }
}
