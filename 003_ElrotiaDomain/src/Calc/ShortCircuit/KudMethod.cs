namespace Elrotia.Domain.Calc.ShortCircuit;

/// <summary>Ударный коэффициент: по расчёту (ГОСТ 28249), по таблице (СН), по МЭК 60909.</summary>
public enum KudMethod { Gost28249, Sn040401, Iec60909 }
