/*
 * Applies default dock side and size to the plugin's palette sets, and tracks through a small JSON
 * file whether those defaults were already applied for the current layout version. The stored
 * version is read once when the type is initialised, and every Apply method and Reset write the
 * current version back. Because of this, NeedsDefault still reports true for the rest of the
 * session after the first apply, but only once per key. Sizes are worked out in device-independent
 * units from the primary screen's work area and then turned into pixels with the screen scale.
 */
using System.IO;
using System.Text.Json;

namespace Elrotia.AcadPlugin;

/// <summary>
/// Типові розміри й закріплення палет. Файл ui-layout.json зберігає лише версію розкладки,
/// щоб типові розміри застосувались один раз після її зміни.
/// </summary>
public class UiLayout
{
    /// <summary>
    /// Raising this constant makes NeedsDefault true on the next start for every installation whose
    /// file holds a lower version.
    /// </summary>
    private const int LayoutVersion = 2;

    private static string StorePath => System.IO.Path.Combine(Obvovio.Core.Support.ModuleData.Folder, "ui-layout.json");

    /// <summary>DIP→px з урахуванням масштабу екрана (150% — 1.5).</summary>
    public static double Scale
    {
        get
        {
            try
            {
                using var g = System.Drawing.Graphics.FromHwnd(System.IntPtr.Zero);
                // Scale is the horizontal DPI of the screen device context divided by 96, for
                // example 144 DPI giving 1.5; any failure falls back to 1.0.
                return g.DpiX / 96.0;
            }
            catch { return 1.0; }
        }
    }

    private static System.Drawing.Rectangle WorkArea
        => System.Windows.Forms.Screen.PrimaryScreen?.WorkingArea ?? new(0, 0, 1920, 1040);

    public static System.Drawing.Size Px(double wDip, double hDip)
        => new((int)System.Math.Round(wDip * Scale), (int)System.Math.Round(hDip * Scale));

    private static readonly System.Collections.Generic.HashSet<string> _checked = new();

    /// <summary>
    /// Read once, so the Touch calls made in this session do not change NeedsDefault until the next
    /// start. A missing or unreadable file, or one without "ver", counts as version 0.
    /// </summary>
    private static readonly int _versionAtStart = ReadVersion();

