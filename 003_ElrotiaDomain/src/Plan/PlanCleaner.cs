/*
 * Sorts the item groups of a drawing, each given as layer, entity type, block name and count, into
 * plan part kinds, and decides which groups to keep. Decide turns each group into a display text,
 * using TypeText or a "block:" prefix, and a kind from Guess, which falls back on ByLayer's
 * substring table. It then applies remembered keep decisions, keyed by Key(layer, what), before
 * falling back on defaults by kind. DropOldGuesses prunes stored drop decisions from that same
 * kind of memory, and AxisStubs is a separate geometry helper for axis lines that end in bubbles.
 */
using System;
using System.Linq;

namespace Elrotia.Domain.Plan;

/// <summary>
/// One row of the keep decision; Remembered is true when Keep was taken from the memory dictionary
/// rather than computed from Kind.
/// </summary>
public sealed record PlanGroup (
    String Key,
    String Layer,
    String What,
    int Count,
    PlanPartKind Kind,
    bool Keep,
    bool Remembered = false);

public static class PlanCleaner {
    public const string RoomTag = "ROOMTAG";
    /// <summary>
    /// Keys starting with "#" are skipped by DropOldGuesses, so these marker keys can share the
    /// memory dictionary with layer|what keys.
    /// </summary>
    public const string TrimAxesKey = "#" + "обрезать" + " оси";
    public const string RulesVersionKey = "#" + "правила 2";

    /// <summary>
    /// Matching is case-insensitive, and unlisted names come back lowercased; a null name throws on
    /// ToUpperInvariant.
    /// </summary>
    public static string TypeText(string dxf) {
        return dxf.ToUpperInvariant() switch {
            "LINE" => "линия",
            "POLYLINE" or "LWPOLYLINE" => "полилиния",
            "SPLINE" => "сплайн",
            "TEXT" => "текст",
            "MTEXT" => "многострочный текст",
            "INSERT" => "вставка",
            "HATCH" => "штриховка",
            "DIMENSION" => "размерные линии",
            "ARC" => "дуга",
            "CIRCLE" => "окружность",
            "ELLIPSE" => "эллипс",
            "LEADER" or "MULTILEADER" => "выноски",
            "BODY" or "MESH" or "3DSOLID" or "REGION" or "SURFACE" => "тела",
            "ATTRIB" => "атрибут",
            "SOLID" or "TRACE" => "заливка",
            "POINT" => "точка",
            "WIPEOUT" => "рамка изображения",
            "IMAGE" => "изображение",
            "VIEWPORT" => "видовой экран",
            "TABLE" or "ACAD_TABLE" => "таблица",
            "MLINE" => "мультилиния",
            RoomTag => "помещение",
            _ => dxf.ToLowerInvariant()
        };
    }

    /// <summary>
    /// The entity type alone decides dimensions, solids and leaders; after that the layer wins. For
    /// example, TEXT on an axis layer stays Axes, TEXT on a wall layer becomes Texts, and an INSERT
    /// on an unmatched layer with no matching block name becomes Equipment.
    /// </summary>
    public static PlanPartKind Guess(string layer, string dxf, string block = null) {
        var entity = dxf.ToUpperInvariant();
        if (entity == "DIMENSION") return PlanPartKind.Dimensions;
        if (entity is "3DSOLID" or "BODY" or "REGION" or "SURFACE" or "MESH") return PlanPartKind.Solids;
        if (entity is "LEADER" or "MULTILEADER") return PlanPartKind.Leaders;

        var l = ByLayer(layer);
        if (entity == RoomTag) {
            if (l is PlanPartKind.Axes or PlanPartKind.Dimensions or PlanPartKind.Equipment
                or PlanPartKind.Engineering or PlanPartKind.Frame or PlanPartKind.TechEquipment)
                return l == PlanPartKind.TechEquipment ? PlanPartKind.Texts : l;
            return PlanPartKind.RoomNumbers;
        }
        if (entity == "HATCH") return l is PlanPartKind.Axes or PlanPartKind.RoomNumbers ? l : PlanPartKind.Hatch;
        if (entity is "TEXT" or "MTEXT" or "ATTRIB") return l is PlanPartKind.Axes or PlanPartKind.RoomNumbers or PlanPartKind.Engineering or PlanPartKind.Frame or PlanPartKind.Marks ? l : PlanPartKind.Texts;
        if (l != PlanPartKind.Unknown) return l;
        if (entity == "INSERT") {
            var byBlock = ByLayer(block ?? "");
            return byBlock == PlanPartKind.Unknown ? PlanPartKind.Equipment : byBlock;
        }
        return PlanPartKind.Unknown;
    }

