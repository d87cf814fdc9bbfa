/*
 * Builds an equipment and materials specification and draws it as a titled table that the user
 * places as a block. EL_SPEC exports the diagram to a temporary file and loads the project from
 * it. BuildPlanData then scans model space for room luminaires, marked block references,
 * light-control groups and trace parts, and SpecificationBuilder combines both sources.
 * EL_TRAY_SPEC builds only the tray section from the document. Both commands pass DrawSpec as the
 * placement callback; DrawSpec lays out the rows from BuildRows against the nine-column W and Head
 * arrays. Say routes user messages to the command line or a dialog.
 */
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadPropertyBridge;
using App.Transactions;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Lighting;
using Elrotia.Domain.Models;
using Elrotia.Domain.Trays;
using Elrotia.WPF;
using Elrotia.WPF.Views;
using Resources;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elrotia.AcadPlugin;

/// <summary>
/// Спецификация оборудования и материалов: команды EL_SPEC и EL_TRAY_SPEC.
/// Состав берётся из проекта (панели и приёмники) и уточняется планом —
/// светильниками помещений, моторными выключателями и деталями трасс.
/// </summary>
public class SpecCommands
{
    /// <summary>
    /// Layer for both the heading MText and the table.
    /// </summary>
    private const string Layer = "EL_СПЕЦИФИКАЦИЯ";
    /// <summary>
    /// Base sizes for header row height, data row height and cell text height, each multiplied by
    /// DrawingScale in DrawSpec; at scale 2 a data row is 16 units high.
    /// </summary>
    private const double HeadH = 32d;
    private const double RowH = 8d;
    private const double TextH = 2.5;

    [CommandMethod("EL_SPEC")]
    public void Spec()
    {
        var doc = AcadApp.DocumentManager.MdiActiveDocument;
        var ed = doc.Editor;
        // A null path ends the command without any message from here.
        var path = ProjectService.ExportDiagramToTemp(ed);
        if (path == null) return;
        var proj = ProjectService.LoadProject(path);

        // Plan data is read before building, so the project composition is refined by room
        // luminaires, marked blocks and trace parts.
        var plan = BuildPlanData(doc.Database, proj);
        var spec = SpecificationBuilder.Build((IReadOnlyList<Panel>)proj.Panels,
            (IEnumerable<ElectricalReceiver>)proj.Receivers, plan, proj.Supply);
        // An empty specification is only reported; nothing is placed.
        if (spec.ItemCount == 0)
        {
            Say(StringTable.SpecEmpty());
            return;
        }
        // Place receives a callback that draws the table at the origin; place.Replaced later
        // selects the wording for replaced versus newly placed.
        var place = BlockInserter.Place(doc, BlockInserter.Block(StringTable.SpecBlockName(), 0),
            StringTable.SpecPlacePrompt(), () => DrawSpec(doc, spec, Point3d.Origin, StringTable.SpecTitle()),
            false, null, null, null, 0);
        // The omission list is built only when omissions exist; otherwise a fixed table string is
        // used.
        var omitted = spec.Omissions.Count > 0
            ? StringTable.OmittedPrefix() + string.Join(StringTable.CachedString518(), spec.Omissions) + StringTable.StringAt196()
            : StringTable.StringAt23();
        ed.WriteMessage(StringTable.SpecSummaryPrefix() + spec.Sections.Count + StringTable.SpecItemsInfix() + spec.ItemCount
            + (place.Replaced ? StringTable.CachedString489() : StringTable.StringAt23()) + StringTable.StringAt196() + omitted + StringTable.StringAt56());
        // The command-line summary is always written, but the dialog appears only when there are
        // omissions.
        if (spec.Omissions.Count > 0) Say(StringTable.SpecDialogPrefix() + (place.Replaced ? StringTable.ReplacedText() : StringTable.PlacedText()) + StringTable.ItemsCountInfix() + spec.ItemCount + StringTable.OmissionsHeader()
            + string.Join(StringTable.ListSeparator(), spec.Omissions) + StringTable.OmissionsFooter());
    }

