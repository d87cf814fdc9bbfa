/*
 * Round-trip tests for ProjectSerializer. A sample project with two panels, three groups, three
 * receivers and nested settings is saved to JSON text or a file and loaded back. The tests check
 * that object links are rebuilt, enum and settings fields come back, and the saved form is a flat
 * version-2 document that links items by id. They also check that bad links and unknown enum names
 * fall back to defaults, that a project's own cable mark travels with it, and that broken input
 * throws. The class is in the DataSerial collection, so xUnit runs it serially with the other
 * classes in that collection; the cable-mark test changes static CableCatalog state.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Elrotia.Data.Serialization;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;
using Elrotia.Domain.Reference;

namespace Elrotia.Tests.Data;

[Collection(DataSerial.Name)]
public class ProjectSerializerTests
{
    /// <summary>
    /// Builds a fresh graph on every call. The lamp is in g1 and the pump in g2. The spare is in no
    /// group, and feeder group 103 has no receivers but supplies the sub panel through
    /// SupplyGroupId.
    /// </summary>
    private static Project Sample()
    {
        var lamp = new ElectricalReceiver { Id = 11, Name = "Lamp", PowerKw = 0.04, Quantity = 12, PhaseCount = 1, CategoryId = 1, PlanSymbolOverride = PlanSymbol.Lamp, ProtectionKind = ProtectionLoadKind.Lighting };
        var pump = new ElectricalReceiver { Id = 12, Name = "Pump", PowerKw = 5.5, PhaseCount = 3, PowerFactor = 0.82, Connection = PlanConnection.TerminalBox, SocketIp44 = true };
        var loose = new ElectricalReceiver { Id = 13, Name = "Spare", PowerKw = 1 };
        // The second route segment points to the first as its parent (1), so the tree shape and
        // every segment field must survive the round trip.
        var g1 = new PanelGroup
        {
            Id = 101, GroupNumber = 1, Phase = PhaseLeg.L2, BreakerCurrentA = 16, BreakerCurve = TripCurve.B,
            CableType = "ВВГнг(А)-LS", CableSectionMm2 = 1.5, CableLengthM = 32.5, CableInstallation = InstallationMethod.Ground,
            Receivers = new ObservableCollection<ElectricalReceiver> { lamp },
            RouteTree = [new LineSegment(1, null, 10), new LineSegment(2, 1, 4.5, 1.5, 11, "K1", 1)]
        };
        var g2 = new PanelGroup { Id = 102, GroupNumber = 2, Section = 2, Phase = PhaseLeg.All, BreakerPoles = 3, BreakerCurve = TripCurve.D, Receivers = new ObservableCollection<ElectricalReceiver> { pump } };
        var feeder = new PanelGroup { Id = 103, GroupNumber = 3, Phase = PhaseLeg.All, BreakerPoles = 3 };
        // IncomingBreakerAuto is set to false, the opposite of the value a load gives when the
        // field is absent, so the test can see it was really stored.
        var main = new Panel { Id = 1, Name = "ВРУ-1", Kind = PanelKind.Vru, IsMain = true, IncomingBreakerCurrentA = 100, IncomingBreakerAuto = false, Groups = [g1, g2, feeder], Rcds = [new PanelRcd { Id = 5, Name = "QD1", ResidualMa = 30 }] };
        var sub = new Panel { Id = 2, Name = "ЩР-1", SupplyGroupId = 103, Phases = PanelPhases.Single, IncomingBreakerCurve = TripCurve.B };
        return new Project
        {
            Id = 7, Name = "Школа", Address = "ул. Ленина, 1", MainsVoltage = MainsVoltage.V400_230, CalculationMethod = CalculationMethod.Rtm361832,
            Routes = new RouteSettings(ReservePercent: 5, FloorHeightM: 3.3),
            Design = new DesignSettings(Ampacity: AmpacitySource.Gost31996, DuOtherPercent: 4, Ceiling: CeilingFire.Combustible, BundleTrayCables: 7),
            Supply = new SupplyData { Transformer = new TransformerData { Type = "ТМГ", SnKva = 630, UkPercent = 5.5 }, MoreInputs = [new SupplyInput { PanelId = 2 }] },
            Panels = [main, sub], Receivers = [lamp, pump, loose],
            AggregateNodes = [new AggregateLoadNode { Id = 3, Name = "Цех", InstalledKw = 120, Ks = 0.6, Cos = 0.8 }]
        };
    }

    [Fact]
    public void SavedAndLoadedProjectKeepsPanelsGroupsReceiversAndLinks()
    {
        // Saving to a string and loading it back in memory, with no file involved.
        var back = ProjectSerializer.LoadFromString(ProjectSerializer.SaveToString(Sample()));

        Assert.Equal(new[] { "ВРУ-1", "ЩР-1" }, back.Panels.Select(p => p.Name));
        var main = back.Panels[0];
        Assert.Equal(new[] { 101, 102, 103 }, main.Groups.Select(g => g.Id));
        // Assert.Same requires each loaded group's Panel to be the loaded panel object itself,
        // rebuilt from the id links.
        Assert.All(main.Groups, g => Assert.Same(main, g.Panel));
        Assert.Equal(103, back.Panels[1].SupplyGroupId);

        var lampGroup = main.Groups[0];
        var lamp = Assert.Single(lampGroup.Receivers);
        Assert.Equal(("Lamp", 12), (lamp.Name, lamp.Quantity));
        Assert.Same(lampGroup, lamp.PanelGroup);
        Assert.Same(main, lamp.Panel);
        // The lamp found inside the group must also be present in the project's flat receiver
        // list.
        Assert.Contains(lamp, back.Receivers);
        Assert.Equal("Pump", Assert.Single(main.Groups[1].Receivers).Name);
        var spare = back.Receivers.Single(r => r.Name == "Spare");
        // A receiver saved without a group comes back with no group and is not dropped, so the
        // project still has all 3 receivers.
        Assert.Null(spare.PanelGroup);
        Assert.Equal(3, back.Receivers.Count);
    }

    [Fact]
    public void FieldsKeptAsTextAndNestedSettingsComeBack()
    {
        var back = ProjectSerializer.LoadFromString(ProjectSerializer.SaveToString(Sample()));
        var main = back.Panels[0];
        var g1 = main.Groups[0];

        // These enum values are written as their names (see the CableInstallation check below),
        // and each must parse back to the same member.
        Assert.Equal((TripCurve.B, InstallationMethod.Ground, PhaseLeg.L2), (g1.BreakerCurve, g1.CableInstallation, g1.Phase));
        Assert.Equal((TripCurve.D, 2), (main.Groups[1].BreakerCurve, main.Groups[1].Section));
        Assert.Equal(new LineSegment(2, 1, 4.5, 1.5, 11, "K1", 1), g1.RouteTree![1]);
        Assert.Equal((PlanSymbol.Lamp, ProtectionLoadKind.Lighting), (g1.Receivers[0].PlanSymbolOverride, g1.Receivers[0].ProtectionKind));
        var pump = main.Groups[1].Receivers[0];
        Assert.Equal((PlanConnection.TerminalBox, true, 0.82), (pump.Connection, pump.SocketIp44, pump.PowerFactor));
        Assert.False(main.IncomingBreakerAuto);
        Assert.Equal(("QD1", 30), (main.Rcds[0].Name, main.Rcds[0].ResidualMa));
        Assert.Equal((PanelPhases.Single, TripCurve.B), (back.Panels[1].Phases, back.Panels[1].IncomingBreakerCurve));
        Assert.Equal((MainsVoltage.V400_230, CalculationMethod.Rtm361832), (back.MainsVoltage, back.CalculationMethod));
        // A new Sample() is built only to compare settings by value, since the loaded settings are
        // different instances.
        Assert.Equal(Sample().Routes, back.Routes);
        Assert.Equal(Sample().Design, back.Design);
        Assert.Equal((120.0, 0.6), (back.AggregateNodes[0].InstalledKw, back.AggregateNodes[0].Ks));
        Assert.Equal((630.0, 2), (back.Supply.Transformer!.SnKva, back.Supply.MoreInputs[0].PanelId!.Value));
    }

    [Fact]
    public void FileIsFlatVersion2WithIdLinks()
    {
        using var doc = JsonDocument.Parse(ProjectSerializer.SaveToString(Sample()));
        var root = doc.RootElement;
        // The root carries Version 2, and groups are a top-level array rather than nested inside
        // panels.
        Assert.Equal(2, root.GetProperty("Version").GetInt32());
        Assert.Equal(3, root.GetProperty("Groups").GetArrayLength());
        // Every group points back to its panel by PanelId; all three belong to panel 1.
        Assert.All(root.GetProperty("Groups").EnumerateArray(), g => Assert.Equal(1, g.GetProperty("PanelId").GetInt32()));
        var lamp = root.GetProperty("Receivers").EnumerateArray().First(r => r.GetProperty("Name").GetString() == "Lamp");
        // Receivers link by id too: the lamp is in panel 1, group 101.
        Assert.Equal((1, 101), (lamp.GetProperty("PanelId").GetInt32(), lamp.GetProperty("PanelGroupId").GetInt32()));
        // CableInstallation is stored as the enum name, which Enum.Parse turns back into Ground.
        Assert.Equal(InstallationMethod.Ground, Enum.Parse<InstallationMethod>(root.GetProperty("Groups")[0].GetProperty("CableInstallation").GetString()!));
    }

    [Fact]
    public void SaveAndLoadThroughAFile()
    {
        // A new temp subdirectory keeps the file apart from other runs.
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "p.json");
        ProjectSerializer.Save(Sample(), path);
        var back = ProjectSerializer.Load(path);
        Assert.Equal("Школа", back.Name);
        // The Cyrillic project name appears as literal text in the file.
        Assert.Contains("Школа", File.ReadAllText(path));
        Assert.Equal(2, back.Panels.Count);
    }

    [Fact]
    public void LinksToMissingIdsAndUnknownNamesFallBack()
    {
        // No Version field. The voltage "V999" and curve "Z" are unknown names, and
        // CableInstallation is null. Group 6 points to a missing panel 99, receiver b points to
        // that group, and receiver c names only a panel.
        const string json = """
            {"Project":{"Name":"x","MainsVoltage":"V999"},
             "Panels":[{"Id":1,"Name":"P"}],
             "Groups":[{"Id":5,"PanelId":1,"BreakerCurve":"Z","CableInstallation":null},{"Id":6,"PanelId":99}],
             "Receivers":[{"Id":1,"Name":"a","PanelGroupId":5},{"Id":2,"Name":"b","PanelGroupId":6},{"Id":3,"Name":"c","PanelId":1}]}
            """;
        var p = ProjectSerializer.LoadFromString(json);

        var g = Assert.Single(Assert.Single(p.Panels).Groups);
        // Of the two groups only 5 is kept. Its unknown curve becomes C, and Section and
        // CableParallel become 1.
        Assert.Equal((5, TripCurve.C, 1, 1), (g.Id, g.BreakerCurve, g.Section, g.CableParallel));
        Assert.Equal("a", Assert.Single(g.Receivers).Name);
        // Receiver b is kept although its group was dropped, and it ends up with no group.
        Assert.Equal(3, p.Receivers.Count);
        Assert.Null(p.Receivers[1].PanelGroup);
        Assert.Same(p.Panels[0], p.Receivers[2].Panel);
        // With an unknown voltage name and no Routes or Design, the project gets default values
        // and default settings.
        Assert.Equal(default, p.MainsVoltage);
        Assert.Equal(new RouteSettings(), p.Routes);
        Assert.Equal(new DesignSettings(), p.Design);
        Assert.True(p.Panels[0].IncomingBreakerAuto);
    }

    [Fact]
    public void ProjectOwnCableMarkTravelsWithTheProject()
    {
        // A random suffix keeps the mark name from matching any mark already in the catalog.
        var mark = new CableMark { Name = "ТестКабель-" + Guid.NewGuid().ToString("N")[..6], Sizes = [new CableSizeData { SectionMm2 = 2.5, CurrentA1Ph = 27 }] };
        try
        {
            CableCatalog.SetUserMarks([mark]);
            var project = Sample();
            project.Panels[0].Groups[0].CableType = mark.Name;
            string json = ProjectSerializer.SaveToString(project);
            // User marks are cleared before loading, so the mark can only come from the saved
            // JSON.
            CableCatalog.SetUserMarks([]);

            ProjectSerializer.LoadFromString(json);
            Assert.Equal(27, CableCatalog.TryFind(mark.Name)!.Sizes[0].CurrentA1Ph);
            // After loading, the mark is listed among the project-only marks.
            Assert.Contains(CableCatalog.ProjectOnly, m => m.Name == mark.Name);
        }
        finally
        {
            // Both the user and project mark lists are reset here, so the static catalog does not
            // carry this mark into other tests.
            CableCatalog.SetUserMarks([]);
            CableCatalog.SetProjectMarks([]);
        }
    }

    [Fact]
    public void BrokenInputIsAnError()
    {
        // The text "null" is valid JSON but has no project, which gives InvalidDataException.
        // Truncated JSON gives a JsonException or a subtype.
        Assert.Throws<InvalidDataException>(() => ProjectSerializer.LoadFromString("null"));
        Assert.ThrowsAny<JsonException>(() => ProjectSerializer.LoadFromString("{\"Panels\": [ {"));
        Assert.Throws<FileNotFoundException>(() => ProjectSerializer.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json")));
    }
}
