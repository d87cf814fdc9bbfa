/*
 * Assigns an emergency lighting kind to luminaires, then rebuilds their room's lighting control
 * and the links to the scheme's receivers. The interactive command gets the luminaires from a room
 * handed over by the palette, or from the pick-first set or a prompt. It asks for the kind and
 * passes the list to BuildEmergencyReport, then prints the report. BuildEmergencyReport groups the
 * luminaires by the room handle in their XData and rewrites each room's control groups and kinds
 * in one transaction. It then re-lays or redraws the control and calls ApplyEmergencyToRoom, which
 * keeps the head and emergency receiver quantities in step with the luminaire counts and rewrites
 * the EL_RECEIVER links. Under CoreConsole, EmergencySeeded takes its inputs from environment
 * variables and runs the same report path.
 */
using System.Globalization;
using AcadPropertyBridge;
using App.Transactions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Elrotia.Domain.Lighting;
using Elrotia.WPF;
using Elrotia.WPF.Views;
using Elrotia.WPF.ViewModels;
using Elrotia.Domain.Models;

namespace Elrotia.AcadPlugin
{
    /// <summary>
    /// Аварийное освещение: назначение вида аварийности светильникам помещений,
    /// перегруппировка управления и привязка аварийных светильников к отдельному приёмнику схемы.
    /// </summary>
    public class LightEmergencyCommands
    {
        /// <summary>
        /// Caption shared by every dialog of these commands.
        /// </summary>
        private const string Title = "Аварийное освещение";

        /// <summary>
        /// UsePickSet lets SelectImplied below see objects that were selected before the command
        /// started.
        /// </summary>
        [CommandMethod("EL_LIGHT_EMERGENCY", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        public void Emergency()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // CoreConsole: без диалогов — параметры прогона берутся из переменных окружения.
            if (ElrotiaPlugin.CoreConsole) { EmergencySeeded(doc); return; }

            // Если палитра передала помещение — работаем сразу с ним; иначе — выбор светильников.
            ObjectId? selectedRoom = ObvovioPalette.TakePendingObjectId(db);
            List<ObjectId> lums;
            if (selectedRoom is { } preselected)
            {
                // LumsInBlock returns null on cancel or when the room has no luminaires; the check
                // below then ends the command silently.
                lums = LumsInBlock(doc, preselected);
            }
            else
            {
                PromptSelectionResult res = ed.SelectImplied();
                // With no usable pick-first set, the user is prompted, and only block references
                // pass the filter; palettes are suppressed while picking.
                if (res.Status != PromptStatus.OK || res.Value.Count == 0)
                {
                    using (PaletteCommands.SuppressPalettes())
                        res = ed.GetSelection(new PromptSelectionOptions
                        {
                            MessageForAdding = "\nВыберите светильники для аварийного режима:",
                        }, new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "INSERT") }));
                }
                // A cancelled prompt gives null; roomHandle null accepts a block bound to any
                // room.
                lums = res.Status == PromptStatus.OK
                    ? LumsOf(db, res.Value.GetObjectIds(), roomHandle: null)
                    : null;
                // An empty list means the selection held no luminaires, which gets a message; null
                // means cancel and stays silent.
                if (lums != null && lums.Count == 0)
                    Ask.Choice(Title, "Среди выбранного объектов нет светильников (блоков «LUM…»).", "Понятно");
            }
            // Stops on both null and an empty list.
            if (lums is not { Count: > 0 }) return;

            int? kindChoice = Ask.Choice(Title,
                $"Выбрано светильников: {lums.Count}.\n"
                + "Какой режим аварийного освещения назначить?",
                // 3 — «Отменить»; закрытие окна — тоже отмена
                "Аварийное", "Эвакуационное", "Нет", "Отменить");
            // Closing the window gives null and «Отменить» gives 3; both fail the pattern and
            // return.
            if (kindChoice is not <= 2) return;
            // Index 2 («Нет») falls to the default arm and clears the emergency kind.
            EmergencyKind kind = kindChoice.Value switch
            {
                0 => EmergencyKind.Emergency,
                1 => EmergencyKind.Exit,
                _ => EmergencyKind.None,
            };