    /// <summary>Сообщение пользователю: в консоли ядра — в командную строку, иначе — диалогом.</summary>
    private static void Say(string message)
    {
        // In the core console the message goes to the active editor between separator strings;
        // with no active document nothing is written.
        if (ElrotiaPlugin.CoreConsole)
        {
            AcadApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                StringTable.StringAt56() + message + StringTable.StringAt56());
            return;
        }
        // Outside the console the message is shown as a single-button choice dialog.
        Ask.Choice(StringTable.MessageTitle(), message, [StringTable.OkButton()]);
    }

    /// <summary>Набор состава из плана: сводка светильников помещений (с каталожным
    /// наименованием и поставщиком), число моторных выключателей, группы управления
    /// светом и детали трасс, труб и креплений.</summary>
    internal static SpecPlanData BuildPlanData(Database db, Project? project = null)
    {
        // One entry per qualifying room polyline; rooms sharing a luminaire stay separate entries.
        var rooms = new List<(string Name, int Count)>();
        // Catalog name and supplier keyed by the trimmed luminaire name with ordinal comparison;
        // the first successful lookup for a key wins.
        var luminaireNames = new Dictionary<string, string>(StringComparer.Ordinal);
        var luminaireSuppliers = new Dictionary<string, string>(StringComparer.Ordinal);
        int drives = 0;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(tr))
        {
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(
                         SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                // Dispatching on the DXF class name means only candidate objects are opened.
                var dxfName = id.ObjectClass.DxfName;
                if (dxfName == StringTable.GetString1042())
                {
                    // Objects that are not polylines or lie on another layer are skipped.
                    if (tr.GetObject(id, OpenMode.ForRead) is not Polyline room
                        || room.Layer != StringTable.GetString898()) continue;
                    var design = RoomCommands.LoadRoomLighting(tr, room)?.Design;
                    // Covers both a missing design and a zero count.
                    if (design is not { Count: > 0 }) continue;
                    rooms.Add((design.LuminaireName, design.Count));
                    // The dictionary key is trimmed, while the rooms list keeps the name as
                    // designed.
                    var key = design.LuminaireName.Trim();
                    // The catalog is searched only for keys not yet resolved and only when a file
                    // is set, matching file names case-insensitively. If no entry is found, a
                    // later room with the same key tries again.
                    if (!luminaireNames.ContainsKey(key) && design.LuminaireFile.Length > 0
                        && LightingCommands.Store.Items.FirstOrDefault(e
                            => string.Equals(e.File, design.LuminaireFile,
                            StringComparison.OrdinalIgnoreCase)) is { } entry)
                    {
                        luminaireNames[key] = entry.SpecName();
                        // A supplier is stored only when the manufacturer is non-blank after
                        // trimming.
                        if (entry.Manufacturer.Trim().Length > 0)
                            luminaireSuppliers[key] = entry.Manufacturer.Trim();
                    }
                }
                else if (dxfName == StringTable.CachedString592())
                {
                    // Only block references that carry the leader marker xdata are counted.
                    if (tr.GetObject(id, OpenMode.ForRead) is BlockReference br
                        && LeaderLayout.HasXDataMarker(br))
                        drives++;
                }
            }
            // Commit is explicit; the scope created above does not replace it here.
            tr.Commit();
        }
        // Switch states from every light-control record are flattened and then counted per group.
        var groups = ControlGroups.SwitchCounts(
            LightControlCommands.Read(db).Values.SelectMany(b => b.SwitchStates));
        // Tray parts are computed even without a project, in which case null lists and routes are
        // passed.
        var trays = TrayPlanner.ComputeTrayParts(db, project != null
            ? project.Panels.ToList() : null, project != null
            ? project.Receivers.ToList() : null, project?.Routes);
        var trayParts = trays.Parts.ToList();
        var trayNotes = trays.Notes.ToList();
        // Conduit and clip parts need the project's panels, receivers and routes.
        if (project != null)
        {
            try
            {
                // An exception is logged and the tray parts are kept. Conduit parts already added
                // stay even if the clip step fails.
                var (conduits, fittings, cables) = LayingCommands.ReadTraces(
                    db, project.Panels, project.Receivers, project.Routes);
                var (conduitParts, conduitNotes) = Conduits.Parts(conduits, fittings);
                trayParts.AddRange(conduitParts);
                trayNotes.AddRange(conduitNotes);
                var (clipParts, clipNotes) = CableClips.Parts(cables);
                trayParts.AddRange(clipParts);
                trayNotes.AddRange(clipNotes);
            }
            catch (System.Exception e)
            {
                Dbg.Error(StringTable.ConduitPartsError(), e);
            }
        }
        return new SpecPlanData(rooms, groups.Select(s => (s.Item1, s.Item2)).ToList(),
            drives)
        { Trays = trayParts, TrayNotes = trayNotes,
          LuminaireNames = luminaireNames, LuminaireSuppliers = luminaireSuppliers };
    }

    /// <summary>
    /// Column widths before scaling, nine in all, summing to 395; at scale 1 the heading is centred
    /// 197.5 units right of the origin.
    /// </summary>
    private static readonly double[] W =
        [20, 130, 60, 35, 45, 20, 20, 25, 40];

    /// <summary>
    /// Same order and count as W and as the cells produced by BuildRows.
    /// </summary>
    private static readonly string[] Head =
    [
        StringTable.ColumnPosition(), StringTable.ColumnName(), StringTable.ColumnType(), StringTable.ColumnCode(), StringTable.ColumnSupplier(),
        StringTable.ColumnUnit(), StringTable.ColumnQuantity(), StringTable.ColumnMass(), StringTable.ColumnNote(),
    ];

    /// <summary>
    /// Must have W.Length cells, because DrawSpec indexes every column.
    /// </summary>
    internal static string[] CreateEmptyRow() => ["", "", "", "", "", "", "", "", ""];

    /// <summary>Строки спецификации с признаком заголовочной строки раздела.</summary>
    internal static List<(string[] Cells, bool Header)> BuildRows(Specification spec)
    {
        // Two sections with one item each give seven rows: header, blank, item, blank, header,
        // blank, item.
        var stage = new List<(string[] Cells, bool Header)>();
        foreach (var section in spec.Sections)
        {
            // A separator is added only between sections, never before the first.
            if (stage.Count > 0) stage.Add((CreateEmptyRow(), false));    // отбивка разделов
            var headRow = CreateEmptyRow();
            // The section title goes in the name column, with the remaining cells empty.
            headRow[1] = StringTable.CachedString535() + section.Title + StringTable.CachedString536();
            stage.Add((headRow, true));
            stage.Add((CreateEmptyRow(), false));                   // отбивка под заголовком
            // The running index is prefixed to the name, so item rows never have an empty name
            // cell; the mass column is left empty.
            foreach (var (index, item) in section.Numbered)
            {
                stage.Add(([
                    item.Position,
                    $"{index}{StringTable.StringAt46()}{item.Name}",
                    item.TypeMark,
                    item.Code,
                    item.Supplier,
                    item.Unit,
                    item.QuantityText,
                    "",
                    item.Note,
                ], false));
            }
        }
        return stage;
    }

    /// <summary>
    /// Отдельная спецификация деталей кабельных трасс — команда EL_TRAY_SPEC;
    /// сводка и замечания выводятся в командную строку.
    /// </summary>
    [CommandMethod("EL_TRAY_SPEC")]
    public void TraySpec()
    {
        var doc = AcadApp.DocumentManager.MdiActiveDocument;
        var ed = doc.Editor;
        // Parts, notes and info come from the document alone, without exporting a project.
        var result = TrayPlanner.ComputeTrayPartsForDocument(doc);
        var section = SpecificationBuilder.TraySection(result.Parts);
        // A null section means there are no parts, and nothing is placed.
        if (section == null)
        {
            Say(StringTable.TrayPartsEmpty());
            return;
        }
        var spec = new Specification([section], result.Notes);
        var place = BlockInserter.Place(doc, BlockInserter.Block(StringTable.TraySpecBlockName(), 0), StringTable.TraySpecPlacePrompt(),
            () => DrawSpec(doc, spec, Point3d.Origin, StringTable.TraySpecTitle()),
            false, null, null, null, 0);
        // Per-part lines are printed only in the core console, using the invariant culture so
        // quantities format the same under any locale.
        if (ElrotiaPlugin.CoreConsole)
        {
            foreach (var p in result.Parts)
                ed.WriteMessage(string.Format(CultureInfo.InvariantCulture, StringTable.TrayPartLineFormat(),
                    p.Code, p.Name, p.Quantity, p.Unit));
        }
        var commentOut = result.Notes.Count > 0
            ? StringTable.TrayNotesPrefix() + string.Join(StringTable.CachedString518(), result.Notes) + StringTable.StringAt196() : StringTable.StringAt23();
        var infoOut = result.Info.Count > 0
            ? StringTable.TrayInfoPrefix() + string.Join(StringTable.CachedString518(), result.Info) + StringTable.StringAt196() : StringTable.StringAt23();
        ed.WriteMessage(StringTable.TraySummaryPrefix() + section.Items.Count
            + (place.Replaced ? StringTable.CachedString489() : StringTable.StringAt23()) + StringTable.StringAt196() + commentOut + infoOut + StringTable.StringAt56());
        // The dialog appears only when there are notes or info; the summary line is always
        // written.
        if (result.Notes.Count > 0 || result.Info.Count > 0)
            Say(StringTable.TrayDialogPrefix() + (place.Replaced ? StringTable.ReplacedText() : StringTable.PlacedText()) + StringTable.ItemsCountInfix() + section.Items.Count + StringTable.StringAt196()
                + (result.Notes.Count > 0 ? StringTable.TrayNotesHeader() + string.Join(StringTable.ListSeparator(), result.Notes) + StringTable.StringAt196() : StringTable.StringAt23())
                + (result.Info.Count > 0 ? StringTable.TrayInfoHeader() + string.Join(StringTable.ListSeparator(), result.Info) + StringTable.StringAt196() : StringTable.StringAt23()));
    }

    /// <summary>Вывод спецификации таблицей ACAD_TABLE: заголовок над таблицей,
    /// шапка и строки разделов.</summary>
    private static void DrawSpec(Document doc, Specification spec, Point3d origin,
        string title = "Спецификация оборудования, изделий и материалов")
    {
        var db = doc.Database;
        var scale = DrawingScale.Get(db);
        var rows = BuildRows(spec);
        // All drawing happens in one transaction; leaving before Commit disposes it without
        // committing.
        using var tr = db.TransactionManager.StartTransaction();
        DrawingStandard.EnsureLayer(tr, db, Layer);
        var style = DrawingStandard.EnsureTextStyle(tr, db);
        var tableStyle = DrawingStandard.EnsureTableStyle(tr, db, style);
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db),
            OpenMode.ForWrite);
        // The heading sits 5 scaled units above the origin, centred over the total column width.
        var heading = new MText
        {
            Contents = title,
            TextHeight = 3.5 * scale,
            TextStyleId = style,
            Location = new Point3d(origin.X + W.Sum() * scale / 2.0,
                origin.Y + 5.0 * scale, 0.0),
            Attachment = AttachmentPoint.BottomCenter,
        };
        heading.Layer = Layer;
        ms.AppendEntity(heading);
        tr.AddNewlyCreatedDBObject(heading, true);

        var table = new global::Autodesk.AutoCAD.DatabaseServices.Table();
        table.SetDatabaseDefaults(db);
        table.TableStyle = tableStyle;
        // One extra row for the column header at row 0; data row r of rows becomes table row r +
        // 1.
        table.SetSize(rows.Count + 1, W.Length);
        try
        {
            // Стиль таблицы может объединять ячейки первой строки — разъединяем,
            // иначе шапка не ляжет по колонкам.
            table.UnmergeCells(CellRange.Create(table, 0, 0, 0, W.Length - 1));
        }
        catch
        { /* таблица стиля без объединений — нечего разъединять */ }
        table.Position = origin;
        for (var i = 0; i < W.Length; i++) table.Columns[i].Width = W[i] * scale;
        table.Rows[0].Height = HeadH * scale;
        for (var i = 1; i <= rows.Count; i++) table.Rows[i].Height = RowH * scale;
        for (var r = 0; r <= rows.Count; r++)
        {
            // Table row r maps to rows[r - 1], because row 0 is the column header.
            var sectionHeader = r > 0 && rows[r - 1].Header;
            for (var c = 0; c < W.Length; c++)
            {
                var cell = table.Cells[r, c];
                cell.TextHeight = TextH * scale;
                cell.TextStyleId = style;
                // Числа оставляем по центру, текстовые колонки — по левому краю.
                cell.Alignment = r > 0 && !sectionHeader && (c == 1 || c == 2 || c == 8)
                    ? CellAlignment.MiddleLeft : CellAlignment.MiddleCenter;
            }
        }
        for (var c = 0; c < W.Length; c++) table.Cells[0, c].TextString = Head[c];
        for (var r = 0; r < rows.Count; r++)
        {
            for (var c = 0; c < W.Length; c++)
            {
                // Empty strings are not written, so those cells keep their defaults.
                if (rows[r].Cells[c].Length > 0) table.Cells[r + 1, c].TextString = rows[r].Cells[c];
            }
        }
        ms.AppendEntity(table);
        tr.AddNewlyCreatedDBObject(table, true);
        // The geometry is recomputed after the table is added to the database and before the layer
        // is set.
        table.RecomputeTableBlock(true);     // фиксируем геометрию
        table.Layer = Layer;
        // Строки заголовков разделов и пустые строки-отбивки (номера строк таблицы).
        TableSheetLayout.WriteLayoutXData(tr, db, table, scale, 0, 1, 0,
            rows.Select((row, i) => (row, i))
                .Where(p => p.row.Header || p.row.Cells.All(cell => cell.Length == 0))
                .Select(p => p.i + 1), "");
        // Without this commit, the heading and table are discarded.
        tr.Commit();
    }
}
