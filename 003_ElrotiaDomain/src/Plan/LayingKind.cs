namespace Elrotia.Domain.Plan;

/// <summary>Open or hidden laying of a run.</summary>
public enum LayingKind { Open, Hidden }

/// <summary>Keys of laying ways that are not methods of their own.</summary>
public static class LayingWayKeys
{
    /// <summary>The drop takes the laying of the route it leaves.</summary>
    public const string Inherit = "inherit";
}

/// <summary>Titles of the laying ways and the separators of their texts.</summary>
public static class LayingWayLabels
{
    public static class Utilities
    {
        public const string Open = "открыто";
        public const string Duct = "в кабель-канале";
        public const string DuctShort = "к/к";
        public const string Pipe = "в трубе";
        public const string PipeShort = "тр.";
        public const string Wire = "на тросе";
        public const string Inherit = "по трассе";
        public const string Ceiling = "за подвесным потолком";
        public const string Wall = "скрыто в стене";
        public const string WallShort = "в стене";
        public const string Floor = "в полу";
        public const string FloorShort = "пол";
        public const string LengthUnit = "ru-RU";
        public const string LengthFormat = "0.#";
        public const string TextSeparator = ", ";
        public const string ShortLengthSeparator = " ";
        public const string TextSuffix = " м";
        public const string PackSeparator = ";";
        public const string PackLengthSeparator = "=";
    }
}
