/*
 * Builds the project-notes inputs from project facts: a case-insensitive map of placeholder tokens
 * to fact values, a list of phrases switched on by boolean facts, and the indicator table as
 * string rows with its header first. Legacy notes are serialized to JSON, or null when absent or
 * empty.
 */
using System.Collections.Generic;
using System.Linq;
using Elrotia.Domain.Models;
using Elrotia.Domain.Trays;

namespace Elrotia.Domain.Sheets;

/// <summary>
/// Подстановки и флаги для блока примечаний по фактам проекта.
/// </summary>
public static class CoreNotesFacts
{
    /// <summary>
    /// Keys match ignoring case, so "$cat" also resolves; only Category is converted (through
    /// TechIndicators.Roman), other values pass unchanged.
    /// </summary>
    public static Dictionary<string, string> Subs(NoteFacts x) => new(StringComparer.OrdinalIgnoreCase)
    {
        ["$Cat"] = TechIndicators.Roman(x.Category),
        ["$Voltage"] = x.VoltageText,
        ["$Earthing"] = x.Earthing,
        ["$Cable"] = x.CableMarks,
        ["$SockH"] = x.SocketHeight,
        ["$SwitchH"] = x.SwitchHeight,
        ["$PanelH"] = x.PanelHeight,
        ["$Panels"] = x.PanelsText,
        ["$Power"] = x.CalcPowerKw,
        ["$Rcd"] = x.RcdMa,
        ["$Lighting"] = x.LightingNorm,
    };

    public static List<string> Flags(NoteFacts x)
    {
        var f = new List<string>();
        // Adds phrase p only when c is true, so the flags keep the order of the calls below.
        void A(bool c, string p) { if (c) f.Add(p); }

        A(x.Sockets, ActivePhrases.Sockets);
        A(x.Rcd, ActivePhrases.Rcd);
        A(x.Lighting, ActivePhrases.Lighting);
        A(x.EmergencyLighting, ActivePhrases.Emergency);
        // Earthing is compared with two constants; a value matching neither adds neither phrase.
        A(x.Earthing == TechIndicators.EarthingTnCs, ActivePhrases.TnCOnly);
        A(x.Earthing == TechIndicators.EarthingTnS, ActivePhrases.TnS);
        A(x.ThreePhase, ActivePhrases.ThreePhase);
        A(x.Production, ActivePhrases.Production);
        A(x.TxTask, ActivePhrases.TxTask);
        A(x.BuildingLoads, ActivePhrases.BldLoads);
        return f;
    }

    /// <summary>
    /// Таблица технико-экономических показателей — те же значения, что в ячейке индикаторов.
    /// Null — столбцов нет.
    /// </summary>
    public static List<string[]> Tep(Project p)
    {
        var t = TechIndicators.Build(p);
        // With no columns, callers get null rather than an empty table.
        if (t.Columns.Count == 0)
            return null;
        var r = new List<string[]> { t.Columns.ToArray() };
        // Each row becomes name, unit, then its values: "P", "kW", ["12","15"] gives
        // ["P","kW","12","15"].
        r.AddRange(t.Rows.Select(x => new[] { x.Name, x.Unit }.Concat(x.Values).ToArray()));
        return r;
    }

    /// <summary>Старый блок примечаний (Project.Notes) в JSON — обратная совместимость.</summary>
    public static string LegacyNotes(Project p) =>
        p.Notes is null ? null : System.Text.Json.JsonSerializer.Serialize(p.Notes);

    /// <summary>Примечания листов старой модели (Project.SheetNotes) в JSON — обратная совместимость.</summary>
    public static string LegacySheetNotes(Project p) =>
        p.SheetNotes.Count == 0 ? null : System.Text.Json.JsonSerializer.Serialize(p.SheetNotes);
}
