using System;
using System.Globalization;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;

namespace Elrotia.Domain.Calc.ShortCircuit;

/// <summary>
/// Uma nota do memorial de cálculo do CC — rastreabilidade (regra nº 1): cada valor derivado de dado
/// projetado (Equipment / Wiring.Length / Grounding) cita-o.
/// </summary>
public sealed record ScNote(ValueOrigin Origin, string Text);

/// <summary>
/// Um elemento da malha de curto: impedância direta, zero e combinada (e seus valores mínimos) em Ω.
/// </summary>
public sealed record ScElement(
    string Name,
    string Data,
    string Basis,
    Zc Z1,
    Zc? Z0,
    Zc Z1Min,
    Zc? Z0Min,
    double Loop = 0,
    double LoopMin = 0);

/// <summary>Opções da corrente de falta franca, derivadas do <see cref="DesignSettings"/>.</summary>
public sealed record ScOptions(
    Ik1Method Method = Ik1Method.Gost28249,
    bool Contacts = true,
    bool Heating = false,
    double TempC = 65)
{
    public static ScOptions From(DesignSettings d) =>
        new(d.Ik1Method, d.Ik1Contacts, d.Ik1Heating, d.Ik1ConductorTempC);

    /// <summary>Fator de correção da resistência (GOST): máx(1 + 0,004·(Tm − 20), 1,5 se aquecimento).</summary>
    public double MinRFactor => Math.Max(1 + 0.004 * (TempC - 20), Heating ? 1.5 : 1.0);

    public string Text => (Method == Ik1Method.LoopArithmetic ? "como calculado (malha de L-PE)"
                         : "GOST 28249, " + (Heating ? "aquecimento (Rmin×1,5)"
                             : $"Tm={TempC:0}°C (Rmin×{MinRFactor.ToString("0.00", CultureInfo.GetCultureInfo("pt-BR"))})"))
                        + (Contacts ? ", contatos" : "") + ", solidificada.";
}
