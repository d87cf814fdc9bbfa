namespace Elrotia.Data;

/// <summary>
/// Карточка модели светильника из каталога: фото, серия и ссылка
/// на спецификацию. Данные без WPF.
/// </summary>
public sealed class LuminaireCard {
    /// <summary>Локальный путь к фото; null — фото нет.</summary>
    public string? PhotoPath { get; init; }
    public string Series { get; init; } = "";
    /// <summary>URL спецификации из каталога; null — ссылки нет.</summary>
    public string? SheetUrl { get; init; }
    /// <summary>Модели нет в каталоге.</summary>
    public bool Absent { get; init; }
}
