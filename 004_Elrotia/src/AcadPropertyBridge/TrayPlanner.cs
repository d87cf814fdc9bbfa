/*
 * Builds cable-tray fill and support reports from a drawing database and the plan's panels,
 * receivers and route settings, then renders them as summary text, table rows and detail text.
 * BuildTrayReport reads tray objects and tray lines from the database. It turns every panel group
 * whose route uses trays into a TrayCableRoute, with a cable from CreateTrayCableWithDimension,
 * and passes those routes to TrayLoads.Compute. ComputeTrayParts reuses that report to get each
 * tray's heaviest load per metre. ReadPlanInputs supplies the plan inputs from either a console
 * snapshot or the active view model. The formatting methods take text fragments from StringTable
 * and format numbers with the shared culture Ru.
 */
using App.Transactions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Elrotia.AcadPlugin;
using Elrotia.Data;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Domain.Network;
using Elrotia.Domain.Plan;
using Elrotia.Domain.Reference;
using Elrotia.Domain.Trays;
using Elrotia.WPF;
using Elrotia.WPF.Views;
using Resources;
using System.Globalization;
using System.Text;

namespace AcadPropertyBridge;
internal static class TrayPlanner
{
    /// <summary>
    /// Culture for every user-facing number in this class; BuildLoadSummaryLine uses the invariant
    /// culture instead.
    /// </summary>
    static readonly CultureInfo Ru = CultureInfo.GetCultureInfo(StringTable.StringAt333());

    /// <summary>
    /// Loads holds the computed result per tray line, Unknown holds tray objects with no size
    /// together with their summed polyline length, Notes holds the warning sentences, and Cables
    /// holds the routes that were fed into the load computation.
    /// </summary>
    public sealed record TrayReport(
        IReadOnlyList<TrayLoad> Loads,
        IReadOnlyList<(ObjectId Id, TrayPlacement Placement, double RunLengthM)> Unknown,
        IReadOnlyList<string> Notes,
        IReadOnlyList<TrayCableRoute> Cables);

    /// <summary>
    /// Same result as CreateTrayCableWithDimension, with the looked-up dimension discarded.
    /// </summary>
    public static (TrayCable Cable, bool Estimated) CreateTrayCable(Panel panel, PanelGroup group, string? manufacturer = null)
        => CreateTrayCableWithDimension(panel, group, manufacturer, out _);

    /// <summary>
    /// Estimated is true when the group has no usable cross-section, and a 2.5 mm² section is then
    /// assumed. The parallel count is clamped to at least 1, so 0 becomes 1. A blank cable type
    /// falls back to a default from StringTable. When CableDimensions.Find finds no match, dim is
    /// null and the TrayCable gets null diameter and mass.
    /// </summary>
    public static (TrayCable Cable, bool Estimated) CreateTrayCableWithDimension(Panel panel, PanelGroup group, string? manufacturer, out CableDimension? dim)
    {
        var cores = CableSchedules.Cores(group);
        // The pattern `is > 0` fails for null, zero and negative values, so all three count as
        // estimated.
        var estimated = !(group.CableSectionMm2 is > 0);
        var section = estimated ? 2.5 : group.CableSectionMm2!.Value;
        var parallel = Math.Max(1, group.CableParallel);
        var type = string.IsNullOrWhiteSpace(group.CableType) ? StringTable.ut() : group.CableType.Trim();
        var label = $"{panel.Name}{StringTable.GetString1027()}{group.GroupNumber}{StringTable.StringAt306()}{CableCatalog.Label(type, cores, CableSchedules.Sec(section), parallel)}";
        dim = CableDimensions.Find(type, cores, section, null, manufacturer);
        return (new TrayCable(label, cores, section, parallel, dim?.DiameterMm, dim?.MassKgPerM, CableCatalog.Find(type).Material), estimated);
    }

    /// <summary>
    /// A null snapshot passes null panels, so the report holds tray loads but no cable routes.
    /// </summary>
    public static TrayReport BuildTrayReportFromSource(Database db, PlanSnapshot? src, TrayFillOptions? opt = null)
        => BuildTrayReport(db, src?.Panels, src?.Receivers, src?.Routes, opt);

