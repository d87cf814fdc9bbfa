namespace Obvovio.Core.Sheets;

/// <summary>
/// Рамка листа в чертеже: положение, пространство и атрибуты штампа.
/// </summary>
public sealed class SheetFrame
{
    /// <summary>Дескриптор объекта — нужен, чтобы адресовать его в транзакции.</summary>
    public long Handle { get; set; }

    public double X { get; set; }
    public double Y { get; set; }
    public int TabOrder { get; set; }

    /// <summary>Лежит ли рамка в пространстве модели, а не в листе макета.</summary>
    public bool InModel => Space.Length == 0;

    public bool Has(string tag) => Attributes.ContainsKey(tag) || Attributes.Keys.Any(b => string.Equals(b, tag, StringComparison.OrdinalIgnoreCase));
    public string Get(string tag)
    {
        if (!Attributes.TryGetValue(tag, out var v))
            v = Attributes.FirstOrDefault(b => string.Equals(b.Key, tag, StringComparison.OrdinalIgnoreCase)).Value;
        var s = (v ?? "").Trim();
        // Значение из одних «#» и «-» считается пустой графой.
        return s.Length > 0 && s.All(b => b == '#' || b == '-') ? "" : s;
    }

    /// <summary>Обозначение документа.</summary>
    public string Document => Get(NbSheetTags.TagDocument);
    /// <summary>Наименование листа.</summary>
    public string Title => Get(NbSheetTags.TagTitle);
    /// <summary>Номер листа; null, если значение не целое число.</summary>
    public int? Number => int.TryParse(Get(NbSheetTags.TagNumber),
        System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;
    /// <summary>Формат листа из атрибута; если в значении есть «:», берётся часть после него.</summary>
    public string Format { get { var t = Get(NbSheetTags.TagFormat); int i = t.IndexOf(':'); return i < 0 ? t : t[(i + 1)..].Trim(); } }

    public string Space { get; set; } = "";
    public IReadOnlyDictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Сведения об объекте для заполнения штампа.
/// </summary>
public sealed class StampData
{
    public string Object { get; set; } = "";
    public string Building { get; set; } = "";
    public string Code { get; set; } = "";
    public string Stage { get; set; } = "";
    public string Organization { get; set; } = "";
    public string Date { get; set; } = "";
    public string ChiefEngineer { get; set; } = "";
    /// <summary>Разработал.</summary>
    public string Designer { get; set; } = "";
    /// <summary>Проверил.</summary>
    public string Checker { get; set; } = "";
    public string NormController { get; set; } = "";
    public string Approver { get; set; } = "";
}

/// <summary>Один лист реестра: рамка, номер и наименование.</summary>
public sealed class SheetEntry
{
    public SheetFrame Frame { get; set; } = null!;
    public int Number { get; set; }
    public string Title { get; set; } = "";
}
