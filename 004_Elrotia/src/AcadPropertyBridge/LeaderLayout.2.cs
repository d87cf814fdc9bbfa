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
    }
}
