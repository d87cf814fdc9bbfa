namespace Elrotia.Domain.Models;

/// <summary>Признаки вида нагрузки в наименовании отраслевой категории (строчными).</summary>
public static class ProtectionZoneCheck
{
    public const string LightingKey = "освещ";

    /// <summary>Нагрузка без двигателей: нагреватели, печи, сушилки, плиты.</summary>
    public static readonly string[] NoMotorKeys = ["нагрев", "печь", "печи", "сушил", "плит", "калорифер", "тэн"];
}
