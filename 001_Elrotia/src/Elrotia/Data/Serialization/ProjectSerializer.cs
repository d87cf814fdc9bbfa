/*
 * Reads and writes a project file through its schema, ProjectSnapshot: the nested domain project
 * (panels holding groups holding receivers) becomes flat lists linked by integer ids, and back.
 * Enums that the schema keeps as text are written by name and read back by name (an unknown name
 * gives the domain default). The project's own cable marks travel with it and are handed to the
 * cable catalogue on load.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;
using Elrotia.Domain.Reference;

namespace Elrotia.Data.Serialization;

public static class ProjectSerializer
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static Project Load(string path) => LoadFromString(File.ReadAllText(path, Encoding.UTF8));

    public static void Save(Project project, string path) =>
        File.WriteAllText(path, SaveToString(project), new UTF8Encoding(false));

    public static string SaveToString(Project project) => JsonSerializer.Serialize(ToSnapshot(project), Options);

    public static Project LoadFromString(string json) =>
        FromSnapshot(JsonSerializer.Deserialize<ProjectSnapshot>(json, Options)
                     ?? throw new InvalidDataException("Файл проекта пуст."));

    private static ProjectSnapshot ToSnapshot(Project p)
    {
        var s = new ProjectSnapshot
        {
            Project = new ProjectDto
            {
                Id = p.Id, Name = p.Name, Address = p.Address, BuildingType = p.BuildingType,
                CalculationMethod = p.CalculationMethod, CreatedAt = p.CreatedAt, Code = p.Code, Stage = p.Stage,
                Customer = p.Customer, ChiefEngineer = p.ChiefEngineer, Designer = p.Designer, Checker = p.Checker,
                NormController = p.NormController, Approver = p.Approver, Organization = p.Organization,
                Building = p.Building, StampDate = p.StampDate, Industry = p.Industry,
                MainsVoltage = p.MainsVoltage.ToString(), Routes = ToDto(p.Routes), Design = ToDto(p.Design),
                Supply = p.Supply, Notes = p.Notes, SheetNotes = p.SheetNotes, SchemeDetailed = p.SchemeDetailed,
                DrawingFile = p.DrawingFile
            },
            AggregateNodes = p.AggregateNodes.Select(a => new AggregateNodeDto
            {
                Id = a.Id, Name = a.Name, Industry = a.Industry, Installation = a.Installation,
                InstalledKw = a.InstalledKw, Ks = a.Ks, Cos = a.Cos
            }).ToList()
        };
        var owner = new Dictionary<ElectricalReceiver, (Panel Panel, PanelGroup Group)>();
        foreach (var panel in p.Panels)
        {
            s.Panels.Add(ToDto(panel));
            foreach (var g in panel.Groups)
            {
                s.Groups.Add(ToDto(g, panel.Id));
                foreach (var r in g.Receivers) owner.TryAdd(r, (panel, g));
            }
        }
        var receivers = new List<ElectricalReceiver>(p.Receivers);
        receivers.AddRange(owner.Keys.Where(r => !p.Receivers.Contains(r)));
        foreach (var r in receivers)
        {
            var dto = ToDto(r);
            if (owner.TryGetValue(r, out var o)) { dto.PanelId = o.Panel.Id; dto.PanelGroupId = o.Group.Id; }
            s.Receivers.Add(dto);
        }
        s.CableMarks = p.Panels.SelectMany(x => x.Groups).Select(g => g.CableType).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(CableCatalog.TryFind).OfType<CableMark>().Where(m => !m.IsSystem).ToList();
        return s;
    }

    private static Project FromSnapshot(ProjectSnapshot s)
    {
        var d = s.Project ?? new ProjectDto();
        var p = new Project
        {
            Id = d.Id, Name = d.Name, Address = d.Address, BuildingType = d.BuildingType,
            CalculationMethod = d.CalculationMethod, CreatedAt = d.CreatedAt, Code = d.Code, Stage = d.Stage,
            Customer = d.Customer, ChiefEngineer = d.ChiefEngineer, Designer = d.Designer, Checker = d.Checker,
            NormController = d.NormController, Approver = d.Approver, Organization = d.Organization,
            Building = d.Building, StampDate = d.StampDate, Industry = d.Industry,
            MainsVoltage = Parse(d.MainsVoltage, default(MainsVoltage)),
            Routes = d.Routes is { } rs ? FromDto(rs) : new RouteSettings(),
            Design = d.Design is { } ds ? FromDto(ds) : new DesignSettings(),
            Supply = d.Supply ?? new SupplyData(), Notes = d.Notes, SheetNotes = d.SheetNotes ?? [],
            SchemeDetailed = d.SchemeDetailed, DrawingFile = d.DrawingFile,
            AggregateNodes = s.AggregateNodes.Select(a => new AggregateLoadNode
            {
                Id = a.Id, Name = a.Name, Industry = a.Industry, Installation = a.Installation,
                InstalledKw = a.InstalledKw, Ks = a.Ks, Cos = a.Cos
            }).ToList()
        };
        var panels = new Dictionary<int, Panel>();
        foreach (var x in s.Panels)
        {
            var panel = FromDto(x);
            panel.ProjectId = p.Id;
            panel.Project = p;
            p.Panels.Add(panel);
            panels[panel.Id] = panel;
        }
        var groups = new Dictionary<int, PanelGroup>();
        foreach (var x in s.Groups)
        {
            if (!panels.TryGetValue(x.PanelId, out var panel)) continue;
            var g = FromDto(x);
            g.Panel = panel;
            panel.Groups.Add(g);
            groups[g.Id] = g;
        }
        foreach (var x in s.Receivers)
        {
            var r = FromDto(x);
            r.ProjectId = p.Id;
            r.Project = p;
            if (x.PanelGroupId is { } gid && groups.TryGetValue(gid, out var g))
            {
                g.Receivers.Add(r);
                r.PanelGroup = g;
                r.Panel = g.Panel;
                r.PanelId = g.Panel.Id;
            }
            else if (x.PanelId is { } pid && panels.TryGetValue(pid, out var panel))
                r.Panel = panel;
            p.Receivers.Add(r);
        }
        CableCatalog.SetProjectMarks(s.CableMarks ?? []);
        return p;
    }

    private static PanelDto ToDto(Panel p) => new()
    {
        Id = p.Id, Name = p.Name, Kind = p.Kind, Phases = p.Phases, Mounting = p.Mounting, IpRating = p.IpRating,
        Material = p.Material, Earthing = p.Earthing, Location = p.Location, HasMetering = p.HasMetering,
        IncomingBreakerCurrentA = p.IncomingBreakerCurrentA, IncomingBreakerAuto = p.IncomingBreakerAuto,
        IncomingBreakerPoles = p.IncomingBreakerPoles, SupplyGroupId = p.SupplyGroupId,
        IncomingBreakerCurve = p.IncomingBreakerCurve, Equipment = p.Equipment, IsMain = p.IsMain,
        ClimaticVersion = p.ClimaticVersion, Intake = p.Intake, Rcds = p.Rcds, Method = p.Method,
        CoincidenceFactor = p.CoincidenceFactor, Catering = p.Catering, CateringCommonInput = p.CateringCommonInput
    };

    private static Panel FromDto(PanelDto p) => new()
    {
        Id = p.Id, Name = p.Name, Kind = p.Kind, Phases = p.Phases, Mounting = p.Mounting, IpRating = p.IpRating,
        Material = p.Material, Earthing = p.Earthing, Location = p.Location, HasMetering = p.HasMetering,
        IncomingBreakerCurrentA = p.IncomingBreakerCurrentA, IncomingBreakerAuto = p.IncomingBreakerAuto ?? true,
        IncomingBreakerPoles = p.IncomingBreakerPoles, SupplyGroupId = p.SupplyGroupId,
        IncomingBreakerCurve = p.IncomingBreakerCurve ?? TripCurve.C, Equipment = p.Equipment ?? new(),
        IsMain = p.IsMain ?? false, ClimaticVersion = p.ClimaticVersion, Intake = p.Intake, Rcds = p.Rcds ?? new(),
        Method = p.Method, CoincidenceFactor = p.CoincidenceFactor, Catering = p.Catering,
        CateringCommonInput = p.CateringCommonInput
    };

    private static GroupDto ToDto(PanelGroup g, int panelId) => new()
    {
        Id = g.Id, PanelId = panelId, GroupNumber = g.GroupNumber, Section = g.Section, Description = g.Description,
        Phase = g.Phase, BreakerType = g.BreakerType, BreakerCurrentA = g.BreakerCurrentA, BreakerPoles = g.BreakerPoles,
        RcdId = g.RcdId, CableType = g.CableType, CableParallel = g.CableParallel, CableSectionMm2 = g.CableSectionMm2,
        CableSectionAuto = g.CableSectionAuto, CableLengthM = g.CableLengthM,
        CableInstallation = g.CableInstallation.ToString(), BreakerCurve = g.BreakerCurve.ToString(),
        RouteTree = g.RouteTree?.Select(x => new SegmentDto
        {
            Id = x.Id, ParentId = x.ParentId, LengthM = x.LengthM, SectionMm2 = x.SectionMm2,
            ReceiverId = x.ReceiverId, Node = x.Node, ExtraCores = x.ExtraCores
        }).ToList(),
        RouteFormula = g.RouteFormula, RouteLaying = g.RouteLaying
    };

    private static PanelGroup FromDto(GroupDto g) => new()
    {
        Id = g.Id, PanelId = g.PanelId, GroupNumber = g.GroupNumber, Section = g.Section ?? 1, Description = g.Description,
        Phase = g.Phase, BreakerType = g.BreakerType, BreakerCurrentA = g.BreakerCurrentA, BreakerPoles = g.BreakerPoles,
        RcdId = g.RcdId, CableType = g.CableType, CableParallel = g.CableParallel, CableSectionMm2 = g.CableSectionMm2,
        CableSectionAuto = g.CableSectionAuto, CableLengthM = g.CableLengthM,
        CableInstallation = Parse(g.CableInstallation, default(InstallationMethod)),
        BreakerCurve = Parse(g.BreakerCurve, TripCurve.C),
        RouteTree = g.RouteTree?.Select(x => new LineSegment(x.Id, x.ParentId, x.LengthM, x.SectionMm2, x.ReceiverId, x.Node, x.ExtraCores)).ToList(),
        RouteFormula = g.RouteFormula, RouteLaying = g.RouteLaying
    };

    private static ReceiverDto ToDto(ElectricalReceiver r) => new()
    {
        Id = r.Id, Name = r.Name, Position = r.Position, PowerKw = r.PowerKw, Quantity = r.Quantity,
        PhaseCount = r.PhaseCount, PowerFactor = r.PowerFactor, UtilizationFactor = r.UtilizationFactor,
        OperatingMode = r.OperatingMode, DutyCyclePercent = r.DutyCyclePercent, IsTypical = r.IsTypical,
        CategoryId = r.CategoryId, PanelId = r.PanelId, PanelGroupId = r.PanelGroupId,
        ProtectionKind = r.ProtectionKind?.ToString(), StartMultiplier = r.StartMultiplier, IsReserve = r.IsReserve,
        ShutOffInFire = r.ShutOffInFire, BranchLengthM = r.BranchLengthM, Connection = r.Connection.ToString(),
        PlanSymbol = r.PlanSymbolOverride?.ToString(), SocketIp44 = r.SocketIp44, SocketSurface = r.SocketSurface,
        TxPosition = r.TxPosition
    };

    private static ElectricalReceiver FromDto(ReceiverDto r) => new()
    {
        Id = r.Id, Name = r.Name, Position = r.Position, PowerKw = r.PowerKw, Quantity = r.Quantity,
        PhaseCount = r.PhaseCount, PowerFactor = r.PowerFactor, UtilizationFactor = r.UtilizationFactor,
        OperatingMode = r.OperatingMode, DutyCyclePercent = r.DutyCyclePercent, IsTypical = r.IsTypical,
        CategoryId = r.CategoryId, PanelId = r.PanelId, PanelGroupId = r.PanelGroupId,
        ProtectionKind = ParseOrNull<ProtectionLoadKind>(r.ProtectionKind), StartMultiplier = r.StartMultiplier,
        IsReserve = r.IsReserve, ShutOffInFire = r.ShutOffInFire, BranchLengthM = r.BranchLengthM,
        Connection = Parse(r.Connection, default(PlanConnection)), PlanSymbolOverride = ParseOrNull<PlanSymbol>(r.PlanSymbol),
        SocketIp44 = r.SocketIp44 ?? false, SocketSurface = r.SocketSurface ?? false, TxPosition = r.TxPosition
    };

    private static RoutesDto ToDto(RouteSettings r) => new()
    {
        ReservePercent = r.ReservePercent, DropReserveM = r.DropReserveM, PanelCutM = r.PanelCutM, EpCutM = r.EpCutM,
        FloorHeightM = r.FloorHeightM, PanelHeightM = r.PanelHeightM, BoxCutM = r.BoxCutM,
        SocketHeightM = r.SocketHeightM, OtherHeightM = r.OtherHeightM, HeaterHeightM = r.HeaterHeightM,
        WallOffsetMm = r.WallOffsetMm, LabelHeight = r.LabelHeight, SymbolWallCaptureMm = r.SymbolWallCaptureMm
    };

    private static RouteSettings FromDto(RoutesDto r) => new RouteSettings() with
    {
        ReservePercent = r.ReservePercent, DropReserveM = r.DropReserveM, PanelCutM = r.PanelCutM, EpCutM = r.EpCutM,
        FloorHeightM = r.FloorHeightM, PanelHeightM = r.PanelHeightM, BoxCutM = r.BoxCutM,
        SocketHeightM = r.SocketHeightM, OtherHeightM = r.OtherHeightM, HeaterHeightM = r.HeaterHeightM,
        WallOffsetMm = r.WallOffsetMm, LabelHeight = r.LabelHeight, SymbolWallCaptureMm = r.SymbolWallCaptureMm
    };

    private static DesignDto ToDto(DesignSettings d) => new()
    {
        Ampacity = d.Ampacity.ToString(), ProfileId = d.ProfileId, DuLightingPercent = d.DuLightingPercent,
        DuOtherPercent = d.DuOtherPercent, Kud = d.Kud.ToString(), Ik3VoltageV = d.Ik3VoltageV,
        Ik1Method = d.Ik1Method.ToString(), Ik1Contacts = d.Ik1Contacts, LightingByAverage = d.LightingByAverage,
        LightingWallMarginM = d.LightingWallMarginM, LiftsOver12Floors = d.LiftsOver12Floors,
        Ceiling = d.Ceiling.ToString(), BundleTrayCables = d.BundleTrayCables, Ik1Heating = d.Ik1Heating,
        Ik1ConductorTempC = d.Ik1ConductorTempC
    };

    private static DesignSettings FromDto(DesignDto x)
    {
        var d = new DesignSettings();
        return d with
        {
            Ampacity = Parse(x.Ampacity, d.Ampacity), ProfileId = x.ProfileId ?? d.ProfileId,
            DuLightingPercent = x.DuLightingPercent, DuOtherPercent = x.DuOtherPercent, Kud = Parse(x.Kud, d.Kud),
            Ik3VoltageV = x.Ik3VoltageV ?? d.Ik3VoltageV, Ik1Method = Parse(x.Ik1Method, d.Ik1Method),
            Ik1Contacts = x.Ik1Contacts ?? d.Ik1Contacts, LightingByAverage = x.LightingByAverage,
            LightingWallMarginM = x.LightingWallMarginM ?? d.LightingWallMarginM, LiftsOver12Floors = x.LiftsOver12Floors,
            Ceiling = Parse(x.Ceiling, d.Ceiling), BundleTrayCables = x.BundleTrayCables ?? d.BundleTrayCables,
            Ik1Heating = x.Ik1Heating ?? d.Ik1Heating, Ik1ConductorTempC = x.Ik1ConductorTempC ?? d.Ik1ConductorTempC
        };
    }

    private static T Parse<T>(string? text, T fallback) where T : struct, Enum =>
        Enum.TryParse(text, out T v) ? v : fallback;

    private static T? ParseOrNull<T>(string? text) where T : struct, Enum =>
        Enum.TryParse(text, out T v) ? v : null;
}
