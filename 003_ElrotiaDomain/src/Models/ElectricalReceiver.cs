using Elrotia.Domain.Plan;

namespace Elrotia.Domain.Models;

/// <summary>Electrical receiver in a panel.</summary>
public class ElectricalReceiver
{
    public int Id { get; set; }

    /// <summary>Positional-designation number for the scheme, e.g. "1.1".</summary>
    public string? Position { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>Rated power, kW.</summary>
    public double PowerKw { get; set; }

    public int Quantity { get; set; } = 1;

    public double TotalPowerKw => PowerKw * Quantity;

    /// <summary>1 — single-phase, 3 — three-phase.</summary>
    public int PhaseCount { get; set; } = 1;

    /// <summary>Cos phi, if known. Otherwise, taken from the category.</summary>
    public double? PowerFactor { get; set; }

    public double? UtilizationFactor { get; set; }

    public OperatingMode OperatingMode { get; set; }

    public int? DutyCyclePercent { get; set; }

    /// <summary>Current of a receiver with given power and cos phi.
    /// Three-phase receivers are taken on the line voltage, single-phase ones on the phase voltage.</summary>
    public double CurrentA
    {
        get
        {
            var factor = PowerFactor ?? Category?.PowerFactorFor(PowerKw) ?? 0.85;
            if (factor <= 0 || factor > 1) factor = 0.85;
            var u = PhaseCount == 3 ? Mains.LineKv * Math.Sqrt(3) : Mains.PhaseKv;
            return TotalPowerKw / (u * factor);
        }
    }

    /// <summary>Wire-run length to a downstream panel, metres.</summary>
    public double? BranchLengthM { get; set; }

    /// <summary>The receiver's rated current on a single instance.</summary>
    public double UnitCurrentA => Quantity > 0 ? CurrentA / Quantity : CurrentA;

    /// <summary>Explicit protection class; null — derived from <see cref="Category"/>.</summary>
    public ProtectionLoadKind? ProtectionKind { get; set; }

    /// <summary>Start-up multiplier of the protection check; null — category default.</summary>
    public double? StartMultiplier { get; set; }

    /// <summary>Cable connection on the plan.</summary>
    public PlanConnection Connection { get; set; }

    /// <summary>Symbol override regardless of the category. Null — by class.</summary>
    public PlanSymbol? PlanSymbolOverride { get; set; }

    /// <summary>IP44 marking at the outlet symbol.</summary>
    public bool SocketIp44 { get; set; }

    /// <summary>Surface installation of the outlet.</summary>
    public bool SocketSurface { get; set; }

    public string? TxPosition { get; set; }

    public bool IsTypical { get; set; }

    public int CategoryId { get; set; }

    public ReceiverCategory? Category { get; set; }

    public int? ProjectId { get; set; }

    public Project? Project { get; set; }

    public int? PanelId { get; set; }

    public Panel? Panel { get; set; }

    public int? PanelGroupId { get; set; }

    public PanelGroup? PanelGroup { get; set; }

    public ElectricalReceiver CopyWith(int quantity, int id) => new()
    {
        Id = id,
        Position = Position,
        Name = Name,
        PowerKw = PowerKw,
        Quantity = quantity,
        PhaseCount = PhaseCount,
        TxPosition = TxPosition,
        PowerFactor = PowerFactor,
        UtilizationFactor = UtilizationFactor,
        OperatingMode = OperatingMode,
        DutyCyclePercent = DutyCyclePercent,
        IsTypical = IsTypical,
        CategoryId = CategoryId,
        Category = Category,
        ProjectId = ProjectId,
        ProtectionKind = ProtectionKind,
        StartMultiplier = StartMultiplier,
        Connection = Connection,
        PlanSymbolOverride = PlanSymbolOverride,
        SocketIp44 = SocketIp44,
        SocketSurface = SocketSurface,
        IsReserve = IsReserve,
        ShutOffInFire = ShutOffInFire,
    };

    /// <summary>Резервный приёмник.</summary>
    public bool IsReserve { get; set; }

    public bool ShutOffInFire { get; set; }

    /// <summary>Ручной класс, иначе по категории.</summary>
    public ProtectionLoadKind EffectiveProtectionKind => ProtectionKind ?? ProtectionLoadKinds.FromCategory(Category);

    public double EffectiveStartMultiplier => StartMultiplier ?? ProtectionLoadKinds.DefaultStartMultiplier(EffectiveProtectionKind);
}
