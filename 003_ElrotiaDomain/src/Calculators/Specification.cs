namespace Elrotia.Domain.Calculators;

/// <summary>Раздел спецификации: заголовок и строки в порядке предоставления — сортировка НЕ делается.</summary>
public sealed record SpecSection(string Title, IReadOnlyList<SpecItem> Items)
{
    /// <summary>Строки раздела с номерами по порядку отображения (с 1).</summary>
    public IEnumerable<(int Number, SpecItem Item)> Numbered
        => Items.Select((item, index) => (index + 1, item));
}

/// <summary>Полная спецификация: разделы и перечень пропусков.</summary>
public sealed record Specification(IReadOnlyList<SpecSection> Sections, IReadOnlyList<string> Omissions)
{
    public int ItemCount => Sections.Sum(s => s.Items.Count);
}
