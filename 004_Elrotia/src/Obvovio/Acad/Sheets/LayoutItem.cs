namespace Obvovio.Acad.Sheets;

/// <summary>A block of the general-data sheet to lay out: its height and the gap above it, in mm;
/// a caption is kept in one column with the block after it.</summary>
public sealed record LayoutItem(string Key, double HeightMm, double GapMm, bool Caption);
