/*
 * Builds the starting short-circuit point at the 400 V bus from supply data. The upstream system
 * impedance comes from short-circuit power, from current on the high-voltage side, or is taken as
 * zero. The transformer's positive-sequence impedance is added to it. The zero-sequence impedance
 * comes from the passport, from a delta winding, or from the YynZ0 table for star windings. Each
 * assumption or gap becomes a ScNote on the returned point, and an element list records the supply
 * and transformer rows for reporting.
 */
using System.Globalization;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Calc.Impedance;
using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;

namespace Elrotia.Domain.Calc.ShortCircuit;

public sealed partial class ScNetwork
{
    /// <summary>
    /// Looks up the rated power by exact match, and any rating not listed gives null. Only the 1000
    /// kVA row depends on ukPercent: YynZ0(1000, 8) gives X = 72.8 and YynZ0(1000, 6) gives 60.6.
    /// </summary>
    public static Zc? YynZ0(double snKva, double ukPercent) => snKva switch
    {
        100 => new(253.9, 581.8), 160 => new(150.8, 367), 250 => new(96.5, 234.9),
        400 => new(55.6, 148.7), 630 => new(30.3, 96.2), 1000 => new(19.1, ukPercent >= 7 ? 72.8 : 60.6),
        1600 => new(12.9, 41), _ => null
    };

    /// <summary>
    /// Returns a fixed remark for the four listed ratings and null for any other. BuildSource
    /// appends it to the missing zero-sequence note for star windings.
    /// </summary>
    public static string? YynZ0Searched(double snKva) =>
        snKva is 1250 or 2000 or 2500 or 3150 ? "в таблице нет значения — принимаю x(1) = 5,4% (0,0,4)" : null;