    public static TrayReport BuildTrayReport(Database db,
        IReadOnlyList<Panel>? panels, IReadOnlyList<ElectricalReceiver>? receivers,
        RouteSettings? routes, TrayFillOptions? opt = null)
    {
        var indexes = TrayData.CollectTrays(db);
        var source = TrayData.LoadTrayLines(db, routes);
        PlanRouteBuilder.GetDrawingUnitScale(db);
        // Markers are the trays whose placement has no Size. Their length is the sum of the
        // polyline's segment lengths, so points (0,0), (3,0), (3,4) give 3 + 4 = 7. The segment
        // count is clamped to zero, so zero or one point gives 0.
        var markers = indexes.Where(t => t.Item2.Size is null).Select(t =>
        {
            var sum = 0.0;
            var n = Math.Max(0, t.Item3.Count - 1);
            for (int i = 1; i <= n; i++) sum += t.Item3[i - 1].DistanceTo(t.Item3[i]);
            return (t.Item1, t.Item2, sum);
        }).ToList();

        var rt = new List<TrayCableRoute>();
        var notes = new List<string>();
        // Starts as a default preference and is replaced by the stored manufacturer only when
        // cables are routed. It is used both for the dimension lookups and for the preference
        // note.
        var matched = StringTable.apl();
        // Cables are routed only when there are panels and at least one tray line; otherwise the
        // loads are computed with no cables.
        if (panels is not null && panels.Count > 0 && source.Count > 0)
        {
            // The panel tree is built once and shared by every panel's route building.
            var panelTree = PanelTree.Build(panels);
            var estimatedRuns = new List<string>();
            var estimatedForms = new List<string>();
            matched = CableManufacturerStore.Get();
            foreach (var p in panels)
            foreach (var (group, res) in PlanRouteBuilder.BuildPanelRoutes(db, p, routes ?? new RouteSettings(), out _, receivers, panelTree))
            {
                // Groups whose route touches no tray are skipped and add no cable or note.
                if (res.TrayRuns.Count == 0) continue;
                var (cable, estimated) = CreateTrayCableWithDimension(p, group, matched, out var dim);
                if (estimated) estimatedRuns.Add($"{p.Name}{StringTable.GetString1027()}{group.GroupNumber}");
                // Records groups whose matched dimension has one particular form and manufacturer
                // pair taken from StringTable.
                if (dim is not null && dim.Form == StringTable.apM() && dim.Manufacturer == StringTable.apm()) estimatedForms.Add($"{p.Name}{StringTable.GetString1027()}{group.GroupNumber}");
                rt.Add(new TrayCableRoute(cable, res.TrayRuns) { GroupNumber = group.GroupNumber });
            }
            // The note names at most 12 groups and appends an extra fragment when there are more;
            // with 15 groups, the first 12 are listed.
            if (estimatedRuns.Count > 0)
                notes.Add(StringTable.apN() + string.Join(StringTable.StringAt216(), estimatedRuns.Take(12)) + (estimatedRuns.Count > 12 ? StringTable.apn() : StringTable.StringAt23()));
            // The same pattern as the note above, capped at 8 names and closed with its own
            // trailing fragment.
            if (estimatedForms.Count > 0)
                notes.Add(StringTable.apO() + string.Join(StringTable.StringAt216(), estimatedForms.Take(8)) +
                          (estimatedForms.Count > 8 ? StringTable.apn() : StringTable.StringAt23()) + StringTable.apo());
        }
        // Runs even when rt is empty, so every tray line still gets a load entry.
        var loads = TrayLoads.Compute(source, rt, opt);
        // The preference note is added only when at least one cable route exists.
        if (rt.Count > 0) notes.Add(StringTable.apP() + CableDimensions.PreferenceText(matched) + StringTable.app());
        // This note is added when any span of any load relied on estimated cable diameters.
        if (loads.Any(l => l.Spans.Any(s => s.Fill.EstimatedDiameters)))
            notes.Add(StringTable.apQ());
        return new TrayReport(loads, [.. markers], notes, rt);
    }

