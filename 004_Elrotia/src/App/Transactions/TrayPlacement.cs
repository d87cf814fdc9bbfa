using Elrotia.Domain.Trays;
using Resources;

namespace App.Transactions;

/// <summary>
/// Параметры лотка на трассе: типоразмер, отметка, крышка, предел заполнения,
/// шаг опор, способ монтажа и спуски/подъёмы на концах.
/// </summary>
internal sealed record TrayPlacement(string Code, double ElevationM, bool Cover = false,
    double? LimitPercent = null, double SupportStepM = 1.5,
    TrayMounting Mounting = TrayMounting.Normal,
    TrayEndDrop? DropStart = null, TrayEndDrop? DropEnd = null)
{
  public TraySize Size => TrayCatalog.ByCode(Code);
  public string Code { get; set; } = Code;
  public double ElevationM { get; set; } = ElevationM;
  public bool Cover { get; set; } = Cover;
  public double? LimitPercent { get; set; } = LimitPercent;
  public double SupportStepM { get; set; } = SupportStepM;
  public TrayMounting Mounting { get; set; } = Mounting;
  public TrayEndDrop? DropStart { get; set; } = DropStart;
  public TrayEndDrop? DropEnd { get; set; } = DropEnd;
}

/// <summary>A record may not have a member named Clone; the callers' copy is this extension.</summary>
internal static class TrayPlacementCopy
{
  public static TrayPlacement Clone(this TrayPlacement p) => p with { };
}

/// <summary>
/// Спуск/подъём на конце трассы: отметка в метрах и способ монтажа.
/// </summary>
internal sealed record TrayEndDrop(double ToM,
    TrayDropMounting Mounting = TrayDropMounting.Depends)
{
  private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

  /// <summary>Строка-ключ: префикс, направление, отметка и способ монтажа.</summary>
  public string BuildLabel(bool down) => $"{StringTable.aqh()}{(down ? StringTable.nA() : StringTable.aqI())}{StringTable.GetString865()}{ToM.ToString(StringTable.CachedString509(), Inv)}{StringTable.GetString865()}{TrayDrop.Key(Mounting)}";

  public static (bool Down, TrayEndDrop Meta)? TryParseDrop(string? s)
  {
    string[] p = (s ?? StringTable.StringAt23()).Split(':');
    if (p.Length < 3 || p[0] != StringTable.aqi()
        || !double.TryParse(p[2], System.Globalization.NumberStyles.Float, Inv, out double to)) return null;
    return (p[1] == StringTable.nA(), new TrayEndDrop(to, TrayDrop.Parse(p.Length > 3 ? p[3] : null)));
  }
}
