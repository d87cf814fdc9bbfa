using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;

namespace Obvovio.Core.Licensing;

/// <summary>Codes de modules portes par une licence.</summary>
public static class LicenseModules
{
    public const string In = "in";
    public const string Out = "out";
    public const string Kv10 = "kv10";

    public static string Norm(string? code)
        => (code ?? StringTable.Text002()).Trim().ToLowerInvariant();

    /// <summary>Nom lisible d'un module ; un code inconnu se rend tel quel, normalise.</summary>
    public static string Name(string code)
    {
        string norm = Norm(code);
        if (norm == StringTable.Text058())
            return StringTable.Text061();
        if (norm == StringTable.Text059())
            return StringTable.Text062();
        if (norm == StringTable.Text060())
            return StringTable.Text063();
        return norm;
    }

    /// <summary>Codes normalises, sans vides ni doublons, dans leur ordre.</summary>
    public static List<string> Clean(IEnumerable<string>? codes)
    {
        var list = new List<string>();
        if (codes is null)
            return list;
        foreach (string code in codes)
        {
            string norm = Norm(code);
            if (norm.Length > 0 && !list.Contains(norm))
                list.Add(norm);
        }
        return list;
    }

    public static bool Has(IEnumerable<string>? modules, string module)
    {
        string wanted = Norm(module);
        return wanted.Length > 0 && modules is not null && modules.Any(m => Norm(m) == wanted);
    }

    public static string Text(IEnumerable<string>? codes)
        => string.Join(StringTable.Text087(), Clean(codes).Select(Name));

    /// <summary>Module deduit de la seule forme de la cle.</summary>
    public static string OfKey(string? key)
        => (key ?? StringTable.Text002()).Trim().StartsWith(StringTable.Text197(), StringComparison.OrdinalIgnoreCase)
            ? StringTable.Text059()
            : StringTable.Text058();

    /// <summary>Modules d'un ticket ; a defaut, celui de sa cle.</summary>
    public static List<string> Of(LicenseTicket t)
    {
        List<string> list = Clean(t.Modules);
        if (list.Count == 0)
            list.Add(OfKey(t.Key));
        return list;
    }
}
