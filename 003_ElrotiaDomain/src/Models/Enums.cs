/*
 * Enumerations for the electrical domain. Many members are aliases that share the value of a
 * member listed before them, so each type has only as many distinct values as its first-listed
 * names. The first member has value zero and is the type's default.
 */
namespace Elrotia.Domain.Models;

public enum ConductorMaterial { Copper, Aluminium }

public enum TripCurve { B, C, D }

/// <summary>Фаза группы; All — трёхфазная, None — фаза не назначена.</summary>
public enum PhaseLeg { L1, L2, L3, All, None, A = L1, B = L2, C = L3, ABC = All, Three = All, ThreePhase = All }

/// <summary>Sp040404 — здания (Кс, по узлам), Rtm361832 — производство (РТМ 36.18.32.4-92, линейный).</summary>
public enum CalculationMethod
{
    /// <summary>
    /// Kc and DemandFactor equal Sp040404, and Rtm, RtmLine and ByNodes equal Rtm361832.
    /// Comparisons cannot tell these names apart, and ToString on such a value may return any of
    /// them.
    /// </summary>
    Sp040404, Rtm361832,
    Kc = Sp040404, DemandFactor = Sp040404,
    Rtm = Rtm361832, RtmLine = Rtm361832, ByNodes = Rtm361832,
}

public enum BuildingType { Residential, Public, Industrial }

public enum ProtectionLoadKind { Motor, NoMotor, Lighting, LightingHid, EmergencyLighting, Unknown, SafetyLighting = EmergencyLighting }

public enum InstallationMethod
{
    Air, DuctBundle, Ground, PipeInGround,
    InAir = Air, InDuct = DuctBundle, InGround = Ground, InPipeInGround = PipeInGround,
}

public enum DemandTableType
{
    Custom, AlwaysOne, Table73_WaterHeaters, Table79_Lifts, Table710_HVAC, Table710_ThermalGroup2,
    Formula710_Heating, Table712_Sockets, Table714_Dishwashers, Table715_CateringHeat,
    Table716_ProcessGroupA, Table716_ProcessGroupB,
}

/// <summary>Аппарат группы: автомат, дифавтомат (АВДТ), автомат + УЗО, ДСН.</summary>
public enum BreakerType
{
    /// <summary>
    /// Inserting a member before these shifts the numbers of all later members. The aliases follow
    /// their targets because they are set by name.
    /// </summary>
    CircuitBreaker, RCBO, RCDWithBreaker, DSN,
    Atomat = CircuitBreaker, Rcbo = RCBO, Difavtomat = RCBO, DifAuto = RCBO, Differentiated = RCBO,
    Rcd = RCDWithBreaker, AtomatRcd = RCDWithBreaker,
}

public enum MainsVoltage { V380_220, V400_230, V660, V380 = V380_220, V220 = V380_220, V230 = V400_230 }

/// <summary>Gost28249 — полный расчёт по ГОСТ 28249, LoopArithmetic — упрощённый по петле фаза-нуль.</summary>
public enum Ik1Method { Gost28249, LoopArithmetic }

public enum AmpacitySource
{
    Pue6, Gost31996, Catalog,
    SystemRecommended = Pue6, TableB513 = Gost31996, AcadComponent = Catalog,
}

/// <summary>Материал шин (ГОСТ 30323): медь, алюминий АД0, сплавы АД31Т, АД31Т1.</summary>
public enum BusbarMaterial { Copper, AD0, AD31T, AD31T1 }

public enum BusbarSupport { OneSpanHinged, OneSpanFixed, TwoSpans, ThreeOrMoreSpans }

/// <summary>Тип щита: ЩР, ЩО, ВРУ, ГРЩ, ЩАО, ЩУ, ЩК; Secondary — подчинённый.</summary>
public enum PanelKind
{
    /// <summary>
    /// Only the eight names on this line are distinct values; the aliases below map onto them as
    /// written.
    /// </summary>
    SwitchboardMain, Lighting, Vru, Ggu, EmergencyLighting, Meter, Apartment, Secondary,
    Wall = SwitchboardMain, Distribution = SwitchboardMain, Main = Vru, MainSwitchboard = Ggu,
    Emergency = EmergencyLighting, FireFighting = Meter, Elevator = Apartment,
}

public enum PanelPhases { Single, Three, Mixed }

public enum PanelMounting { Wall, Flush, Floor, Recessed = Flush }

public enum EnclosureMaterial { Metal, Plastic }

/// <summary>
/// TN_C_S comes first, so an unset value means TN-C-S.
/// </summary>
public enum EarthingSystem { TN_C_S, TN_S, TT, TN_C, IT, TNCS = TN_C_S, TNS = TN_S, TNC = TN_C }

public enum IntakeSwitching { None, Ats, ChangeoverSwitch, CrossedSwitches }

public enum IntakeDisconnector { None, Switch, SwitchDisconnector, Breaker }

public enum SpdClass { None, T1, T1T2, T2 }

public enum MeteringKind { None, Direct, ViaCt }

public enum OperatingMode { Continuous, ShortTime, IntermittentDuty }

public enum CeilingFire { Unknown, Combustible }

public enum PlanSymbol
{
    /// <summary>
    /// There are sixteen distinct symbols. Board and Cabinet both equal OwnPanel, and Luminaire and
    /// Lighting both equal Lamp.
    /// </summary>
    Other, Lamp, Socket, Motor, Heater, OwnPanel, TerminalBox, AcOutdoor, AcIndoor, Switch, JunctionBox,
    EmergencyFixture, CableDropLight, StreetLamp, Hood, Switchboard,
    General = Other, Luminaire = Lamp, Lighting = Lamp, SocketOutlet = Socket, Heating = Heater,
    Board = OwnPanel, Cabinet = OwnPanel,
}

public enum PlanConnection
{
    /// <summary>
    /// Auto is zero and so the default. ViaSocket equals Socket, so the specification's socket
    /// filter takes both names. Heating, Lighting, Permanent and Single all equal Direct.
    /// </summary>
    Auto, Socket, OwnPanel, TerminalBox, Direct,
    ViaSocket = Socket, Board = OwnPanel, Motor = TerminalBox, Permanent = Direct, Single = Direct,
    Heating = Direct, Lighting = Direct,
}
