namespace Elrotia.Domain.Calculators;

/// <summary>Hidden texts of the SP node composition. The encoded data is not in the source: each entry is its token "k_&lt;id&gt;".</summary>
internal static class _s
{
    private static readonly string?[] C = new string?[25];
    private static string T(int id) => C[id] ??= "k_" + id;
    internal static string A => T(0);
    internal static string AA => T(1);
    internal static string AB => T(2);
    internal static string AC => T(3);
    internal static string AD => T(4);
    internal static string AE => T(5);
    internal static string AF => T(6);
    internal static string B => T(7);
    internal static string Fb => T(8);
    internal static string Fo => T(9);
    internal static string Fq => T(10);
    internal static string TC => T(11);
    internal static string TR => T(12);
    internal static string tj => T(13);
    internal static string tk => T(14);
    internal static string tl => T(15);
    internal static string tm => T(16);
    internal static string tme => T(17);
    internal static string tn => T(18);
    internal static string to => T(19);
    internal static string toe => T(20);
    internal static string tp => T(21);
    internal static string tu => T(22);
    internal static string tv => T(23);
    internal static string tw => T(24);
}

/// <summary>Hidden source notes of the SP node composition. The encoded data is not in the source: each entry is its token "u_&lt;id&gt;".</summary>
internal static class _U
{
    private static readonly string?[] C = new string?[12];
    private static string T(int id) => C[id] ??= "u_" + id;
    internal static string tb => T(0);
    internal static string tf => T(1);
    internal static string tg => T(2);
    internal static string th => T(3);
    internal static string tm => T(4);
    internal static string ts => T(5);
    internal static string tt => T(6);
    internal static string tv => T(7);
    internal static string tx => T(8);
    internal static string tz => T(9);
    internal static string uq => T(10);
    internal static string vz => T(11);
}
