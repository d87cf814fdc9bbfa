/*
 * Exercises the domain code that produces drawing sheets and their data: general notes, the
 * specification, the 3D scene, the stamp role and the check protocol. Each test builds its own
 * project from the DomainProject fixtures and checks only the values that come back. General notes
 * run in three steps. Facts reads the project, Suggest picks note keys from those facts, and
 * Compose fills placeholders and groups the rows by topic for ToMText. The class shares the
 * DataSerial collection, so xUnit does not run it in parallel with other classes in that
 * collection.
 */
using System.Text.Json;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;
using Elrotia.Domain.Scene3D;
using Elrotia.Domain.Sheets;
using Elrotia.Tests.Data;

namespace Elrotia.Tests.Domain;

/// <summary>General notes (004 SheetHooks/SheetCommands), specification, 3D scene and the protocol.</summary>
[Collection(DataSerial.Name)]
public sealed class SheetTests
{
    [Fact]
    public void General_notes_take_their_facts_from_the_project_and_compose_by_topic()
    {
        // The fixture's supply is replaced so that the earthing system and the reliability
        // category are known values.
        var p = DomainProject.TwoPanels();
        p.Supply = new SupplyData { Earthing = EarthingSystem.TN_C_S, ReliabilityCategory = 2 };
        // The power is set directly, with no recalculation, so the facts show it as text with a
        // comma decimal separator.
        p.Panels[0].CalculatedPowerKw = 22.2;
        var facts = GeneralNotes.Facts(p);
        Assert.Equal(("380/220 В", "TN-C-S", 2, "ЩР1, ЩР2", "22,2"),
            (facts.VoltageText, facts.Earthing, facts.Category, facts.PanelsText, facts.CalcPowerKw));
        Assert.True(facts.ThreePhase && facts.Production && !facts.Sockets && !facts.Rcd);
        // A fresh Facts call is needed to see the change, because the first result stays in use
        // for the assertions below with Rcd false.
        p.Panels[1].Groups[0].BreakerType = BreakerType.RCBO;
        Assert.True(GeneralNotes.Facts(p).Rcd);

        // Suggest picks from the facts alone: earthing and production add topics, absent sockets
        // leave their note out, and some keys are never suggested at all.
        var selection = GeneralNotes.Suggest(facts);
        Assert.Contains("pr.grounding", selection.Chosen.Keys);          // TN-C-S
        Assert.Contains("pr.fire", selection.Chosen.Keys);               // production (РТМ)
        Assert.DoesNotContain("pr.socket.spec", selection.Chosen.Keys);  // no sockets
        Assert.DoesNotContain("pr.load1", selection.Chosen.Keys);        // manual only

        // Placeholders in braces are filled from the facts; category 2 is printed as II, and an
        // unknown placeholder such as {нет} stays as written.
        selection.Custom.Add(new GeneralNotes.CustomNote { Topic = GeneralNotes.TopicSupply, Text = "Сеть {напряжение}, {категория} категория, {щиты}; {нет}" });
        var composed = GeneralNotes.Compose(selection, facts);
        // Composed topics follow the order of GeneralNotes.Topics, and topics with no rows are
        // left out.
        Assert.Equal(GeneralNotes.Topics.Where(t => composed.Any(c => c.Topic == t)), composed.Select(c => c.Topic));
        // Each chosen note and each custom note gives exactly one row, so the total is the chosen
        // count plus the single custom note.
        Assert.Equal(selection.Chosen.Count + 1, composed.Sum(c => c.Rows.Count));
        Assert.Contains("Сеть 380/220 В, II категория, ЩР1, ЩР2; {нет}", composed.Single(c => c.Topic == GeneralNotes.TopicSupply).Rows);
        Assert.Contains(@"\P", GeneralNotes.ToMText(composed));
    }

    [Fact]
    public void Specification_numbers_rows_in_given_order_and_prints_quantities()
    {
        // Items carry their own number strings, but Numbered counts from 1 again in each section,
        // so item "3" is numbered 1 in the second section.
        var spec = new Specification(
            [new SpecSection("Лотки", [new SpecItem("1", "Лоток", "GTS", "м", 18), new SpecItem("2", "Кабель", "ВВГнг", "м", 12.5)]),
             new SpecSection("Щиты", [new SpecItem("3", "Щит", "ЩРн", "шт", 2)])], []);
        Assert.Equal(3, spec.ItemCount);
        // Whole quantities print without decimals and fractional ones with a comma, as 12.5 gives
        // "12,5".
        Assert.Equal(["1:Лоток:18", "2:Кабель:12,5"],
            spec.Sections[0].Numbered.Select(n => $"{n.Number}:{n.Item.Name}:{n.Item.QuantityText}"));
        Assert.Equal(1, spec.Sections[1].Numbered.Single().Number);
    }

