/*
 * Turns tray routes into a bill of materials, notes and info lines. Route points within snapM of
 * each other are merged into shared nodes, and each node records the unit directions of the
 * segments leaving it. The number of these arms and the angles between them choose a corner,
 * reducer, tee or cross, and trays at different levels get vertical branches. After that, each
 * tray's drops are handled, trays and covers are ordered in 3 m sections including the vertical
 * runs collected along the way, and supports and studs are sized by mass. Every item goes through
 * the local Add.
 */
using System.Globalization;
using Elrotia.Domain.Plan;

namespace Elrotia.Domain.Trays;

public static class TrayParts {
  /// <summary>
  /// Appended only to part names. The origin passed to Add leaves it out, so notes about missing
  /// codes stay short.
  /// </summary>
  const string KitTail = " (в комплекте с крепежом и соединительными пластинами)";
  /// <summary>
  /// Russian culture prints numbers in notes with a decimal comma, so 1.5 appears as 1,5.
  /// </summary>
  static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

  /// <summary>
  /// Подсчитывает комплектующие, длину и заметки по набору трасс. snapM - радиус «стыка»:
  /// ближе этого к узлу участки считаются одной линией.
  /// </summary>
  public static TrayPartsResult Compute(IReadOnlyList<TrayLine> trays, double snapM = 0.2,
    IReadOnlyDictionary<long, double>? massKgPerM = null) {
    var notes = new List<string>();
    var info = new List<string>();
    // The key includes name, unit and series, so one code under two names becomes two rows;
    // TrayPartsResult.Count adds them back together.
    var count = new Dictionary<(int Group, string Name, string Code, string Unit, string Series), double>();
    void Add(int group, string name, string? code, string unit, double perUnit, string origin, string series = "S5 Combitech") {
      // A null code is never counted. Instead the origin text becomes a note, and duplicate notes
      // are removed when the result is built.
      if (code is null) { notes.Add($"{origin}: артикул не найден - заказать отдельно"); return; }
      var key = (group, name, code, unit, series);
      count[key] = (count.TryGetValue(key, out var c) ? c : 0) + perUnit;
    }

    // Общие узлы: соседние точки (в радиусе snapM) - одна вершина.
    var nodes = new List<(P2 P, List<Stub> Arms)>();
    // A linear scan returns the first node within snapM, so merging depends on insertion order. A
    // node keeps its first point, so a chain of points each 0.15 m apart can end up in different
    // nodes even with snapM 0.2.
    int Node(P2 p) {
      for (int i = 0; i < nodes.Count; i++) if (nodes[i].P.DistanceTo(p) <= snapM) return i;
      nodes.Add((p, new List<Stub>()));
      return nodes.Count - 1;
    }
    // Участок, уходящий из вершины, - единичный вектор направления.
    void Neighbor(int node, int tray, P2 at, P2 toward) {
      // Arms are stored as unit vectors, so the dot product of two arms is the cosine of the angle
      // between them. The 0.999 threshold below treats directions less than about 2.6° apart as
      // the same.
      var dx = toward.X - at.X;
      var dy = toward.Y - at.Y;
      var len = double.Hypot(dx, dy);
      if (len < 1e-9) return;                                // совпадающие точки - не участок
      dx /= len;
      dy /= len;
      // Участок той же трассы в том же направлении учитывается один раз.
      if (nodes[node].Arms.Any(a => a.Tray == tray && a.Dx * dx + a.Dy * dy > 0.999)) return;
      nodes[node].Arms.Add(new Stub(tray, dx, dy));
    }
    // Each point becomes a node with arms toward its previous and next points. An end point adds
    // one arm and an interior point adds two, so two trays joined end to end form a two-arm node.
    for (int ti = 0; ti < trays.Count; ti++) {
      var pts = trays[ti].Points;
      for (int i = 0; i < pts.Count; i++) {
        var n = Node(pts[i]);
        if (i > 0) Neighbor(n, ti, pts[i], pts[i - 1]);
        if (i < pts.Count - 1) Neighbor(n, ti, pts[i], pts[i + 1]);
      }
    }

    // Узел посреди чужой трассы: конец другой трассы лежит на отрезке этой трассы -
    // оба направления отрезка входят в узел конца.
    for (int ti = 0; ti < trays.Count; ti++) {
      var pts = trays[ti].Points;
      // A tray with fewer than two points has no segment whose end could join another tray.
      if (pts.Count < 2) continue;
      foreach (var end in new[] { pts[0], pts[^1] })
        for (int oi = 0; oi < trays.Count; oi++) {
          if (oi == ti) continue;
          var op = trays[oi].Points;
          for (int k = 1; k < op.Count; k++) {
            var q = Project(end, op[k - 1], op[k]);
            // The end must lie within snapM of the segment, and its projection must be farther
            // than snapM from both segment ends, because an end near a vertex already shares that
            // vertex's node. Example: the end (1, 0.1) on (0,0)–(2,0) projects to (1,0) and is
            // accepted.
            if (q.DistanceTo(end) > snapM || q.DistanceTo(op[k - 1]) <= snapM || q.DistanceTo(op[k]) <= snapM) continue;
            // Returns the node created for this end in the first pass. Adding both directions of
            // the crossed segment gives it three arms, which makes a tee.
            var node = Node(end);
            Neighbor(node, oi, q, op[k - 1]);
            Neighbor(node, oi, q, op[k]);
          }
        }
    }

    // Vertical length per tray, in metres, collected at off-level nodes and drops and later added
    // to that tray's ordered length.
    var extraLength = new double[trays.Count];
    var problems = new List<string>();
    var arms = new List<(P2 Pos, List<Stub> Arms)>();
    foreach (var (pos, at) in nodes) {
      // Участки разных трасс в одну сторону на разных уровнях - трассы друг над другом: узел делится по уровням.
      if (!at.Any(a => at.Any(b => a.Tray != b.Tray && a.Dx * b.Dx + a.Dy * b.Dy > 0.999 &&
            Math.Abs(trays[a.Tray].ElevationM - trays[b.Tray].ElevationM) > 0.005))) {
        arms.Add((pos, at));
        continue;
      }
      // Rounding to three decimals groups arms by elevation to the millimetre. Each group is then
      // handled as a separate node at the same position.
      arms.AddRange(from g in at.GroupBy(a => Math.Round(trays[a.Tray].ElevationM, 3)) select (pos, g.ToList()));
    }
    foreach (var (pos, at) in arms) {
      // A single arm is a tray end with nothing joined to it, so no fitting is added.
      if (at.Count < 2) continue;
      // The fitting is sized by the widest tray at the node, with ties going to the taller one.
      var size = at.Select(a => trays[a.Tray]).OrderByDescending(t => t.Size.WidthMm)
        .ThenByDescending(t => t.Size.HeightMm).First().Size;
      // Крышка фитингов - только если покрыты ВСЕ ответвления: на непокрытом не ставят.
      var fc = at.All(a => trays[a.Tray].Cover);
      var label = $"{size.WidthMm}×{size.HeightMm}";
      var where = $"В точке ({pos.X.ToString(Ru)}, {pos.Y.ToString(Ru)})";
      if (at.Count == 2) {
        // Угол поворота трассы: 0° - прямой проход.
        var ang = 180 - Math.Acos(Math.Max(-1, Math.Min(1, at[0].Dx * at[1].Dx + at[0].Dy * at[1].Dy))) * 180 / Math.PI;
        // A turn between trays at different elevations is reported, quoting the elevation of the
        // tray with the higher index.
        if (ang > 10 && Math.Abs(trays[at[0].Tray].ElevationM - trays[at[1].Tray].ElevationM) > 0.005) {
          var rise = trays[Math.Max(at[0].Tray, at[1].Tray)];
          problems.Add($"Узел ({pos.X.ToString(Ru)}, {pos.Y.ToString(Ru)}): разный уровень соединяемых трасс {TrayLine.LevelText(rise.ElevationM)}");
        }
        // Each window is ±10°. From 80 to 100 a 90° corner is added and from 35 to 55 a 45°
        // corner. Any other angle above 10, such as 60, only adds a note, and 10 or less is a
        // straight pass.
        if (Math.Abs(ang - 90) <= 10) {
          Add(2, "Угол 90° " + label + KitTail, TrayFittings.Corner90(size), "шт", 1, "Угол 90° " + label);
          if (fc) Add(3, $"Крышка угла 90° (перекрытие лотка шириной {size.WidthMm})",
            TrayFittings.Corner90Cover(size.WidthMm), "шт", 1, $"Крышка угла 90° {size.WidthMm}");
        } else if (Math.Abs(ang - 45) <= 10) {
          Add(2, "Угол 45° " + label + KitTail, TrayFittings.Corner45(size), "шт", 1, "Угол 45° " + label);
          if (fc) Add(3, $"Крышка угла 45° (перекрытие лотка шириной {size.WidthMm})",
            TrayFittings.Corner45Cover(size.WidthMm), "шт", 1, $"Крышка угла 45° {size.WidthMm}");
        } else if (ang > 10) {
          notes.Add(where + ": угол между участками " + ang.ToString("0.#", Ru) + "° - не стандартный, заказать специальный");
        } else {
          // Прямой проход: при разной ширине ставится переход.
          var wA = trays[at[0].Tray].Size;
          var wB = trays[at[1].Tray].Size;
          // Equal widths add nothing here, even when heights differ. A reducer is added only when
          // the widths differ and the heights match.
          if (wA.WidthMm != wB.WidthMm)
            if (wA.HeightMm != wB.HeightMm) {
              notes.Add($"{where}: изменение по ширине и высоте {wA.WidthMm}×{wA.HeightMm} и {wB.WidthMm}×{wB.HeightMm} - переход собрать из двух фитингов");
            } else {
              var widths = $"{Math.Max(wA.WidthMm, wB.WidthMm)}/{Math.Min(wA.WidthMm, wB.WidthMm)}";
              Add(2, $"Переход изменения ширины {widths} Ø{wA.HeightMm}{KitTail}",
                TrayFittings.Reducer(wA.HeightMm, wA.WidthMm, wB.WidthMm), "шт", 1, $"Переход изменения ширины {widths} Ø{wA.HeightMm}");
              if (fc) Add(3, "Крышка перехода изменения ширины (" + widths + ")",
                TrayFittings.ReducerCover(wA.WidthMm, wB.WidthMm), "шт", 1, "Крышка перехода ширины " + widths);
            }
        }
      } else if (at.Count == 3) {
        // Three arms make a tee and four make a cross, both sized by the widest tray. Five or more
        // only add a note.
        Add(2, "Тройник " + label + KitTail, TrayFittings.Tee(size), "шт", 1, "Тройник " + label);
        if (fc) Add(3, $"Крышка тройника (перекрытие лотка шириной {size.WidthMm})",
          TrayFittings.TeeCover(size.WidthMm), "шт", 1, $"Крышка тройника {size.WidthMm}");
      } else if (at.Count == 4) {
        Add(2, "Перекрестие " + label + KitTail, TrayFittings.Cross(size), "шт", 1, "Перекрестие " + label);
        if (fc) Add(3, $"Крышка перекрестия (перекрытие лотка шириной {size.WidthMm})",
          TrayFittings.CrossCover(size.WidthMm), "шт", 1, $"Крышка перекрестия {size.WidthMm}");
      } else {
        notes.Add($"{where}: {at.Count} пересекающихся трасс - в три или четыре тройниками и крестами");
      }
      // Трассы не на основном уровне узла подходят через вертикальные ответвления.
      var level = at.GroupBy(a => Math.Round(trays[a.Tray].ElevationM, 3)).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Max(p => trays[p.Tray].Size.WidthMm)).ThenByDescending(g => g.Key).First().Key;
      // Distinct keeps a tray with several arms at the node from getting its branches twice.
      foreach (var row in at.Select(a => a.Tray).Distinct()) {
        var tray = trays[row];
        var gap = Math.Abs(tray.ElevationM - level);
        if (gap < 0.005) continue;
        var sizeLabel = $"{tray.Size.WidthMm}×{tray.Size.HeightMm}";
        // Each off-level tray gets both a down and an up branch, and its gap is added to that
        // tray's length once per node.
        Add(2, "Ответвление вниз " + sizeLabel + KitTail,
          TrayFittings.VerticalInner(tray.Size), "шт", 1, "Ответвление вниз " + sizeLabel);
        Add(2, "Ответвление вверх " + sizeLabel + KitTail,
          TrayFittings.VerticalOuter(tray.Size), "шт", 1, "Ответвление вверх " + sizeLabel);
        if (tray.Cover) {
          Add(3, $"Крышка ответвления вниз, перекрытие лотка шириной {tray.Size.WidthMm}",
            TrayFittings.VerticalInnerCover(tray.Size.WidthMm), "шт", 1, $"Крышка ответвления вниз {tray.Size.WidthMm}");
          Add(3, $"Крышка ответвления вверх, перекрытие лотка шириной {tray.Size.WidthMm}",
            TrayFittings.VerticalOuterCover(tray.Size.WidthMm), "шт", 1, $"Крышка ответвления вверх {tray.Size.WidthMm}");
        }
        extraLength[row] += gap;                        // вертикальный участок добавляется к длине лотка
      }
    }
    if (problems.Count > 0)
      info.Add($"У {problems.Count} узлов трассы разного уровня стыкуются напрямую: {string.Join(", ", problems)}. " +
        "В проект вернутся узлы, которые трасса держит, а у прямой стыковки стык надлежит размещать на других опорных конструкциях.");

