/*
 * Supplies rules for protective devices: the instantaneous trip band of each breaker curve as
 * multiples of rated current, a step to the curve with the next higher band, and the kind of load
 * a receiver category protects. ReceiverCategory also yields a design power factor, stepped by
 * motor power when CosByMotorPower is set. SpravochnikRecord holds one reference-table entry with
 * its display text.
 */
using Elrotia.Domain.Calc;

namespace Elrotia.Domain.Models;

public static class TripCurves
{
    /// <summary>
    /// B trips instantly from 3×In, C from 5×In, and D or any other curve from 10×In.
    /// </summary>
    public static double MinMultiple(TripCurve c) => c switch
    {
        TripCurve.B => 3,
        TripCurve.C => 5,
        _ => 10
    };

    public static double MaxMultiple(TripCurve c) => c switch
    {
        TripCurve.B => 5,
        TripCurve.C => 10,
        _ => 20
    };

    /// <summary>
    /// B is capped at 5×In and every other curve at 10×In.
    /// </summary>
    public static double MaxMultiple5s(TripCurve c) => c == TripCurve.B ? 5 : 10;

    /// <summary>
    /// Steps B to C and C to D; D or any other curve has no next, so callers get null.
    /// </summary>
    public static TripCurve? Next(TripCurve c) => c switch
    {
        TripCurve.B => TripCurve.C,
        TripCurve.C => TripCurve.D,
        _ => null
    };

    public static string Letter(TripCurve c) => c.ToString();
}

// Tipul receptoarelor protejate, după norma corespunzătoare dispozitivului.
public static class ProtectionLoadKinds
{
    public static string Text(ProtectionLoadKind k) => k switch
    {
        ProtectionLoadKind.Lighting => "iluminat cu descărcări incandescente",
        ProtectionLoadKind.LightingHid => "iluminat cu descărcări în gaze",
        ProtectionLoadKind.NoMotor => "receptoare fără motor",
        _ => "receptoare cu motor",
    };

    // Raportul implicit Ip/In la pornire: 6 pentru motoare, 1 pentru celelalte.
    public static double DefaultStartMultiplier(ProtectionLoadKind k) => k == ProtectionLoadKind.Motor
        ? 6.0
        : 1.0;

    // Din categoria de consumatori.
    public static ProtectionLoadKind FromCategory(ReceiverCategory? c)
    {
        // Without a category the receiver is treated as a motor load, which gives a default start
        // ratio of 6.
        if (c is null) return ProtectionLoadKind.Motor;
        // Non-industrial categories are classified by id alone: the listed ids map to Lighting or
        // NoMotor, and any other id maps to Motor.
        if (!c.IsIndustrial)
            return c.Id switch
            {
                1 or 2 => ProtectionLoadKind.Lighting,
                6 or 7 or 8 or 9 or 10 or 11 or 15 or 16 or 27 => ProtectionLoadKind.NoMotor,
                _ => ProtectionLoadKind.Motor,
            };
        // Industrial categories are classified by lowercased name; the lighting key is checked
        // before the seven no-motor keys, so a name containing both counts as Lighting.
        string n = (c.Name ?? "").ToLowerInvariant();
        if (n.Contains(ProtectionZoneCheck.LightingKey)) return ProtectionLoadKind.Lighting;
        if (n.Contains(ProtectionZoneCheck.NoMotorKeys[0])
            || n.Contains(ProtectionZoneCheck.NoMotorKeys[1])
            || n.Contains(ProtectionZoneCheck.NoMotorKeys[2])
            || n.Contains(ProtectionZoneCheck.NoMotorKeys[3])
            || n.Contains(ProtectionZoneCheck.NoMotorKeys[4])
            || n.Contains(ProtectionZoneCheck.NoMotorKeys[5])
            || n.Contains(ProtectionZoneCheck.NoMotorKeys[6]))
            return ProtectionLoadKind.NoMotor;
        return ProtectionLoadKind.Motor;
    }
}

public class ReceiverCategory
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public double? DefaultUtilizationFactor { get; set; }
    public double? DefaultDemandFactor { get; set; }
    public double DefaultPowerFactor { get; set; } = 0.85;
    public bool IsIndustrial { get; set; }
    public bool IsSystem { get; set; }

    public string? Norm { get; set; }
    public DemandTableType DemandTableType { get; set; }
    public bool CosByMotorPower { get; set; }
    public string? CosNote { get; set; }

    // cosφ de proiectare al categoriei în funcție de puterea activă instalată (kW):
    // pe trepte de putere pentru motoare, altfel valoarea implicită a categoriei.
    public double PowerFactorFor(double powerKw)
    {
        // Example: 0.5 kW gives 0.65, exactly 4 kW still gives 0.75, and 4.1 kW gives 0.85.
        if (CosByMotorPower)
        {
            if (powerKw < 1) return 0.65;            // < 1 kW
            if (powerKw <= 4) return 0.75;            // 1–4 kW
            return 0.85;                              // > 4 kW
        }
        return DefaultPowerFactor;
    }

    public List<DemandFactor> DemandFactors { get; set; } = new();
    public List<ElectricalReceiver> Receivers { get; set; } = new();

}

public sealed class SpravochnikRecord
{
    public int Id { get; set; }
    public string Industry { get; set; } = "";
    public string Subsection { get; set; } = "";
    public string Group { get; set; } = "";
    public int Razdel { get; set; }
    public string Equipment { get; set; } = "";

    public string? KiText { get; set; }            // "0,20" sau "0,42/0,05"
    public string? CosText { get; set; }           // "0,5" sau "1,2/2,2"
    public string? KcText { get; set; }            // "0,3/0,7" sau "0,95/0,9/0,95"

    public double? Ki { get; set; }
    public double? Cos { get; set; }
    public double? Kc { get; set; }

    /// <summary>
    /// A blank group shows the equipment alone; otherwise group and equipment are joined by an em
    /// dash.
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(Group) ? Equipment : $"{Group} \u2014 {Equipment}";
}
