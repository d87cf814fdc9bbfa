/*
 * Maps the mains voltage setting to nominal line and phase voltages, in volts or kilovolts, and to
 * a label. Every parameterless overload reads the shared static Current at call time, so setting
 * it changes all later results.
 */
namespace Elrotia.Domain.Models;

public static class Mains
{
    public static MainsVoltage Current { get; set; } = MainsVoltage.V380_220;

    /// <summary>
    /// Only V380_220 gives 380 V; any other value gives 400 V.
    /// </summary>
    public static double LineV(MainsVoltage v) => v == MainsVoltage.V380_220 ? 380 : 400;

    public static double PhaseV(MainsVoltage v) => v == MainsVoltage.V380_220 ? 220 : 230;

    public static double LineV() => LineV(Current);

    public static double PhaseV() => PhaseV(Current);

    public static double LineKv => LineV() / 1000.0;

    public static double PhaseKv => PhaseV() / 1000.0;

    public static double NominalV(bool threePhase, MainsVoltage v) => threePhase ? LineV(v) : PhaseV(v);

    public static double NominalV(bool threePhase) => NominalV(threePhase, Current);

    public static string Label(MainsVoltage v) => $"{LineV(v):0}/{PhaseV(v):0} В";

    public static string Label() => Label(Current);

    public static string LineKvInvariant => LineKv.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
