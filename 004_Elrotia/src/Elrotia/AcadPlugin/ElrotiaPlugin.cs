/*
 * AutoCAD extension entry point. Initialize prints a banner, then sets up each subsystem in its
 * own try, so one failure is reported and the rest still run. UI pieces are skipped when running
 * in the core console. Finally it attaches per-document hooks to every open drawing and to each
 * drawing created later; the core console skips the two UI-only hooks.
 */
using System;
using System.IO;
using System.Windows;
using AcadPropertyBridge;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Elrotia.Data.Serialization;
using Elrotia.WPF.ViewModels;
using Elrotia.WPF.Views;

namespace Elrotia.AcadPlugin;

public class ElrotiaPlugin : IExtensionApplication
{
    private const string Runtime = ".NET 8 — AutoCAD 2025+";
    /// <summary>True when running inside the headless core-console host (no UI/palette).</summary>
    internal static readonly bool CoreConsole = IsCoreConsole();

    public void Initialize()
    {
        Document? doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        doc?.Editor.WriteMessage("\nObvovio — Elrotia v0.61 (อิเล็กทริค v0.61) เริ่มแล้ว — สร้าง .g3d (ไฟ 00h) / ฝังโปรเจ็กต์ในแบบ / เพดาน / แสงสว่าง / รางดึงสาย — พิมพ์ ELEC | WHERECABLE | G3D | -G3D | G3DSTATUS | EL_PROJECT_* | EL_PLAN_* | CEIL_SWITCH | CEIL_STATUS | LIGHT_CALC | CABLETRAY_SNAP | CT_*\n");

        // WPF modal dialogs through AutoCAD's shell so every modal dialog shares
        // one owner/Z-order family.
        if (!CoreConsole)
        {
            try { BuildPaletteMenu(); }
            catch (System.Exception ex) { doc?.Editor.WriteMessage(Resources.StringTable.nc() + ex.Message + "\n"); }
            HookAskDialog();
            HookPaletteFocus();
            HookStartupFlag(doc);
        }

        try { LicenseGuard.Initialize(); }
        catch (System.Exception ex) { doc?.Editor.WriteMessage($"⚠ LicenseGuard: {ex.Message}\n"); }
        try { SheetHooks.ConfigureSheetHost(); }
        catch (System.Exception ex) { Obvovio.Core.Support.ErrorJournal.Report("History.Import", ex); }
        try { LayerRegistrar.RegisterLayers(); }
        catch (System.Exception ex) { Obvovio.Core.Support.ErrorJournal.Report(Resources.StringTable.nE(), ex); }

        try
        {
            DatabaseRegistry.Hook();
            DatabaseRegistry.Destroyed += Scene3DCommands.ReleaseDatabase;
        }
        catch (System.Exception ex) { Obvovio.Core.Support.ErrorJournal.Report("SceneStore.Load", ex); }
        try { PropertyCommands.RegisterPropertyHosts(); }
        catch (System.Exception ex) { Obvovio.Core.Support.ErrorJournal.Report("DataTables.Register", ex); }
        // A plain delegate assignment, run in every host.
        Elrotia.Domain.Calculators.Protocol.PlanRows = GroupAutoRouteCommands.BuildBundleRows;
        if (!CoreConsole)
        {
            try { BlockCounter.Initialize(); }
            catch (System.Exception ex) { Obvovio.Core.Support.ErrorJournal.Report("LuminaireCatalog", ex); }
            try { ObvovioPalette.RegisterPages(); }
            catch (System.Exception ex) { Obvovio.Core.Support.ErrorJournal.Report("HyperCore.Show", ex); }
            try { FirstRunSetup.Run(); }
            catch (System.Exception ex) { doc?.Editor.WriteMessage($"รางดึงสาย ✗ {ex.Message}\n"); }

            // Catalog folder is the parent of the assembly's folder plus data\lighting_catalog.
            // E.g. C:\x\bin\plugin.dll gives C:\x\data\lighting_catalog; a null directory falls
            // back to ".".
            try { Obvovio.Core.Lighting.LuminaireStore.ImportBundledInBackground(
                    Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(typeof(ElrotiaPlugin).Assembly.Location) ?? ".") ?? ".", "data", "lighting_catalog")); }
            catch (System.Exception ex) { Obvovio.Core.Support.ErrorJournal.Report("LuminaireCatalog bootstrap", ex); }
        }

        DocumentCollection docs = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager;
        foreach (Document d in docs)
        {
            // The same hooks are repeated in DocumentCreated below; the two lists must stay in
            // step.
            LeaderLayout.AttachDocument(d);
            LeaderLabelSync.AttachDocument(d);
            LayerRegistrar.HookCommandEvents(d);
            PropertyCommands.HookDocument(d);
            PlanUnderlayCommands.ScheduleFrameRefresh(d);
            // In the core console only the five hooks above are attached.
            if (CoreConsole) continue;
            DocumentSync.HookDocument(d);
            WallSnapTracker.Attach(d);
        }
        docs.DocumentCreated += (_, e) =>
        {
            LeaderLayout.AttachDocument(e.Document);
            LeaderLabelSync.AttachDocument(e.Document);
            LayerRegistrar.HookCommandEvents(e.Document);
            PropertyCommands.HookDocument(e.Document);
            PlanUnderlayCommands.ScheduleFrameRefresh(e.Document);
            if (!CoreConsole)
            {
                DocumentSync.HookDocument(e.Document);
                WallSnapTracker.Attach(e.Document);
            }
        };
    }

    /// <summary>
    /// Applied to the current drawing now and again on every activation.
    /// </summary>
    private static void HookStartupFlag(Document? doc)
    {
        SetStartupFlag(doc);
        Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.DocumentActivated +=
            (_, e) => SetStartupFlag(e.Document);
    }

    /// <summary>
    /// NoInlining keeps these bodies, and the UI types they reference, out of Initialize. They are
    /// resolved only when called, which happens only outside the core console.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void BuildPaletteMenu() => PaletteMenu.BuildMenu();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void HookAskDialog() => Ask.ShowModal = ShowAskDialog;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void HookPaletteFocus() =>
        Obvovio.Ui.PaletteFocus.ToDrawing = Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView;

    /// <summary>Show a modal WPF dialog the AutoCAD way (so it shares the palette
    /// family's owner/Z-order), then hand focus back to the drawing.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool? ShowAskDialog(Window w)
    {
        bool? result = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(w);
        // A failure to refocus the drawing is ignored, and the dialog result is still returned.
        try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
        return result;
    }

    private static bool IsCoreConsole()
    {
        // Case-insensitive prefix match on the process name.
        return System.Diagnostics.Process.GetCurrentProcess().ProcessName
            .StartsWith("accoreconsole", System.StringComparison.OrdinalIgnoreCase);
    }

    internal static void SetStartupFlag(Document? d)
    {
        try
        {
            // Does nothing when CRASHNODUMP is already nonzero. Otherwise it sets it to 1 and
            // prints a note, and any exception is swallowed.
            if (System.Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("CRASHNODUMP")) != 0) return;
            Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("CRASHNODUMP", 1);
            d?.Editor.WriteMessage("\n(ข้าม crash dump)\n");
        }
        catch { }
    }

    /// <summary>
    /// Nothing is undone on unload; the event handlers stay subscribed.
    /// </summary>
    public void Terminate() { }
}
