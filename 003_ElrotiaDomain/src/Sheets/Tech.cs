namespace Elrotia.Domain.Sheets;

/// <summary>Fixed texts of the notes: the empty-value dash and the lighting norm.</summary>
public static class Tech
{
    public const string Dash = "—";
    public const string LightingNorm = "СП 52.13330.2016";
}

/// <summary>Culture names of the notes.</summary>
public static class Language
{
    public const string Rus = "ru-RU";
}
