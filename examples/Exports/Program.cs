/*
 * Example of the library calls of Elrotia.Drawing and Elrotia.Excel: loads a project file, calculates
 * it as the plug-in does (behind its licence) and writes each export into the output folder; the
 * importers then read the load schedule back.
 * Usage: dotnet run --project examples/Exports -- <project.json> <output folder>
 */
using Elrotia.Data;
using Elrotia.Data.Licensing;
using Elrotia.Data.Serialization;
using Elrotia.Domain.Calc.ShortCircuit;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Reference;
using Elrotia.Drawing;
using Elrotia.Excel;
using Obvovio.Core.Licensing;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: Exports <project.json> <output folder>");
    return 1;
}
if (!File.Exists(args[0]))
{
    Console.Error.WriteLine("project file not found: " + args[0]);
    return 1;
}
var p = ProjectSerializer.Load(args[0]);

// The project file keeps no calculated values: calculate it as the plug-in does before its exports
// (004 ProjectService.CalculateProject), with the licence bound to the calculation as at its start.
CalcGateBinding.Ensure();
LicenseManager.Start();
if (CalcGate.Allowed)
{
    _ = CableMarkStore.Shared;
    CalcContext.Of(p).Apply();
    foreach (var receiver in p.Receivers)
        if (receiver.Category is null && receiver.CategoryId > 0)
            receiver.Category = Catalogs.ById(receiver.CategoryId);
    var calc = RtmProjectCalculator.Recalculate(p.Panels, p.Receivers, true, p.Supply, p.CalculationMethod).Calc;
    foreach (var (stage, error) in calc?.Errors ?? [])
        Console.Error.WriteLine($"calculation error «{stage}»: {error.Message}");
    VoltageDropFromTp.Apply(p.Panels, p.Supply);
}
else Console.WriteLine(CalcGate.Message);
string dir = Directory.CreateDirectory(args[1]).FullName;
string Out(string name)
{
    Console.WriteLine("writing " + Path.Combine(dir, name));
    return Path.Combine(dir, name);
}

// 002: the first panel's single-line scheme as DXF.
var panel = p.Panels[0];
var title = new SchemeTitleInfo
{
    ProjectCode = p.Code ?? "", ProjectName = p.Name, SheetTitle = "Схема", PanelName = panel.Name,
    Designer = p.Designer ?? "", Checker = p.Checker ?? "", ChiefEngineer = p.ChiefEngineer ?? "",
    NormController = p.NormController ?? "", Approver = p.Approver ?? "", Stage = p.Stage ?? "", Date = p.StampDate ?? ""
};
new DxfSchemeRenderer().RenderToFile(new PanelSchemeBuilder().Build(panel, title), Out("scheme.dxf"));

// 006: the Excel and Word exports.
CableJournalExporter.Export(p.Name, p.Panels, Out("cable-journal.xlsx"), p.Code, p.Stage);
CableRequirementExporter.Export(p.Name, p.Panels, Out("cable-requirement.xlsx"), p.Code, p.Stage);
ScWordExporter.Export(ScCalcReport.Build(p.Name, p.Panels, p.Supply, p.Design, false), Out("short-circuit.docx"), false);

// The importers read every .xlsx of a folder, so the load schedule goes into a folder of its own.
string vedomost = Directory.CreateDirectory(Path.Combine(dir, "vedomost")).FullName;
VedomostExporter.Export(p.Name, p.Address, p.Panels, Out(Path.Combine("vedomost", "vedomost.xlsx")), p.Code, p.Stage,
    p.ChiefEngineer, p.Designer, p.Checker, p.Approver);

Console.WriteLine("VedomostImporter:");
foreach (var zone in VedomostImporter.ImportFolder(vedomost))
{
    Console.WriteLine($"  zone {zone.ZoneName}");
    foreach (var r in zone.Receivers)
        Console.WriteLine($"    {r.Name} [{r.Position}] x{r.Quantity} {r.PowerKw} kW cos {r.PowerFactor}");
}
var imported = ProductionImporter.Import(vedomost);
Console.WriteLine("ProductionImporter:");
foreach (var ip in imported.Panels)
    Console.WriteLine($"  panel {ip.Id} {ip.Name}: receivers " +
        string.Join(", ", imported.AllReceivers.Where(r => r.Panel == ip).Select(r => $"{r.Id} {r.Name}")));
return 0;
