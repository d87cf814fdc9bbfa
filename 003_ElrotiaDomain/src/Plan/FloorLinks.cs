using Elrotia.Domain.Models;

namespace Elrotia.Domain.Plan
{
    /// <summary>
    /// Синхронизация копий этажа с мастером. Метки панелей, точки подключения и комнаты
    /// мастера повторяются на каждой копии со сдвигом копии (OffsetX, OffsetY).
    /// </summary>
    public static class FloorLinks
    {
        /// <summary>
        /// Мастер копии: этаж с Id = MasterId, который сам не является копией.
        /// null — этаж не копия или мастер не найден.
        /// </summary>
        public static Floor MasterOf(IEnumerable<Floor> floors, Floor copy)
        {
            if (copy.MasterId is not int id) return null;
            return floors.FirstOrDefault(f => f.Id == id && f.MasterId is null);
        }

        /// <summary>Все копии указанного мастера.</summary>
        public static List<Floor> CopiesOf(IEnumerable<Floor> floors, Floor master) =>
            floors.Where(f => f.MasterId == master.Id).ToList();

        public static bool Shows(Floor copy, int panelId) => copy.AllPanels || copy.PanelIds.Contains(panelId);

        /// <summary>
        /// План синхронизации меток панелей: для каждой панели мастера на копии берётся метка
        /// с наименьшим Handle; если её нет и копия показывает панель — добавить, если она
        /// сдвинута или повёрнута — переместить.
        /// </summary>
        public static LinkPlan Plan(IReadOnlyList<Floor> floors, IReadOnlyList<PanelMark> symbols, double tol)
        {
            List<SlaveMove> moves = new();
            List<SlaveAdd> adds = new();
            foreach (Floor copy in floors)
            {
                Floor master = MasterOf(floors, copy);
                if (master is null) continue;
                List<PanelMark> inMaster = symbols.Where(s => ReferenceEquals(Floor.At(floors, s.X, s.Y), master)).ToList();
                List<PanelMark> onCopy = symbols.Where(s => ReferenceEquals(Floor.At(floors, s.X, s.Y), copy)).ToList();
                foreach (var grp in inMaster.GroupBy(s => s.PanelId))
                {
                    PanelMark m = grp.OrderBy(s => s.Handle).First();
                    double x = m.X + copy.OffsetX, y = m.Y + copy.OffsetY;
                    PanelMark slave = onCopy.Where(s => s.PanelId == m.PanelId)
                        .OrderBy(s => s.Handle).FirstOrDefault();
                    if (slave is null) { if (Shows(copy, m.PanelId)) adds.Add(new(copy.Id, m.PanelId, x, y, m.Rotation)); continue; }
                    double d = Math.Sqrt((slave.X - x) * (slave.X - x) + (slave.Y - y) * (slave.Y - y));
                    if (d > tol || RotDiff(slave.Rotation, m.Rotation) > 1e-4)
                        moves.Add(new(slave.Handle, x, y, m.Rotation));
                }
            }
            return new(moves, adds);
        }

        /// <summary>
        /// Метки панели на всех копиях мастера, который лежит в точке (x, y).
        /// Пусто, если в точке нет этажа или этаж сам является копией.
        /// </summary>
        public static List<(Floor Copy, PanelMark Symbol)> SlavesOf(IReadOnlyList<Floor> floors,
            IReadOnlyList<PanelMark> symbols, int panelId, double x, double y)
        {
            List<(Floor, PanelMark)> result = new();
            if (Floor.At(floors, x, y) is not Floor master || master.MasterId is not null) return result;
            foreach (Floor copy in CopiesOf(floors, master))
                foreach (PanelMark s in symbols.Where(s => s.PanelId == panelId &&
                    ReferenceEquals(Floor.At(floors, s.X, s.Y), copy)))
                    result.Add((copy, s));
            return result;
        }

        /// <summary>
        /// Убирает панель с копии. Если копия показывала все панели, список сначала
        /// заполняется панелями, которые на ней есть.
        /// </summary>
        public static void Detach(Floor copy, int panelId, IEnumerable<int> panelsOnCopy)
        {
            if (copy.AllPanels) { copy.AllPanels = false; copy.PanelIds = panelsOnCopy.Distinct().ToList(); }
            copy.PanelIds.Remove(panelId);
        }

