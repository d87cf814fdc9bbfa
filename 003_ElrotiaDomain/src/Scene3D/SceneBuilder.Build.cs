using Elrotia.Domain.Plan;

namespace Elrotia.Domain.Scene3D;

// Сборка сцены: этажи, помещения, фурнитура, трассы со спусками, лотки с кабелями; координаты от начала сцены
public static partial class SceneBuilder
{
  const string Grey = "#9E9E9E";

  public static Scene Build(string title, IReadOnlyList<SceneFloorIn> floors, IReadOnlyList<SceneRoomIn> rooms,
    IReadOnlyList<SceneItemIn> items, IReadOnlyList<SceneRouteIn> routes, SceneOptions o, IReadOnlyList<SceneTrayIn>? trays = null)
  {
    trays ??= Array.Empty<SceneTrayIn>();
    var fl = floors.Count > 0 ? floors : new[] { new SceneFloorIn("1", 0, o.DefaultHeightM, double.MinValue, double.MinValue, double.MaxValue, double.MaxValue) };
    var all = rooms.SelectMany(r => r.Contour).Concat(items.Select(i => i.At)).Concat(routes.SelectMany(r => r.Points))
      .Concat(trays.SelectMany(t => t.Points)).ToList();
    double ox = all.Count > 0 ? Math.Floor(all.Min(p => p.X)) : 0, oy = all.Count > 0 ? Math.Floor(all.Min(p => p.Y)) : 0;
    var s = new Scene { Title = title, OriginX = ox, OriginY = oy };
    foreach (var f in fl) s.Floors.Add(new SceneFloor(f.Name, f.LevelM, f.CeilingM > 0 ? f.CeilingM : o.DefaultHeightM));

    int FloorOf(P2 p) { for (int i = 0; i < fl.Count; i++) if (fl[i].Contains(p)) return i; return 0; }
    double[] Flat(IEnumerable<P2> pts) => pts.SelectMany(p => new[] { Round3(p.X - ox), Round3(p.Y - oy) }).ToArray();

    var shapes = new List<(SceneRoom Room, List<P2> Pts)>();
    foreach (var r in rooms)
    {
      var pts = Clean(r.Contour);
      if (pts.Count < 3) continue;
      if (SignedArea(pts) < 0) pts.Reverse();
      int f = FloorOf(Centroid(pts));
      double z0 = fl[f].LevelM, h = r.HeightM is > 0 ? r.HeightM.Value : s.Floors[f].CeilingM;
      var room = new SceneRoom(r.Handle, r.Number, r.Name, f, Flat(pts), Triangulate(pts), z0, Round3(z0 + h), Math.Round(SignedArea(pts), 2));
      s.Rooms.Add(room);
      shapes.Add((room, pts));
    }
    (SceneRoom? Room, double Z0, double Z1) At(P2 p, int f)
    {
      var hit = shapes.FirstOrDefault(x => x.Room.Floor == f && Inside(x.Pts, p)).Room;
      return hit is null ? (null, fl[f].LevelM, fl[f].LevelM + s.Floors[f].CeilingM) : (hit, hit.Z0, hit.Z1);
    }

    var placed = new List<(SceneItemIn In, SceneItem Out)>();
    foreach (var it in items)
    {
      int f = FloorOf(it.At);
      var (room, z0, z1) = At(it.At, f);
      var (w, d, h) = Size(it.Kind);
      double z = it.Kind == SceneKind.Lamp && it.InstallHeightM <= 0 ? z1 - h : z0 + it.InstallHeightM;
      double[]? wall = null;
      if (it.Kind is SceneKind.Socket or SceneKind.Switch or SceneKind.Panel or SceneKind.Box)
      {
        var near = shapes.Where(x => x.Room.Floor == f).SelectMany(x => Edges(x.Pts))
          .Select(e => (e, Nearest(new[] { e.A, e.B }, it.At).Dist)).Where(x => x.Dist <= o.WallCaptureM)
          .OrderBy(x => x.Dist).Select(x => x.e).ToList();
        if (near.Count > 0) wall = Flat(new[] { near[0].A, near[0].B });
      }
      var color = it.GroupNumber is { } g ? Hex(g) : it.Kind == SceneKind.Panel ? "#607D8B" : "#B0BEC5";
      var item = new SceneItem(it.Handle, it.Kind.ToString().ToLowerInvariant(), it.Label, f, Round3(it.At.X - ox), Round3(it.At.Y - oy),
        Round3(z), it.RotationRad, w, d, h, color, it.Info ?? "", room is null ? "" : (room.Name.Length > 0 ? room.Name : room.Number),
        it.InstallHeightM, Wall: wall, ZMin: z0, ZMax: Round3(z1));
      s.Items.Add(item);
      placed.Add((it, item));
      if (it.Kind == SceneKind.StreetLamp)
      {
        s.Posts.Add(new ScenePost(it.Handle, f, item.X, item.Y, z0, item.Z, 0.12, 0.12, it.RotationRad));
        s.Pads.Add(new ScenePad(it.Handle, f, item.X, item.Y, z0, 0.6, 0.6, 0.3, it.RotationRad, 0));
      }
    }

    foreach (var r in routes)
    {
      var pts = Clean(r.Points);
      if (pts.Count < 2) continue;
      int f = FloorOf(pts[0]);
      var (_, z0, z1) = At(pts[0], f);
      double z = r.ElevationM is { } e ? z0 + e : z1 - o.RouteBelowSlabM;
      var color = r.GroupNumbers.Count > 0 ? Hex(r.GroupNumbers[0]) : Grey;
      var group = string.Join(",", r.GroupNumbers);
      s.Wires.Add(new SceneWire(r.Handle, f, color, group, Line3(pts, z), false, r.ElevationM, z0, Round3(z1), r.Editable));
      foreach (var end in new[] { pts[0], pts[^1] })
      {
        var hit = placed.Where(x => x.Out.Floor == f && x.In.Kind != SceneKind.Label && x.In.At.DistanceTo(end) <= o.SnapM
            && (x.In.GroupNumber is not { } g || r.GroupNumbers.Count == 0 || r.GroupNumbers.Contains(g)))
          .OrderBy(x => x.In.At.DistanceTo(end)).Select(x => x.Out).FirstOrDefault();
        if (hit is not null && Math.Abs(hit.Z - z) > 1e-3)
          s.Wires.Add(new SceneWire(r.Handle, f, color, group, new[] { Round3(end.X - ox), Round3(end.Y - oy), Round3(z), hit.X, hit.Y, hit.Z }, true));
      }
    }

    foreach (var t in trays)
    {
      var pts = Clean(t.Points);
      if (pts.Count < 2) continue;
      int f = FloorOf(pts[0]);
      var (_, z0, z1) = At(pts[0], f);
      double z = z0 + t.ElevationM;
      double Ext(P2 end) => trays.Where(x => x != t && Math.Abs(x.ElevationM - t.ElevationM) < 0.005 && x.Points.Count > 1
        && Nearest(x.Points, end).Dist <= JointM).Select(x => x.WidthM / 2).DefaultIfEmpty(0).Max();
      s.Wires.Add(new SceneWire(t.Handle, f, Grey, "", Line3(pts, z), false, t.ElevationM, z0, Round3(z1), true)
      { Tray = new SceneTrayInfo(t.WidthM, t.HeightM, t.Cover, t.Label, t.Info, Ext(pts[0]), Ext(pts[^1])) });
      foreach (var c in t.Cables ?? Array.Empty<SceneTrayCable>())
      {
        var lane = Along(pts, c.FromM, c.ToM, c.OffsetM);
        if (lane.Count > 1)
          s.Wires.Add(new SceneWire(t.Handle, f, c.GroupNumber is { } g ? Hex(g) : Grey, c.GroupNumber?.ToString() ?? "", Line3(lane, z + 0.01), false) { InTray = t.Handle });
      }
      foreach (var (p, to) in t.Drops)
        s.Wires.Add(new SceneWire(t.Handle, f, Grey, "", new[] { Round3(p.X - ox), Round3(p.Y - oy), Round3(z), Round3(p.X - ox), Round3(p.Y - oy), Round3(z0 + to) }, true) { InTray = t.Handle });
    }

    var xs = s.Rooms.SelectMany(r => r.Contour.Where((_, i) => i % 2 == 0)).Concat(s.Items.Select(i => i.X))
      .Concat(s.Wires.SelectMany(w => w.Points.Where((_, i) => i % 3 == 0))).DefaultIfEmpty(0).ToList();
    var ys = s.Rooms.SelectMany(r => r.Contour.Where((_, i) => i % 2 == 1)).Concat(s.Items.Select(i => i.Y))
      .Concat(s.Wires.SelectMany(w => w.Points.Where((_, i) => i % 3 == 1))).DefaultIfEmpty(0).ToList();
    var zs = s.Rooms.Select(r => r.Z1).Concat(s.Items.Select(i => i.Z + i.H)).DefaultIfEmpty(o.DefaultHeightM);
    s.Bounds = new[] { xs.Min(), ys.Min(), xs.Max(), ys.Max(), zs.Max() };
    return s;

    double[] Line3(IEnumerable<P2> line, double zz) => line.SelectMany(p => new[] { Round3(p.X - ox), Round3(p.Y - oy), Round3(zz) }).ToArray();
  }

  static IEnumerable<(P2 A, P2 B)> Edges(List<P2> p) => p.Select((a, i) => (a, p[(i + 1) % p.Count]));

  // Габариты условной фурнитуры, м: ширина, глубина, высота
  static (double W, double D, double H) Size(SceneKind k) => k switch
  {
    SceneKind.Panel => (0.4, 0.15, 0.6),
    SceneKind.Lamp => (0.6, 0.6, 0.08),
    SceneKind.StreetLamp => (0.4, 0.25, 0.15),
    SceneKind.Box => (0.1, 0.1, 0.05),
    SceneKind.Label => (0.2, 0.02, 0.1),
    _ => (0.08, 0.04, 0.08),
  };
}
