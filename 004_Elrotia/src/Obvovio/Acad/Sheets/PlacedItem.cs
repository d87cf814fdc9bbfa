namespace Obvovio.Acad.Sheets;

/// <summary>Where a block landed: its column, and the column's left edge and the block's top in mm from the frame's lower left corner.</summary>
public sealed record PlacedItem(string Key, int Column, double X, double Top);
