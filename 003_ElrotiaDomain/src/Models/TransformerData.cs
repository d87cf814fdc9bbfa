/*
 * Holds one transformer's catalog and nameplate data: type, optional catalog key, primary and
 * secondary voltages defaulting to 10 kV and 0.4 kV, rating, impedance and loss values, and a
 * confirmation flag with its source.
 */
namespace Elrotia.Domain.Models;

public sealed class TransformerData
{
    public string? CatalogKey { get; set; }
    public string Type { get; set; } = "";

    // Reţeaua primară 
    public double U1Kv { get; set; } = 10.0;

    // Reţeaua secundară 
    public double U2Kv { get; set; } = 0.4;

    public double SnKva { get; set; }           
    public double UkPercent { get; set; }       
    public double? PkW { get; set; }            
    public double? P0W { get; set; }            
    public string? Connection { get; set; }    

    public double? R0mOhm { get; set; }
    public double? X0mOhm { get; set; }
    public bool Confirmed { get; set; }
    public string? Source { get; set; }
}
