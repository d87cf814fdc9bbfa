/*
 * Stand-in for the hidden string table of this assembly: the encoded data and its decoder are not
 * in the source, so nothing is decoded. Each accessor returns, and caches, a stable token made from
 * its entry's id alone (Text322() gives "t_322").
 */
namespace App.Text;

internal static class StringTable
{
    private static readonly string?[] Cache = new string?[358];

    private static string DecodeAndCache(int id) => Cache[id] ??= "t_" + id;

    public static string Text002() => DecodeAndCache(2);
    public static string Text008() => DecodeAndCache(8);
    public static string Text017() => DecodeAndCache(17);
    public static string Text031() => DecodeAndCache(31);
    public static string Text036() => DecodeAndCache(36);
    public static string Text044() => DecodeAndCache(44);
    public static string Text047() => DecodeAndCache(47);
    public static string Text048() => DecodeAndCache(48);
    public static string Text049() => DecodeAndCache(49);
    public static string Text050() => DecodeAndCache(50);
    public static string Text051() => DecodeAndCache(51);
    public static string Text052() => DecodeAndCache(52);
    public static string Text053() => DecodeAndCache(53);
    public static string Text058() => DecodeAndCache(58);
    public static string Text059() => DecodeAndCache(59);
    public static string Text060() => DecodeAndCache(60);
    public static string Text061() => DecodeAndCache(61);
    public static string Text062() => DecodeAndCache(62);
    public static string Text063() => DecodeAndCache(63);
    public static string Text065() => DecodeAndCache(65);
    public static string Text067() => DecodeAndCache(67);
    public static string Text068() => DecodeAndCache(68);
    public static string Text069() => DecodeAndCache(69);
    public static string Text087() => DecodeAndCache(87);
    public static string Text139() => DecodeAndCache(139);
    public static string Text144() => DecodeAndCache(144);
    public static string Text145() => DecodeAndCache(145);
    public static string Text147() => DecodeAndCache(147);
    public static string Text148() => DecodeAndCache(148);
    public static string Text149() => DecodeAndCache(149);
    public static string Text150() => DecodeAndCache(150);
    public static string Text151() => DecodeAndCache(151);
    public static string Text154() => DecodeAndCache(154);
    public static string Text155() => DecodeAndCache(155);
    public static string Text163() => DecodeAndCache(163);
    public static string Text165() => DecodeAndCache(165);
    public static string Text187() => DecodeAndCache(187);
    public static string Text188() => DecodeAndCache(188);
    public static string Text189() => DecodeAndCache(189);
    public static string Text190() => DecodeAndCache(190);
    public static string Text191() => DecodeAndCache(191);
    public static string Text192() => DecodeAndCache(192);
    public static string Text193() => DecodeAndCache(193);
    public static string Text194() => DecodeAndCache(194);
    public static string Text195() => DecodeAndCache(195);
    public static string Text196() => DecodeAndCache(196);
    public static string Text197() => DecodeAndCache(197);
    public static string Text198() => DecodeAndCache(198);
    public static string Text199() => DecodeAndCache(199);
    public static string Text200() => DecodeAndCache(200);
    public static string Text201() => DecodeAndCache(201);
    public static string Text202() => DecodeAndCache(202);
    public static string Text203() => DecodeAndCache(203);
    public static string Text204() => DecodeAndCache(204);
    public static string Text205() => DecodeAndCache(205);
    public static string Text206() => DecodeAndCache(206);
    public static string Text207() => DecodeAndCache(207);
    public static string Text208() => DecodeAndCache(208);
    public static string Text209() => DecodeAndCache(209);
    public static string Text210() => DecodeAndCache(210);
    public static string Text322() => DecodeAndCache(322);
    public static string Text323() => DecodeAndCache(323);
    public static string Text324() => DecodeAndCache(324);
    public static string Text325() => DecodeAndCache(325);
    public static string Text326() => DecodeAndCache(326);
    public static string Text327() => DecodeAndCache(327);
    public static string Text328() => DecodeAndCache(328);
    public static string Text329() => DecodeAndCache(329);
    public static string Text333() => DecodeAndCache(333);
    public static string Text354() => DecodeAndCache(354);
    public static string Text355() => DecodeAndCache(355);
    public static string Text356() => DecodeAndCache(356);
    public static string Text357() => DecodeAndCache(357);
}
