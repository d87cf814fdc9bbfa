/*
 * Lays out one panel's single-line diagram as scheme items. Build sizes the sheet from the group
 * count and draws the frame and title block. It then adds the incoming feed with its breaker and
 * labels, a horizontal bus, and one vertical column per group. Groups are sorted by number and
 * placed 48 units apart starting at x = 45. Each column stacks the same way from the bus down:
 * breaker, optional separate RCD, wire, cable label, then the load box and its text. Format prints
 * numbers with ru-RU decimal commas.
 */
using System;
using System.Linq;
using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;

namespace Elrotia.Drawing;

/// <summary>Построитель однолинейной схемы распределительного щита.</summary>
public sealed class PanelSchemeBuilder
{
    private const double GroupPitch = 48.0;
    private const double FirstGroupX = 45.0;
    private const double IncomingX = 20.0;
    /// <summary>
    /// Row heights of the diagram from the top down: feed start, incoming breaker, bus, group
    /// breaker, extra RCD, cable label and load box top.
    /// </summary>
    private const double YIncomingTop = 268.0;
    private const double YIncomingSym = 250.0;
    private const double YBus = 230.0;
    private const double YGroupSym = 208.0;
    private const double YProtExtra = 190.0;
    private const double YCableLbl = 175.0;
    private const double YLoadTop = 150.0;
    private const double LoadBoxW = 38.0;
    private const double LoadBoxH = 26.0;
    private const double HText = 2.5;
    private const double HSmall = 2.0;
    private const double HTitle = 3.5;

    private static readonly System.Globalization.CultureInfo Ru =
        System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Собирает документ схемы для выбранного щита.</summary>
    public SchemeDocument Build(Panel panel, SchemeTitleInfo title)
    {
        if (panel == null) throw new ArgumentNullException(nameof(panel));

        var doc = new SchemeDocument();

        // Columns follow the sorted order, not the group numbers: groups numbered 1, 2 and 5 sit
        // at x = 45, 93 and 141.
        var groups = panel.Groups.OrderBy(g => g.GroupNumber).ToList();
        // At least one column is reserved, so with no groups the bus still runs from x = 20 to 45
        // and the sheet keeps its minimum width.
        int n = Math.Max(groups.Count, 1);
        double lastCenter = FirstGroupX + (n - 1) * GroupPitch;
        double labelHalf = LoadBoxW / 2 + 15.0;
        double requiredWidth = lastCenter + labelHalf;
        // Width is the last column centre plus half a load box plus 15 for labels, plus the 20
        // left margin, but never below 297: five groups give 237 + 34 + 20 = 291, so 297; six give
        // 285 + 34 + 20 = 339.
        double W = Math.Max(297.0, requiredWidth + IncomingX);
        double H = 210.0;

        doc.SheetWidth = W;
        doc.SheetHeight = H;

        DrawTitleBlock(doc, title, W, H);

        // The feed wire stops 6 above the breaker centre and resumes 6 below it, leaving room for
        // the symbol.
        doc.Add(new SchemeLine(new Pt(IncomingX, YIncomingTop), new Pt(IncomingX, YIncomingSym + 6), SchemeLayer.Wire));
        // Pole count is collapsed to 3 or 1, matching the renderer's single three-or-more test.
        doc.Add(new SchemeSymbol(
            SymbolKind.IncomingBreaker,
            new Pt(IncomingX, YIncomingSym),
            panel.IncomingBreakerPoles >= 3 ? 3 : 1));
        doc.Add(new SchemeLine(new Pt(IncomingX, YIncomingSym - 6), new Pt(IncomingX, YBus), SchemeLayer.Wire));
        // With no rated current known, a blank placeholder is printed instead of a number.
        string incLabel = panel.IncomingBreakerCurrentA is { } inA
            ? "Iн = " + inA + (" А")
            : "Iн = _____ " + ("А");
        doc.Add(new SchemeText(new Pt(IncomingX - 4, YIncomingSym), incLabel, HText, SchemeLayer.Text, TextAnchor.MiddleRight));
        doc.Add(new SchemeText(new Pt(IncomingX, YIncomingTop + 3), Format(panel.CalculatedCurrentA, 1) + (" А"), HSmall, SchemeLayer.Text, TextAnchor.TopCenter));

        doc.Add(new SchemeText(new Pt(IncomingX - 4, YIncomingTop), "Ввод: ", HText, SchemeLayer.Text, TextAnchor.MiddleRight));

        doc.Add(new SchemeLine(new Pt(IncomingX, YBus), new Pt(lastCenter, YBus), SchemeLayer.Bus));

        for (int i = 0; i < groups.Count; i++)
        {
            double cx = FirstGroupX + i * GroupPitch;
            DrawGroup(doc, groups[i], cx);
        }

        if (groups.Count == 0)
        {
            // With no groups, a centred notice is written at the load-box row instead.
            doc.Add(new SchemeText(new Pt(W / 2, YLoadTop), " Групповых линий нет. ", HTitle, SchemeLayer.Text, TextAnchor.MiddleCenter));
        }

        return doc;
    }

