/*
 * Provides diagnostic commands for tables and project storage, plus four thin property commands.
 * EL_DIAG_TABLES makes one pass over model space that counts its own frames and dumps each table,
 * then a second pass that relates other block references to table extents, then lists the scanned
 * sheets. PairBlockReferences pairs each XData-linked block with its target. EL_DIAG_P235 saves
 * and checks project data, plants a legacy Xrecord, checks read, resave and migration, then prints
 * the collected lines and the number that start with FAIL. The EL_PROPS_* commands pass the active
 * document to PropertyCommands.
 */
using AcadPropertyBridge;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Elrotia.Data.Serialization;
using Elrotia.Domain.Models;
using Elrotia.Domain.Sheets;
using Obvovio.Acad.Sheets;
using Exception = System.Exception;

namespace Elrotia.AcadPlugin;

/// <summary>
/// Диагностические команды.
/// </summary>
public partial class DiagnosticsCommands
{
    /// <summary>
    /// Подробный дамп: координаты/размеры/TextStyle и содержимое всех таблиц в Model Space.
    /// Переменная окружения ELROTIA_DIAG_STYLES (через |) — до 6 строк с ячейками,
    /// в которых есть хотя бы одна из заданных подстрок.
    /// </summary>
    [CommandMethod("EL_DIAG_TABLES")]
    public void DiagTables()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        var ed = doc.Editor;

        // Empty entries are dropped, so an unset variable gives an empty array.
        var styles = (Environment.GetEnvironmentVariable("ELROTIA_DIAG_STYLES") ?? "")
            .Split('|')
            .Where(s => s.Length > 0)
            .ToArray();

        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

        var frames = 0;

        foreach (ObjectId id in ms)
        {
            var ent = tr.GetObject(id, OpenMode.ForRead);

            // Own frames are counted and then skipped with continue, so they never reach the table
            // dump.
            if (ent is BlockReference frameRef && SheetFrameBlock.IsOwn(EffectiveName(tr, frameRef)))
            {
                frames++;
                var fext = frameRef.GeometricExtents;
                // Model extents are divided by model units per paper millimetre. A width of 42000
                // units at 100 units per mm prints as 420.0mm.
                ed.WriteMessage(
                    $"\nОкно метки 5ЕР: ({fext.MinPoint.X:F1},{fext.MinPoint.Y:F1})-({fext.MaxPoint.X:F1},{fext.MaxPoint.Y:F1}), " +
                    $"{(fext.MaxPoint.X - fext.MinPoint.X) / DrawingScale.ModelUnitsPerPaperMm(db):F1}x{(fext.MaxPoint.Y - fext.MinPoint.Y) / DrawingScale.ModelUnitsPerPaperMm(db):F1}мм");
                continue;
            }

            if (ent is not Autodesk.AutoCAD.DatabaseServices.Table table)
                continue;

            var ext = table.GeometricExtents;
            ed.WriteMessage(
                $"\nТаблица {table.Handle}: строк={table.Rows.Count}, колонок={table.Columns.Count}, " +
                $"ext=({ext.MinPoint.X:F1},{ext.MinPoint.Y:F1})-({ext.MaxPoint.X:F1},{ext.MaxPoint.Y:F1}), " +
                $"cell(0,0)=\"{OneLine(table.Cells[0, 0].TextString)}\"");

            // Counts the number of cells that use each text style name. The per-cell HashSet means
            // a cell with two contents in the same style adds 1, not 2.
            var fontCount = new Dictionary<string, int>();
            var cellsWithReal = 0;
            for (var r = 0; r < table.Rows.Count; r++)
            for (var c = 0; c < table.Columns.Count; c++)
            {
                // A cell that throws is skipped whole, so the style and line-spacing totals cover
                // only the cells that could be read.
                try
                {
                    var cell = table.Cells[r, c];
                    var cellFonts = new HashSet<string>();
                    var cellHasReal = false;
                    for (var content = 0; content < cell.Contents.Count; content++)
                    {
                        var cellContent = cell.Contents[content];
                        cellFonts.Add(((TextStyleTableRecord)tr.GetObject(cellContent.TextStyleId, OpenMode.ForRead)).Name);
                        cellHasReal |= MTextFont.Has(cellContent.TextString);
                    }

                    foreach (var font in cellFonts.Where(f => f.Length > 0))
                        fontCount[font] = (fontCount.TryGetValue(font, out var count) ? count : 0) + 1;
                    if (cellHasReal) cellsWithReal++;
                }
                catch
                {
                }
            }

            // A table with a null style id is shown as "-".
            var styleName = table.TableStyle.IsNull ? "-" : ((TableStyle)tr.GetObject(table.TableStyle, OpenMode.ForRead)).Name;
            ed.WriteMessage(
                $"\n  стиль {table.Handle}: \"{styleName}\", стили надписей: v={fontCount.Values.Sum()}" +
                $"{(fontCount.Count > 0 ? " {" + string.Join(", ", fontCount.Select(kv => $"{kv.Key}x{kv.Value}")) + "}" : "")}" +
                $", с интерлиньяжем={cellsWithReal}");

            var dumped = 0;
            for (var row = 0; row < table.Rows.Count && dumped < 6; row++)
            {
                // Each row line holds the non-empty cells in brackets. Empty cells and cells that
                // throw become "." and are filtered out.
                var line = string.Join(" ", Enumerable.Range(0, table.Columns.Count).Select(col =>
                    {
                        try
                        {
                            var text = OneLine(table.Cells[row, col].TextString);
                            return text.Length == 0 ? "." : $"[{text}]";
                        }
                        catch
                        {
                            return ".";
                        }
                    })
                    .Where(t => t != "."));

                // With no filter set, rows 0 to 2 are dumped. With a filter, a row is dumped when
                // its line contains any of the substrings, up to six rows per table.
                if (styles.Length == 0 ? row < 3 : styles.Any(line.Contains))
                {
                    ed.WriteMessage($"\n  r{row}: {line}");
                    dumped++;
                }
            }
        }

