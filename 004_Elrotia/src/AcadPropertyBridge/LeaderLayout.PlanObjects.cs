using DB = Autodesk.AutoCAD.DatabaseServices;

namespace AcadPropertyBridge
{
    internal static partial class LeaderLayout
    {
        /// <summary>A label block linked to a symbol.</summary>
        public static bool IsLabel(DB.DBObject obj) => obj is DB.BlockReference && ReadXDataLink(obj).HasValue;

        /// <summary>A leader (label block or MLeader) linked to a symbol.</summary>
        public static bool IsLeader(DB.DBObject obj) => obj is DB.BlockReference or DB.MLeader && ReadXDataLink(obj).HasValue;

        /// <summary>Any object of the electrical plan: a linked label, a marked object, a receiver or panel symbol.</summary>
        public static bool IsPlanObject(DB.DBObject obj)
            => ReadXDataLink(obj).HasValue || HasXDataMarker(obj) || PlanReader.ReadPairXData(obj) != null || PlanReader.ReadIntXData(obj) != null;

        /// <summary>Collects the edits of the document: moved symbols, touched labels, edited leaders, moved route tags.</summary>
        private static void OnObjectModified(object sender, DB.ObjectEventArgs e)
        {
            if (_applying || sender is not DB.Database db || !Docs.TryGetValue(db, out DocumentChangeState state)) return;
            DB.DBObject obj = e.DBObject;
            try
            {
                if (obj is DB.MLeader)
                {
                    if (ReadXDataLink(obj).HasValue) state.EditedLeaders.Add(obj.ObjectId);
                    else if (LeaderLabels.ReadStoredPoint(obj).HasValue) state.MovedTags.Add(obj.ObjectId);
                    else return;
                }
                else if (obj is DB.BlockReference)
                {
                    if (IsTrackedSymbol(obj)) state.Moved.Add(obj.ObjectId);
                    else state.Touched.Add(obj.ObjectId);
                }
                else return;
            }
            catch
            {
                return;
            }
            NoteChangeCause(db, state);
            QueueIdle(db, state);
        }
    }
}