            foreach (string line in BuildEmergencyReport(doc, lums, kind))
                ed.WriteMessage("\n  " + line);
            // Clears the pick-first set so the processed luminaires are not left selected.
            ed.SetImpliedSelection(System.Array.Empty<ObjectId>());
            ed.WriteMessage($"\n✔ {lums.Count} светил. → «{ControlGroups.Text(kind)}».");
        }

        /// <summary>Светильники помещения для аварийного режима: выбранные вручную,
        /// каждый N-й или все. Null — отмена.</summary>
        private static List<ObjectId> LumsInBlock(Document doc, ObjectId block)
        {
            Database db = doc.Database;
            // A room Describe cannot handle gives null, which the caller treats like a cancel.
            LightingCommands.LightFixture b = LightingCommands.Describe(db, block);
            if (b is null) return null;
            List<LightControlCommands.LightFixture> lums = LightControlCommands.ReadFixtures(db, block, b.Frame);
            if (lums.Count == 0)
            {
                Ask.Choice(Title, b.Title + ": в помещении не нашёл светильников.", "Понятно");
                return null;
            }
            // Counts luminaires with any kind other than None; the line is shown only when the
            // count is above zero.
            int net = lums.Count(l => l.Emergency != EmergencyKind.None);
            int? ch = Ask.Choice("Аварийное освещение — " + b.Title,
                $"Светильников в помещении: {lums.Count}" +
                (net > 0 ? $"\nиз них уже аварийных: {net}" : "") +
                "\nСделать ВСЕ эвакуационными,\nили только некоторые?",
                "Выбрать светильники", "Через один", "Все эвакуационные", "Отменить");
            // A closed dialog gives null, which the caller treats as cancel.
            if (ch is null) return null;
            switch (ch.Value)
            {
                // Manual pick, restricted to blocks bound to this room.
                case 0:
                {
                    PromptSelectionResult r;
                    using (PaletteCommands.SuppressPalettes())
                        r = doc.Editor.GetSelection(new PromptSelectionOptions
                        {
                            MessageForAdding = $"\nВыберите светильники помещения «{b.Title}»:",
                        }, new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "INSERT") }));
                    if (r.Status != PromptStatus.OK) return null;
                    // Passing this room's handle drops any luminaires from other rooms that were
                    // caught by the selection.
                    List<ObjectId> picked = LumsOf(db, r.Value.GetObjectIds(), block.Handle.ToString());
                    if (picked.Count == 0)
                        Ask.Choice(Title, $"Среди выбранного нет светильников помещения «{b.Title}».", "Понятно");
                    return picked;
                }
                // "Every N-th" option: the answer is rounded to an integer before use, so 2.6
                // becomes 3.
                case 1:
                {
                    (bool ok, double? ev) = Ask.Number(Title,
                        "Через сколько светильников ставить аварийный?",
                        3, "", 2, 20, null);
                    if (!ok || ev is not { } every) return null;
                    // Row direction comes from the room's control settings; a room without control
                    // settings counts rows along X.
                    bool alongX = b.Light.Control?.RowsAlongX ?? true;
                    // EveryNth returns indices into the coordinate list, and those indices map
                    // back to the ids because both lists keep the order of lums.
                    return ControlGroups.EveryNth(lums.Select(l => (l.X, l.Y)).ToList(), (int)Math.Round(every), alongX)
                                        .Select(i => lums[i].Id).ToList();
                }
                case 2:
                    // Every luminaire of the room, whatever is selected.
                    return [.. lums.Select(l => l.Id)];
            }
            // Reached for index 3 («Отменить») and any other index outside 0–2.
            return null;
        }

        /// <summary>Светильники (блоки с привязкой к помещению в XData) из набора.
        /// С roomHandle — только привязанные к этому помещению.</summary>
        private static List<ObjectId> LumsOf(Database db, IEnumerable<ObjectId> ids, string roomHandle)
        {
            var result = new List<ObjectId>();
            // Read-only pass; the commit scope wraps the open-close transaction.
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            using (TransactionScopes.CreateCommitScope(tr))
            {
                foreach (ObjectId id in ids)
                {
                    // Objects that are not block references are skipped.
                    if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br) continue;
                    string room = LightControlCommands.ReadRoomHandle(br);
                    // A block without a room handle in its XData is not treated as a luminaire.
                    if (room is not { Length: > 0 }) continue;
                    // Room handles are compared as the same hex strings that Handle.ToString
                    // produces.
                    if (roomHandle is null || room == roomHandle) result.Add(id);
                }
                tr.Commit();
            }
            return result;
        }


        /// <summary>Назначить светильникам вид аварийности по помещениям: отдельная группа управления,
        /// раскладка управления, привязка к аварийному приёмнику. Возвращает строки отчёта.</summary>
        internal static List<string> BuildEmergencyReport(Document doc, IReadOnlyList<ObjectId> lums, EmergencyKind kind)
        {
            Database db = doc.Database;
            var report = new List<string>();
            var byRoom = new Dictionary<string, List<ObjectId>>();   // handle помещения → его светильники

            // Группировка светильников по handle помещения из их XData.
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            using (TransactionScopes.CreateCommitScope(tr))
            {
                foreach (ObjectId id in lums)
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br) continue;
                    string room = LightControlCommands.ReadRoomHandle(br);
                    if (room is not { Length: > 0 }) continue;
                    // Creates the room's list the first time its handle appears.
                    if (!byRoom.TryGetValue(room, out List<ObjectId> list)) byRoom[room] = list = new List<ObjectId>();
                    list.Add(id);
                }
                tr.Commit();
            }

            foreach (KeyValuePair<string, List<ObjectId>> group in byRoom)
            {
                // Keys are hex handle strings, so "2A3" becomes handle 675; rooms that are missing
                // or erased are skipped.
                if (!db.TryGetObjectId(new Handle(Convert.ToInt64(group.Key, 16)), out ObjectId blockId) || blockId.IsErased) continue;
                if (LightingCommands.Describe(db, blockId) is not { } b) continue;
                // Only the luminaires passed in for this room count as picked, even though all of
                // the room's fixtures are read next.
                var picked = new HashSet<ObjectId>(group.Value);
                List<LightControlCommands.LightFixture> all = LightControlCommands.ReadFixtures(db, blockId, b.Frame);

                // An empty fixture list also satisfies All, so such a room is reported here and
                // skipped.
                if (kind == EmergencyKind.Exit && all.All(l => l.Emergency == EmergencyKind.Exit))
                { report.Add(b.Title + ": все светильники уже аварийные, менять нечего"); continue; }

                int mainGroup;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The input holds the groups of luminaires that stay on ordinary control:
                    // unpicked non-Exit ones, plus picked non-Exit ones unless the new kind is
                    // Exit. The number returned becomes the group shared by all Exit luminaires.
                    mainGroup = ControlGroups.SeparateGroup(
                        all.Where(l => !picked.Contains(l.Id) && l.Emergency != EmergencyKind.Exit).Select(x => x.Group).Concat(
                                  kind == EmergencyKind.Exit ? Enumerable.Empty<int>() : all.Where(l => picked.Contains(l.Id) && l.Emergency != EmergencyKind.Exit).Select(x => x.Group)));
                    // Picked luminaires made Exit go to mainGroup. A picked former Exit luminaire
                    // gets group 0, and other picked ones get null as the group. Unpicked Exit
                    // luminaires outside mainGroup are moved into it, so all Exit luminaires share
                    // one group.
                    foreach (LightControlCommands.LightFixture lm in all)
                        if (picked.Contains(lm.Id))
                            LightControlCommands.WriteGroupAndEmergency(tr, lm.Id,
                                kind == EmergencyKind.Exit ? mainGroup : lm.Emergency == EmergencyKind.Exit ? 0 : null, kind);
                        else if (lm.Emergency == EmergencyKind.Exit && lm.Group != mainGroup)
                            LightControlCommands.WriteGroupAndEmergency(tr, lm.Id, mainGroup, null);
                    // Committed before ReapplyControl and the redraw, which read the new groups
                    // and kinds.
                    tr.Commit();
                }

                // A non-manual layout is recomputed from scratch; a manual one keeps its layout,
                // and only its route drawing is rebuilt.
                if (b.Light.Control is { Layout: not ControlLayout.Manual }) LightControlCommands.ReapplyControl(db, blockId);
                else LightControlCommands.RebuildRouteDrawing(db, blockId);
                // Receiver linking runs after the control has changed, so it counts the new kinds.
                if (ApplyEmergencyToRoom(doc, blockId) is { } bm) report.Add(bm);
                // Any strings Tidy returns are reported as group corrections for the room.
                List<string> same = LightControlCommands.Tidy(db, blockId);
                if (same.Count > 0) report.Add(b.Title + ": поправлены группы светильников: " + string.Join(", ", same));
            }
            // Route refresh is skipped in CoreConsole.
            if (!ElrotiaPlugin.CoreConsole) PlanInsertCommands.RefreshRoutes(doc);
            return report;
        }

        /// <summary>Привязать аварийные светильники помещения к отдельному аварийному приёмнику схемы:
        /// создать его при необходимости, выровнять количества головного и аварийного приёмников,
        /// удалить аварийный, если аварийных светильников не осталось, и записать привязки в XData.
        /// Возвращает строку отчёта; null — связывать нечего.</summary>
        internal static string ApplyEmergencyToRoom(Document doc, ObjectId block)
        {
            Database db = doc.Database;
            try
            {
                LightingCommands.LightFixture b = LightingCommands.Describe(db, block);
                // Rooms without a lighting design have nothing to link.
                if (b is not { Light.Design: { } design }) return null;
                List<LightControlCommands.LightFixture> lums = LightControlCommands.ReadFixtures(db, block, b.Frame);
                // Only Exit counts as emergency here; luminaires marked Emergency are counted with
                // the regular ones.
                bool anyEm = lums.Any(l => l.Emergency == EmergencyKind.Exit);
                // Nothing to do if there are no Exit luminaires and no emergency receiver was ever
                // recorded.
                if (!anyEm && design.EmergencyReceiverId is null) return null;
                MainViewModel vm = PlanSnapshot.ActiveVmFor(db);
                // Without a scheme view model, a message is given only when Exit luminaires exist.
                if (vm is null) return anyEm ? b.Title + ": аварийность есть, но схема не найдена." : null;

                // The head receiver must be set in the design and present in the scheme.
                if (design.ReceiverId is not { } headId
                    || vm.Receivers.FirstOrDefault(x => x.Model.Id == headId) is not { } head)
                    return anyEm ? b.Title + ": аварийность есть, но головного приёмника нет." : null;
                ReceiverItemViewModel emer = design.EmergencyReceiverId is { } emerId
                    ? vm.Receivers.FirstOrDefault(x => x.Model.Id == emerId)
                    : null;

                // Collects the luminaires already linked to the head or to the emergency receiver,
                // with their receiver id.
                var rows = new List<(LightControlCommands.LightFixture lum, int receiver)>();
                using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                using (TransactionScopes.CreateCommitScope(tr))
                {
                    foreach (LightControlCommands.LightFixture lm in lums)
                    {
                        // Luminaires without a receiver link are skipped.
                        if (PlanReader.ReadPairXData(tr.GetObject(lm.Id, OpenMode.ForRead)) is not { } link) continue;
                        int receiver = link.Item1;
                        // Links to other receivers are ignored, so those luminaires affect neither
                        // quantity.
                        if (receiver != headId && emer?.Model.Id != receiver) continue;
                        rows.Add((lm, receiver));
                    }
                    tr.Commit();
                }

                List<LightControlCommands.LightFixture> emergency = rows.Where(r => r.lum.Emergency == EmergencyKind.Exit).Select(r => r.lum).ToList();
                List<LightControlCommands.LightFixture> regular = rows.Where(r => r.lum.Emergency != EmergencyKind.Exit).Select(r => r.lum).ToList();
                // No Exit luminaires and no emergency receiver: nothing to sync.
                if (emergency.Count == 0 && emer is null) return null;
                if (regular.Count == 0) return b.Title + ": в помещении нет обычных светильников, привязанных к схеме.";

                string res = "";
                if (emergency.Count > 0 && emer is null)
                {
                    // Catalog entry 2 is used when present; otherwise the head's category is used.
                    ReceiverCategory category = Elrotia.Domain.Reference.Catalogs.Building.FirstOrDefault(x => x.Id == 2) ?? head.Model.Category;
                    // The new receiver copies the head's power and has one unit per Exit
                    // luminaire, single-phase.
                    var ep = new ElectricalReceiver { Name = "Аварийное освещение: " + design.LuminaireName,
                        PowerKw = head.Model.PowerKw, Quantity = emergency.Count, PhaseCount = 1,
                        CategoryId = category.Id, Category = category };
                    vm.AddReceiver(ep, false);
                    // The id used for the lookup is read from LastAddedReceivers[0], not from the
                    // object passed to AddReceiver.
                    ep = vm.LastAddedReceivers[0];
                    emer = vm.Receivers.FirstOrDefault(x => x.Model.Id == ep.Id);
                    if (emer is null) return b.Title + ": аварийный приёмник не создан.";
                    res = $"создан аварийный приёмник {Elrotia.Domain.Plan.PlanLinker.PositionOf(ep)} «{ep.Name}», аварийные светильники привязаны к нему";
                }

                // Quantities follow the luminaire counts: with 12 linked and 4 of them Exit, the
                // head gets 8 and the emergency receiver 4.
                if (head.Model.Quantity != regular.Count)
                {
                    head.Model.Quantity = regular.Count;
                    vm.ApplyReceiverEdit(head, null);
                }
                bool deleted = false;
                if (emer is not null)
                {
                    // While Exit luminaires remain, the emergency quantity is kept in step.
                    // Otherwise the receiver is deleted, and a failed deletion is reported.
                    if (emergency.Count > 0)
                    {
                        if (emer.Model.Quantity != emergency.Count)
                        {
                            emer.Model.Quantity = emergency.Count;
                            vm.ApplyReceiverEdit(emer, null);
                        }
                    }
                    else if (vm.DeleteReceiver(emer))
                    {
                        deleted = true;
                        res = "аварийных светильников не осталось — аварийный приёмник удалён";
                    }
                    else
                    {
                        res = "аварийный приёмник " + Elrotia.Domain.Plan.PlanLinker.PositionOf(emer.Model) + " удалить не удалось";
                    }
                }

                // XData and the room's lighting data are written in one transaction.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The app name is registered before any XData that uses it is written.
                    DrawingScale.RegisterApp(tr, db, "EL_RECEIVER");
                    // Numbering restarts at 1 for each receiver.
                    WriteLinks(regular, head.Model);
                    if (emergency.Count > 0 && emer is not null) WriteLinks(emergency, emer.Model);
                    // The emergency id is cleared only after a successful deletion; after a failed
                    // one it stays recorded.
                    design.EmergencyReceiverId = emergency.Count > 0
                        ? emer?.Model.Id
                        : (deleted ? null : emer?.Model.Id);
                    // Stores b.Light on the room polyline, including the design whose
                    // EmergencyReceiverId was just set.
                    RoomCommands.SaveRoomLighting(tr, (Autodesk.AutoCAD.DatabaseServices.Polyline)tr.GetObject(block, OpenMode.ForWrite), b.Light);
                    // WriteLinks is declared after this line but has already run at the two calls
                    // above.
                    tr.Commit();

                    // Привязка светильников к приёмнику: id приёмника, порядковый номер, имя.
                    void WriteLinks(List<LightControlCommands.LightFixture> items, ElectricalReceiver receiver)
                    {
                        // Each luminaire gets the EL_RECEIVER entry: receiver id, its 1-based
                        // index, and the receiver name, or "" when the name is null.
                        for (int i = 0; i < items.Count; i++)
                            ((BlockReference)tr.GetObject(items[i].Id, OpenMode.ForWrite)).XData = new ResultBuffer(
                                new TypedValue((int)DxfCode.ExtendedDataRegAppName, "EL_RECEIVER"),
                                new TypedValue((int)DxfCode.ExtendedDataInteger32, receiver.Id),
                                new TypedValue((int)DxfCode.ExtendedDataInteger32, i + 1),
                                new TypedValue((int)DxfCode.ExtendedDataAsciiString, receiver.Name ?? ""));
                    }
                }
                // Status and palette refresh run after the commit, so they see the new links.
                DocumentWatcher.RefreshPlanStatus(doc);
                PlanInsertPalette.RefreshOnDocumentChange(doc);
                return $"{b.Title}: обычных светильников — {regular.Count}, аварийных — {emergency.Count}"
                       + (res.Length > 0 ? ", " + res : "");
            }
            catch (System.Exception ex)
            {
                // An error is logged and returned as a report line, so BuildEmergencyReport goes
                // on with the other rooms.
                Dbg.Error("LinkEmergency", ex);
                return "Привязка приёмника к светильникам не удалась: " + ex.Message;
            }
        }

        /// <summary>Прогон в CoreConsole: вид аварийности и шаг — из одной переменной окружения («вид|шаг»),
        /// точка помещения — из другой («x;y»). Каждому N-му светильнику помещения назначается вид,
        /// итог выводится в командную строку.</summary>
        private static void EmergencySeeded(Document doc)
        {
            Database db = doc.Database;
            Editor ed = doc.Editor;
            CultureInfo inv = CultureInfo.InvariantCulture;
            // EL_EMERGENCY_ARGS holds "kind|step", such as "Exit|3"; the kind is parsed as an
            // EmergencyKind.
            string[] args = (Environment.GetEnvironmentVariable("EL_EMERGENCY_ARGS") ?? "").Split('|', StringSplitOptions.None);
            // EL_EMERGENCY_AT holds "x;y" in invariant culture, such as "1250.5;300".
            string[] at = (Environment.GetEnvironmentVariable("EL_EMERGENCY_AT") ?? "").Split(';', StringSplitOptions.None);
            // Any missing part or a point outside every room gives a single message and stops.
            if (args.Length < 2 || !Enum.TryParse(args[0], out EmergencyKind kind) || !int.TryParse(args[1], out int every) || at.Length < 2
                || RoomCommands.FindRoomIdAt(db, new Point3d(double.Parse(at[0], inv), double.Parse(at[1], inv), 0)) is not { } roomId
                || LightingCommands.Describe(db, roomId) is not { } b)
            {
                ed.WriteMessage("\nEL_LIGHT_EMERGENCY: параметры прогона не заданы или помещение не найдено.");
                return;
            }

            List<LightControlCommands.LightFixture> lums = LightControlCommands.ReadFixtures(db, roomId, b.Frame);
            // The step is used as parsed, with no rounding, and rows default to along X as in the
            // interactive path.
            List<ObjectId> ids = ControlGroups.EveryNth(lums.Select(l => (l.X, l.Y)).ToList(), every, b.Light.Control?.RowsAlongX ?? true)
                                              .Select(i => lums[i].Id).ToList();
            List<string> report = BuildEmergencyReport(doc, ids, kind);
            // Fixtures are read again after the changes so the printed kinds and groups show the
            // result.
            List<LightControlCommands.LightFixture> after = LightControlCommands.ReadFixtures(db, roomId, b.Frame);
            // Kinds are printed as integers and groups as numbers, each list joined with no
            // separator.
            ed.WriteMessage($"\nEL_LIGHT_EMERGENCY: назначено {ids.Count}; виды [{string.Join("", after.Select(l => (int)l.Emergency))}]; группы [{string.Join("", after.Select(l => l.Group))}]"
                + $"\nотчёт: {string.Join(" | ", report)}");
        }
    }
}