        ed.WriteMessage($"\nОкон метки: {frames}\n");
        // The second pass reopens model space through the same transaction and collects the
        // extents of every table.
        var extents = ms.Cast<ObjectId>()
            .Select(id => tr.GetObject(id, OpenMode.ForRead))
            .OfType<Autodesk.AutoCAD.DatabaseServices.Table>()
            .Select(t => t.GeometricExtents)
            .ToList();
        var inside = 0;
        var bottoms = new List<double>();
        var floors = new List<double>();
        foreach (var owner in ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<BlockReference>())
        {
            // Table derives from BlockReference in AutoCAD, so tables and own frames are excluded
            // here explicitly.
            if (owner is Autodesk.AutoCAD.DatabaseServices.Table || SheetFrameBlock.IsOwn(EffectiveName(tr, owner)))
                continue;

            var oext = BlockGeometry.FramedExtents(owner);
            if (oext is not { } o)
                continue;

            // A block counts as inside when the centre of its framed extents lies in any table
            // extents, as judged by Ownership.Contains.
            var center = new Point3d((o.MinPoint.X + o.MaxPoint.X) / 2, (o.MinPoint.Y + o.MaxPoint.Y) / 2, 0);
            if (extents.Any(e => Ownership.Contains(e, center)))
                inside++;

            // Casting to a nullable type makes FirstOrDefault return null when no table satisfies
            // Floor, rather than a default Extents3d.
            if (extents.Where(e => Ownership.Floor(e, o)).Cast<Extents3d?>().FirstOrDefault() is { } below)
            {
                // The block height and its gap above the table top are divided by 100. A height of
                // 2500 and a gap of 300 print as 1:25 and 1:3.
                bottoms.Add((o.MaxPoint.Y - o.MinPoint.Y) / 100);
                floors.Add((o.MinPoint.Y - below.MaxPoint.Y) / 100);
            }
        }

