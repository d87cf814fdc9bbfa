/*
 * The Obvovio licence code reads the same configuration as Elrotia.Data.Licensing.LicenseConfig
 * (the embedded licenseconfig.json): this name serves that one class, adding nothing of its own.
 */
using Config = Elrotia.Data.Licensing.LicenseConfig;

namespace Obvovio.Core.Licensing;

public static class LicenseConfig
{
    public static string ServerUrl => Config.ServerUrl;
    public static string Modulus => Config.Modulus;
    public static string Exponent => Config.Exponent;
    public static bool Required => Config.Required;
    public static string Module => Config.Module;

    /// <summary>Test/dev override.</summary>
    public static void Override(string serverUrl, string modulus, string exponent) => Config.Override(serverUrl, modulus, exponent);
}
