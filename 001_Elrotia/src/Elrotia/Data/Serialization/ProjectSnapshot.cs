/*
 * Describes the shape of a saved project as plain settable classes that System.Text.Json turns
 * into and out of JSON. ProjectSnapshot is the root, and panels, groups, receivers and aggregate
 * nodes sit in flat sibling lists that refer to each other by integer ids instead of nesting, so
 * whoever builds or reads a snapshot must keep those ids consistent. Property initializers also
 * supply the values a file gets when a property is missing from its JSON, because the deserializer
 * constructs each object first and only overwrites the properties it finds.
 */
using Elrotia.Domain.Models;
using Elrotia.Domain.Sheets;
using static Elrotia.Domain.Sheets.GeneralNotes;

namespace Elrotia.Data.Serialization
{
    /// <summary>
    /// Each list starts empty, so a new snapshot or one read from JSON without that key can be
    /// enumerated without a null check.
    /// </summary>
    public sealed class ProjectSnapshot
    {
        /// <summary>
        /// A file that lacks this property still reads back as 2, because the initializer value
        /// survives deserialization.
        /// </summary>
        public int Version { get; set; } = 2;
        public ProjectDto Project { get; set; } = new();
        public List<PanelDto> Panels { get; set; } = new();
        public List<GroupDto> Groups { get; set; } = new();
        public List<ReceiverDto> Receivers { get; set; } = new();
        public List<AggregateNodeDto> AggregateNodes { get; set; } = new();
        /// <summary>
        /// Unlike the other lists this one has no initializer, so it is null on a new snapshot and
        /// on a file without the key, and readers must handle null here.
        /// </summary>
        public List<CableMark> CableMarks { get; set; }
    }