    /// <summary>
    /// The first LayerWords entry with a word contained in the lowercased name wins, so order
    /// decides ties: "стены_размеры" contains "разм" and becomes Dimensions, not Walls.
    /// </summary>
    static PlanPartKind ByLayer(string name) {
        var n = name.ToLowerInvariant();
        foreach (var (kind, words) in LayerWords)
            foreach (var w in words)
                if (n.Contains(w)) return kind;
        return PlanPartKind.Unknown;
    }

    /// <summary>
    /// Relies on PlanPartKind's numeric order, covering every kind declared from Walls through
    /// Openings.
    /// </summary>
    public static bool IsArchitecture(PlanPartKind k) => k is >= PlanPartKind.Walls and <= PlanPartKind.Openings;

    public static string KindText(PlanPartKind k) => k switch {
        PlanPartKind.Walls => "стены",
        PlanPartKind.Partitions => "перегородки",
        PlanPartKind.Columns => "колонны",
        PlanPartKind.Axes => "оси",
        PlanPartKind.RoomNumbers => "номера помещений",
        PlanPartKind.Windows => "окна",
        PlanPartKind.Doors => "двери",
        PlanPartKind.Stairs => "лестницы",
        PlanPartKind.Openings => "проёмы",
        PlanPartKind.Dimensions => "размерные линии",
        PlanPartKind.Texts => "текст",
        PlanPartKind.Hatch => "штриховка",
        PlanPartKind.Floors => "полы",
        PlanPartKind.Equipment => "оборудование",
        PlanPartKind.Engineering => "инженерные системы",
        PlanPartKind.Frame => "рамка чертежа",
        PlanPartKind.Marks => "подписи",
        PlanPartKind.Leaders => "выноски",
        PlanPartKind.Solids => "тела",
        PlanPartKind.TechEquipment => "техническое оборудование",
        _ => "прочее"
    };

    public static string Key(string layer, string what) => layer + "|" + what;

    /// <summary>
    /// Removes remembered "drop" decisions for drawing items on technical-equipment layers
    /// (texts, dimensions and similar are left alone), unless the rules version mark is already stored.
    /// Returns the removed keys.
    /// </summary>
    public static System.Collections.Generic.List<string> DropOldGuesses(
        System.Collections.Generic.IDictionary<string, bool> memory) {
        var dropped = new System.Collections.Generic.List<string>();
        // When the marker key is already stored, nothing is removed and the returned list is
        // empty.
        if (memory.ContainsKey(RulesVersionKey)) return dropped;
        foreach (var item in memory) {
            var split = item.Key.LastIndexOf('|');
            // Only drop decisions (false) whose key has a non-empty layer part before the last '|'
            // are candidates.
            if (item.Value || split <= 0) continue;
            if (item.Key.StartsWith("#", System.StringComparison.Ordinal)) continue;
            var kind = ByLayer(item.Key[..split]);
            var what = item.Key[(split + 1)..];
            // Example: "комм_сети|линия" = false matches "комм" but not the earlier "коммуникац",
            // so it is TechEquipment and gets removed; "комм_сети|текст" stays because "текст" is
            // in NotEquipment.
            if (kind != PlanPartKind.TechEquipment || NotEquipment.Contains(what)) continue;
            dropped.Add(item.Key);
        }
        // Removal happens after the enumeration, because changing a dictionary while enumerating
        // it throws.
        foreach (var key in dropped) memory.Remove(key);
        return dropped;
    }

