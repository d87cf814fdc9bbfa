/*
 * Two AutoCAD commands for a drawing's embedded project. One prints a summary of what the active
 * drawing stores. The other reads a project file and writes it into the active drawing through
 * ProjectStorage. Both report success or the exception message on the command line.
 */
using System.IO;
using AcadPropertyBridge;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Elrotia.Data.Serialization;
using Microsoft.Win32;

namespace Elrotia.AcadPlugin;

public class DwgProjectCommands
{
    // Self-contained drawing: print what's embedded.
    [CommandMethod("EL_PROJECT_INFO")]
    public void Info()
    {
        Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        string? summary = null;
        try { summary = ProjectStorage.DescribeProject(doc.Database); }
        catch (System.Exception ex) { doc.Editor.WriteMessage($"EL_PROJECT_INFO ✗ {ex.Message}\n"); return; }
        doc.Editor.WriteMessage(summary is not null
            ? $"EL_PROJECT_INFO ✓ {summary}\n"
            : "EL_PROJECT_INFO — ไม่มีโปรเจ็กต์ฝังในนี้\n");
    }

    // Embed a project file chosen via dialog.
    [CommandMethod("EL_PROJECT_EMBED")]
    public void Embed()
    {
        Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;

        // A CIRCUIT_PROJECT path naming an existing file is used without any dialog. Otherwise the
        // user picks one, and cancelling ends the command silently.
        string? path = System.Environment.GetEnvironmentVariable("CIRCUIT_PROJECT");
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            path = PickProject();
            if (path is null) return;
        }

        try
        {
            // The file is loaded and re-serialized rather than copied, so an unreadable file fails
            // here before the drawing is changed.
            string json = ProjectSerializer.SaveToString(ProjectSerializer.Load(path));
            using (doc.LockDocument())
                ProjectStorage.SaveProjectJson(doc.Database, json);
            // The summary is read back from the drawing, so it reflects what was actually stored.
            doc.Editor.WriteMessage($"EL_PROJECT_EMBED ✓ {ProjectStorage.DescribeProject(doc.Database)}\n");
        }
        catch (System.Exception ex) { doc.Editor.WriteMessage($"EL_PROJECT_EMBED ✗ {ex.Message}\n"); }
    }

    // The dialog (WPF) apart, so that the console path never loads WPF.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string? PickProject()
    {
        OpenFileDialog dlg = new()
        {
            Title = "เลือกไฟล์โปรเจ็กต์ (.project.json) เพื่อฝังลงแบบ",
            Filter = "Elrotia project (*.project.json)|*.project.json|All files (*.*)|*.*"
        };
        // ShowDialog returns a nullable bool. Only true yields a path; cancel or close yields
        // null.
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }
}