    public sealed class AggregateNodeDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Industry { get; set; }
        public string? Installation { get; set; }
        public double InstalledKw { get; set; }
        public double Ks { get; set; }
        public double Cos { get; set; }
    }

    /// <summary>
    /// Under System.Text.Json defaults, enum-typed properties here and below are written as
    /// numbers, so reordering or renumbering enum members changes the meaning of existing files
    /// unless the serializer options add a string enum converter.
    /// </summary>
    public sealed class ProjectDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public BuildingType BuildingType { get; set; }
        public CalculationMethod CalculationMethod { get; set; }
        public DateTime CreatedAt { get; set; }
        public string? Code { get; set; }
        public string? Stage { get; set; }
        public string? Customer { get; set; }
        public string? ChiefEngineer { get; set; }
        public string? Designer { get; set; }
        public string? Checker { get; set; }
        public string? NormController { get; set; }
        public string? Approver { get; set; }
        public string? Organization { get; set; }
        public string? Building { get; set; }
        public string? StampDate { get; set; }   // as entered (free text) — not a DateTime
        public string? Industry { get; set; }
        public string? MainsVoltage { get; set; }
        /// <summary>
        /// Nested sections are nullable, so a file without them reads back as null rather than as
        /// an object holding the RoutesDto or DesignDto defaults.
        /// </summary>
        public RoutesDto? Routes { get; set; }
        public DesignDto? Design { get; set; }
        public SupplyData? Supply { get; set; }
        public NoteSelection? Notes { get; set; }
        public List<SheetNoteSet>? SheetNotes { get; set; }
        public bool SchemeDetailed { get; set; }
        public string? DrawingFile { get; set; }
    }

    public sealed class PanelDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public PanelKind Kind { get; set; }
        public PanelPhases Phases { get; set; }
        public PanelMounting Mounting { get; set; }
        public string IpRating { get; set; } = string.Empty;
        public EnclosureMaterial Material { get; set; }
        public EarthingSystem Earthing { get; set; }
        public string? Location { get; set; }
        public bool HasMetering { get; set; }
        public int? IncomingBreakerCurrentA { get; set; }
        /// <summary>
        /// Nullable flags keep null distinct from false in the JSON, so an unset value and an
        /// explicit false round-trip differently.
        /// </summary>
        public bool? IncomingBreakerAuto { get; set; }
        public int IncomingBreakerPoles { get; set; }
        public int? SupplyGroupId { get; set; }
        public TripCurve? IncomingBreakerCurve { get; set; }
        public PanelEquipment? Equipment { get; set; }
        public bool? IsMain { get; set; }
        public string ClimaticVersion { get; set; } = string.Empty;
        public IntakeSetup? Intake { get; set; }
        public List<PanelRcd>? Rcds { get; set; }
        public CalculationMethod? Method { get; set; }
        public double? CoincidenceFactor { get; set; }
        public bool Catering { get; set; }
        public bool CateringCommonInput { get; set; }
    }

    public sealed class GroupDto
    {
        public int Id { get; set; }
        /// <summary>
        /// Ties the group to a panel only by id, and nothing in these classes checks that a
        /// PanelDto with that Id exists.
        /// </summary>
        public int PanelId { get; set; }
        public int GroupNumber { get; set; }
        public int? Section { get; set; }
        public string? Description { get; set; }
        public PhaseLeg Phase { get; set; }
        public BreakerType BreakerType { get; set; }
        public int? BreakerCurrentA { get; set; }
        public int BreakerPoles { get; set; }
        public int? RcdId { get; set; }
        public string CableType { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 1, so a file without this property reads as a single cable rather than zero.
        /// </summary>
        public int CableParallel { get; set; } = 1;
        public double? CableSectionMm2 { get; set; }
        public bool CableSectionAuto { get; set; }
        public double? CableLengthM { get; set; }
        public string? CableInstallation { get; set; }
        public string? BreakerCurve { get; set; }
        /// <summary>
        /// Segments are stored as a flat list, each pointing at its parent through ParentId, so the
        /// tree shape lives only in those ids.
        /// </summary>
        public List<SegmentDto>? RouteTree { get; set; }
        public string? RouteFormula { get; set; }
        public string? RouteLaying { get; set; }
    }

    public sealed class DesignDto
    {
        public string? Ampacity { get; set; }
        public string? ProfileId { get; set; }
        /// <summary>
        /// Missing values read as 3 and 5, while the nullable members below read as null instead.
        /// </summary>
        public double DuLightingPercent { get; set; } = 3;
        public double DuOtherPercent { get; set; } = 5;
        public string? Kud { get; set; }
        public double? Ik3VoltageV { get; set; }
        public string? Ik1Method { get; set; }
        public bool? Ik1Contacts { get; set; }
        public bool LightingByAverage { get; set; }
        public double? LightingWallMarginM { get; set; }
        public bool LiftsOver12Floors { get; set; }
        public string? Ceiling { get; set; }
        public int? BundleTrayCables { get; set; }
        public bool? Ik1Heating { get; set; }
        public double? Ik1ConductorTempC { get; set; }
    }

    public sealed class RoutesDto
    {
        /// <summary>
        /// Every numeric setting has an initializer, so a partly written routes section fills its
        /// gaps with these defaults.
        /// </summary>
        public double ReservePercent { get; set; } = 2;
        public double DropReserveM { get; set; }
        public double PanelCutM { get; set; } = 1.5;
        public double EpCutM { get; set; } = 0.5;
        public double FloorHeightM { get; set; } = 3.0;
        public double PanelHeightM { get; set; } = 1.5;
        public double BoxCutM { get; set; } = 0.15;
        public double SocketHeightM { get; set; } = 0.3;
        public double OtherHeightM { get; set; } = 1.0;
        public double HeaterHeightM { get; set; } = 1.5;
        public double WallOffsetMm { get; set; } = 2.0;
        /// <summary>
        /// A missing value reads as true here, unlike WallOffsetV2, which reads as false.
        /// </summary>
        public bool LabelHeight { get; set; } = true;
        public double SymbolWallCaptureMm { get; set; } = 10.0;
        public bool WallOffsetV2 { get; set; }
    }

    public sealed class SegmentDto
    {
        public int Id { get; set; }
        public int? ParentId { get; set; }
        public double LengthM { get; set; }
        public double? SectionMm2 { get; set; }
        public int? ReceiverId { get; set; }
        public string? Node { get; set; }
        public int ExtraCores { get; set; }
    }

    public sealed class ReceiverDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Position { get; set; }
        public double PowerKw { get; set; }
        public int Quantity { get; set; }
        public int PhaseCount { get; set; }
        public double? PowerFactor { get; set; }
        public double? UtilizationFactor { get; set; }
        public OperatingMode OperatingMode { get; set; }
        public int? DutyCyclePercent { get; set; }
        public bool IsTypical { get; set; }
        public int CategoryId { get; set; }
        /// <summary>
        /// Both links are optional ids, so a receiver can be saved with neither set.
        /// </summary>
        public int? PanelId { get; set; }
        public int? PanelGroupId { get; set; }
        public string? ProtectionKind { get; set; }
        public double? StartMultiplier { get; set; }
        public bool IsReserve { get; set; }
        public bool ShutOffInFire { get; set; }
        public double? BranchLengthM { get; set; }
        public string? Connection { get; set; }
        public string? PlanSymbol { get; set; }
        public bool? SocketIp44 { get; set; }
        public bool? SocketSurface { get; set; }
        public string? TxPosition { get; set; }
    }
}