    private void DrawGroup(SchemeDocument doc, PanelGroup g, double cx)
    {
        // Each column drops from the bus to 6 above the group breaker centre.
        doc.Add(new SchemeLine(new Pt(cx, YBus), new Pt(cx, YGroupSym + 6), SchemeLayer.Wire));
        // An RCD group still gets a plain breaker symbol here; the RCD itself is added as a second
        // symbol below it.
        var symKind = g.BreakerType == BreakerType.Rcbo ? SymbolKind.Rcbo : SymbolKind.GroupBreaker;
        int pl = g.BreakerPoles >= 3 ? 3 : 1;
        doc.Add(new SchemeSymbol(symKind, new Pt(cx, YGroupSym), pl));

        // Holds the Y where the wire to the load box starts: 202 below the breaker, or 184 below
        // the RCD when one is added.
        double skSc = YGroupSym - 6;

        if (g.BreakerType == BreakerType.Rcd)
        {
            doc.Add(new SchemeLine(new Pt(cx, skSc), new Pt(cx, YProtExtra + 6), SchemeLayer.Wire));
            doc.Add(new SchemeSymbol(SymbolKind.Rcd, new Pt(cx, YProtExtra), pl));
            skSc = YProtExtra - 6;
        }

        doc.Add(new SchemeLine(new Pt(cx, skSc), new Pt(cx, YLoadTop), SchemeLayer.Wire));

        // Reads e.g. "Лг 3, А-16", or "Лг 3, ВДТ-16" for an Rcbo; without a rated current only "Лг
        // 3".
        string lblPt = $"Лг {g.GroupNumber}";
        if (g.BreakerCurrentA is { } aP)
        {
            string dev = g.BreakerType == BreakerType.Rcbo ? "ВДТ" : "А";
            lblPt += $", {dev}-{aP}";
        }
        doc.Add(new SchemeText(new Pt(cx + 4, YGroupSym), lblPt, HSmall, SchemeLayer.Text, TextAnchor.MiddleLeft));

        string cbLine = CableText(g);
        // Length is appended only when known and positive, rounded to whole units: 23.6 gives "
        // L=24 м".
        if (g.CableLengthM is { } len && len > 0)
            cbLine += "  L=" + Format(len, 0) + " м";
        doc.Add(new SchemeText(new Pt(cx + 3, YCableLbl), cbLine, HSmall, SchemeLayer.Text, TextAnchor.MiddleLeft));

        // The box is centred on the column and hangs below YLoadTop, spanning x from cx − 19 to cx
        // + 19 and y from 124 to 150.
        var box = new Pt(cx - LoadBoxW / 2, YLoadTop - LoadBoxH);
        doc.Add(new SchemeRect(box, LoadBoxW, LoadBoxH));
        doc.Add(new SchemeText(new Pt(cx - LoadBoxW / 2, YLoadTop + 3), $"Гр {g.GroupNumber}", HText, SchemeLayer.Text, TextAnchor.BaselineLeft));

        // Phases without a label yield an empty string, and no phase text is added.
        string phase = PhaseText(g.Phase);
        if (phase.Length > 0)
            doc.Add(new SchemeText(new Pt(cx + LoadBoxW / 2, YLoadTop + 3), phase, HText, SchemeLayer.Text, TextAnchor.MiddleRight));

        // Three text rows inside the box, at y = 145, 138 and 132: receivers (cut to 22
        // characters), power, then current.
        double ty = YLoadTop - 5.0;
        string loadPt = receiversText(g);
        doc.Add(new SchemeText(new Pt(cx, ty), Trim(loadPt, 22), HSmall, SchemeLayer.Text, TextAnchor.TopCenter));
        ty -= 7;

        doc.Add(new SchemeText(new Pt(cx, ty), "P=" + Format(g.CalculatedPowerKw, 2) + " кВт", HSmall, SchemeLayer.Text, TextAnchor.TopCenter));
        ty -= 6;

        doc.Add(new SchemeText(new Pt(cx, ty), "I=" + Format(g.CalculatedCurrentA, 2) + " А", HSmall, SchemeLayer.Text, TextAnchor.TopCenter));

        // The voltage drop line goes 4 below the box bottom, at y = 120, and only when a value
        // exists.
        if (g.VoltageDropPercent is { } du)
            doc.Add(new SchemeText(new Pt(cx, YLoadTop - LoadBoxH - 4),
                /* ДU % */ "dU=" + Format(du, 2) + "%", HSmall, SchemeLayer.Text, TextAnchor.TopCenter));
    }

