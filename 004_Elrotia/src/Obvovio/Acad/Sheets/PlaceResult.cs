/*
 * Carries the outcome of placing a sheet frame: the inserted reference, layout, format and
 * numbering, or, from Fail, only a report text with a null Id.
 */
using Autodesk.AutoCAD.DatabaseServices;
using StringTable = Resources.StringTable;

namespace Obvovio.Acad.Sheets;

/// <summary>Результат размещения рамки листа: что вставилось и в какую раскладку.</summary>
public sealed class PlaceResult {
  public static PlaceResult Fail(string why) => new() { Report = why };

  public ObjectId Id { get; set; }
  public string Layout { get; set; } = StringTable.StringAt23();
  public string Report { get; set; } = StringTable.StringAt23();
  public Obvovio.Core.Sheets.SheetFormat Format { get; set; }
  public int Number { get; set; }
  public int Total { get; set; }
  public bool FormatSet { get; set; }
  /// <summary>
  /// Success is judged only by a non-null reference id.
  /// </summary>
  public bool Ok => !Id.IsNull;
}
