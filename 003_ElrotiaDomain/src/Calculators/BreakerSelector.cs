using System.Globalization;
using Elrotia.Domain.Models;

namespace Elrotia.Domain.Calculators;

/// <summary>Автоматический выбор уставки автомата.</summary>
public static class BreakerSelector
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo(zenmevel.avg.w());

    /// <summary>Параметры нагрузки для подбора автомата.</summary>
    /// <param name="HasMotor">В нагрузке есть хотя бы один двигатель.</param>
    /// <param name="SingleMotor">Вся нагрузка — ровно один двигатель.</param>
    /// <param name="HasHid">Есть лампы с ударным пусковым током (ДРЛ/ДНаТ/МГЛ/ДРИ).</param>
    /// <param name="AllLighting">Вся нагрузка — освещение.</param>
    public sealed record LoadProfile(
        bool HasMotor,
        bool SingleMotor,
        bool HasHid,
        bool AllLighting,
        double? MotorInomA = null,
        double MotorStartMultiplier = 6d,
        string? MotorName = null);

    /// <summary>20% запаса к пусковому току при выборе отсечки.</summary>
    public const double StartMargin = 1.2;

    private static string Amps(double value) => value.ToString(zenmevel.avg.El(), Ru);

    /// <summary>Требование к расцепителю по составу приёмников.</summary>
    public static BreakerRequirement Requirement(IReadOnlyCollection<ElectricalReceiver> receivers, double designCurrentA, TripCurve curve)
    {
        var motors = receivers.Where(d => d.EffectiveProtectionKind == ProtectionLoadKind.Motor).ToList();
        int units = receivers.Sum(d => Math.Max(1, d.Quantity));
        var biggest = motors
            .OrderByDescending(d => d.UnitCurrentA * d.EffectiveStartMultiplier)
            .FirstOrDefault();
        return Requirement(
            new LoadProfile(
                motors.Count > 0,
                units == 1 && motors.Count == 1,
                receivers.Any(d => d.EffectiveProtectionKind == ProtectionLoadKind.LightingHid),
                receivers.Count > 0 && receivers.All(d => d.EffectiveProtectionKind == ProtectionLoadKind.Lighting),
                biggest?.UnitCurrentA,
                biggest?.EffectiveStartMultiplier ?? 6d,
                biggest?.Name),
            designCurrentA,
            curve);
    }

    /// <summary>
    /// Требование к расцепителю по профилю нагрузки — единое правило расцепления
    /// для группы щита и для кабеля прямого подключения:
    /// • чистый двигатель — 1.25x его номинала, не меньше рабочего тока;
    /// • двигатель с другой нагрузкой — 110% рабочего тока;
    /// • без двигателей — 100%; при лампах ДРЛ/ДНаТ/МГЛ/ДРИ — не меньше 130%;
    /// • при наличии двигателя уставка не ниже условия невыпадения отсечки:
    ///   1.2x(пусковой ток двигателя + ток остальной нагрузки), делённое на минимальную
    ///   кратность мгновенного расцепления характеристики.
    /// </summary>
    public static BreakerRequirement Requirement(LoadProfile p, double designCurrentA, TripCurve curve)
    {
        if (designCurrentA <= 0)
        {
            return new BreakerRequirement(0, 0, null, zenmevel.avg.ago(), null);
        }

        bool pureMotor = p.HasMotor && p.SingleMotor;
        double inom = p.MotorInomA ?? designCurrentA;
        string basis;
        double min;
        if (pureMotor)
        {
            min = Math.Max(1.25 * inom, designCurrentA);
            basis = zenmevel.avg.agP() + Amps(inom) + zenmevel.avg.abv() + Amps(1.25 * inom) + zenmevel.avg.agp();
        }
        else if (p.HasMotor)
        {
            min = 1.1 * designCurrentA;
            basis = zenmevel.avg.agQ() + Amps(designCurrentA) + zenmevel.avg.abv() + Amps(min) + zenmevel.avg.agq();
        }
        else
        {
            min = designCurrentA;
            basis = zenmevel.avg.agR() + Amps(designCurrentA) + zenmevel.avg.agr() + (p.AllLighting ? zenmevel.avg.ags() : zenmevel.avg.agS()) + zenmevel.avg.BH();
        }

        if (p.HasHid && 1.3 * designCurrentA > min)
        {
            min = 1.3 * designCurrentA;
            basis = zenmevel.avg.agT() + Amps(designCurrentA) + zenmevel.avg.abv() + Amps(min) + zenmevel.avg.agt();
        }

        basis += zenmevel.avg.agU();

        double? trip = null;
        string? tripNote = null;
        if (p.HasMotor)
        {
            double motorStart = inom * p.MotorStartMultiplier;
            double otherStart = pureMotor ? 0 : Math.Max(0, designCurrentA - inom);
            double raw = StartMargin * (motorStart + otherStart);
            trip = raw / TripCurves.MinMultiple(curve);
            basis += zenmevel.avg.agu() + Amps(motorStart) + (otherStart > 0 ? zenmevel.avg.hq() + Amps(otherStart) : zenmevel.avg.A()) + zenmevel.avg.Zu() + Amps(raw) + zenmevel.avg.agV() + zenmevel.avg.agv()
                + TripCurves.Letter(curve) + zenmevel.avg.vX() + TripCurves.MinMultiple(curve).ToString(zenmevel.avg.o()) + zenmevel.avg.agW() + Amps(trip.Value) + zenmevel.avg.agw()
                + zenmevel.avg.jG() + (p.MotorName == null ? zenmevel.avg.A() : zenmevel.avg.gu() + p.MotorName + zenmevel.avg.agX()) + zenmevel.avg.agx() + p.MotorStartMultiplier.ToString(zenmevel.avg.q(), Ru) + zenmevel.avg.agY();
            if (trip > min && TripCurves.Next(curve) is { } next)
            {
                double rawNext = raw / TripCurves.MinMultiple(next);
                int? atCurrent = ProtectionSelector.SelectRating(Math.Max(min, trip.Value));
                int? atNext = ProtectionSelector.SelectRating(Math.Max(min, rawNext));
                if (atNext is { } n && (atCurrent is not { } c || n < c))
                {
                    tripNote = zenmevel.avg.agy() + TripCurves.Letter(next) + zenmevel.avg.agZ() + n + zenmevel.avg.nH()
                        + (atCurrent is { } cu ? zenmevel.avg.agz() + cu + zenmevel.avg.nH() : zenmevel.avg.A());
                }
            }
        }
        return new BreakerRequirement(Math.Max(min, trip ?? 0), min, trip, basis, tripNote);
    }

    /// <summary>Пиковый ток группы: пусковой ток самого тяжёлого двигателя + остальная нагрузка.
    /// Учитываются только двигатели с кратностью пуска больше 1; без них — null.</summary>
    public static double? PeakCurrentA(IReadOnlyCollection<ElectricalReceiver> receivers, double designCurrentA)
    {
        var biggest = receivers
            .Where(d => d.EffectiveProtectionKind == ProtectionLoadKind.Motor && d.EffectiveStartMultiplier > 1)
            .OrderByDescending(d => d.UnitCurrentA * d.EffectiveStartMultiplier)
            .FirstOrDefault();
        if (biggest is null || biggest.UnitCurrentA <= 0)
        {
            return null;
        }
        return biggest.UnitCurrentA * biggest.EffectiveStartMultiplier + Math.Max(0, designCurrentA - biggest.UnitCurrentA);
    }

    /// <summary>Пиковый ток группы щита.</summary>
    public static double? PeakCurrentA(PanelGroup g) => PeakCurrentA(g.Receivers, g.CalculatedCurrentA);

    /// <summary>Требование к расцепителю для группы щита.</summary>
    public static BreakerRequirement Requirement(PanelGroup g) => Requirement(g.Receivers, g.CalculatedCurrentA, g.BreakerCurve);

    /// <summary>
    /// Требование к вводному автомату щита — по тем же правилам, что и для группы,
    /// по всем приёмникам щита (или переданному перечню) и расчётному току щита.
    /// </summary>
    public static BreakerRequirement IncomingRequirement(Panel p, TripCurve curve = TripCurve.C, IReadOnlyCollection<ElectricalReceiver>? receivers = null) => Requirement(receivers ?? p.Groups.SelectMany(g => g.Receivers).ToList(), p.CalculatedCurrentA, curve);

    /// <summary>Наибольшая уставка автомата среди групп щита; null, если уставок нет.</summary>
    public static int? MaxGroupBreaker(Panel p)
    {
        int max = p.Groups.Where(g => g.BreakerCurrentA is > 0).Select(g => g.BreakerCurrentA!.Value).DefaultIfEmpty(0).Max();
        return max > 0 ? max : null;
    }

    /// <summary>Предупреждение о нарушении селективности: если ввод отстоит от самой крупной группы меньше чем на
    /// две ступени таблицы уставок — при коротком замыкании на линии автоматы могут сработать вместе.</summary>
    public static string? SelectivityWarning(Panel p)
    {
        if (p.IncomingBreakerCurrentA is not { } incoming || MaxGroupBreaker(p) is not { } group)
        {
            return null;
        }
        int steps = ProtectionSelector.StepsBetween(incoming, group);
        if (steps >= 2)
        {
            return null;
        }
        return steps == 1
            ? zenmevel.avg.aHA() + incoming + zenmevel.avg.aHa() + group + zenmevel.avg.agw() + zenmevel.avg.aHB()
            : zenmevel.avg.aHb() + incoming + zenmevel.avg.aHC() + group + zenmevel.avg.aHc();
    }

    /// <summary>Подбор уставки вводного автомата — через единый источник
    /// <see cref="IncomingRequirement"/>. Уставка не ниже требования и не ниже
    /// уставки, отстоящей на две ступени выше крупнейшей группы.</summary>
    public static (int? Rating, string Basis) PickIncoming(Panel p, TripCurve curve = TripCurve.C, IReadOnlyCollection<ElectricalReceiver>? receivers = null)
    {
        BreakerRequirement req = IncomingRequirement(p, curve, receivers);
        int? atMin = ProtectionSelector.SelectRating(req.MinRatingA);
        int? maxGroup = MaxGroupBreaker(p);
        int? limit = maxGroup is { } m ? ProtectionSelector.StepsAbove(m, 2) : null;
        int? chosen = atMin is { } a && limit is { } l && l > a ? l : atMin;
        string basis = req.Basis
            + (maxGroup is { } mx
                ? zenmevel.avg.aHD() + mx + zenmevel.avg.agV() + (limit is { } lim ? lim + zenmevel.avg.nH() : zenmevel.avg.aHd())
                : zenmevel.avg.A())
            + (chosen is { } c ? zenmevel.avg.aHe() + c + zenmevel.avg.nH() : zenmevel.avg.aHE());
        return (chosen, basis);
    }
}