    public static bool IsAxisLayer(string layer) => ByLayer(layer) == PlanPartKind.Axes;

    /// <summary>
    /// For each end of the polyline, finds the nearest bubble within 1.6 radii of the end and
    /// returns a stub that starts on the bubble's circle and runs lengthInRadii radii toward the
    /// next vertex. Example: r = 1, end (0,0), next (10,0) gives the stub (1,0) to (3.5,0).
    /// </summary>
    public static System.Collections.Generic.List<(P2 from, P2 to)> AxisStubs(
        System.Collections.Generic.IReadOnlyList<P2> line,
        System.Collections.Generic.IReadOnlyList<(P2 center, double r)> bubbles,
        double lengthInRadii = 2.5) {
        var result = new System.Collections.Generic.List<(P2, P2)>();
        if (line.Count < 2) return result;
        (P2 at, P2 towards)[] ends = [(line[0], line[1]), (line[^1], line[^2])];
        foreach (var (at, towards) in ends) {
            var length = at.DistanceTo(towards);
            // A zero-length end segment has no direction and would divide by zero below.
            if (length < 1e-9) continue;
            (P2 center, double r)? hit = null;
            foreach (var b in bubbles)
                if (at.DistanceTo(b.center) <= b.r * 1.6 && (hit is null || at.DistanceTo(b.center) < at.DistanceTo(hit.Value.center)))
                    hit = b;
            if (hit is not { } bubble) continue;
            var dx = (towards.X - at.X) / length;
            var dy = (towards.Y - at.Y) / length;
            // An end already within 15% of the radius from the circle is used as is; otherwise the
            // circle point along the line's direction is used.
            var on = Math.Abs(at.DistanceTo(bubble.center) - bubble.r) <= bubble.r * 0.15
                ? at
                : new P2(bubble.center.X + dx * bubble.r, bubble.center.Y + dy * bubble.r);
            var wanted = bubble.r * lengthInRadii;
            // A two-point line whose far end is within 5% beyond the stub length is kept whole up
            // to that end instead of being extended past it.
            if (on.DistanceTo(at.Equals(line[0]) ? line[^1] : line[0]) <= wanted * 1.05 && line.Count == 2)
                result.Add((on, towards));
            else
                result.Add((on, new P2(on.X + dx * wanted, on.Y + dy * wanted)));
        }
        return result;
    }

    /// <summary>
    /// Order matters because ByLayer returns the first hit, so the second Engineering entry's
    /// "слаботочк" is never reached; broad words such as "red" or "пол" match inside longer layer
    /// names.
    /// </summary>
    static readonly (PlanPartKind, string[])[] LayerWords = [
        (PlanPartKind.Dimensions, ["разм", "dim", "вынос", "вменный"]),
        (PlanPartKind.Engineering, ["слаботочк"]),
        (PlanPartKind.Partitions, ["перегор", "midpart"]),
        (PlanPartKind.Walls, ["стен", "wall", "коммуникац", "элемент"]),
        (PlanPartKind.Columns, ["колон", "column", "пилон"]),
        (PlanPartKind.Windows, ["окн", "window", "остеклен", "фасад"]),
        (PlanPartKind.Doors, ["двер", "door", "ворот"]),
        (PlanPartKind.Stairs, ["лестниц", "пандус", "stair", "лифт", "эскалатор"]),
        (PlanPartKind.Openings, ["проём", "проем", "отверст", "прям"]),
        (PlanPartKind.Axes, ["оси", "axis", "red", "grid", "center"]),
        (PlanPartKind.RoomNumbers, ["ном", "index", "room", "nomer", "pom"]),
        (PlanPartKind.Hatch, ["штриф", "штрих", "hatch"]),
        (PlanPartKind.Floors, ["пол", "устр", "чист", "marker", "перекр"]),
        (PlanPartKind.Frame, ["рамка", "frame", "штамп", "штемп", "formats", "values", "виза"]),
        (PlanPartKind.Marks, ["подпис", "марк", "noname"]),
        (PlanPartKind.Leaders, ["выноск", "leader"]),
        (PlanPartKind.TechEquipment, ["слу", "куи", "автоматик", "комм"]),
        (PlanPartKind.Equipment, ["обор", "equipment", "мебел", "furniture", "птр", "кухон", "навес", "seat"]),
        (PlanPartKind.Engineering, ["вентил", "вент", "конструкц", "конструктив", "топограф", "отдел", "дорож", "слаботочк", "дрен"]),
        (PlanPartKind.Texts, ["текст", "text", "подзаг", "имя", "номер"]),
        (PlanPartKind.Solids, ["тело"])
    ];

