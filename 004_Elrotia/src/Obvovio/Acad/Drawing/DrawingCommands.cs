/*
 * Registers one modal AutoCAD command for layer colors and a palette service that launches it, at
 * most once per AppDomain and not at all in a process whose name starts with PreviewAssistant.
 * When run, the command collects layer entries for the visible sections. It reads each layer's
 * current color and weight inside one open-close transaction and folds entries that share a layer
 * name into one row. It then shows a modal window, applies the looks the user chose, regenerates
 * the drawing and reports what changed. DimSpec is a separate settings holder with preset
 * defaults.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Obvovio.Core.Support;
using Obvovio.Ui;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Ask = Obvovio.Ui.Ask;
using Autodesk.AutoCAD.DatabaseServices;

namespace Obvovio.Acad.Drawing;

/// <summary>
/// The layer colors command, registered once per process and offered as a
/// palette service.
/// </summary>
public static class DrawingCommands
{
    public const string Colors = "OBVOVIO_LAYER_COLORS";

    private const string Slot = "OBVOVIO.Drawing.Commands.v1";

    public static void Start()
    {
        string process = Process.GetCurrentProcess().ProcessName;
        if (process.StartsWith("PreviewAssistant", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // The AppDomain data slot is a flag for the whole domain: a repeat Start call returns here
        // before adding the command a second time. Checking and setting the flag under one lock
        // stops two concurrent callers from both getting through.
        lock (typeof(AppDomain))
        {
            if (AppDomain.CurrentDomain.GetData(Slot) is not null)
            {
                return;
            }
            AppDomain.CurrentDomain.SetData(Slot, "On");
        }
        try
        {
            // The callback catches every exception from LayerColors, reports it and shows its
            // message, so a failure ends only this command.
            Utils.AddCommand(
                "OBVOVIO_LAYER_COLORS",
                "OBVOVIO_LAYER_COLORS",
                "OBVOVIO_LAYER_COLORS",
                CommandFlags.Modal,
                () =>
                {
                    try { LayerColors(); }
                    catch (System.Exception error)
                    {
                        Sheets.SheetHost.ReportError("layer-colors", error);
                        Ask.Info(Obvovio.Acad.Branding.JopHead, "Layer colors could not be opened:\n" + error.Message);
                    }
                });
            // The trailing space in the sent string ends the command name like Enter. The
            // null-conditional call does nothing when no document is active.
            Ui.PalettePages.AddService(
                "OBVOVIO_LAYER_COLORS", "", "Layer colors", Obvovio.Acad.Branding.JopHead,
                @"Color of the visible layers and linetype; reset to standard",
                0,
                () => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
                    ?.SendStringToExecute("OBVOVIO_LAYER_COLORS ", true, false, true),
                null);
        }
        catch (System.Exception error)
        {
            Sheets.SheetHost.ReportError("style workshop", error);
        }
    }

    // Runs inside the command callback, which reports every exception.
    private static void LayerColors()
    {
        Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        Database db = doc.Database;
        // Loading the sections can throw; an empty list still lists every layer.
        IReadOnlyList<string> sections = new List<string>();
        try
        {
            // Any exception from reading the visible sections is swallowed below, and the empty
            // list is used instead.
            sections = Obvovio.Core.Support.Sections.Visible;
        }
        catch
        {
            // sections stay empty; every layer is still listed
        }

        List<LayerEntry> entries = LayerLook.Entries(sections);
        // With no entries there is nothing to show, so the command stops before opening a
        // transaction.
        if (entries.Count == 0)
        {
            Ask.Info(Obvovio.Acad.Branding.JopHead, "No sections found: load sections first.");
            return;
        }

        var rows = new List<LayerColorRow>();
        using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            // Grouping ignores case. For example, "Wall" from section A and "WALL" from section B
            // make one row. That row takes the first entry's layer name, title and defaults, and
            // its Group reads "A-title, B-title · group" when the first entry has a group.
            foreach (IGrouping<string, LayerEntry> g in
                     entries.GroupBy(l => l.Layer, StringComparer.OrdinalIgnoreCase))
            {
                LayerEntry first = g.First();
                (short Color, int Weight)? cur = LayerLook.Current(tr, db, first.Layer);
                // One row per layer: several sections can claim it.
                string claimed = string.Join(", ",
                    g.Select(x => x.Section).Distinct().Select(Sections.Title));
                rows.Add(new LayerColorRow
                {
                    Layer = first.Layer,
                    Title = first.Title,
                    Group = claimed + (first.Group.Length > 0 ? " · " + first.Group : ""),
                    Color = cur?.Color,
                    Weight = cur?.Weight,
                    DefaultColor = first.Color,
                    DefaultWeight = first.Weight,
                });
            }
            tr.Commit();
        }
        // GroupBy keeps groups in order of first appearance and rows in their original order
        // within a group, so this only makes rows with the same Group text adjacent.
        rows = rows.GroupBy(r => r.Group)
                   .SelectMany(g => g).ToList();

        var win = new LayerColorsWindow(rows);
        // Any result other than true, such as cancel or closing the window, leaves the drawing
        // unchanged.
        if (Ask.ShowModal(win) != true) return;

        int applied = LayerLook.Apply(db, win.Chosen);
        // Regen redraws the drawing so the new colors show. The message lists, in row order, the
        // titles of rows whose layer is a key in Chosen.
        doc.Editor.Regen();
        doc.Editor.WriteMessage(applied == 0
            ? "\nNo layer look changed."
            : "\nApplied color and linewidth to: " +
              string.Join(", ", rows.Where(r => win.Chosen.ContainsKey(r.Layer))
                  .Select(r => r.Title)) + ".");
    }
}

    /// <summary>Settings for the automatic dimensions.</summary>
    public sealed class DimSpec
    {
        /// <summary>
        /// Gap and the extension values start at the preset defaults. TextHeight, TickSize and
        /// Decimals stay zero, and RefreshHeights stays false, unless a caller sets them.
        /// </summary>
        public double Gap { get; set; } = 0.25;
        public double ExtensionBeyond { get; set; } = 0.5;
        public double ExtensionOffset { get; set; } = 0.25;
        public double DimLineBeyond { get; set; } = 0.5;
        public double TextHeight { get; set; }
        public double TickSize { get; set; }
        public int Decimals { get; set; }
        public double LinearFactor { get; set; } = 1.0;
        public bool RefreshHeights { get; set; }
    }
