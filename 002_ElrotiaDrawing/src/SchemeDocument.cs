/*
 * Holds every primitive in one list in insertion order, with type-filtered views over it; the
 * sheet size is stored apart and never checked against the contents.
 */
using System.Collections.Generic;
using System.Linq;

namespace Elrotia.Drawing;

public sealed class SchemeDocument
{
    public List<SchemePrimitive> Items { get; } = [];
    public double SheetWidth { get; set; }
    public double SheetHeight { get; set; }

    public void Add(SchemePrimitive p) => Items.Add(p);

    // Удобные сужения
    public IEnumerable<SchemeSymbol> Symbols => Items.OfType<SchemeSymbol>();
    /// <summary>
    /// Like Symbols, these views are lazy and re-filter Items on each pass, so later Add calls show
    /// up, and adding during enumeration makes the list throw.
    /// </summary>
    public IEnumerable<SchemeText> Texts => Items.OfType<SchemeText>();
    public IEnumerable<SchemeLine> Lines => Items.OfType<SchemeLine>();
}
