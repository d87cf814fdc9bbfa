/*
 * Describes one tray size and builds its display strings. Title and Mark add the thickness only
 * when Standard is false, and the two code variants add a fixed suffix letter to Code.
 */
using System.Globalization;

namespace Elrotia.Domain.Trays;

public sealed record TraySize(
    string Series,
    bool Perforated,
    int WidthMm,
    int HeightMm,
    double ThicknessMm,
    double MassKgPerM,
    double UsefulAreaMm2,
    string Code,
    int LengthMm = 3000
)
{
    public bool Standard { get; init; } = true;
    /// <summary>
    /// Thickness is formatted with the ru-RU culture, so 1.5 becomes "1,5".
    /// </summary>
    private string Steel => Standard ? "" : $"-St0{ThicknessMm.ToString(CultureInfo.GetCultureInfo("ru-RU"))}пцw";
    public string Title => $"{Series}-{WidthMm}x{HeightMm}-{(Perforated ? "П" : "Л")}{Steel}";
    public string Mark => $"{Series}-{WidthMm}x{HeightMm}" + (Standard ? "" : $"-ст{ThicknessMm.ToString(CultureInfo.GetCultureInfo("ru-RU"))}");
    public string CodeHdz => $"{Code}А";
    public string CodeZl => $"{Code}Е";
}