    /// <summary>
    /// Failures that yield no point add a note to notes and return null. A point that is built
    /// carries its own notes instead.
    /// </summary>
    public static ScPoint? BuildSource(SupplyData? s, List<ScNote> notes, ScOptions? opts = null)
    {
        if (s == null) { notes.Add(new(ValueOrigin.Missing, "Источник питания сети не задан — внешние сети расчет не вел")); return null; }
        if (s.Transformer == null)
        {
            // Without a transformer, only a positive intake current gives a point, as a purely
            // reactive 400/(√3·Ik): Ik = 10 gives X ≈ 23.09. That value is passed twice, no
            // zero-sequence value is set, and Ik1Unknown is raised.
            if (s.SourceKind == SourceKind.IkAtIntakeKa && s.SourceValue is > 0)
            {
                var zs = new Zc(0, 400 / (Sqrt3 * s.SourceValue.Value));
                return new ScPoint("Шина ПКМ", zs, null, zs, null, false,
                      [new(ValueOrigin.Assumption, $"До шины ПКМ задан iк₋= {s.SourceValue:0.##} кА ПК{s.SourceNote} (ге идеальное сопротивление сети)"),
                       new(ValueOrigin.Missing, "Трансформатор ('ТК) не задан — ток Ik1 не определен и вычисляет p₋₂ p=p₋₂ (расчётса p₋₂ — в линии входного СП)")])
                  { Opts = opts ?? ScOptions.From(DesignSettings.Current), Ik1Unknown = true, Elements = [new ScElement("Шина ПКМ", "iк₋= " +
                       s.SourceValue.Value.ToString("0.##", CultureInfo.GetCultureInfo("ru-RU")) + " кА (из ПКМ)",
                       "ГОСТ 21.614", zs, null, zs, null, 0, 0)]};
            }
            notes.Add(new ScNote(ValueOrigin.Missing, "Трансформатор ('ТК) не задан — расчётный пункт не построен (data ДО ЧАСТИОРУ)"));
            return null;
        }
        var tr = s.Transformer;
        var lines = new List<ScNote>();
        var ru = CultureInfo.GetCultureInfo("ru-RU");
        Zc systemZ;
        string sourceText;
        // A source kind whose value is missing or not positive falls to default, which treats the
        // upstream network as zero impedance and notes that assumption.
        switch (s.SourceKind) {
            case SourceKind.ShortCircuitPowerMva when s.SourceValue is > 0: {
                systemZ = Gost28249.SystemBySk(s.SourceValue.Value, 400);
                sourceText = $"Мощность КЗ Sк = {Fmt(s.SourceValue.Value, "0.0")} МВА по {NoteText(s.SourceNote)} (Я0.0.1: Uс=Uн·кему по напряжению класса в САЯ)";
                break; }
            case SourceKind.IkAtHvKa when s.SourceValue is > 0: {
                var uq = Gost28249.AverageHvKv(tr.U1Kv);
                systemZ = Gost28249.SystemByIkHv(s.SourceValue.Value, uq, 400);
                sourceText = $"Iк₋ = {Fmt(s.SourceValue.Value, "0.##")} кА на вторичной обмотке пересчитан на {Fmt(uq, "0.0")} (кВ) по {NoteText(s.SourceNote)}: Sкс={Fmt(Sqrt3 * uq * s.SourceValue.Value, "0.0")} МВА";
                break; }
            default: {
                systemZ = Zc.Zero;
                sourceText = "питающая сеть не была заполнена";
                lines.Add(new(ValueOrigin.Assumption, "Z1с=0 — данные вторичной обмотки (за трансформатором), ток к-з не задан; в регистр IkCalc по t1, t2 через сдвиг и x1 в Z1с=0 (чистая грелка); СП в последние (по условиям образования трансформатуры ТП, замене трансформатора и схемой z1)"));
                break; }
        }
        TransformerZ z;
        // Only ArgumentException becomes a note and a null result. Other exceptions from Compute
        // propagate.
        try { z = TransformerImpedance.Compute(tr, 400); }
        catch (ArgumentException) { notes.Add(new(ValueOrigin.Missing, "Данные трансформатора ('ТК) введены с ошибкой — сопротивление круга к-з не определено")); return null; }
        Zc trZ;
        // R and X are used only when both are known. Otherwise the magnitude z.Z is taken as
        // purely reactive.
        if (z.R is { } r && z.X is { } xv) trZ = new Zc(r, xv);
        else
        {
            trZ = new Zc(0, z.Z);
            lines.Add(new(ValueOrigin.Missing, "Z'T не определено — х.Шп.Мр[т.Бич]м (см. учет до предыда 'ДЗ × x1')"));
        }
        if (s.TransformerCount > 1) lines.Add(new(ValueOrigin.Assumption, $"В РП смонтированы {s.TransformerCount} трансформатора — расчет ведется по одному"));
        Zc? z0 = null;
        // The connection is compared with spaces removed and in upper case. An empty one becomes
        // Dyn11, and the data is copied with that connection so later texts show it.
        string conn = (tr.Connection ?? "").Replace(" ", "").ToUpperInvariant();
        if (conn.Length == 0) { conn = "Dyn11"; tr = new TransformerData { CatalogKey = tr.CatalogKey, Type = tr.Type, SnKva = tr.SnKva, U1Kv = tr.U1Kv, U2Kv = tr.U2Kv, UkPercent = tr.UkPercent, PkW = tr.PkW, P0W = tr.P0W, Connection = "Dyn11", R0mOhm = tr.R0mOhm, X0mOhm = tr.X0mOhm, Confirmed = tr.Confirmed, Source = tr.Source }; lines.Add(new(ValueOrigin.Assumption, "Схема соединения обмотки не задана — принят 'Dyn11'"));}
        // The zero-sequence source is chosen in priority order: passport R0 and X0 when both are
        // set, then z0 = trZ for a delta winding (Latin D or Cyrillic Д), then the YynZ0 table for
        // star windings (Y or У).
        if (tr.R0mOhm is { } r0 && tr.X0mOhm is { } x0) z0 = new(r0, x0);
        else if (conn.StartsWith("D") || conn.StartsWith("Д")) z0 = trZ;
        else if ((conn.StartsWith("Y") || conn.StartsWith("У")) && YynZ0(tr.SnKva, tr.UkPercent) is { } y) {
            z0 = y; lines.Add(new(ValueOrigin.Assumption, $"Сопротивление нулевой последовательности {tr.Connection} {tr.SnKva:0.#} кВА принято по таблице р.26-1: z₀ = {y.R:0.0} + j({y.X:0.0}" + ") мОм"));}
        if (z0 == null && !lines.Any(n => n.Text.StartsWith("Сопротивления нулевой последовательности"))) {
            var searched = conn.StartsWith("Y") || conn.StartsWith("У") ? YynZ0Searched(tr.SnKva) : null;
            lines.Add(new(ValueOrigin.Missing, "Сопротивление нулевой последовательности " + (conn.Length > 0 ? tr.Connection : "(схема не задана)") +
                " трансформатора ('ТК) не хватает — потому многофазное КЗ не рассчитывается" +
                (searched != null ? $" (Sн = {tr.SnKva:0.#} кВА: {searched})" : "")));
        }
        var z1 = systemZ + trZ;
        // loop is |2·z1 + z0| / 3, or 0 without z0. For example, z1 = z0 = 2 + j10 gives |6 + j30|
        // ≈ 30.59, so loop ≈ 10.20.
        double loop = z0 is { } zz ? (2 * z1 + zz).Abs / 3 : 0;
        string z0Basis;
        // Picks the basis text with the same priority as the z0 choice above.
        if (tr.R0mOhm != null && tr.X0mOhm != null) z0Basis = "z₀ по паспорту трансформатора";
        else if (conn.StartsWith("D") || conn.StartsWith("Д")) z0Basis = "z₀ = z₁ (схема D)";
        else z0Basis = z0 == null ? "z₀ не определено" : "z₀ по таблице р.26-1";
        var elements = new List<ScElement>
        {
            new ScElement("Питающая сеть", sourceText, "ГОСТ 28249", systemZ, Zc.Zero, systemZ, Zc.Zero, 0, 0)
        };
        var trName = "Трансформатор" + (s.TransformerCount > 1 ? " (один из параллельных)" : "");
        var trData = $"{(string.IsNullOrWhiteSpace(tr.Type) ? "" : tr.Type + " ")}{tr.Connection}, Sн = {Fmt(tr.SnKva, "0.0")} кВА, uк = {Fmt(tr.UkPercent, "0.##")} %";
        var pk = tr.PkW is { } w ? ", Pк = " + Fmt(w, "0.#") + " Вт" : ", Pк не задано";
        elements.Add(new ScElement(trName, trData + pk, "ГОСТ 28249, " + z0Basis, trZ, z0, trZ, z0, loop, loop));
        // Both impedance pairs and both loop values are equal here. When opts is null, options
        // come from DesignSettings.Current.
        return new ScPoint("Шина 0,4 кВ", z1, z0, z1, z0, true, lines)
        {
            Opts = opts ?? ScOptions.From(DesignSettings.Current), LoopArithMax = loop, LoopArithMin = loop, Elements = elements
        };

        // Formats with the ru-RU culture, so decimals print with a comma.
        string Fmt(double d, string f = "0.###") => d.ToString(f, ru);
    }
}
