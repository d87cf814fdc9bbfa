/*
 * Wires the sheet and notes hosts to this plugin by giving them delegates for drawing standards,
 * error reporting, card fields and note facts. Project data for a database comes from the live
 * view model when that database is the bound one, from the core-console loader in console mode,
 * and otherwise from JSON stored in the drawing. A per-database text snapshot of the note facts is
 * cached. When a document change produces a snapshot that differs from the cached one, the general
 * data is reassembled.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using Elrotia.AcadPlugin;

using Elrotia.Data.Serialization;

using Elrotia.Domain.Calculators;

using Elrotia.Domain.Models;

using Elrotia.Domain.Sheets;

using Autodesk.AutoCAD.ApplicationServices;

using Autodesk.AutoCAD.DatabaseServices;

using Elrotia.WPF;

using Resources;

using Obvovio.Acad.Sheets;

using System.Runtime.CompilerServices;



namespace AcadPropertyBridge;



internal static class SheetHooks

{

    internal static void ConfigureSheetHost()
    {

        SheetHost.UnitsPerMm = DrawingScale.ModelUnitsPerPaperMm;

        SheetHost.AttributeStyle = static (transaction, database) => DrawingStandard.EnsureTextStyle(transaction, database);

        // The layer is ensured before the text style is returned. TableLayer at 233 uses the same
        // layer name, so tables and text share it.
        SheetHost.TextStyle = static (transaction, database) => { DrawingStandard.EnsureLayer(transaction, database, StringTable.NG()); return DrawingStandard.EnsureTextStyle(transaction, database); };

        SheetHost.TableStyle = static (transaction, database, styleId) => DrawingStandard.EnsureTableStyle(transaction, database, styleId);

        SheetHost.TableLayer = StringTable.NG();

        SheetHost.Report = static (message, exception) => Dbg.Error(message, exception);

        SheetHost.Card = static database => GetCardFields(database);

        SheetHost.Register(StringTable.StringAt98());

        // Each of the five delegates calls GetProject on its own, so one notes pass can rebuild
        // the project several times. When no project exists, they return an empty dictionary, an
        // empty list, or null.
        NotesHost.Register(StringTable.StringAt98(), static database => GetProject(database) is { } project ? CoreNotesFacts.Subs(GeneralNotes.Facts(project)) : new Dictionary<string, string>(), static database => GetProject(database) is { } project ? CoreNotesFacts.Flags(GeneralNotes.Facts(project)) : new List<string>(), static database => GetProject(database) is { } project ? CoreNotesFacts.Tep(project) : null, static database => GetProject(database) is { } project ? CoreNotesFacts.LegacyNotes(project) : null, static database => GetProject(database) is { } project ? CoreNotesFacts.LegacySheetNotes(project) : null);

        // In core-console mode no sheet commands start and there is no card subscription.
        if (!ElrotiaPlugin.CoreConsole)

        {

            Obvovio.Acad.SheetCommands.Start();

            // Only card changes for the currently bound database are pushed into the view model.
            ProjectCard.Subscribe(static database => { if (database == DrawingProjectSync.Bound) { PushProjectCard(database); } });

        }

    }



    /// <summary>
    /// Returns null in console mode, or when the palette has no view model or no active project.
    /// </summary>
    private static Elrotia.WPF.ViewModels.MainViewModel? ActiveViewModel()
    {

        if (ElrotiaPlugin.CoreConsole)
        {
            return null;
        }



        var viewModel = PaletteCommands.CurrentVm;
        return viewModel is { HasActiveProject: true } ? viewModel : null;

    }



    /// <summary>
    /// Sources are tried in order: the console loader, then the live view model for the bound
    /// database, then stored JSON. The stored project is recalculated before it is returned, and
    /// null means no stored JSON was found.
    /// </summary>
    private static Project? GetProject(Database database)
    {

        if (ElrotiaPlugin.CoreConsole)

        {

            return Elrotia.AcadPlugin.SheetCommands.LoadActiveProject();

        }



        var viewModel = ActiveViewModel();
        if (viewModel != null && database == DrawingProjectSync.Bound)
        {

            return viewModel.BuildProjectForExport();

        }



        var json = ProjectStorage.LoadProjectJson(database);
        if (json == null)
        {
            return null;
        }



        var project = ProjectSerializer.LoadFromString(json);
        // The calculation context from Use is active only for the CalculateProject call and is
        // disposed when the using block ends.
        using (CalcContext.Of(project).Use())
        {

            return ProjectService.CalculateProject(project);

        }

    }



    /// <summary>
    /// Unlike GetProject, there is no console branch and no recalculation, so card fields come from
    /// the deserialized project as stored.
    /// </summary>
    private static Dictionary<string, string>? GetCardFields(Database database)
    {

        var viewModel = ActiveViewModel();
        if (viewModel != null && database == DrawingProjectSync.Bound)
        {

            return viewModel.ProjectCardFields();

        }



        var json = ProjectStorage.LoadProjectJson(database);
        if (json == null)
        {
            return null;
        }



        return ProjectCardMap.Fields(ProjectSerializer.LoadFromString(json));

    }



    private static string BuildFactsSnapshot(Database database)
    {

        var project = GetProject(database);
        if (project == null)
        {
            return StringTable.StringAt23();
        }



        var facts = GeneralNotes.Facts(project);
        // Sorting the substitution keys keeps the snapshot independent of dictionary order, so
        // equal facts always produce equal strings for the comparison in OnDocumentChanged.
        return string.Join(StringTable.StringAt143(), CoreNotesFacts.Subs(facts).OrderBy(static pair => pair.Key).Select(static pair => pair.Key + StringTable.GetString860() + pair.Value)) + StringTable.tD() + string.Join(StringTable.StringAt142(), CoreNotesFacts.Flags(facts)) + StringTable.tD() + string.Join(StringTable.CachedString502(), (CoreNotesFacts.Tep(project) ?? []).Select(static row => string.Join(StringTable.StringAt142(), row)));

    }



    /// <summary>
    /// A ConditionalWeakTable holds its entries only while the Database key is alive, so closed
    /// drawings do not keep snapshots.
    /// </summary>
    private static readonly ConditionalWeakTable<Database, string> Facts = [];



    /// <summary>
    /// Resets the baseline snapshot without triggering reassembly, and errors are logged rather
    /// than thrown.
    /// </summary>
    internal static void RefreshFacts(Database database)
    {

        try

        {

            // Remove comes first because ConditionalWeakTable.Add throws when the key already
            // exists.
            Facts.Remove(database);
            Facts.Add(database, BuildFactsSnapshot(database));

        }

        catch (Exception exception)
        {

            Dbg.Error(StringTable.td(), exception);

        }

    }



    internal static void OnDocumentChanged(Document document)
    {

        var database = document.Database;
        if (ElrotiaPlugin.CoreConsole || database != DrawingProjectSync.Bound)
        {
            return;
        }



        try

        {

            var current = BuildFactsSnapshot(database);
            var hadPrevious = Facts.TryGetValue(database, out var previous);
            Facts.Remove(database);
            Facts.Add(database, current);
            // The first snapshot for a database only sets the baseline. Reassembly runs only when
            // an earlier snapshot exists and differs from the new one.
            if (!hadPrevious || previous == current)
            {
                return;
            }



            // The document is locked because reassembly modifies the database from an event
            // outside a command.
            using (document.LockDocument())
            {

                if (GeneralData.Reassemble(document, StringTable.StringAt98()))
                {

                    // The message is written only when Reassemble reports that it did something.
                    document.Editor.WriteMessage(StringTable.tE());

                }

            }

        }

        catch (Exception exception)
        {

            Dbg.Error(StringTable.te(), exception);

        }

    }



    internal static void PushProjectCard(Database database)
    {

        try

        {

            var viewModel = ActiveViewModel();
            if (viewModel != null)
            {

                // The stored card is applied only when a view model is active and a card exists.
                var card = ProjectCard.Stored(database);
                if (card != null)
                {

                    viewModel.ApplyProjectCard(card);

                }

            }

        }

        catch (Exception exception)
        {

            Dbg.Error(StringTable.tF(), exception);

        }

    }



    internal static List<(string Key, string Title)> ResolveNoteReferences(GeneralNotes.NoteSelection? selection)
    {

        // A null selection gives an empty list, and each reference is paired with its normalized
        // title.
        return selection != null ? [.. GeneralNotes.References(selection, null).Select(static reference => (reference, NormTitles.Of(reference)))] : [];
    }
}