    // Ответвления со сменой уровня.
    var drops = 0;
    var verticalTees = 0;
    // A drop counts only when the level changes by at least 5 cm, a looser limit than the 5 mm
    // used for node levels.
    for (int t = 0; t < trays.Count; t++)
      foreach (var drop in trays[t].Drops) {
        var tray = trays[t];
        var size = tray.Size;
        var gap = Math.Abs(tray.ElevationM - drop.ToM);
        if (gap < 0.05) continue;                  // уровень почти не меняется - вертикальный фитинг не нужен
        drops++;
        extraLength[t] += gap;                          // вертикальный участок добавляется к длине лотка
        var sizeLabel = $"{size.WidthMm}×{size.HeightMm}";
        // True when another tray at this tray's own elevation starts or ends within snapM of the
        // drop point.
        var reaches = Enumerable.Range(0, trays.Count).Any(i =>
          i != t && Math.Abs(trays[i].ElevationM - tray.ElevationM) < 0.005 &&
          (trays[i].Points[0].DistanceTo(drop.At) <= snapM || trays[i].Points[^1].DistanceTo(drop.At) <= snapM));
        // There are four cases. Near such an end with a lower target, a vertical tee is added, and
        // its cover or a note. Near one with a higher target, only a note is added. A free drop to
        // a lower level uses VerticalOuter, and any other free drop uses VerticalInner.
        if (reaches && drop.ToM < tray.ElevationM) {
          Add(2, "Тройник вертикальный " + sizeLabel + KitTail,
            TrayFittings.VerticalTee(size), "шт", 1, "Тройник вертикальный " + sizeLabel);
          if (tray.Cover) {
            // Крышки есть только на часть стандартных размеров - нестандартному крышку не подбирают.
            var lid = TrayFittings.VerticalTeeCover(size);
            if (lid is not null)
              Add(3, $"Крышка вертикального тройника, перекрытие лотка шириной {size.WidthMm}",
                lid, "шт", 1, $"Крышка вертикального тройника {size.WidthMm}");
            else notes.Add("Лоток " + size.Mark + ": для нестандартного размера комплектующие заказать производителю");
          }
          verticalTees++;
        } else if (reaches) {
          notes.Add($"Лоток {size.Mark}: ответвление в точке ({drop.At.X.ToString(Ru)}, {drop.At.Y.ToString(Ru)}) - " +
            "трасса того же уровня оконцована рядом - для перехода между уровнями заказать нестандартное исполнение");
        } else if (drop.ToM < tray.ElevationM) {
          Add(2, "Ответвление вверх " + sizeLabel + KitTail,
            TrayFittings.VerticalOuter(size), "шт", 1, "Ответвление вверх " + sizeLabel);
          if (tray.Cover) Add(3, $"Крышка ответвления вверх, перекрытие лотка шириной {size.WidthMm}",
            TrayFittings.VerticalOuterCover(size.WidthMm), "шт", 1, $"Крышка ответвления вверх {size.WidthMm}");
        } else {
          Add(2, "Ответвление вниз " + sizeLabel + KitTail,
            TrayFittings.VerticalInner(size), "шт", 1, "Ответвление вниз " + sizeLabel);
          if (tray.Cover) Add(3, $"Крышка ответвления вниз, перекрытие лотка шириной {size.WidthMm}",
            TrayFittings.VerticalInnerCover(size.WidthMm), "шт", 1, $"Крышка ответвления вниз {size.WidthMm}");
        }
        // Крепеж ответвления - комплект по месту, в шт.
        var dropNames = new List<string>();
        // Each kit item is added once per drop with PerSupport as its count. Afterwards, each
        // entry left in dropNames becomes a note for this tray.
        foreach (var item in TrayMount.DropKit(tray, drop, dropNames)) Add(item.Group, item.Name, item.Code, "шт", item.PerSupport, item.Name, item.Series);
        foreach (var name in dropNames) notes.Add("Лоток " + size.Mark + ": " + name);
      }
    if (verticalTees > 0) info.Add($"В {verticalTees} узлах трасс вертикальное ответвление на соединении - поставлены вертикальные тройники");
    if (drops > 0) info.Add($"Вертикальных участков со сменой уровня: {drops}; их длина учтена в длине лотков (шаг {1.0.ToString("0.0", Ru)} м).");

