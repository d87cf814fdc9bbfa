using System;
using System.Collections.Generic;
using Elrotia.Domain.Models;

namespace Elrotia.Domain.Calc.ShortCircuit;

/// <summary>
/// ГОСТ Р 52736-2007 «Короткие замыкания в электроустановках.
/// Методы расчета в электроустановках переменного тока. Расчетные аварии»
/// — механическая и термическая стойкость
/// жестких проводников. Методика согласуется с примерами расчета (книга КЗ).
/// </summary>
public static class Gost30323
{
    // Коэффициент C термической стойкости по материалу шины.
    public static double Ctherm(BusbarMaterial m) => m switch
    {
        BusbarMaterial.Copper => 170,   // медь
        BusbarMaterial.AD0    => 90,    // алюминий
        BusbarMaterial.AD31T  => 82,
        BusbarMaterial.AD31T1 => 85,
        _                     => 82,
    };

    // Допускаемое напряжение в материале шины, МПа
    // (медь 171.5; алюминий/АД31Т — 41/89/137 МПа).
    public static double SigmaAllowMPa(BusbarMaterial m) => m switch
    {
        BusbarMaterial.Copper => 171.5,
        BusbarMaterial.AD0    => 41,
        BusbarMaterial.AD31T  => 89,
        BusbarMaterial.AD31T1 => 137,
        _                     => 41,
    };

    /// <summary>Коэффициент λ и коэффициент нагрузки на изолятор р по схеме опирания.</summary>
    public static (double Lambda, double P) Scheme(BusbarSupport s) => s switch
    {
        BusbarSupport.OneSpanHinged => (8, 1.00),  // один пролёт, шарнирно
        BusbarSupport.OneSpanFixed  => (12, 1.00), // один пролёт, жёстко
        BusbarSupport.TwoSpans      => (8, 1.25),
        _                           => (10, 1.13), // ≥3 пролётов
    };

    /// <summary>
    /// Сила между фазами f, Н, ГОСТ Р 52736-2007 [1, п.7.1.2]:
    /// f = √3·10⁻⁷·(l/a)·iуд²·kf·kраспол, kf=1 (учитывается
    /// в расчёте на изгиб/кручение либо как доп. напряжение).
    /// </summary>
    public static double ForceN(double iudKa, double spanM, double spacingM, double kf = 1.0, double krasp = 1.0)
        => Math.Sqrt(3) * 1e-7 * (spanM / spacingM) * Math.Pow(iudKa * 1000.0, 2) * kf * krasp;

    /// <summary>Момент сопротивления W, м³, полосы: плашмя / на ребро.</summary>
    public static double W(double widthMm, double thicknessMm, bool onEdge)
    {
        double b = widthMm / 1000.0; // ширина
        double h = thicknessMm / 1000.0; // толщина
        return onEdge ? (h * b * b / 6.0) : (b * h * h / 6.0);
    }

    /// <summary>Напряжение σ, МПа.</summary>
    public static double SigmaMPa(double forceN, double spanM, double lambda, double wM3, double eta = 1.0)
        => forceN * spanM * eta / (lambda * wM3) / 1e6;

    /// <summary>Минимальное сечение по термической стойкости, мм².</summary>
    public static double ThermalMinMm2(double bkA2s, double cTherm)
        => Math.Sqrt(bkA2s) / cTherm;

    /// <summary>Базовое длительно допустимое Iдоп, А (ПУЭ табл. 1.3.31) по сечению шины.</summary>
    public static double? AllowedCurrentA(BusbarData b)
    {
        if (b.StripsPerPhase > 1)
            return null; // пакетная сборка — своя методика, не подбираем
        var key = ((int)Math.Round(b.WidthMm), (int)Math.Round(b.ThicknessMm));
        if (PueTable1331.TryGetValue(key, out var cap))
        {
            double v = b.Material == BusbarMaterial.Copper ? cap.CuA : cap.AlA;
            if (!b.OnEdge) v *= b.WidthMm <= 60 ? 0.95 : 0.92; // поправка на плашмя
            return v;
        }
        return null;
    }

    public static BusbarResult Check(BusbarData b, double iudKa, double bkKa2s)
    {
        var (lambda, p) = Scheme(b.Support);
        double w = W(b.WidthMm, b.ThicknessMm, b.OnEdge);
        double f = ForceN(iudKa, b.SpanM, b.PhaseSpacingM);
        double sigma = SigmaMPa(f, b.SpanM, lambda, w);
        double section = b.WidthMm * b.ThicknessMm * Math.Max(1, b.StripsPerPhase);
        return new BusbarResult(f, sigma, SigmaAllowMPa(b.Material),
            b.InsulatorBreakingN > 0 ? p * f : null,  // р·f [Н]
            b.InsulatorBreakingN > 0 ? 0.6 * b.InsulatorBreakingN.Value : null,
            ThermalMinMm2(bkKa2s * 1e6, Ctherm(b.Material)),
            section);
    }

    // ПУЭ табл. 1.3.31: (ширина, толщина) мм → (медь, алюминий) А.
    private static readonly Dictionary<(int WidthMm, int ThicknessMm), (double CuA, double AlA)> PueTable1331 = new()
    {
        [(15, 3)] = (210, 165),
        [(20, 3)] = (275, 215),
        [(25, 3)] = (340, 265),
        [(30, 4)] = (475, 365),
        [(40, 4)] = (625, 480),
        [(40, 5)] = (700, 540),
        [(50, 5)] = (860, 665),
        [(50, 6)] = (955, 740),
        [(60, 6)] = (1125, 870),
        [(80, 6)] = (1480, 1150),
        [(100, 6)] = (1810, 1425),
        [(60, 8)] = (1320, 1025),
        [(80, 8)] = (1690, 1320),
        [(100, 8)] = (2080, 1625),
        [(60, 10)] = (1475, 1155),
        [(80, 10)] = (1900, 1480),
        [(100, 10)] = (2310, 1820),
    };
}
