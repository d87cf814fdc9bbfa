/*
 * Opens, toggles and reports a single AutoCAD palette set that hosts the WPF PaletteFrame inside
 * an ElementHost. The set and its host are stored as AppDomain data, so every copy of the assembly
 * loaded into the domain reuses one instance. EnsureSet builds the set on first need. Show can
 * first switch the section and select a page, while Visible and Host only read the stored objects
 * and never create them. In console mode every entry point does nothing or returns null, and
 * errors go to ErrorJournal rather than up to the caller.
 */
using Autodesk.AutoCAD.Windows;
using Resources;
using Obvovio.Core.Support;
using Obvovio.Ui;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Forms.Integration;
using SdSize = System.Drawing.Size;

namespace Obvovio.Acad
{
    /// <summary>One open palette — the whole shell, in one panel.</summary>
    public static class SectionPalette
    {
        /// <summary>
        /// Fixed identity for the palette set, parsed from a string-table entry and handed to the
        /// PaletteSet constructor.
        /// </summary>
        static readonly Guid PaletteId = new(StringTable.StringAt83());

        /// <summary>
        ///   Opens one section, making it the palette's page (null →
        ///   wherever the palette already was).
        /// </summary>
        public static void Show(string page = null)
        {
            if (FirstRun.IsConsole)
            {
                return;
            }
            try
            {
                if (!string.IsNullOrEmpty(page))
                {
                    var section = PalettePages.Section(page);
                    // An empty section result means the page has no section, so only the page
                    // selection runs.
                    if (section.Length > 0 && Sections.Current != section)
                    {
                        Sections.Switch(section);
                    }

                    PalettePages.Select(page);
                }

                // Creates the set on the first call, then unhides it without re-showing one that
                // is already visible.
                var ps = EnsureSet();
                if (ps is not null && !ps.Visible)
                {
                    ps.Visible = true;
                }
            }
            catch (Exception ex)
            {
                ErrorJournal.Report(StringTable.StringAt79(), ex);
            }
        }

        public static void Toggle()
        {
            if (FirstRun.IsConsole)
            {
                return;
            }
            try
            {
                var ps = EnsureSet();
                if (ps is not null)
                {
                    ps.Visible = !ps.Visible;
                }
            }
            catch (Exception ex)
            {
                ErrorJournal.Report(StringTable.StringAt80(), ex);
            }
        }

        public static bool Visible
        {
            get
            {
                try
                {
                    // Reads the stored set without creating it, so no palette yet, or any failure
                    // while reading, reports false.
                    return (AppDomain.CurrentDomain.GetData(StringTable.StringAt81()) as PaletteSet)?.Visible ?? false;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Unlike Visible, reading this property builds the palette if none exists yet.
        /// </summary>
        public static PaletteSet? Set => FirstRun.IsConsole ? null : EnsureSet();
        public static ElementHost? Host => AppDomain.CurrentDomain.GetData(StringTable.StringAt82()) as ElementHost;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static PaletteSet? EnsureSet()
        {
            // typeof(AppDomain) is the same object for every loaded copy of this assembly, so two
            // copies cannot both build a set.
            lock (typeof(AppDomain))
            {
                var existing = AppDomain.CurrentDomain.GetData(StringTable.StringAt81()) as PaletteSet;
                if (existing is not null)
                {
                    return existing;
                }

                var ps = new PaletteSet(StringTable.StringAt43(), PaletteId)
                {
                    Style = PaletteSetStyles.ShowAutoHideButton
                          | PaletteSetStyles.ShowCloseButton
                          | PaletteSetStyles.ShowPropertiesMenu,
                    MinimumSize = new SdSize(352, 400),
                    KeepFocus = false,
                };
                // SectionRibbon.Choose is the frame's way to open the section picker.
                var frame = new PaletteFrame(SectionRibbon.Choose);
                var host = new ElementHost { Dock = System.Windows.Forms.DockStyle.Fill, Child = frame };
                ps.Add(StringTable.StringAt43(), host);
                AttachFocusHandlers(ps, frame);
                PaletteFocus.ToDrawing = Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView;
                PaletteFocus.Attach(frame);
                // The host is stored before the set, so Host can be non-null while the set slot is
                // still empty.
                AppDomain.CurrentDomain.SetData(StringTable.StringAt82(), host);
                // A floating set narrower than 200 pixels is resized to 452×800 and docked on the
                // right.
                if (ps.Dock == DockSides.None && ps.Size.Width < 200)
                {
                    ps.Size = new SdSize(452, 800);
                    ps.Dock = DockSides.Right;
                }

                // The set is stored last, so later callers find it only after it is fully built
                // and docked.
                AppDomain.CurrentDomain.SetData(StringTable.StringAt81(), ps);
                return ps;
            }
        }

        internal static void AttachFocusHandlers(PaletteSet ps, FrameworkElement view)
        {
            view.PreviewGotKeyboardFocus += (_, e) =>
            {
                try
                {
                    // The palette keeps keyboard focus only while a text-input element is
                    // receiving it, so typing works there and other clicks leave focus free for
                    // the drawing.
                    ps.KeepFocus = PaletteFocus.IsTextInput(e.NewFocus as DependencyObject);
                }
                catch
                {
                }
            };
            view.LostKeyboardFocus += (_, _) =>
            {
                try
                {
                    // LostKeyboardFocus also fires when focus moves between children, so focus is
                    // released only once it has left the whole view.
                    if (!view.IsKeyboardFocusWithin)
                    {
                        ps.KeepFocus = false;
                    }
                }
                catch
                {
                }
            };
        }
    }
}
