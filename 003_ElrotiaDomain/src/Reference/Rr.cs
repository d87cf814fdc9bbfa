namespace Elrotia.Domain.Reference;

/// <summary>Hidden texts of the reference tables. The encoded data is not in the source: each entry is its token "r_&lt;id&gt;".</summary>
internal static class Rr
{
    private static readonly string?[] C = new string?[39];
    private static string T(int id) => C[id] ??= "r_" + id;
    internal static string DemandRanges_DemandRanges_Диапазоны_отсутствуют => T(0);
    internal static string DemandRanges_DemandRanges_Диапазоны_числа_ЭО_по_ => T(1);
    internal static string DemandTable710_L100to85Over30kw_AC => T(2);
    internal static string DemandTable710_L100to85_AC => T(3);
    internal static string DemandTable710_L49to25_AC => T(4);
    internal static string DemandTable710_L74to50_AC => T(5);
    internal static string DemandTable710_L84to75_AC => T(6);
    internal static string DemandTable710_LTo24_AC => T(7);
    internal static string FishProcessingCatalog_Make_ => T(8);
    internal static string FishProcessingCatalog_Make_Норматив => T(9);
    internal static string FishProcessingCatalog_Name2001 => T(10);
    internal static string FishProcessingCatalog_Name2002 => T(11);
    internal static string FishProcessingCatalog_Name2003 => T(12);
    internal static string FishProcessingCatalog_Name2004 => T(13);
    internal static string FishProcessingCatalog_Name2005 => T(14);
    internal static string FishProcessingCatalog_Name2006 => T(15);
    internal static string FishProcessingCatalog_Name2007 => T(16);
    internal static string FishProcessingCatalog_Name2008 => T(17);
    internal static string FishProcessingCatalog_Name2009 => T(18);
    internal static string FishProcessingCatalog_Name2010 => T(19);
    internal static string FishProcessingCatalog_Name2011 => T(20);
    internal static string FishProcessingCatalog_NoNote => T(21);
    internal static string FishProcessingCatalog_Note2002 => T(22);
    internal static string FishProcessingCatalog_Note2007 => T(23);
    internal static string FishProcessingCatalog_Note2008 => T(24);
    internal static string FishProcessingCatalog_Note2009 => T(25);
    internal static string GostCableResult_F_0_0_0 => T(26);
    internal static string GostCableResult_GostCableResult_ru_RU_2 => T(27);
    internal static string GostCableResult_Steps__ => T(28);
    internal static string GostCableResult_Steps_Бронепокрытие => T(29);
    internal static string GostCableResult_Steps_Внутренняя => T(30);
    internal static string GostCableResult_Steps_Гофробронепокрытие => T(31);
    internal static string GostCableResult_Steps_Изоляция => T(32);
    internal static string GostCableResult_Steps_Наружная_оболочка_из_П => T(33);
    internal static string GostCableResult_Steps_Наружная_оболочка_из_С => T(34);
    internal static string GostCableResult_Steps_Обтяжка => T(35);
    internal static string GostCableResult_Steps_Размер => T(36);
    internal static string GostCableResult_Steps_Экранирование => T(37);
    internal static string GostCableResult_Steps_жилы => T(38);
}
