namespace Elrotia.Domain.Reference;

/// <summary>
/// Завод-производитель, приведённый к единообразному коду.
/// </summary>
/// <param name="Key">Код завода</param>
/// <param name="Name">Наименование завода как в каталоге</param>
/// <param name="Catalog">Файл, из которого набор</param>
public sealed record CableManufacturer(string Key, string Name, string Catalog);
