using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcadPropertyBridge;
using Resources;

namespace Elrotia.AcadPlugin;

public partial class DiagnosticsCommands
{
    /// <summary>Контекст диагностики одного Database.</summary>
    private sealed partial class DiagContext
    {
        /// <summary>
        /// Вставляет в пространство модели ссылку на тестовый блок с атрибутом
        /// (определение блока создаётся при отсутствии).
        /// </summary>
        internal ObjectId InsertTestReference()
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                ObjectId blockId;
                if (bt.Has(StringTable.TestBlockName()))
                {
                    blockId = bt[StringTable.TestBlockName()];
                }
                else
                {
                    bt.UpgradeOpen();
                    var def = new BlockTableRecord { Name = StringTable.TestBlockName() };
                    blockId = bt.Add(def);
                    tr.AddNewlyCreatedDBObject(def, true);
                    var attDef = new AttributeDefinition(Point3d.Origin, StringTable.TestAttributeText(),
                        StringTable.TestAttributeTag(), StringTable.StringAt23(), db.Textstyle) { Height = 2.5 };
                    def.AppendEntity(attDef);
                    tr.AddNewlyCreatedDBObject(attDef, true);
                }

                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                var br = new BlockReference(new Point3d(0, 80, 0), blockId);
                ObjectId id = ms.AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);

                var att = new AttributeReference();
                att.SetAttributeFromBlock(new AttributeDefinition(Point3d.Origin, StringTable.TestAttributeText(),
                    StringTable.TestAttributeTag(), StringTable.StringAt23(), db.Textstyle) { Height = 2.5 }, br.BlockTransform);
                br.AttributeCollection.AppendAttribute(att);
                tr.AddNewlyCreatedDBObject(att, true);

                tr.Commit();
                return id;
            }
        }

        /// <summary>Нет ли отложенной работы синхронизации и выносок.</summary>
        internal bool IsIdle()
        {
            return !DocumentSync2.HasPendingWork(db) && !LeaderLayout.HasPendingLeaderWork(db);
        }
    }
}
