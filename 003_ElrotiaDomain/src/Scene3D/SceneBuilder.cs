/*
 * Builds 3D scene data from plan geometry and has no shared state. Along offsets a stretch of a
 * polyline sideways, mitring the joints. Clean, SignedArea, Inside, Nearest and Triangulate work
 * on contours and lines. Hex dims a group colour. ToJson writes a Scene as compact JSON by hand,
 * escaping every string through Quote.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Elrotia.Domain.Plan;

namespace Elrotia.Domain.Scene3D;

// Сборщик 3D-сцены: геометрия полилиний и контуров помещений и компактный JSON сцены.
public static partial class SceneBuilder
{
  const double JointM = 0.2;
  static double Round3(double e) => Math.Round(e, 3);

  // Участок полилинии [fromM, toM], смещённый на offset по левой нормали
  public static List<P2> Along(IReadOnlyList<P2> line, double fromM, double toM, double offset)
  {
    var res = new List<P2>();
    // Fewer than two points, or a range shorter than 1e-6, gives an empty list.
    if (line.Count < 2 || toM - fromM < 1e-6) return res;
    // Unit left normal per segment: direction (dx,dy)/d gives (-dy,dx)/d. For example (0,0)->(2,0)
    // gives (0,1), so a positive offset shifts left of travel. Zero-length segments get (0,0).
    var normals = new List<P2>();
    for (int i = 1; i < line.Count; i++)
    {
      double d = line[i - 1].DistanceTo(line[i]);
      normals.Add(d < 1e-9
        ? new P2(0, 0)
        : new P2(-(line[i].Y - line[i - 1].Y) / d, (line[i].X - line[i - 1].X) / d));
    }
    // k scales the offset; joints pass k > 1 so the shifted lines stay a full offset away from
    // both segments.
    var emit = (P2 p, P2 n, double k) => new P2(p.X + n.X * offset * k, p.Y + n.Y * offset * k);
    // acc is the arc length at the start of the current segment; skipped segments still add to it.
    double acc = 0;
    for (int s = 1; s < line.Count; s++)
    {
      var a = line[s - 1]; var b = line[s];
      double len = a.DistanceTo(b);
      if (len < 1e-9) continue;
      double a0 = acc; double a1 = acc + len; acc = a1;
      // Segments wholly before fromM or after toM are skipped, with a 1e-9 tolerance.
      if (a1 < fromM - 1e-9 || a0 > toM + 1e-9) continue;
      var n = normals[s - 1];
      if (res.Count == 0)
      {
        // First point is interpolated at fromM, clamped to the segment start. Example: a segment
        // covering 10..14 with fromM 11 gives k = 0.25.
        double k = Math.Max(0, (fromM - a0) / len);
        res.Add(emit(new P2(a.X + (b.X - a.X) * k, a.Y + (b.Y - a.Y) * k), n, 1));
      }
      // Closes at toM, or at the line's last vertex when toM runs past the end (k clamped to 1).
      if (toM <= a1 + 1e-9 || s == line.Count - 1)
      {
        double k = Math.Min(1, (toM - a0) / len);
        res.Add(emit(new P2(a.X + (b.X - a.X) * k, a.Y + (b.Y - a.Y) * k), n, 1));
        break;
      }
      // The joint direction is the normalized sum of the two neighbouring normals. If they cancel
      // on a full reversal, the incoming normal is used.
      var m2 = normals[s];
      double sx = n.X + m2.X, sy = n.Y + m2.Y;
      double lm = Math.Sqrt(sx * sx + sy * sy);
      if (lm < 1e-6) { res.Add(emit(b, n, 1)); continue; }
      // dot is the cosine of half the turn, and 1/dot stretches the offset to keep the width. For
      // example, a 90° turn gives dot ≈ 0.707 and scale ≈ 1.414. The 0.35 floor caps the stretch
      // near 2.86 on sharp turns.
      double dot = (sx * n.X + sy * n.Y) / lm;
      res.Add(emit(b, new P2(sx / lm, sy / lm), 1.0 / Math.Max(0.35, dot)));
    }
    return res;
  }

  // Цвет трубы = цвету группы на плане (RouteColors.ForGroup), чуть
  // ужатому (светлые — в 0.72, остальные — в 0.9) чтоб трубки не сияли в 3D
  public static string Hex(int groupNumber)
  {
    var c = RouteColors.ForGroup(groupNumber);
    // A channel sum above 500 counts as light. Example: (255,255,255) × 0.72 truncates to 183
    // each, giving #B7B7B7.
    double f = c.R + c.G + c.B > 500 ? 0.72 : 0.9;
    return $"#{(int)(c.R * f):X2}{(int)(c.G * f):X2}{(int)(c.B * f):X2}";
  }

  /// <summary>
  /// Drops points within 1e-4 of the last kept point, then drops a closing point that repeats the
  /// first, so rings come out open.
  /// </summary>
  public static List<P2> Clean(IReadOnlyList<P2> pts)
  {
    var o = new List<P2>();
    foreach (var p in pts)
    {
      if (o.Count == 0 || o[^1].DistanceTo(p) > 1e-4) o.Add(p);
    }
    if (o.Count > 1 && o[0].DistanceTo(o[^1]) < 1e-4) o.RemoveAt(o.Count - 1);
    return o;
  }

  // Знаковая площадь: > 0 — против часовой (CCW)
  public static double SignedArea(IReadOnlyList<P2> p)
  {
    double a = 0;
    // Shoelace sum; j trails i, so the closing edge from last to first is included. Example: the
    // CCW unit square (0,0),(1,0),(1,1),(0,1) gives 1. Empty input gives 0.
    for (int i = 0, j = p.Count - 1; i < p.Count; j = i++) a += p[j].X * p[i].Y - p[i].X * p[j].Y;
    return a / 2;
  }
  /// <summary>
  /// Plain vertex average, not the area centroid; Average throws on an empty list.
  /// </summary>
  static P2 Centroid(IReadOnlyList<P2> e) => new(e.Average(q => q.X), e.Average(q => q.Y));

  // Точка внутри полигона (лучом вправо, чётность)
  public static bool Inside(IReadOnlyList<P2> poly, P2 p)
  {
    bool inside = false;
    for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
    {
      // The half-open Y test counts a vertex on the ray only once and never takes a horizontal
      // edge, so the division cannot hit a zero denominator.
      if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
          p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside;
    }
    return inside;
  }

  public static (double Dist, P2 Pt) Nearest(IReadOnlyList<P2> line, P2 p)
  {
    double best = double.MaxValue;
    // An empty line returns (double.MaxValue, p).
    var bestP = line.Count > 0 ? line[0] : p;
    if (line.Count == 1) return (line[0].DistanceTo(p), line[0]);
    for (int i = 1; i < line.Count; i++)
    {
      var a = line[i - 1]; var b = line[i];
      double vx = b.X - a.X, vy = b.Y - a.Y;
      double l2 = vx * vx + vy * vy;
      // t is the projection onto the segment, clamped to [0,1]; degenerate segments use a.
      // Example: a(0,0), b(4,0), p(5,3) gives t 1.25→1, point (4,0), distance ≈ 3.16.
      double t = l2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / l2));
      var pr = new P2(a.X + vx * t, a.Y + vy * t);
      double d = pr.DistanceTo(p);
      if (d < best) { best = d; bestP = pr; }
    }
    return (best, bestP);
  }

  // earcut-подобная триангуляция контура (возвращает плоские индексы по 3)
  public static int[] Triangulate(IReadOnlyList<P2> p)
  {
    var tri = new List<int>();
    // V holds the indices still unclipped; the output indexes into p, three per triangle.
    var V = Enumerable.Range(0, p.Count).ToList();
    // guard bounds the clipping passes even if ears keep being found oddly.
    int guard = p.Count * p.Count + 8;
    while (V.Count > 3 && guard-- > 0)
    {
      bool ear = false;
      for (int i = 0; i < V.Count; i++)
      {
        int ia = V[(i + V.Count - 1) % V.Count], ib = V[i], ic = V[(i + 1) % V.Count];
        var a = p[ia]; var b = p[ib]; var c = p[ic];
        double cross = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        // Only strictly left turns are ears, so the contour must be counterclockwise (SignedArea >
        // 0). A clockwise contour finds no ear and goes straight to the fan below.
        if (cross <= 1e-12) continue;
        bool blocked = false;
        foreach (int k in V)
        {
          if (k == ia || k == ib || k == ic) continue;
          // Any other remaining vertex inside or on the candidate triangle blocks clipping it.
          if (PointInTri(p[k], a, b, c)) { blocked = true; break; }
        }
        if (blocked) continue;
        tri.Add(ia); tri.Add(ib); tri.Add(ic);
        V.RemoveAt(i);
        ear = true;
        break;
      }
      if (!ear) break;
    }
    // The remainder is fanned from V[0] without ear checks; with three vertices left this adds the
    // final triangle.
    for (int i = 1; i + 1 < V.Count; i++) { tri.Add(V[0]); tri.Add(V[i]); tri.Add(V[i + 1]); }
    return tri.ToArray();
  }

  static bool PointInTri(P2 p, P2 a, P2 b, P2 c)
  {
    double d1 = (p.X - b.X) * (a.Y - b.Y) - (a.X - b.X) * (p.Y - b.Y);
    double d2 = (p.X - c.X) * (b.Y - c.Y) - (b.X - c.X) * (p.Y - c.Y);
    double d3 = (p.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (p.Y - a.Y);
    // True when no two cross products have opposite signs, so points on an edge or vertex count as
    // inside.
    bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
    return !(neg && pos);
  }

  // Компактный JSON сцены
  public static string ToJson(Scene s)
  {
    // Invariant culture keeps '.' as the decimal mark. "R" round-trips doubles, and H writes ids
    // as quoted hex, e.g. 255 → "FF".
    var inv = CultureInfo.InvariantCulture;
    string N(double e) => e.ToString("R", inv);
    string I(int e) => e.ToString(inv);
    string H(long e) => "\"" + e.ToString("X", inv) + "\"";
    string Q(IEnumerable<double> e) => "[" + string.Join(",", e.Select(N)) + "]";
    string QI(IEnumerable<int> e) => "[" + string.Join(",", e.Select(I)) + "]";
    string S(string? e) => Quote(e);

    var roomsJ = s.Rooms.Select(r => "{" +
      $"\"h\":{H(r.Handle)},\"number\":{S(r.Number)},\"name\":{S(r.Name)},\"floor\":{I(r.Floor)}," +
      $"\"contour\":{Q(r.Contour)},\"triangles\":{QI(r.Triangles)}," +
      $"\"z0\":{N(r.Z0)},\"z1\":{N(r.Z1)},\"area\":{N(r.AreaM2)}" +
    "}");
    var itemsJ = s.Items.Select(it => "{" +
      $"\"h\":{H(it.Handle)},\"kind\":{S(it.Kind)},\"label\":{S(it.Label)},\"floor\":{I(it.Floor)}," +
      $"\"x\":{N(it.X)},\"y\":{N(it.Y)},\"z\":{N(it.Z)},\"rot\":{N(it.Rot)}," +
      $"\"w\":{N(it.W)},\"d\":{N(it.D)},\"h3\":{N(it.H)},\"color\":{S(it.Color)},\"info\":{S(it.Info)}," +
      $"\"room\":{S(it.Room)},\"mount\":{N(it.InstallHeightM)},\"edit\":{S(it.Edit)}" +
      (it.Wall is null ? "" : $",\"wall\":{Q(it.Wall)}") +
      (it.Line is null ? "" : $",\"line\":{Q(it.Line)}") +
      $",\"zMin\":{N(it.ZMin)},\"zMax\":{N(it.ZMax)}" +
    "}");
    var postsJ = s.Posts.Select(p => "{" +
      $"\"h\":{H(p.Handle)},\"floor\":{I(p.Floor)},\"x\":{N(p.X)},\"y\":{N(p.Y)},\"z0\":{N(p.Z0)},\"z1\":{N(p.Z1)}," +
      $"\"w\":{N(p.W)},\"h3\":{N(p.H)},\"rot\":{N(p.Rot)}" +
    "}");
    var padsJ = s.Pads.Select(p => "{" +
      $"\"h\":{H(p.Handle)},\"floor\":{I(p.Floor)},\"x\":{N(p.X)},\"y\":{N(p.Y)},\"z\":{N(p.Z)},\"a\":{N(p.A)},\"b\":{N(p.B)}," +
      $"\"h3\":{N(p.H)},\"rot\":{N(p.Rot)},\"side\":{I(p.Side)}" +
    "}");
    var wiresJ = s.Wires.Select(w => "{" +
      $"\"h\":{H(w.Handle)},\"floor\":{I(w.Floor)},\"color\":{S(w.Color)},\"group\":{S(w.Group)}," +
      $"\"pts\":{Q(w.Points)},\"drop\":{(w.Drop ? "true" : "false")}" +
      (w.Elev is null ? "" : $",\"elev\":{N(w.Elev.Value)}") +
      (w.Drop ? "" : $",\"zMin\":{N(w.ZMin)},\"zMax\":{N(w.ZMax)},\"edit\":{(w.Edit ? "true" : "false")}") +
      (w.InTray is null ? "" : $",\"inTray\":{H(w.InTray.Value)}") +
      (w.Tray is null ? "" : ",\"tray\":{" +
        $"\"w\":{N(w.Tray.W)},\"h3\":{N(w.Tray.H)},\"cover\":{(w.Tray.Cover ? "true" : "false")}," +
        $"\"label\":{S(w.Tray.Label)},\"info\":{S(w.Tray.Info)}" +
        (w.Tray.ExtStart != 0 ? $",\"extStart\":{N(w.Tray.ExtStart)}" : "") +
        (w.Tray.ExtEnd != 0 ? $",\"extEnd\":{N(w.Tray.ExtEnd)}" : "") +
      "}") +
    "}");

    var sb = new StringBuilder(1 << 16);
    sb.Append("{\"title\":").Append(S(s.Title))
      .Append(",\"origin\":").Append(Q(new[] { s.OriginX, s.OriginY }))
      .Append(",\"bounds\":").Append(Q(s.Bounds))
      .Append(",\"wireLength\":").Append(N(Math.Round(s.WireLengthM, 1)));
    sb.Append(",\"floors\":[").Append(string.Join(",", s.Floors.Select(f => "{" +
        $"\"name\":{S(f.Name)},\"level\":{N(f.LevelM)},\"ceiling\":{N(f.CeilingM)}" + "}"))).Append(']');
    sb.Append(",\"rooms\":[").Append(string.Join(",", roomsJ)).Append(']');
    sb.Append(",\"items\":[").Append(string.Join(",", itemsJ)).Append(']');
    sb.Append(",\"posts\":[").Append(string.Join(",", postsJ)).Append(']');
    sb.Append(",\"pads\":[").Append(string.Join(",", padsJ)).Append(']');
    sb.Append(",\"wires\":[").Append(string.Join(",", wiresJ)).Append(']');
    sb.Append('}');
    return sb.ToString();
  }

  static string Quote(string? s)
  {
    var sb = new StringBuilder("\"");
    foreach (var ch in (s ?? ""))
    {
      switch (ch)
      {
        case '\r': break;
        case '"': sb.Append("\\\""); break;
        case '\\': sb.Append("\\\\"); break;
        case '\n': sb.Append("\\n"); break;
        case '\t': sb.Append(' '); break;
        case '<': sb.Append("\\u003c"); break;
        default:
          if (ch < 0x20) sb.Append(' '); else sb.Append(ch);
          break;
      }
    }
    return sb.Append('"').ToString();
  }
}