    private void DrawTitleBlock(SchemeDocument doc, SchemeTitleInfo t, double W, double H)
    {
        // The outer border is the full sheet; the inner frame leaves 20 on the left and 5 on the
        // other sides, ending at W − 5 and H − 5.
        doc.Add(new SchemeRect(new Pt(0, 0), W, H, SchemeLayer.Frame));
        doc.Add(new SchemeRect(new Pt(IncomingX, 5), W - 25, H - 10, SchemeLayer.Frame));

        // The title block is 185 × 55 in the lower-right corner of the inner frame: for W = 297 it
        // starts at x = 107.
        double bx = W - 5 - 185;
        double by = 5;
        doc.Add(new SchemeRect(new Pt(bx, by), 185, 55, SchemeLayer.Title));
        // Four dividers split the block into five 11-high rows, whose centres 54.5, 43.5, 32.5,
        // 21.5 and 10.5 match the py values of the signature rows.
        double[] lines = { by + 11, by + 22, by + 33, by + 44 };
        foreach (double ly in lines)
            doc.Add(new SchemeLine(new Pt(bx, ly), new Pt(bx + 185, ly), SchemeLayer.Title));

        // The left 65 units hold the five signature rows; the project texts start 4 right of this
        // divider.
        double divX = bx + 65;
        doc.Add(new SchemeLine(new Pt(divX, by), new Pt(divX, by + 55), SchemeLayer.Title));
        // The top line shows the project code, falling back to the project name when the code is
        // blank.
        doc.Add(new SchemeText(new Pt(divX + 4, by + 55 - 6), string.IsNullOrWhiteSpace(t.ProjectCode)
            ? t.ProjectName : t.ProjectCode, HTitle, SchemeLayer.Title, TextAnchor.MiddleLeft));
        doc.Add(new SchemeText(new Pt(divX + 4, by + 28), Trim(t.ProjectName, 40), HText, SchemeLayer.Title, TextAnchor.MiddleLeft));
        doc.Add(new SchemeText(new Pt(divX + 4, by + 16), t.SheetTitle + " / " + t.PanelName, HText, SchemeLayer.Title, TextAnchor.MiddleLeft));

        (string lab, string val)[] rows =
        {
            ("Разраб.", t.Designer),
            ("Пров.", t.Checker),
            ("ГИП", t.ChiefEngineer),
            ("Н.контр.", t.NormController),
            ("Утв.", t.Approver),
        };
        for (int i = 0; i < rows.Length; i++)
        {
            double py = by + 55 - 5.5 - i * 11.0;
            doc.Add(new SchemeText(new Pt(bx + 2, py), rows[i].lab, HSmall, SchemeLayer.Title, TextAnchor.MiddleLeft));
            // Names are cut to 18 characters; null names pass through Trim unchanged.
            doc.Add(new SchemeText(new Pt(bx + 22, py), Trim(rows[i].val, 18), HSmall, SchemeLayer.Title, TextAnchor.MiddleLeft));
        }

        doc.Add(new SchemeText(new Pt(divX + 4, by + 6),
            "Стадия: " + t.Stage + " / Дата: " + t.Date, HSmall, SchemeLayer.Title, TextAnchor.MiddleLeft));
    }

    private static string CableText(PanelGroup g)
    {
        // The count passed to the catalogue label is 5 for three or more poles, otherwise 3.
        int phases = g.BreakerPoles >= 3 ? 5 : 3;
        // The section is printed with two decimals below 1 and one decimal otherwise: 0.75 gives
        // "0,75", 2.5 gives "2,5". Without a positive section only the cable type is returned.
        if (g.CableSectionMm2 is double s && s > 0)
            return CableCatalog.Label(g.CableType, phases, Format(s, s < 1 ? 2 : 1), g.CableParallel);
        return g.CableType;
    }

    private static string receiversText(PanelGroup g)
    {
        // With no receivers this falls back to the description, or an empty string; three
        // receivers give the first name followed by " и ещё 2".
        if (g.Receivers.Count == 0) return g.Description ?? "";
        if (g.Receivers.Count == 1) return g.Receivers[0].Name;
        return g.Receivers[0].Name + $" и ещё {g.Receivers.Count - 1}";
    }

    private static string PhaseText(PhaseLeg phase)
    {
        return phase switch
        {
            PhaseLeg.A => "L1",
            PhaseLeg.B => "L2",
            PhaseLeg.C => "L3",
            PhaseLeg.ABC => "3ф",
            _ => "",
        };
    }

    /// <summary>
    /// Longer strings keep n − 1 characters plus an ellipsis, so the result is exactly n long;
    /// null, empty or short strings are returned as is.
    /// </summary>
    private static string Trim(string s, int n) =>
        !string.IsNullOrEmpty(s) && s.Length > n ? s.Substring(0, n - 1) + "…" : s;

    /// <summary>
    /// The format string is built with invariant digits, e.g. "F2", and applied with ru-RU, so
    /// 3.456 prints as "3,46".
    /// </summary>
    private static string Format(double x, int dec) =>
        x.ToString("F" + dec.ToString(System.Globalization.CultureInfo.InvariantCulture), Ru);
}
