namespace Elrotia.Domain.Reference;

/// <summary>Марки силовых кабелей до 1 кВ (ГОСТ 31996-2012 и зарубежные аналоги), как они пишутся в проекте.</summary>
public static class CableMarks
{
    public const string Vvg = "ВВГ";
    public const string VvgZ = "ВВГз";
    public const string VvgNg = "ВВГнг(А)";
    public const string Avvg = "АВВГ";
    public const string AvvgZ = "АВВГз";
    public const string Vvge = "ВВГЭ";
    public const string Auvvg = "АВБбШв";
    public const string Vvngd = "ВВГнг(А)-FRLS";
    public const string Vvngdp = "ВВГнг(А)-LSLTx";
    public const string Nym = "NYM";
    public const string Nyy = "NYY";
    public const string Nye = "N2XY";
    public const string Ngshvbng = "ВБШвнг(А)";
    public const string Ngshvb = "ВБШв";
    public const string NgshvbPlus = "ВБШвнг(А)-LS";
}

/// <summary>Источник и оговорки встроенного каталога кабелей.</summary>
public static class CableCatalogInfo
{
    public const string Source = "ПУЭ, гл. 1.3; ГОСТ 31996-2012";
    public const string Note = "Токи — при прокладке в воздухе и в земле; для алюминиевых жил — ×0,78.";
}

/// <summary>Справочники категорий электроприёмников: жилые и общественные здания, промышленность, рыбопереработка.</summary>
public static class Catalogs
{
    public static IReadOnlyList<Models.ReceiverCategory> Building => Models.ReceiverCatalog.Categories;
    public static IReadOnlyList<Models.ReceiverCategory> Industrial => IndustrialCatalog.Categories;
    public static IReadOnlyList<Models.ReceiverCategory> FishProcessing => FishProcessingCatalog.Categories;

    public static Models.ReceiverCategory? ById(int id)
        => Building.Concat(Industrial).Concat(FishProcessing).FirstOrDefault(c => c.Id == id);
}
