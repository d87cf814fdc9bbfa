using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

using Elrotia.AcadPlugin;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;
using Resources;

namespace AcadPropertyBridge;

/// <summary>
/// Оформление кабелей маршрутов: слой маршрутов, цвет по номерам групп, вес линий — по слою
/// </summary>
internal static class EntityStyler
{
    /// <summary>Номер группы по её идентификатору для всех щитов</summary>
    public static Dictionary<int, int> BuildGroupNumberMap(IEnumerable<Panel> panels) =>
        panels.SelectMany(p => p.Groups)
            .GroupBy(g => g.Id)
            .ToDictionary(gr => gr.Key, gr => gr.First().GroupNumber);

    /// <summary>Цвет линии по известным группам кабеля</summary>
    public static short GetLineColor(IEnumerable<int> groupIds, IReadOnlyDictionary<int, int> numberOf) =>
        RouteColors.ForLine(groupIds.Where(numberOf.ContainsKey).Select(id => numberOf[id]).ToList());

    /// <summary>Перенести объект в слой маршрутов, задать цвет групп и вес линий по слою</summary>
    public static void ApplyEntityStyle(Transaction tr, Database db, Entity entity,
        IEnumerable<int> groupIds, IReadOnlyDictionary<int, int> numberOf)
    {
        DrawingStandard.EnsureLayer(tr, db, StringTable.GetString839());
        if (entity.Layer != StringTable.GetString839())
            entity.Layer = StringTable.GetString839();

        short color = GetLineColor(groupIds, numberOf);
        if (entity.ColorIndex != color)
            entity.ColorIndex = color;

        if (entity.LineWeight != LineWeight.ByLayer)
            entity.LineWeight = LineWeight.ByLayer;
    }

    /// <summary>Оформить все кабели маршрутов в пространстве модели; число перекрашенных</summary>
    public static int ApplyStylesToCurves(Database db, IEnumerable<Panel> panels)
    {
        var numberOf = BuildGroupNumberMap(panels);
        int count = 0;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                if (!id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(Curve)))) continue;
                var curve = (Curve)tr.GetObject(id, OpenMode.ForRead);
                var groupIds = RouteCommands.ReadBoxIds(curve).ToList();
                if (groupIds.Count == 0) continue;

                short color = GetLineColor(groupIds, numberOf);
                if (curve.ColorIndex == color && curve.Layer == StringTable.GetString839()) continue;
                try
                {
                    curve.UpgradeOpen();
                    ApplyEntityStyle(tr, db, curve, groupIds, numberOf);
                    count++;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex) when (ex.ErrorStatus == ErrorStatus.OnLockedLayer)
                {
                    // кабель на заблокированном слое остается прежним
                }
            }
            tr.Commit();
            return count;
        }
    }
}
