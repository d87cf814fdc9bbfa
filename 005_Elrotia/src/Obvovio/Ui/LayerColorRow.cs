/*
 * Plain data row pairing a layer with an optional color and weight, beside default values of 7 and
 * -3.
 */
namespace Obvovio.Ui;

public sealed class LayerColorRow
{
    public string Layer = "";
    public string Title = "";
    public string Group = "";
    public short? Color;
    public short DefaultColor = 7;
    public int? Weight;
    public int DefaultWeight = -3;
}
