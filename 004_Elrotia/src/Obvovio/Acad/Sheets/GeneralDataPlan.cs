using Obvovio.Core.Sheets;

namespace Obvovio.Acad.Sheets;

/// <summary>The general-data blocks laid out on a format: where each stands, the format's column count and whether all fit.</summary>
public sealed class GeneralDataPlan
{
    public SheetFormat Format = new("", 0, 0);
    public List<PlacedItem> Items = [];
    public int Columns;
    public bool Fits = true;
}
