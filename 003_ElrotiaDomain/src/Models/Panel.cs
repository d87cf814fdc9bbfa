using System.Collections.ObjectModel;
using Elrotia.Domain.Calculators;

namespace Elrotia.Domain.Models;

public class Panel
{
    public int Id { get; set; }
    public int ProjectId { get; set; }
    public Project? Project { get; set; }
    public int FreeGroupNumber()
    {
        int num = 1;
        while (Groups.Any(g => g.GroupNumber == num)) num++;
        return num;
    }

    public string Name { get; set; } = string.Empty;
    public PanelKind Kind { get; set; }
    public PanelMounting Mounting { get; set; }
    public EnclosureMaterial Material { get; set; }
    public string IpRating { get; set; } = "IP31";
    public string ClimaticVersion { get; set; } = "У3";
    public EarthingSystem Earthing { get; set; }
    public string? Location { get; set; }
    public PanelPhases Phases { get; set; } = PanelPhases.Three;
    public bool HasMetering { get; set; }
    public bool IsThreePhase => Phases == PanelPhases.Three;

    public CalculationMethod? Method { get; set; }
    /// <summary>Методика задана у щита: true — РТМ (производство), false — Кс; null — по объекту.</summary>
    public bool? IndustrialMode => Method is { } m ? m == CalculationMethod.Rtm361832 : null;
    public double? CoincidenceFactor { get; set; }
    public bool Catering { get; set; }
    public bool CateringCommonInput { get; set; }
    public double InstalledPowerKw => Groups.Sum(g => g.InstalledPowerKw);
    public double CalculatedPowerKw { get; set; }
    public double CalculatedPowerFactor { get; set; } = 1.0;
    public double CalculatedCurrentA { get; set; }
    public double UpstreamVoltageDropPercent { get; set; }
    public TpDrop? ExternalVoltageDrop { get; set; }
    public double CalculatedReactiveKvar => LoadCalculator.Reactive(CalculatedPowerKw, CalculatedPowerFactor);
    public double CalculatedApparentKva => LoadCalculator.Apparent(CalculatedPowerKw, CalculatedPowerFactor);

    public int? SupplyGroupId { get; set; }
    public bool IsMain { get; set; }
    public IntakeSetup Intake { get; set; }
    public int? IncomingBreakerCurrentA { get; set; }
    public bool IncomingBreakerAuto { get; set; } = true;
    public int IncomingBreakerPoles { get; set; } = 3;
    public TripCurve IncomingBreakerCurve { get; set; } = TripCurve.C;

    // Sarcinile pe faze: circuitele monofazice intră pe faza lor, cele trifazice
    // se împart egal pe cele trei faze.
    public double PowerL1 => Legs().L1;
    public double PowerL2 => Legs().L2;
    public double PowerL3 => Legs().L3;

    public PhaseLoads Legs(bool ownOnly = false) => Legs(this, ownOnly ? (g => g.Receivers.Count > 0) : null, 0);

    public PhaseLoads Legs(Func<PanelGroup, bool>? include) => Legs(this, include, 0);

    private static PhaseLoads Legs(Panel p, Func<PanelGroup, bool>? include, int depth)
    {
        double l1 = 0, l2 = 0, l3 = 0, three = 0;
        foreach (var g in p.Groups)
        {
            if (include != null && !include(g)) continue;
            double kw = g.CalculatedPowerKw;
            switch (g.Phase)
            {
                case PhaseLeg.L1: l1 += kw; continue;
                case PhaseLeg.L2: l2 += kw; continue;
                case PhaseLeg.L3: l3 += kw; continue;
                case PhaseLeg.All: break;
                default: continue;
            }
            // Puterea circuitului intră pe fazele preluate de tablourile alimentate.
            // Profunzimea se limitează: o buclă nu îngheață calculul.
            double fl1 = 0, fl2 = 0, fl3 = 0, fthree = 0;
            if (depth < 32)
                foreach (var fed in g.FedPanels.Where(f => f.IsThreePhase && !ReferenceEquals(f, p)))
                {
                    var l = Legs(fed, null, depth + 1);
                    fl1 += l.L1;
                    fl2 += l.L2;
                    fl3 += l.L3;
                    fthree += l.ThreePhase;
                }
            double ftot = fl1 + fl2 + fl3;
            if (ftot > 0)
            {
                double fs = kw / ftot;
                three += fs * fthree;
                l1 += fs * (fl1 - fthree);
                l2 += fs * (fl2 - fthree);
                l3 += fs * (fl3 - fthree);
            }
            else three += kw / 3.0;
        }
        return new PhaseLoads(three + l1, three + l2, three + l3, three);
    }

    // Curenții pe faze pentru simetrie: circuitele monofazice trag toate ca și
    // cum ar fi pe faza lor, componenta trifazică se împarte uniform
    public double SymmetricCurrentA { get; set; }
    public double CurrentL1 => CurrentFor(PowerL1);
    public double CurrentL2 => CurrentFor(PowerL2);
    public double CurrentL3 => CurrentFor(PowerL3);
    public double ThreePhaseSharePerPhaseKw => Legs().ThreePhase;