        ed.WriteMessage($"\nВнутри таблиц (свои): {inside}, владелец-штамп: {bottoms.Count}" +
                        (bottoms.Count > 0 ? $", m=1:{bottoms.Min():F0}..1:{bottoms.Max():F0}, floor=1:{floors.Min():F0}..1:{floors.Max():F0}" : "") +
                        "\n");
        // The commit comes only after the second pass, because that pass still opens objects
        // through tr.
        tr.Commit();

        // Sheets are scanned after the commit, and a missing sheet number prints as "-".
        foreach (var found in SheetDrawing.Scan(db))
        {
            ed.WriteMessage(
                $"\nРазвертка: ({found.Frame.X:F1},{found.Frame.Y:F1}) лист {found.Frame.Number?.ToString() ?? "-"}: \"{found.Frame.Title}\"");
        }

        ed.WriteMessage("\n");
    }

    /// <summary>Пары блоков, связанных ссылкой в XData (блок и блок, на который он ссылается).</summary>
    private static List<(BlockReference Main, BlockReference Frame)> PairBlockReferences(Transaction tr, Database db)
    {
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        var result = new List<(BlockReference Main, BlockReference Frame)>();
        foreach (ObjectId id in ms)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br)
                continue;

            // A block is skipped when it has no XData link or no leader end point.
            if (LeaderLayout.ReadXDataLink(br) is not { } pair ||
                !LeaderLayout.GetLeaderEndPoint(br).HasValue)
                continue;

            // The first item of the link is used as a handle. A handle that is not found or points
            // to an erased object is skipped, and only targets that are block references are
            // paired.
            if (!db.TryGetObjectId(new Handle(pair.Item1), out var target) || target.IsErased)
                continue;

            if (tr.GetObject(target, OpenMode.ForRead) is BlockReference frame)
                result.Add((br, frame));
        }

        return result;
    }

    /// <summary>
    /// Проверка хранения проекта и карточки листа в DWG: запись, сбойная запись,
    /// повторная запись и перенос старой карточки.
    /// </summary>
    [CommandMethod("EL_DIAG_P235")]
    public void DiagP235()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        var lines = new List<string>();
        const string legacyKey = "СТАРЫЙ КЛЮЧ";
        const string cardKey = "ОБОЗНАЧЕНИЕ ДОКУМЕНТА";
        const string cardValue = "ЭРУВ.108.0.900-900е";
        const string legacyValue = "ЭРУВ-sentinel";
        const string legacyCardValue = "старое обозначение";
        const string projectKey = "ELROTIA_PROJECT";
        const string legacyCardRecordKey = "ELROTIA_PROJECT_LEGACY";
        var smoke = new Project { Name = "[SMOKE] P2.3.5" };
        // smokeXml is the expected value that later checks compare LoadProjectJson against.
        var smokeXml = ProjectSerializer.SaveToString(smoke);

        // Resetting first makes the checks start from storage that this run wrote.
        ResetProjectData(db);
        ProjectStorage.SaveProjectJson(db, smokeXml);

        string? storeFailure = null;
        // A failure while writing the card is turned into text so that the remaining checks still
        // run.
        try
        {
            ProjectCard.Set(db, new Dictionary<string, string> { [cardKey] = cardValue });
        }
        catch (Exception ex)
        {
            storeFailure = $"{ex.GetType().Name}: {ex.Message}";
        }

        Assert(storeFailure is null, $"карточка листа пишется в хранилище DWG{(storeFailure is null ? "" : ": " + storeFailure)}", lines);

        Assert(CardValue(ProjectCard.Stored(db), cardKey) == cardValue, "повтор записи карточки не дублирует строку и не рвёт значение", lines);

        Assert(GetNamedObject(db, projectKey) is DBDictionary && ProjectStorage.LoadProjectJson(db) == smokeXml,
            "реестр проекта записан команда-путём: имя + каноничный XML из монитор-dict", lines);

        Assert(BlockCounter.CountBlockReferences(db) >= 10, "реестр проекта пишется не ниже базовой версии", lines);

        ResetProjectData(db);

        // Writes a legacy Xrecord of four text values (code 1), read as key/value pairs, directly
        // under the project key in the named objects dictionary. This replaces the dictionary form
        // checked above.
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            var legacy = new Xrecord
            {
                Data = new ResultBuffer(
                    new TypedValue(1, legacyKey),
                    new TypedValue(1, legacyValue),
                    new TypedValue(1, cardKey),
                    new TypedValue(1, legacyCardValue))
            };
            nod.SetAt(projectKey, legacy);
            // The new Xrecord must also be registered with the transaction after SetAt so the
            // commit persists it.
            tr.AddNewlyCreatedDBObject(legacy, true);
            tr.Commit();
        }

        // corrupted starts as "" rather than null, so the check below passes only if
        // LoadProjectJson actually returns null.
        string? corrupted = "";
        string? readFailure = null;
        try
        {
            corrupted = ProjectStorage.LoadProjectJson(db);
        }
        catch (Exception ex)
        {
            readFailure = $"{ex.GetType().Name}: {ex.Message}";
        }

        Assert(readFailure is null && corrupted is null, $"сбойная запись только сигнализирует («не задано») реестр не ведёт{(readFailure is null ? "" : ": " + readFailure)}", lines);

        Assert(BlockCounter.CountBlockReferences(db) < 10, "сбойная запись не засчитывается как версия реестра", lines);

        string? saveFailure = null;
        try
        {
            // Saving again over the legacy Xrecord is expected to restore the dictionary form and
            // the canonical XML.
            ProjectStorage.SaveProjectJson(db, smokeXml);
        }
        catch (Exception ex)
        {
            saveFailure = $"{ex.GetType().Name}: {ex.Message}";
        }

        Assert(saveFailure is null && ProjectStorage.LoadProjectJson(db) == smokeXml && GetNamedObject(db, projectKey) is DBDictionary,
            $"копия мутации в реестре: старая форма сметена второй копией{(saveFailure is null ? "" : ": " + saveFailure)}", lines);

        var stored = ProjectCard.Stored(db);
        // After the resave, the legacy record is expected under its own key, and the card is
        // expected to carry the legacy key and card values.
        Assert(GetNamedObject(db, legacyCardRecordKey) is Xrecord && CardValue(stored, legacyKey) == legacyValue && CardValue(stored, cardKey) == legacyCardValue,
            "старый файл (П1) мигрирует при первом чтении: xml-dict + name-only реестр", lines);

        // A final reset leaves no test project data in the drawing.
        ResetProjectData(db);

        foreach (var line in lines)
            doc.Editor.WriteMessage("\n" + line);

        // Only lines that start with FAIL count as failed checks.
        doc.Editor.WriteMessage($"\nПроверок не пройдено: {lines.Count(line => line.StartsWith("FAIL"))}\n");
    }

    /// <summary>
    /// These commands do not record history or an undo marker, while EL_PROPS_SET below is declared
    /// modal.
    /// </summary>
    [CommandMethod("EL_PROPS_DUMP", CommandFlags.NoHistory | CommandFlags.NoUndoMarker)]
    public void PropsDump()
    {
        PropertyCommands.ListGroupedObjects(Application.DocumentManager.MdiActiveDocument);
    }

    [CommandMethod("EL_PROPS_POKE", CommandFlags.NoHistory | CommandFlags.NoUndoMarker)]
    public void PropsPoke()
    {
        PropertyCommands.RunPokeCommand(Application.DocumentManager.MdiActiveDocument);
    }

    [CommandMethod("EL_PROPS_SET", CommandFlags.Modal)]
    public void PropsSet()
    {
        PropertyCommands.RunSetCommand(Application.DocumentManager.MdiActiveDocument);
    }

    [CommandMethod("EL_PROPS_WATCH", CommandFlags.NoHistory | CommandFlags.NoUndoMarker)]
    public void PropsWatch()
    {
        PropertyCommands.ReportStatus(Application.DocumentManager.MdiActiveDocument);
    }
}