    public static TrayPartsResult ComputeTrayParts(Database db,
        IReadOnlyList<Panel>? panels, IReadOnlyList<ElectricalReceiver>? receivers, RouteSettings? routes)
    {
        var source = TrayData.LoadTrayLines(db, routes);
        Dictionary<long, double>? massMap = null;
        if (panels is not null && panels.Count > 0 && source.Count > 0)
        {
            // Groups the loads by tray handle and keeps the largest MaxMassKgPerM for each handle.
            // If building the report throws, the error is logged and massMap stays null, so the
            // parts are computed without mass data.
            try { massMap = BuildTrayReport(db, panels, receivers, routes).Loads.GroupBy(l => l.Tray.Handle).ToDictionary(g => g.Key, g => g.Max(l => l.MaxMassKgPerM)); }
            catch (Exception ex) { Dbg.Error(StringTable.apq(), ex); }
        }
        return TrayParts.Compute(source, 0.2, massMap);
    }

    /// <summary>
    /// Reads the plan inputs for the document first, so an unreadable plan still yields parts with
    /// no mass map.
    /// </summary>
    public static TrayPartsResult ComputeTrayPartsForDocument(Document doc)
    {
        var (panels, receivers, routes) = ReadPlanInputs(doc);
        return ComputeTrayParts(doc.Database, panels, receivers, routes);
    }

