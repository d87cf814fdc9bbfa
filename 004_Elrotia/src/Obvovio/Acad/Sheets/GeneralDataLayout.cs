using Obvovio.Core.Sheets;

namespace Obvovio.Acad.Sheets;

/// <summary>
/// Columns of a general-data sheet: 185 mm wide, every 190 mm from the 20 mm left margin, from 5 mm below the top
/// edge down to the 5 mm margin, or down to the title block (55 mm high, 185 mm wide at the lower right) where they meet it.
/// The blocks flow top-down through the columns; the smallest format that holds them all is chosen.
/// </summary>
public static class GeneralDataLayout
{
    const double Left = 20, Margin = 5, Width = 185, Step = 190, StampW = 185, StampH = 55;

    public static List<(double X, double H, double Min)> Columns(SheetFormat f)
    {
        var cols = new List<(double, double, double)>();
        double stampLeft = f.Width - Margin - StampW;
        for (double x = Left; x + Width <= f.Width - Margin + 1E-6; x += Step)
            cols.Add((x, f.Height - Margin, x + Width > stampLeft + 1E-6 ? Margin + StampH : Margin));
        return cols;
    }

    /// <summary>The given format when all fits on it; else the smallest standard one that holds all; else the given (or largest) one.</summary>
    public static GeneralDataPlan Choose(List<LayoutItem> items, SheetFormat? format)
    {
        if (format is not null && Plan(format, items) is { Fits: true } kept) return kept;
        foreach (SheetFormat f in SheetFormats.All.OrderBy(f => f.Area))
            if (Plan(f, items) is { Fits: true } plan) return plan;
        return Plan(format ?? SheetFormats.All.MaxBy(f => f.Area)!, items);
    }

    public static GeneralDataPlan Plan(SheetFormat format, List<LayoutItem> items)
    {
        var cols = Columns(format);
        if (cols.Count == 0) cols.Add((Left, format.Height - Margin, Margin));
        var plan = new GeneralDataPlan { Format = format, Columns = cols.Count };
        int c = 0;
        double y = cols[0].H;
        bool top = true;
        for (int i = 0; i < items.Count; i++)
        {
            LayoutItem item = items[i];
            double need = (top ? 0 : item.GapMm) + item.HeightMm
                + (item.Caption && i + 1 < items.Count ? items[i + 1].GapMm + items[i + 1].HeightMm : 0);
            if (!top && y - need < cols[c].Min - 1E-6 && c + 1 < cols.Count) { c++; y = cols[c].H; top = true; }
            double at = y - (top ? 0 : item.GapMm);
            plan.Items.Add(new PlacedItem(item.Key, c, cols[c].X, at));
            y = at - item.HeightMm;
            if (y < cols[c].Min - 1E-6) plan.Fits = false;
            top = false;
        }
        return plan;
    }
}
