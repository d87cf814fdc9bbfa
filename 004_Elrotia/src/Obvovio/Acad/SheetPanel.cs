/*
 * Builds the sheet ribbon panel: three large buttons, then a row of three small buttons, a panel
 * break, and a row of four small buttons. Every button carries its command name as
 * CommandParameter and shares the one Cmd handler. Cmd maps that name through Target and sends the
 * result to the active document. Tooltips come from CommandHelp when it has an entry for the
 * command, and otherwise from the fallback text. Every button made is recorded in Tips, and a
 * single TrainingMode.Changed handler rebuilds all their tooltips when the training switch flips.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using Obvovio.Ui;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace Obvovio.Acad;

/// <summary>
/// The sheet ribbon panel. Button tooltips come from CommandHelp and follow
/// the training-mode switch.
/// </summary>
public static partial class SheetPanel
{
    public const string PanelId = "OBVOVIO_SHEETS_PANEL";

    // The training-mode switch already rewrites the typed-stop tooltips; it
    // just does not know about context buttons. Register them once so the SAME
    // switch drives these from CommandHelp. Fail-soft.
    private static readonly List<(RibbonButton Button, string Title, string Short, string Long)> Tips = new();
    /// <summary>
    /// Set under the Tips lock so the Changed handler is attached only once, however many buttons
    /// or panels are created.
    /// </summary>
    private static bool _hooked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static RibbonPanel Create()
    {
        // The items are added in display order, and the Id is set on the panel source.
        RibbonPanelSource src = new RibbonPanelSource { Title = "Bladen", Id = "OBVOVIO_SHEETS" };
        src.Items.Add(Big("Blad aan\nmodelruimte", "sheet-from-model", "SHEET_FROMMODEL", "New sheet automatically fitted from the current modelspace"));
        src.Items.Add(Big("Raamwerk", "sheet-frame", "SHEET_FRAME", "Create or refresh the sheet border and title block"));
        src.Items.Add(Big("Reeks\nkader", "sheet-run", "SHEET_RUN", "Draw an editable one-line run frame for a drawing series"));

        RibbonRowPanel firstRow = new RibbonRowPanel();
        firstRow.Items.Add(Small("Blad\nvanuit model", "sheet-fromcorner", "SHEET_FROMCORNER", "Create a new page from a model-space corner"));
        firstRow.Items.Add(new RibbonRowBreak());
        firstRow.Items.Add(Small("Vlak\nvullen", "sheet-fill", "SHEET_FILL", "Fill the selected border or title block with the Obvovio hatch"));
        firstRow.Items.Add(new RibbonRowBreak());
        firstRow.Items.Add(Small("Dwg-bestand\naanmaken", "sheet-new", "SHEET_NEW", "Create a new Obvovio title-block drawing"));
        src.Items.Add(firstRow);

        src.Items.Add(new RibbonPanelBreak());
        RibbonRowPanel secondRow = new RibbonRowPanel();
        secondRow.Items.Add(Small("Luiken /\nlijnen", "sheet-editframe", "SHEET_EDITFRAME", "Edit the border, strips and title-block lines"));
        secondRow.Items.Add(new RibbonRowBreak());
        secondRow.Items.Add(Small("Maatlijn\ninvoegen", "sheet-dimson", "SHEET_DIMSON", "Draw a dimension on top of a border or line"));
        secondRow.Items.Add(new RibbonRowBreak());
        secondRow.Items.Add(Small("Blad\nwissen", "sheet-delete", "SHEET_DELETE", "Erase the selected border, title block and automatic dimensions"));
        secondRow.Items.Add(new RibbonRowBreak());
        // This button reuses the sheet-from-model icon.
        secondRow.Items.Add(Small("Geplaatste\nkaders", "sheet-from-model", "SHEET_LISTFRAMES", "Zoom to a placed model frame; again for the next"));
        src.Items.Add(secondRow);

        return new RibbonPanel { Source = src };
    }

    private static RibbonButton Big(string text, string icon, string command, string fallbackTip)
    {
        RibbonButton b = new RibbonButton
        {
            Text = text,
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            Image = Icon(icon, 16),
            LargeImage = Icon(icon, 32),
            CommandParameter = command,
            CommandHandler = Cmd.Instance,
        };
        // Large labels break over two lines, so the newline is replaced with a space for the
        // tooltip title. Small buttons pass their text unchanged.
        return Tip(b, text.Replace("\n", " "), command, fallbackTip);
    }

    private static RibbonButton Small(string text, string icon, string command, string fallbackTip)
    {
        RibbonButton b = new RibbonButton
        {
            Text = text,
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Standard,
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Image = Icon(icon, 16),
            LargeImage = Icon(icon, 32),
            CommandParameter = command,
            CommandHandler = Cmd.Instance,
        };
        return Tip(b, text, command, fallbackTip);
    }

    /// <summary>Button picture icons/&lt;name&gt;.png beside the plug-in.</summary>
    private static System.Windows.Media.ImageSource Icon(string name, int size) => ObvovioPanel.IconFor("icons/" + name + ".png", size);

    private static RibbonButton Tip(RibbonButton b, string title, string command, string fallbackShort)
    {
        b.ToolTip = Tooltip(title, command, fallbackShort);
        lock (Tips)
        {
            // Despite the tuple's field names, Short receives the command name and Long the
            // fallback text. The handler passes them back to Tooltip in that same order.
            Tips.Add((b, title, command, fallbackShort));
            if (!_hooked)
            {
                _hooked = true;
                Ui.TrainingMode.Changed += () =>
                {
                    lock (Tips)
                    {
                        foreach ((RibbonButton Button, string Title, string Short, string Long) t in Tips)
                        {
                            // A failure on one button is swallowed so that the remaining tooltips
                            // are still refreshed.
                            try { t.Button.ToolTip = Tooltip(t.Title, t.Short, t.Long); } catch { }
                        }
                    }
                };
            }
        }
        return b;
    }

    private static RibbonToolTip Tooltip(string title, string command, string fallbackShort)
    {
        // Without a help entry the tooltip is just the title and fallback text, the same whether
        // training mode is on or off.
        HelpEntry? help = CommandHelp.Get(command);
        if (help is null)
        {
            return new RibbonToolTip { Title = title, Content = fallbackShort };
        }
        bool training = TrainingMode.Enabled;
        RibbonToolTip tip = new RibbonToolTip
        {
            Title = title,
            Content = CommandHelp.Short(help, training),
        };
        // Expanded content is added only in training mode and only when CommandHelp returns
        // non-empty text. Otherwise the tooltip has no expanded part.
        if (training)
        {
            string expanded = CommandHelp.Expanded(help);
            if (!string.IsNullOrEmpty(expanded))
            {
                tip.ExpandedContent = expanded;
            }
        }
        return tip;
    }

    /// <summary>Buttons with no command of their own elsewhere; <see cref="SheetCommands.Start"/> registers them.</summary>
    public const string Delete = "SHEET_DELETE", ListFrames = "SHEET_LISTFRAMES";

    /// <summary>The command a button's name runs: the sheet command registered for that job.</summary>
    internal static string Target(string button) => button switch
    {
        "SHEET_FROMMODEL" or "SHEET_FROMCORNER" => Resources.StringTable.StringAt315(),
        "SHEET_FRAME" => Resources.StringTable.StringAt314(),
        "SHEET_FILL" => Resources.StringTable.StringAt316(),
        "SHEET_EDITFRAME" => Resources.StringTable.StringAt319(),
        "SHEET_NEW" => "EL_MAKETEMPLATE",
        _ => button,
    };

    /// <summary>
    /// CanExecute always returns true, and the CanExecuteChanged accessors ignore subscribers, so
    /// the buttons never signal a change and stay enabled.
    /// </summary>
    private sealed class Cmd : System.Windows.Input.ICommand
    {
        public static readonly Cmd Instance = new();
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter)
        {
            // The parameter may be the button itself or a plain string, and either yields the
            // command name. Anything else becomes empty, and Execute returns.
            string command = (parameter as RibbonButton)?.CommandParameter as string
                             ?? parameter as string
                             ?? string.Empty;
            if (string.IsNullOrEmpty(command)) return;
            try
            {
                Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Target rewrites the button name. For example, SHEET_NEW sends "EL_MAKETEMPLATE
                // ", while an unmapped name such as SHEET_DELETE is sent unchanged. Nothing is
                // sent when no document is active.
                doc?.SendStringToExecute(Target(command) + " ", true, false, true);
            }
            catch (Exception ex)
            {
                // The error label is "panel:" followed by the button's command name, such as
                // "panel:SHEET_FILL".
                Sheets.SheetHost.ReportError("panel:" + command, ex);
            }
        }
    }
}