        /// <summary>
        /// План синхронизации точек подключения. Тот же контракт, что у <see cref="Plan"/>,
        /// ключ — пара (ReceiverId, Instance); добавляются только точки из списка копии.
        /// </summary>
        public static EpLinkPlan PlanEps(IReadOnlyList<Floor> floors, IReadOnlyList<EpMark> symbols, double tol)
        {
            List<SlaveMove> moves = new();
            List<EpAdd> adds = new();
            foreach (Floor copy in floors)
            {
                Floor master = MasterOf(floors, copy);
                if (master is null) continue;
                List<EpMark> inMaster = symbols.Where(s => ReferenceEquals(Floor.At(floors, s.X, s.Y), master)).ToList();
                List<EpMark> onCopy = symbols.Where(s => ReferenceEquals(Floor.At(floors, s.X, s.Y), copy)).ToList();
                foreach (var grp in inMaster.GroupBy(s => (s.ReceiverId, s.Instance)))
                {
                    EpMark m = grp.OrderBy(s => s.Handle).First();
                    double x = m.X + copy.OffsetX, y = m.Y + copy.OffsetY;
                    EpMark slave = onCopy.Where(s => s.ReceiverId == m.ReceiverId && s.Instance == m.Instance)
                        .OrderBy(s => s.Handle).FirstOrDefault();
                    if (slave is null) { if (copy.Eps.Any(ep => ep.ReceiverId == m.ReceiverId && ep.Instance == m.Instance)) adds.Add(new(copy.Id, m.ReceiverId, m.Instance, x, y, m.Rotation)); continue; }
                    double d = Math.Sqrt((slave.X - x) * (slave.X - x) + (slave.Y - y) * (slave.Y - y));
                    if (d > tol || RotDiff(slave.Rotation, m.Rotation) > 1e-4)
                        moves.Add(new(slave.Handle, x, y, m.Rotation));
                }
            }
            return new(moves, adds);
        }

        /// <summary>
        /// Handle-ы точек подключения на копиях, которые повторяют точку с тем же ключом
        /// на мастере.
        /// </summary>
        public static HashSet<long> EpRepeats(IReadOnlyList<Floor> floors, IReadOnlyList<EpMark> symbols)
        {
            HashSet<long> off = new();
            if (!floors.Any(f => f.IsCopy)) return off;
            foreach (Floor copy in floors)
            {
                Floor master = MasterOf(floors, copy);
                if (master is null) continue;
                HashSet<(int, int)> models = new(symbols.Where(s => ReferenceEquals(Floor.At(floors, s.X, s.Y), master)).Select(s => (s.ReceiverId, s.Instance)));
                foreach (EpMark e in symbols)
                    if (ReferenceEquals(Floor.At(floors, e.X, e.Y), copy) && models.Contains((e.ReceiverId, e.Instance))) off.Add(e.Handle);
            }
            return off;
        }

        /// <summary>Точки подключения с тем же ключом на всех копиях мастера в точке (x, y).</summary>
        public static List<(Floor Copy, EpMark Symbol)> EpSlavesOf(IReadOnlyList<Floor> floors, IReadOnlyList<EpMark> symbols, int receiverId, int instance, double x, double y)
        {
            List<(Floor, EpMark)> result = new();
            if (Floor.At(floors, x, y) is not Floor master || master.MasterId is not null) return result;
            foreach (Floor copy in CopiesOf(floors, master))
                foreach (EpMark s in symbols.Where(s => s.ReceiverId == receiverId &&
                    s.Instance == instance && ReferenceEquals(Floor.At(floors, s.X, s.Y), copy)))
                    result.Add((copy, s));
            return result;
        }

        /// <summary>Добавляет точку подключения в список копии; false — она там уже есть.</summary>
        public static bool ShowEp(Floor copy, int receiverId, int instance)
        {
            if (copy.Eps.Any(e => e.ReceiverId == receiverId && e.Instance == instance)) return false;
            copy.Eps.Add(new EpRef { ReceiverId = receiverId, Instance = instance });
            return true;
        }

        public static bool ShowPanel(Floor copy, int panelId)
        {
            if (Shows(copy, panelId)) return false;   // уже показан
            copy.PanelIds.Add(panelId); return true;
        }