    /// <summary>
    /// Holds TypeText display texts; DropOldGuesses compares the part after '|' against them
    /// ordinally.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> NotEquipment = new(System.StringComparer.Ordinal) {
        "текст", "многострочный текст", "размерные линии", "штриховка", "выноски", "помещение", "тела", "атрибут"
    };

    /// <summary>
    /// Results come back with kept groups first, then sorted by layer name (culture-aware,
    /// case-insensitive), then by larger count.
    /// </summary>
    public static System.Collections.Generic.List<PlanGroup> Decide(
        System.Collections.Generic.IEnumerable<(string layer, string entity, string block, int count)> groups,
        System.Collections.Generic.IReadOnlyDictionary<string, bool> remembered = null) {
        var guessed = groups
            .Select(g => {
                // Any non-empty block name makes the group "block:name" whatever the entity type,
                // so different blocks on one layer stay separate groups.
                var gave = g.block is { Length: > 0 };
                var what = gave ? "block:" + g.block : TypeText(g.entity);
                var kind = Guess(g.layer, g.entity, g.block);
                return (g.layer, what, count: g.count, kind);
            })
            .ToList();
        var hasWalls = false; // walls found? then unknown groups are extras and architecture-like blocks on unknown layers count as equipment
        foreach (var row in guessed) if (row.kind is PlanPartKind.Walls or PlanPartKind.Partitions) hasWalls = true;
        // Example: block "window_A" on layer "0" is guessed Windows from its name, but once walls
        // exist it is turned into Equipment and is no longer kept by default.
        if (hasWalls)
            guessed = guessed
                .Select(row => row.what.StartsWith("block:", System.StringComparison.Ordinal) && IsArchitecture(row.kind) && ByLayer(row.layer) == PlanPartKind.Unknown
                    ? (row.layer, row.what, row.count, PlanPartKind.Equipment)
                    : row)
                .ToList();

        var result = new System.Collections.Generic.List<PlanGroup>();
        foreach (var g in guessed) {
            var key = Key(g.layer, g.what);
            // A remembered decision overrides the default even when the guessed kind has changed
            // since it was stored.
            if (remembered != null && remembered.TryGetValue(key, out var keep))
                result.Add(new PlanGroup(key, g.layer, g.what, g.count, g.kind, keep, Remembered: true));
            else {
                // Without a memory entry, architecture and technical equipment are kept, other
                // known kinds are dropped, and unknown kinds are kept only when no walls or
                // partitions were found.
                var kept = g.kind == PlanPartKind.Unknown
                    ? !hasWalls
                    : (IsArchitecture(g.kind) || g.kind == PlanPartKind.TechEquipment);
                result.Add(new PlanGroup(key, g.layer, g.what, g.count, g.kind, kept));
            }
        }
        return result
            .OrderByDescending(x => x.Keep)
            .ThenBy(x => x.Layer, System.StringComparer.CurrentCultureIgnoreCase)
            .ThenByDescending(x => x.Count)
            .ToList();
    }
}