    [Fact]
    public void Scene_of_a_room_with_a_panel_a_lamp_and_a_route_is_written_as_json()
    {
        // A 4 m × 3 m rectangle from (10, 20) to (14, 23), 3.2 m high, gives an area of 12 m² and
        // a scene origin at its lower corner.
        var rooms = new[] { new SceneRoomIn(0x1A, "101", "Щитовая", [new(10, 20), new(14, 20), new(14, 23), new(10, 23)], 3.2) };
        var items = new[]
        {
            new SceneItemIn(0x2B, SceneKind.Panel, "ЩР1", new P2(10.1, 21.5), 0, 1.5),
            new SceneItemIn(0x2C, SceneKind.Lamp, "Св", new P2(12, 21.5), 0, 0, GroupNumber: 1),
        };
        // One route from the panel to the lamp that carries group 1; it becomes a run under the
        // slab and a drop at each end.
        var routes = new[] { new SceneRouteIn(0x3D, [new(10.1, 21.5), new(12, 21.5)], [1]) };
        var scene = SceneBuilder.Build("Тест", [], rooms, items, routes, new SceneOptions());

        using var doc = JsonDocument.Parse(SceneBuilder.ToJson(scene));
        var root = doc.RootElement;
        Assert.Equal("Тест", root.GetProperty("title").GetString());
        Assert.Equal([10.0, 20.0], root.GetProperty("origin").EnumerateArray().Select(e => e.GetDouble()));
        var room = root.GetProperty("rooms").EnumerateArray().Single();
        Assert.Equal(12, room.GetProperty("area").GetDouble(), 6);
        Assert.Equal(3.2, room.GetProperty("z1").GetDouble(), 6);
        // ToDictionary throws on a repeated kind; the scene has exactly one panel and one lamp.
        var byKind = root.GetProperty("items").EnumerateArray().ToDictionary(i => i.GetProperty("kind").GetString()!);
        Assert.Equal(1.5, byKind["panel"].GetProperty("z").GetDouble(), 6);
        Assert.True(byKind["panel"].TryGetProperty("wall", out _));                      // 0.1 m from the wall
        Assert.Equal(3.2 - byKind["lamp"].GetProperty("h3").GetDouble(), byKind["lamp"].GetProperty("z").GetDouble(), 6);
        // The lamp at x = 12 minus the origin at x = 10 gives 2.
        Assert.Equal(2, byKind["lamp"].GetProperty("x").GetDouble(), 6);                 // from the origin
        var wires = root.GetProperty("wires").EnumerateArray().ToList();
        var run = wires.Single(w => !w.GetProperty("drop").GetBoolean());
        Assert.Equal(3.2 - 0.15, run.GetProperty("pts")[2].GetDouble(), 6);              // under the slab
        Assert.Equal(2, wires.Count(w => w.GetProperty("drop").GetBoolean()));           // down to each end
    }

    [Fact]
    public void Stamp_caption_GIP_is_the_chief_engineer() =>
        Assert.Equal(Obvovio.Core.Sheets.StampRole.ChiefEngineer, Obvovio.Core.Sheets.SheetStamps.Role("ГИП"));

    [Fact]
    public void Protocol_rows_check_each_group_and_conclude_per_panel()
    {
        // Every group gets 25 A on 4 mm² cable, so only the changed pump group can fail the cable
        // check.
        var p = DomainProject.TwoPanels();
        foreach (var g in p.Panels.SelectMany(x => x.Groups)) { g.BreakerCurrentA = 25; g.CableSectionMm2 = 4; }
        p.Panels[1].Groups[1].BreakerCurrentA = 40;                        // pump: above Iдоп of 4 mm²
        // Recalculation must come first, because the protocol reads the calculated values of the
        // groups.
        RtmProjectCalculator.Recalculate(p.Panels, p.Receivers, false, p.Supply, p.CalculationMethod);
        // The transformer supply is passed in place of the project's own supply, so that fault
        // currents exist for the checks in section 5.
        var rows = Protocol.Build(p.Panels, DomainProject.TransformerSupply(), p.Design, p.Receivers, p.CalculationMethod);

        // Rows are addressed by the prefix of their level and by object name; Single throws unless
        // exactly one row matches.
        CheckStatus At(string level, string obj) => rows.Single(r => r.Level.StartsWith(level) && r.Object == obj).Status;
        Assert.Equal(5, rows.Count(r => r.Level.StartsWith("1.") && r.Status == CheckStatus.Pass));
        Assert.Equal(5, rows.Count(r => r.Level.StartsWith("4.") && r.Status == CheckStatus.Pass));
        Assert.Equal(CheckStatus.Fail, At("2.", "ЩР2 гр.2"));
        Assert.Equal(CheckStatus.Pass, At("2.", "ЩР1 гр.2"));
        // Ik1 at the end of the lines against 1.1·10·In of curve C: 275 A passes, 440 A does not.
        Assert.Equal(CheckStatus.Pass, At("5.", "ЩР2 гр.1"));
        Assert.Equal(CheckStatus.Fail, At("5.", "ЩР2 гр.2"));
        // Each panel gets a conclusion row, and the whole object gets one too; a single failed
        // check fails both its panel and the object.
        var verdicts = rows.Where(r => r.Level == Protocol.Conclusion).ToDictionary(r => r.Object, r => r.Status);
        Assert.Equal(CheckStatus.Fail, verdicts["ЩР2"]);
        Assert.Equal(CheckStatus.Fail, verdicts["Объект"]);
        // ЩР2 has two failures: group 2 in section 2 and group 2 in section 5.
        Assert.Contains("не выполнено 2", Protocol.Summary(rows.Where(r => r.Object.StartsWith("ЩР2")).ToList()));
    }
}
