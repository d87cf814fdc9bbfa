/*
 * Stand-in for the hidden string table of Elrotia.Excel: the encoded data and its decoder are not in
 * the source, so nothing is decoded. Each accessor returns, and caches, a stable token made from its
 * entry's id alone (DecodedString89() gives "d_89").
 */
namespace Resources.Text;

/// <summary>
/// Maps each named accessor to one slot of a shared cache, filled on that accessor's first call
/// through DecodeAndCache; later calls return the string already stored there. The ids in use run
/// from 2 to 138 with gaps, and each accessor passes the same id its name carries.
/// </summary>
internal static class StringDecoder
{
    /// <summary>
    /// Indexed directly by id, so its length of 139 must stay above the largest id passed (138); an
    /// accessor with id 139 or more would throw IndexOutOfRangeException on its first call. Slots
    /// of ids that no accessor uses stay null.
    /// </summary>
    private static readonly string?[] Cache = new string?[139];

    /// <summary>
    /// ??= writes the slot only while it is null and yields the slot's value either way. For
    /// example, the first DecodeAndCache(14) stores "d_14", and each later call returns that stored
    /// instance. Calls are not synchronized, so two threads racing on an empty slot may each build
    /// the string, and both get equal values.
    /// </summary>
    private static string DecodeAndCache(int id) => Cache[id] ??= "d_" + id;

    public static string DecodedString2() => DecodeAndCache(2);
    public static string DecodedString3() => DecodeAndCache(3);
    public static string DecodedString4() => DecodeAndCache(4);
    public static string DecodedString5() => DecodeAndCache(5);
    public static string DecodedString6() => DecodeAndCache(6);
    public static string DecodedString14() => DecodeAndCache(14);
    public static string DecodedString19() => DecodeAndCache(19);
    public static string DecodedString89() => DecodeAndCache(89);
    public static string DecodedString90() => DecodeAndCache(90);
    public static string DecodedString91() => DecodeAndCache(91);
    public static string DecodedString92() => DecodeAndCache(92);
    public static string DecodedString93() => DecodeAndCache(93);
    public static string DecodedString94() => DecodeAndCache(94);
    public static string DecodedString95() => DecodeAndCache(95);
    public static string DecodedString96() => DecodeAndCache(96);
    public static string DecodedString97() => DecodeAndCache(97);
    public static string DecodedString98() => DecodeAndCache(98);
    public static string DecodedString99() => DecodeAndCache(99);
    public static string DecodedString100() => DecodeAndCache(100);
    public static string DecodedString101() => DecodeAndCache(101);
    public static string DecodedString102() => DecodeAndCache(102);
    public static string DecodedString115() => DecodeAndCache(115);
    public static string DecodedString116() => DecodeAndCache(116);
    public static string DecodedString117() => DecodeAndCache(117);
    public static string DecodedString118() => DecodeAndCache(118);
    public static string DecodedString119() => DecodeAndCache(119);
    public static string DecodedString120() => DecodeAndCache(120);
    public static string DecodedString121() => DecodeAndCache(121);
    public static string DecodedString122() => DecodeAndCache(122);
    public static string DecodedString123() => DecodeAndCache(123);
    public static string DecodedString128() => DecodeAndCache(128);
    public static string DecodedString129() => DecodeAndCache(129);
    public static string DecodedString130() => DecodeAndCache(130);
    public static string DecodedString131() => DecodeAndCache(131);
    public static string DecodedString132() => DecodeAndCache(132);
    public static string DecodedString133() => DecodeAndCache(133);
    public static string DecodedString134() => DecodeAndCache(134);
    public static string DecodedString135() => DecodeAndCache(135);
    public static string DecodedString136() => DecodeAndCache(136);
    public static string DecodedString137() => DecodeAndCache(137);
    public static string DecodedString138() => DecodeAndCache(138);
}