    private static int ReadVersion()
    {
        try
        {
            if (!System.IO.File.Exists(StorePath)) return 0;
            using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(StorePath));
            return doc.RootElement.TryGetProperty("ver", out var v) ? v.GetInt32() : 0;
        }
        catch { return 0; }
    }

    private static void Touch()
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(StorePath)!);
            System.IO.File.WriteAllText(StorePath, "{\"ver\":" + LayoutVersion + "}");
        }
        catch { }
    }

    /// <summary>Вперше за сесію для цього ключа і збережена версія розкладки старіша за поточну.</summary>
    public static bool NeedsDefault(string key) => _checked.Add(key) && _versionAtStart < LayoutVersion;

    /// <summary>ВШ: права закріплена, ~22% ширини екрана, в межах 300-400.</summary>
    public static void ApplyPlanDefault(Autodesk.AutoCAD.Windows.PaletteSet ps)
    {
        // For example, a 2560 px work area at scale 1.5 is about 1707 dip; 22% of that is about
        // 375, which is inside 300 to 400 and gives about 563 px. The height is the work area
        // height minus 60 dip.
        double w = System.Math.Max(300, System.Math.Min(400, WorkArea.Width / Scale * 0.22));
        try
        {
            ps.Dock = Autodesk.AutoCAD.Windows.DockSides.Right;
            ps.Size = Px(w, WorkArea.Height / Scale - 60);
        }
        catch { }
        Touch();
    }

    /// <summary>Шина: права закріплена, ~24% ширини екрана в межах 340-420, плюс extraDip.</summary>
    public static void ApplyObvovioDefault(Autodesk.AutoCAD.Windows.PaletteSet ps, double extraDip = 0)
    {
        double w = System.Math.Max(340, System.Math.Min(420, WorkArea.Width / Scale * 0.24)) + extraDip;
        try { ps.Dock = Autodesk.AutoCAD.Windows.DockSides.Right; ps.Size = Px(w, WorkArea.Height / Scale - 60); } catch { }
        Touch();
    }

    public static void ApplyProjectDefault(Autodesk.AutoCAD.Windows.PaletteSet ps)
    {
        // The width is 65% of the screen, capped at 1400 dip and never below WideMinDip. For a
        // 1920 px work area at scale 1.0, WideMinDip is 900 and the width is 1248.
        double w = System.Math.Max(WideMinDip, System.Math.Min(1400, WorkArea.Width / Scale * 0.65));
        try { ps.Dock = Autodesk.AutoCAD.Windows.DockSides.Left; ps.Size = Px(w, WorkArea.Height / Scale - 60); ps.AutoRollUp = true; } catch { }
        Touch();
    }

    /// <summary>Мінімальна ширина широкої палети: 900 dip, але не більше 90% ширини екрана.</summary>
    public static double WideMinDip => System.Math.Min(900, WorkArea.Width / Scale * 0.90);

    public static void EnsureWide(Autodesk.AutoCAD.Windows.PaletteSet ps)
    {
        try
        {
            // Only widens: a palette already at least WideMinDip wide is left alone, and the
            // height is raised to at least 500 dip but never reduced.
            if (ps.Size.Width >= Px(WideMinDip, 0).Width) return;
            double w = System.Math.Max(WideMinDip, System.Math.Min(1400, WorkArea.Width / Scale * 0.65));
            ps.Size = new System.Drawing.Size(Px(w, 0).Width, System.Math.Max(ps.Size.Height, Px(0, 500).Height));
        }
        catch { }
    }

    /// <summary>Палета тримає фокус клавіатури лише поки він у полі введення тексту.</summary>
    public static void ManageFocus(Autodesk.AutoCAD.Windows.PaletteSet ps, System.Windows.FrameworkElement view)
    {
        ps.KeepFocus = false;
        // Keyboard focus is held only while the newly focused element is a text input. Focus
        // leaving the whole view releases it.
        view.PreviewGotKeyboardFocus += (_, e) => ps.KeepFocus = IsTextInput(e.NewFocus as System.Windows.DependencyObject);
        view.LostKeyboardFocus += (_, _) => { if (!view.IsKeyboardFocusWithin) ps.KeepFocus = false; };
    }

    private static bool IsTextInput(System.Windows.DependencyObject element) => Obvovio.Ui.PaletteFocus.IsTextInput(element);

    /// <summary>`EL_UI_RESET` — скидає розміри палет до типових і ховає інші палети.</summary>
    [Autodesk.AutoCAD.Runtime.CommandMethod("EL_UI_RESET")]
    public void Reset()
    {
        // Does nothing in the console host, where no palettes exist.
        if (ElrotiaPlugin.CoreConsole) return;
        Reset_();
    }

    /// <summary>
    /// Kept as a separate non-inlined method, so the palette and ribbon types it touches are only
    /// loaded by the JIT when this body actually runs.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Reset_()
    {
        ObvovioPalette.ShowTab(null);
        // Only the Obvovio palette is resized, with 72 dip added to its width; the command and
        // plan insert palettes are hidden instead.
        if (ObvovioPalette.Set is { } sp) ApplyObvovioDefault(sp, extraDip: 72);
        if (PaletteCommands.Set is { } cs && cs.Visible) cs.Visible = false;
        if (PlanInsertPalette.Set is { } ps && ps.Visible) ps.Visible = false;
        Touch();
        AcadPropertyBridge.RibbonBuilder.RefreshToggleStates();
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor
            .WriteMessage("Elrotia: розмір палет скинуто до розумних норм.\n");
    }
}