        /// <summary>
        /// Сдвиг из копии в мастер для точки (x, y): если точка лежит на копии с мастером —
        /// обратный сдвиг копии и true, иначе нули и false.
        /// </summary>
        public static (double Dx, double Dy, bool Folded) Fold(IReadOnlyList<Floor> floors, double x, double y)
        {
            if (Floor.At(floors, x, y) is not Floor copy || !copy.IsCopy || MasterOf(floors, copy) is null)
                return (0d, 0d, false);
            return (-copy.OffsetX, -copy.OffsetY, true);
        }

        /// <summary>Центр габарита контура; для пустого контура — (0, 0).</summary>
        public static P2 Center(IReadOnlyList<P2> contour)
        {
            if (contour.Count == 0) return new P2(0d, 0d);
            return new P2((contour.Min(p => p.X) + contour.Max(p => p.X)) / 2d,
                (contour.Min(p => p.Y) + contour.Max(p => p.Y)) / 2d);
        }

        /// <summary>
        /// Копия с комнатами в точке (x, y) и её мастер; null — в точке нет такой копии
        /// или у неё нет мастера.
        /// </summary>
        public static (Floor Copy, Floor Master)? RoomHome(IReadOnlyList<Floor> floors, double x, double y)
        {
            if (Floor.At(floors, x, y) is not Floor copy || !copy.IsCopy || !copy.Rooms) return null;
            if (MasterOf(floors, copy) is not Floor master) return null;
            return (copy, master);
        }

        /// <summary>
        /// План синхронизации комнат: комнаты мастера повторяются на копиях с комнатами.
        /// Нет копии — добавить; контур сдвинут или подпись другая — обновить; лишние копии
        /// и копии удалённых комнат — в сироты.
        /// </summary>
        public static RoomPlan PlanRooms(IReadOnlyList<Floor> floors, IReadOnlyList<RoomMark> rooms, double tol)
        {
            List<RoomAdd> adds = new();
            List<RoomUpdate> updates = new();
            List<RoomMark> masters = rooms.Where(r => r.MasterHandle is null).ToList();
            List<RoomMark> slaves = rooms.Where(r => r.MasterHandle is not null).ToList();
            HashSet<long> alive = new(masters.Select(r => r.Handle));

            // копии комнат, мастер которых удалён
            List<long> orphans = slaves.Where(r => !alive.Contains(r.MasterHandle.Value)).Select(r => r.Handle).ToList();

            foreach (Floor copy in floors)
            {
                if (!copy.Rooms) continue;
                Floor master = MasterOf(floors, copy);
                if (master is null) continue;
                List<RoomMark> local = slaves.Where(r => ReferenceEquals(FloorOf(floors, r), copy) && !orphans.Contains(r.Handle)).ToList();
                foreach (RoomMark room in masters.Where(r => ReferenceEquals(FloorOf(floors, r), master)))
                {
                    List<P2> want = room.Contour.Select(q => new P2(q.X + copy.OffsetX, q.Y + copy.OffsetY)).ToList();
                    List<RoomMark> have = local.Where(r => r.MasterHandle == room.Handle)
                        .OrderBy(r => r.Handle).ToList();
                    if (have.Count == 0) { adds.Add(new(copy.Id, room.Handle, want)); continue; }
                    orphans.AddRange(have.Skip(1).Select(r => r.Handle));
                    bool moved = !SameLines(have[0].Contour, want, tol);
                    if (moved || have[0].Signature != room.Signature)
                        updates.Add(new(have[0].Handle, room.Handle, want, moved));
                }
            }
            return new(adds, updates, orphans);
        }

        /// <summary>Этаж, на котором лежит центр контура комнаты.</summary>
        private static Floor FloorOf(IReadOnlyList<Floor> floors, RoomMark room)
        {
            P2 c = Center(room.Contour);
            return Floor.At(floors, c.X, c.Y);
        }

        private static bool SameLines(IReadOnlyList<P2> a, IReadOnlyList<P2> b, double tol)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (a[i].DistanceTo(b[i]) > tol) return false;
            return true;
        }

        /// <summary>Наименьшая разность углов (рад), в пределах [0, π].</summary>
        private static double RotDiff(double a, double b)
        {
            double d = Math.Abs(a - b) % (2 * Math.PI);
            return d > Math.PI ? 2 * Math.PI - d : d;
        }
    }
}