    // Пересечения трасс на разных уровнях.
    foreach (var clash in TrayStacks.Clashes(trays))
      notes.Add($"Лоток {clash.Upper.Size.Mark}: пересечение уровней, трасса на уровне {TrayLine.LevelText(clash.Upper.ElevationM)} {TrayStacks.Text(clash.Lower, clash.OverlapM)}");

    // Лотки - секциями по 3 м с учетом вертикальных участков.
    int sections = 0;
    // Trays with the same size code are pooled before rounding up to whole sections. The 1e-9
    // absorbs float noise, so 6.000000000001 m still gives 2 sections, while 7.1 m gives
    // ceil(2.37) = 3 sections, ordered as 9 m.
    foreach (var byCode in trays.Select((tray, i) => (tray, len: tray.LengthM + extraLength[i])).GroupBy(x => x.tray.Size.Code)) {
      var size = byCode.First().tray.Size;
      int n = (int)Math.Ceiling(byCode.Sum(x => x.len) / 3 - 1e-9);
      if (n <= 0) continue;
      sections += n;
      var thickness = size.Standard ? "" : ", толщина " + size.ThicknessMm.ToString(Ru) + " мм";
      Add(0, $"Лоток {(size.Perforated ? "перфорированный" : "неперфорированный")} {size.WidthMm}×{size.HeightMm}, длина {size.LengthMm}" + thickness,
        size.Code, "м", n * 3.0, size.Mark);
    }
    // Крышки - по покрытым лоткам, секциями по 3 м.
    foreach (var byWidth in trays.Select((tray, i) => (tray, len: tray.LengthM + extraLength[i])).Where(x => x.tray.Cover).GroupBy(x => x.tray.Size.WidthMm)) {
      // Covers pool covered trays by width alone, because the cover code depends only on width,
      // and round up the same way as sections.
      int cover = (int)Math.Ceiling(byWidth.Sum(x => x.len) / 3 - 1e-9);
      if (cover <= 0) continue;
      Add(1, $"Крышка лотка шириной {byWidth.Key}, секции по 3 м", TrayFittings.Cover(byWidth.Key), "м", cover * 3.0,
        $"Крышка {byWidth.Key}");
    }
    // Соединение секций лотка.
    if (sections > 0) {
      // Three of each side-protection fitting are ordered per section, summed over all sizes; for
      // example, 5 sections give 15 of each.
      Add(4, "Фитинг боковой защиты, длина 200 мм", "ФБЗ-200", "шт", sections * 3, "Фитинг боковой защиты", "Крепеж");
      Add(4, "Фитинг боковой защиты внешний, длина 200 мм", "ФБЗН-200", "шт", sections * 3, "Фитинг боковой защиты внешний", "Крепеж");
    }