    /// <summary>
    /// In core console mode a snapshot is captured only when the environment variable named by
    /// StringTable is set to a non-blank value. Otherwise the inputs come from the active view
    /// model, and only if it has an active project. Every other path, including any exception,
    /// which is logged, returns three nulls.
    /// </summary>
    public static (IReadOnlyList<Panel>? panels, IReadOnlyList<ElectricalReceiver>? receivers, RouteSettings? routes) ReadPlanInputs(Document doc)
    {
        try
        {
            if (ElrotiaPlugin.CoreConsole)
            {
                if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(StringTable.oR())))
                {
                    var p = PlanSnapshot.Capture(doc.Editor);
                    if (p is not null) return (p.Panels, p.Receivers, p.Routes);
                }
            }
            else
            {
                var tree = PlanSnapshot.ActiveVmFor(doc.Database);
                if (tree is { HasActiveProject: true })
                    return (tree.Panels.Select(p => p.Model).ToList(), tree.Receivers.Select(r => r.Model).ToList(), tree.RouteSettings);
            }
        }
        catch (Exception ex) { Dbg.Error(StringTable.apR(), ex); }
        return (null, null, null);
    }

    public static string FormatReportSummary(TrayReport model, bool support)
    {
        // A load counts as bad when its fill check fails, its support check fails or it has a
        // clash.
        var bad = model.Loads.Count(l => !l.Ok || !l.Support.Ok || l.Clash is not null);
        var empty = model.Loads.Count(l => l.Empty);
        // The object count includes unknown trays, but the total length sums only the loads.
        var sb = new StringBuilder(
            StringTable.apr() + (model.Loads.Count + model.Unknown.Count) + StringTable.apS() +
            model.Loads.Sum(l => l.Tray.LengthM).ToString(StringTable.GetString800(), Ru) + StringTable.ahm());
        // With no bad loads, the positive fragment is added only when at least one load is not
        // empty.
        sb.Append(bad <= 0
            ? (model.Loads.Count > empty ? StringTable.aps() : StringTable.StringAt23())
            : StringTable.apT() + bad + StringTable.CachedString537());
        sb.Append(empty <= 0 ? StringTable.StringAt23() : StringTable.apt() + empty + StringTable.apU());
        if (!support) sb.Append(StringTable.apu());
        // Each note gets its first character uppercased with Ru and a closing period.
        if (model.Notes.Count > 0) sb.Append(StringTable.StringAt56() + string.Join(StringTable.StringAt56(), model.Notes.Select(n => StringTable.avD() + char.ToUpper(n[0], Ru) + n[1..] + '.')));
        sb.Append(StringTable.apV());
        return sb.ToString();
    }

    /// <summary>
    /// The tray mark, followed by optional fragments for a perforated tray and a covered tray.
    /// </summary>
    static string FillShort(TrayLine tray)
        => tray.Size.Mark + (tray.Size.Perforated ? StringTable.aKW() : StringTable.StringAt23()) +
           (tray.Cover ? StringTable.aKw() : StringTable.StringAt23());

    public static TrayRow CreateTrayRow(TrayLoad l)
    {
        var s = l.Worst;
        var support = l.Support;
        // Without a worst span the fill column shows a placeholder. Otherwise it shows the fill
        // percent against the limit percent, using different number formats.
        var fill = s is null ? StringTable.GetString799() : s.Fill.FillPercent.ToString(StringTable.GetString800(), Ru) + StringTable.aKT() +
                                             s.Fill.LimitPercent.ToString(StringTable.CachedString507(), Ru) + StringTable.Rs();
        // When a worst span exists, an OK load shows either the suggested change or a fixed OK
        // text, and a failing load shows its joined problems plus either the suggestion or a
        // fallback. A load with no span gets its own text.
        var check = s is not null
            ? l.Ok ? (l.CanChange ? StringTable.apv() + l.Suggested!.Mark : StringTable.ann())
                   : string.Join(StringTable.CachedString518(), s.Fill.Problems) + (l.Suggested is { } sg ? StringTable.apw() + sg.Mark : StringTable.apW())
            : StringTable.apX();
        // The previous check text is kept before the support problems only when the fill check
        // also failed; otherwise the support text replaces it.
        if (!support.Ok) check = (s is { } && !l.Ok ? check + StringTable.CachedString518() : StringTable.StringAt23()) + StringTable.apx() + string.Join(StringTable.CachedString518(), support.Problems);
        // The clash text goes first. The plain OK and no-span texts are dropped rather than
        // appended after it.
        if (l.Clash is { } cl) check = cl + (check == StringTable.ann() || check == StringTable.apX() ? StringTable.StringAt23() : StringTable.CachedString518() + check);

        var suspenders = support.LoadKgPerM.ToString(StringTable.GetString800(), Ru) +
                         (support.AllowedKgPerM is { } a ? StringTable.CachedString552() + (support.AllowedIsLowerBound ? StringTable.apY() : StringTable.StringAt23()) + a.ToString(StringTable.StringAt335(), Ru) : StringTable.StringAt23()) +
                         StringTable.apy() + support.StepM.ToString(StringTable.CachedString505(), Ru) + StringTable.apZ();
        // Kind is 1 for a clash or a support failure, 2 when there is no worst span, 0 when the
        // load is OK, and 1 otherwise. For example, no span, no clash and good support give 2.
        var kind = l.Clash is not null || !support.Ok ? 1 : s is null || l.Ok ? s is null ? 2 : 0 : 1;
        return new TrayRow(FillShort(l.Tray), Elrotia.Domain.Trays.TrayLine.LevelText(l.Tray.ElevationM),
            l.Tray.LengthM.ToString(StringTable.GetString800(), Ru), l.MaxCables == 0 ? StringTable.GetString799() : l.MaxCables.ToString(Ru),
            fill, suspenders, check, kind, l.CanChange ? l.Suggested!.Mark : null, BuildLoadDetails(l), Mount(support.Kit));
    }

    /// <summary>
    /// An untitled kit shows the mounting's short name. Wall and vertical mountings prefix their
    /// title with a fragment, and other mountings show the title alone.
    /// </summary>
    static string Mount(TrayMountKit kit)
        => kit.Title.Length == 0 ? TrayMount.Get(kit.Mounting).Short
           : kit.Mounting == TrayMounting.Wall
               ? StringTable.aQA() + kit.Title
               : kit.Mounting == TrayMounting.Vertical ? StringTable.apz() + kit.Title : kit.Title;

    /// <summary>
    /// A row for a tray object with no size. It has kind 3, placeholder columns and no suggestion.
    /// </summary>
    public static TrayRow CreateSummaryRow((ObjectId Id, TrayPlacement Placement, double Len) u)
        => new(StringTable.UT() + u.Placement.Code,
            Elrotia.Domain.Trays.TrayLine.LevelText(u.Placement.ElevationM), u.Len.ToString(StringTable.GetString800(), Ru),
            StringTable.GetString799(), StringTable.GetString799(), StringTable.GetString799(),
            StringTable.aQa(), 3, null, StringTable.aQB(), StringTable.StringAt23());

    public static string BuildLoadDetails(TrayLoad l)
    {
        var sb = new StringBuilder();
        var t = l.Tray;
        var s = l.Support;
        sb.AppendLine($"{t.Size.Title}{StringTable.aQb()}{t.Size.Code}{StringTable.aQC()}{t.Size.UsefulAreaMm2.ToString(StringTable.aQc(), Ru)}" +
                      StringTable.aQD() + t.Size.MassKgPerM.ToString(StringTable.GetString794(), Ru) + StringTable.aQd());
        sb.AppendLine($"{StringTable.aQE()}{t.LengthM.ToString(StringTable.GetString800(), Ru)}" +
                      StringTable.aQe() + Elrotia.Domain.Trays.TrayLine.LevelText(t.ElevationM) + StringTable.aQF());
        if (l.Clash is not null) sb.AppendLine(StringTable.aQf() + l.Clash + StringTable.StringAt196());
        var sp = s;
        sb.AppendLine();
        var kit = sp.Kit;
        sb.AppendLine($"{StringTable.aQG()}{TrayMount.Get(kit.Mounting).Name}{StringTable.aQg()}{sp.StepM.ToString(StringTable.CachedString505(), Ru)}{StringTable.aQH()}{sp.Count}{StringTable.aQh()}{sp.ConsoleLoadKg.ToString(StringTable.StringAt335(), Ru)}{StringTable.aQI()}" +
                      (kit.LimitKg is { } lk ? StringTable.aQi() + lk.ToString(StringTable.StringAt335(), Ru) + StringTable.aQJ() + kit.LimitWhat + StringTable.StringAt364() : StringTable.StringAt23()) + StringTable.StringAt196());
        // The ceiling line is written only for non-wall mountings with a known ceiling. The drop
        // is ceiling minus elevation, so 3.5 and 2.7 give 0.8.
        if (kit.Mounting != TrayMounting.Wall && t.CeilingM is { } cm)
            sb.AppendLine($"{StringTable.aQj()}{cm.ToString(StringTable.GetString794(), Ru)}{StringTable.aQK()}{(cm - t.ElevationM).ToString(StringTable.GetString794(), Ru)}{StringTable.rm()}" +
                          (kit.Stud is { } st ? $"{StringTable.aQk()}{st.ThreadMm}{StringTable.aQL()}{st.LengthM.ToString(StringTable.GetString794(), Ru)}{StringTable.rm()}" : StringTable.StringAt23()) + StringTable.StringAt196());
        // Written only when the kit reports a moment pair, which is deconstructed into mx and my.
        if (kit.MomentKgM is (var mx, var my))
            sb.AppendLine($"{StringTable.aQl()}{sp.ConsoleLoadKg.ToString(StringTable.StringAt335(), Ru)}{StringTable.aQM()}{mx.ToString(StringTable.GetString800(), Ru)}{StringTable.aQm()}{my.ToString(StringTable.CachedString507(), Ru)}{StringTable.aQN()}");
        if (kit.Items.Count > 0)
            sb.AppendLine(StringTable.aQn() + string.Join(StringTable.CachedString518(), kit.Items.Select(i => $"{i.Name}{StringTable.CachedString703()}{i.Code}{StringTable.avd()}{i.PerSupport}")) +
                          (kit.Stud is { } kst ? $"{StringTable.aQk()}{kst.ThreadMm}{StringTable.GetString1111()}{kst.PerSupport}" : StringTable.StringAt23()) + StringTable.StringAt196());
        foreach (var n in kit.Notes) sb.AppendLine(StringTable.aQO() + char.ToUpper(n[0], Ru) + n[1..] + '.');

        sb.AppendLine($"{StringTable.aQo()}{(t.Cover ? StringTable.aQP() : StringTable.StringAt23())}{StringTable.aQp()}{s.LoadKgPerM.ToString(StringTable.GetString800(), Ru)}" + StringTable.aKu() +
                      (s.AllowedKgPerM is { } pa ? $"{StringTable.aQQ()}{(s.AllowedIsLowerBound ? StringTable.aQq() : StringTable.StringAt23())}{pa.ToString(StringTable.StringAt335(), Ru)}{StringTable.aQR()}" +
                                                  $"{(s.AllowedIsLowerBound ? StringTable.aQr() : StringTable.StringAt23())}{StringTable.StringAt364()}" : StringTable.StringAt23()) +
                      (s.Ok ? StringTable.aQs() : StringTable.aQS()));
        foreach (var p in s.Problems) sb.AppendLine(StringTable.aQT() + p);
        // An empty tray stops after the support section with a fixed line, so no span blocks and
        // no closing line are written.
        if (l.Empty) { sb.AppendLine().AppendLine(StringTable.aQt()); return sb.ToString(); }
        // Spans that carry no cables are omitted from the details.
        foreach (var span in l.Spans.Where(s => s.Cables.Count > 0))
        {
            sb.AppendLine();
            sb.AppendLine($"{StringTable.aQU()}{span.FromM.ToString(StringTable.GetString800(), Ru)}{StringTable.Of()}{span.ToM.ToString(StringTable.GetString800(), Ru)}{StringTable.aQu()}{span.Fill.CableCount}{StringTable.GetString865()}");
            foreach (var c in span.Cables)
                sb.AppendLine($"{StringTable.Mn()}{c.Label}{StringTable.aQV()}{c.Diameter.ToString(StringTable.GetString800(), Ru)}{StringTable.GetString963()}" +
                              (c.Estimated ? StringTable.aQv() : StringTable.StringAt23()) + $"{StringTable.StringAt216()}{c.Mass.ToString(StringTable.GetString794(), Ru)}{StringTable.aKu()}" +
                              (c.Count > 1 ? $"{StringTable.Vf()}{c.Count}" : StringTable.StringAt23()));
            sb.AppendLine($"{StringTable.Mn()}{span.Fill.Formula}{(span.Fill.Ok ? StringTable.aQw() : StringTable.aQW())}");
            // When the fill exceeds the limit, the first problem is not listed here. For example,
            // fill 45 against a limit of 40 lists only the problems after the first.
            foreach (var p in span.Fill.Problems.Skip(span.Fill.FillPercent > span.Fill.LimitPercent ? 1 : 0)) sb.AppendLine(StringTable.aQT() + p);
            sb.AppendLine($"{StringTable.aQX()}{span.Fill.CablesMassKgPerM.ToString(StringTable.GetString794(), Ru)}{StringTable.aQx()}{span.Fill.TotalMassKgPerM.ToString(StringTable.GetString794(), Ru)}{StringTable.aQd()}");
        }
        sb.AppendLine();
        sb.AppendLine(StringTable.aQY());
        return sb.ToString();
    }

    /// <summary>
    /// Builds one line per load using the invariant culture and format templates from StringTable.
    /// A missing worst span gives fill 0, and a missing suggestion or allowed load gets a
    /// placeholder. A clash, when present, is appended at the end.
    /// </summary>
    public static string BuildLoadSummaryLine(TrayLoad l)
    {
        var s = l.Worst;
        var spans = string.Join(StringTable.GetString850(), l.Spans.Select(x => string.Format(CultureInfo.InvariantCulture, StringTable.avE(), x.FromM, x.ToM, x.Fill.CableCount)));
        var sp = l.Support;
        return string.Format(CultureInfo.InvariantCulture, StringTable.aQy(),
                   l.Tray.Size.Mark, l.Tray.ElevationM, l.Tray.LengthM, spans, s?.Fill.FillPercent ?? 0,
                   l.Ok ? StringTable.aMg() : StringTable.aQZ() + string.Join(StringTable.CachedString518(), s!.Fill.Problems), l.MaxMassKgPerM,
                   l.Suggested?.Mark ?? StringTable.StringAt156(), sp.StepM, sp.LoadKgPerM, sp.AllowedKgPerM?.ToString(StringTable.StringAt335(), CultureInfo.InvariantCulture) ?? StringTable.StringAt156(),
                   Elrotia.Domain.Trays.TrayMount.Get(sp.Kit.Mounting).Key + StringTable.StringAt46() + (sp.Kit.Title.Length > 0 ? sp.Kit.Title : StringTable.StringAt156()),
                   sp.Count, sp.Ok ? StringTable.aMg() : StringTable.aQZ() + string.Join(StringTable.CachedString518(), sp.Problems))
               + (l.Clash is null ? StringTable.StringAt23() : StringTable.aQz() + l.Clash);
    }
}
