/*
 * Registers the plugin's layer definitions with LayerLook, giving each a cleaned description and a
 * preset picked by layer name, then starts DrawingCommands unless running in the core console. It
 * also hooks a document's command events so that a DrawingStyle scope on the document's database
 * is held while one of this assembly's own commands runs. That scope is released when the command
 * ends, is cancelled or fails. Whether a command is this assembly's own is decided by a name
 * prefix in the core console, and otherwise by a reflected set of command names built once.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Elrotia.AcadPlugin;
using Resources;
using Obvovio.Acad.Drawing;
using static Elrotia.AcadPlugin.DrawingStandard;



namespace AcadPropertyBridge;

static class LayerRegistrar
{
    // ── register ──────────────────────────────────────────────────────────────
    internal static void RegisterLayers()
    {
        // Each layer becomes a tuple of name, cleaned description, preset, colour and weight cast
        // to int.
        LayerLook.Register(StringTable.StringAt98(), Layers.Select(l => (
            l.Name,
            CleanDescription(l.Description),
            Preset(l.Name),
            l.Color, (int)l.Weight)), null);


        if (!ElrotiaPlugin.CoreConsole)
            DrawingCommands.Start();
    }

    private static string CleanDescription(string description)
    {
        // When the description starts with the looked-up prefix, a fixed seven characters are cut,
        // whatever that prefix's length.
        var text = description.StartsWith(StringTable.GetString821(), StringComparison.Ordinal) ? description.Substring(7) : description;
        text = Regex.Replace(text, @"[()]", StringTable.StringAt23());
        // Returning empty text here keeps text[0] below from being read on an empty string.
        if (text.Length <= 0)
            return text;
        return char.ToUpper(text[0]) + text.Substring(1);
    }

    private static string Preset(string name)
    {
        // Ordinal string equality: the first matching group wins, and any other name gets the
        // default preset.
        if (name == StringTable.Nd() || name == StringTable.Ne() || name == StringTable.GetString796() || name == StringTable.NG())
            return StringTable.qE();
        if (name == StringTable.NO() || name == StringTable.GetString1084())
            return StringTable.qe();
        return StringTable.StringAt304();
    }

    // Commands defined in this assembly - collected by reflection, not a
    // hand-kept list, so adding one can't be missed.
    private static System.Collections.Generic.HashSet<string> _own;

    /// <summary>
    /// A null or empty name is never treated as this assembly's own, and the cached set is only
    /// built on first use outside the core console.
    /// </summary>
    private static bool Own(string name)
        => !string.IsNullOrEmpty(name)
           && (ElrotiaPlugin.CoreConsole
               ? name.StartsWith(StringTable.mU(), StringComparison.OrdinalIgnoreCase)
               : (_own ?? (_own = OwnCommands())).Contains(name));

    private static System.Collections.Generic.HashSet<string> OwnCommands()
    {
        var names = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        System.Type[] types;
        try { types = typeof(LayerRegistrar).Assembly.GetTypes(); }
        catch (System.Reflection.ReflectionTypeLoadException ex) { types = ex.Types; }

        foreach (var t in types)
        {
            if (t == null)
                continue;
            try
            {
                foreach (var m in t.GetMethods(System.Reflection.BindingFlags.Public
                                             | System.Reflection.BindingFlags.NonPublic
                                             | System.Reflection.BindingFlags.Static
                                             | System.Reflection.BindingFlags.Instance))
                {
                    // Only non-empty GlobalName values are kept, in a case-insensitive set.
                    foreach (CommandMethodAttribute attr in m.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                        if (!string.IsNullOrEmpty(attr.GlobalName))
                            names.Add(attr.GlobalName);
                }
            }
            catch { /* one awkward type can't take the scan down */ }
        }
        return names;
    }

    internal static void HookCommandEvents(Document doc)
    {
        // The start handler and End share this variable, so each document holds at most one scope
        // at a time.
        IDisposable scope = null;

        doc.CommandWillStart += (s, e) =>
        {
            if (!Own(e.GlobalCommandName))
                return;
            try
            {
                // Any scope still open from an earlier start is disposed before a new one is
                // opened.
                scope?.Dispose();
                using (doc.LockDocument())
                    scope = Obvovio.Acad.Drawing.DrawingStyle.Scope(doc.Database);
            }
            catch (System.Exception ex)
            {
                scope = null;
                Elrotia.WPF.Dbg.Error("DrawingStyle", ex);
            }
        };

        void End(object sender, CommandEventArgs e)
        {
            if (scope == null || !Own(e.GlobalCommandName))
                return;
            // The scope is cleared before disposal, so a Dispose that throws still leaves no stale
            // scope behind.
            var held = scope;
            scope = null;
            try
            {
                using (doc.LockDocument())
                    held.Dispose();
            }
            catch (System.Exception ex)
            {
                Elrotia.WPF.Dbg.Error("DrawingStyle", ex);
            }
        }

        doc.CommandEnded += End;
        doc.CommandCancelled += End;
        doc.CommandFailed += End;
    }
}