    var studs = new Dictionary<(int Thread, double Length), int>();
    var catalogProblem = false;
    var defaultMass = false;
    for (int i = 0; i < trays.Count; i++) {
      var tray = trays[i];
      var mass = tray.Size.MassKgPerM;
      // A mass is taken from massKgPerM by Handle when there is one. Otherwise the size's
      // MassKgPerM is used and defaultMass is set.
      if (massKgPerM is not null && massKgPerM.TryGetValue(tray.Handle, out var routed)) mass = routed;
      else defaultMass = true;
      // Опоры - по массе участка.
      var check = TraySupports.Check(tray, mass);
      // A zero support count adds nothing for this tray, not even its kit problems.
      if (check.Count == 0) continue;
      var n = check.Count;
      var where = "Лоток " + tray.Size.Mark + "; " + TrayMount.Get(tray.Mounting).Short;
      foreach (var item in check.Kit.Items) {
        // Kit items are counted per support, so each quantity is multiplied by the support count
        // n.
        Add(item.Group, item.Name, item.Code, "шт", item.PerSupport * n, item.Name, item.Series);
        // A code starting with this fixed prefix turns on the catalogue info line after the loop.
        catalogProblem |= item.Code.StartsWith("ДАРОВ", StringComparison.Ordinal);
      }
      if (check.Kit.Stud is { } st)
        studs[(st.ThreadMm, st.LengthM)] = (studs.TryGetValue((st.ThreadMm, st.LengthM), out var s) ? s : 0) + st.PerSupport * n;
      foreach (var problem in check.Kit.Problems) notes.Add(where + ": " + problem);
    }
    // Шпильки сводятся в прутки сортамента по каждой резьбе.
    foreach (var byThread in studs.GroupBy(s => s.Key.Thread)) {
      var stock = new Dictionary<int, int>();
      foreach (var st in byThread) {
        // The first value from StudStock becomes the key, shown ×1000 in the name and passed to
        // StudCode. The second value is summed as the quantity for that key.
        var (rods, cut) = TrayMount.StudStock(st.Key.Length, st.Value);
        stock[rods] = (stock.TryGetValue(rods, out var rs) ? rs : 0) + cut;
      }
      foreach (var st in stock)
        Add(5, $"Шпилька оцинкованная М{byThread.Key}×{st.Key * 1000}", TrayMount.StudCode(byThread.Key, st.Key), "шт",
          st.Value, "Шпилька", "Крепеж");
      info.Add($"Подвес М{byThread.Key}: " + string.Join("; ", byThread.OrderBy(s => s.Key.Length).Select(s => $"{s.Value} отрезков по {s.Key.Length.ToString("0.##", Ru)} м")));
    }
    if (catalogProblem)
      info.Add("Крепеж для тяжелых лотков подобран по Дарование (кронштейны Х1, анкерные тяги): полки, рейки, каркасные " +
        "опоры, струны для каркаса и скобы для растровых лотков не включены в комплект, заказываются отдельно.");
    // The fallback-mass line appears only when at least one tray is hanger-mounted.
    if (defaultMass && trays.Count > 0 && trays.Any(t => t.Mounting == TrayMounting.Hanger))
      info.Add("Для лотков, не проведенных маршрутом, использована расчетная масса стандартного лотка.");
    // Rows are sorted by group and then by code ordinally. Here group 0 is trays, 1 tray covers, 2
    // fittings, 3 fitting covers, 4 joint fittings and 5 studs, while kit items bring their own
    // groups.
    return new TrayPartsResult(
      count.Select(kv => new TrayPart(kv.Key.Group, kv.Key.Name, kv.Key.Code, kv.Key.Unit, kv.Value, kv.Key.Series))
        .OrderBy(p => p.Group).ThenBy(p => p.Code, StringComparer.Ordinal).ToList(),
      notes.Distinct().ToList()) { Info = info };
  }

  /// <summary>Ближайшая к точке точка отрезка.</summary>
  static P2 Project(P2 q, P2 a, P2 b) {
    var dx = b.X - a.X;
    var dy = b.Y - a.Y;
    var d2 = dx * dx + dy * dy;
    // A zero-length segment returns its start point, which avoids dividing by zero.
    if (d2 < 1e-12) return a;
    // f is the projection parameter clamped to [0, 1]. Example: q (1,1) on (0,0)–(2,0) gives f 0.5
    // and the point (1,0), while q (3,1) gives 1.5, which is clamped to 1 and gives (2,0).
    var f = Math.Max(0, Math.Min(1, ((q.X - a.X) * dx + (q.Y - a.Y) * dy) / d2));
    return new P2(a.X + f * dx, a.Y + f * dy);
  }

  // Участок трассы, уходящий из вершины: номер трассы и единичный вектор направления.
  sealed record Stub(int Tray, double Dx, double Dy);

}