    private double CurrentFor(double p)
    {
        var l = Legs();
        return PhaseImbalance.PhaseCurrent(SymmetricCurrentA, p,
            (l.L1 + l.L2 + l.L3) / 3.0, l.ThreePhase);
    }

    public double PhaseImbalancePercent
    {
        get
        {
            var l = Legs();
            return PhaseImbalance.PercentByCurrent(l.L1, l.L2, l.L3, l.ThreePhase);
        }
    }

    public double PhaseImbalanceLimitPercent => PhaseImbalance.LimitPercent(this);

    public bool PhaseImbalanceExceeded => IsThreePhase && PhaseImbalancePercent > PhaseImbalanceLimitPercent;

    public PanelEquipment Equipment { get; set; } = new();
    public List<PanelGroup> Groups { get; set; } = new();
    public List<PanelRcd> Rcds { get; set; } = new();
}

// Sarcina pe faze, kW pe fază; ThreePhase — partea trifazică pe fiecare fază.
public readonly record struct PhaseLoads(double L1, double L2, double L3, double ThreePhase);

// Datele din paşaportul tabloului de distribuţie (NKU).
public sealed class PanelEquipment
{
    // Bare colective; null — nu se verifică (paşaportul nu le indică)
    public double? IcwKa { get; set; }
    public double? IpkKa { get; set; }
    // Curentul nominal al tabloului
    public double? RatedCurrentA { get; set; }
    public BusbarData? Busbar { get; set; }
    // Dispozitive pe grupe: nominalul și caracteristica sunt în PanelGroup (breaker),
    // aici — capacitatea de rupere și seria întreruptoarelor automate
    public double? GroupBreakersIcnKa { get; set; }
    public double? GroupBreakersI2tA2s { get; set; }
    public string? GroupBreakersSeries { get; set; }
    // Dispozitivul de intrare: Icu și seria
    public double? IncomingIcuKa { get; set; }
    public string? IncomingSeries { get; set; }

    // Tabloul e verificat după paşaport dacă are curenţii de rezistenţă la scurtcircuit
    // sau curentul nominal
    public bool HasNkuPassport => IcwKa > 0 || IpkKa > 0 || (RatedCurrentA ?? 0) > 0;
}

// Barele colective ale tabloului
public sealed class BusbarData
{
    public BusbarMaterial Material { get; set; }
    public double WidthMm { get; set; }
    public double ThicknessMm { get; set; }
    public int StripsPerPhase { get; set; } = 1;
    public bool OnEdge { get; set; } = true;       // pe cant
    public double SpanM { get; set; }               // distanța între suporturi
    public double PhaseSpacingM { get; set; }       // distanța între faze
    public BusbarSupport Support { get; set; } = BusbarSupport.ThreeOrMoreSpans;
    // Sarcina de rupere a unui izolator, N — null: nu se verifică
    public double? InsulatorBreakingN { get; set; }
}

public class PanelGroup
{
    public int Id { get; set; }
    public int PanelId { get; set; }
    public Panel Panel { get; set; } = null!;
    public int GroupNumber { get; set; }
    public int Section { get; set; } = 1;
    public string? Description { get; set; }
    public PhaseLeg Phase { get; set; }
    // Numărul de faze al primului receptor din grupă
    public int PhaseCount => Receivers.Count > 0 ? Receivers[0].PhaseCount : 0;
    public BreakerType BreakerType { get; set; }
    public int BreakerPoles { get; set; } = 1;
    public int? BreakerCurrentA { get; set; }
    public TripCurve BreakerCurve { get; set; } = TripCurve.C;
    public int? RcdId { get; set; }
    public string CableType { get; set; } = "ВВГнг";
    public double? CableSectionMm2 { get; set; }
    public bool CableSectionAuto { get; set; }
    public int CableParallel { get; set; } = 1;
    public double? CableLengthM { get; set; }
    public double? VoltageDropPercent { get; set; }
    public List<Elrotia.Domain.Calculators.LineSegment>? RouteTree { get; set; }
    public string? RouteFormula { get; set; }
    public string? RouteLaying { get; set; }
    public string? RouteStale { get; set; }

    public InstallationMethod CableInstallation { get; set; }
    public List<Panel> FedPanels { get; set; } = new();
    public double InstalledPowerKw => Receivers.Sum(r => r.TotalPowerKw);
    public double CalculatedPowerKw { get; set; }
    public double CalculatedPowerFactor { get; set; } = 1.0;
    public double CalculatedCurrentA { get; set; }
    public double CalculatedReactiveKvar => LoadCalculator.Reactive(CalculatedPowerKw, CalculatedPowerFactor);
    public double CalculatedApparentKva => LoadCalculator.Apparent(CalculatedPowerKw, CalculatedPowerFactor);
    public ObservableCollection<ElectricalReceiver> Receivers { get; set; } = new();
}

public class PanelRcd
{
    public int Id { get; set; }
    public int ResidualMa { get; set; } = 30;
    public int? RatingA { get; set; }
    public bool OnePhase { get; set; }
    public string Name { get; set; } = string.Empty;
}
