/*
 * Holds two internal string constants: a short code and a data folder name.
 */
namespace LicenseStorage
{
    internal static class StorageConstants
    {
        public const string Code = "in";

        public const string DataFolder = "ELROTIA";
    }
}
