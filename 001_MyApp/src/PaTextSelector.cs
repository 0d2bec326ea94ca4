using Autodesk.AutoCAD.DatabaseServices;

namespace MyApp
{
    /// <summary>扒图号/扒箱号/扒元件画在图上的框、PATEXT 标记和它们的组</summary>
    public static class PaTextSelector
    {
        /// <summary>PATEXT 标记文字所在图层</summary>
        public const string MarkerLayer = "PATEXT";

        /// <summary>
        /// 在调用方已打开的事务里(不提交)删掉含这个框的组和组里的 PATEXT 标记;
        /// 用户自己扒取的文字不是标记,不删。没有组的框留给调用方处理。
        /// </summary>
        public static void EraseGroupForEntity(Transaction tr, ObjectId id)
        {
            DBObject frame = tr.GetObject(id, OpenMode.ForRead);
            foreach (ObjectId gid in frame.GetPersistentReactorIds())
            {
                Group group = tr.GetObject(gid, OpenMode.ForWrite) as Group;
                if (group == null || group.IsErased) continue;
                foreach (ObjectId mid in group.GetAllEntityIds())
                {
                    DBText marker = tr.GetObject(mid, OpenMode.ForWrite) as DBText;
                    if (marker != null && marker.Layer == MarkerLayer) marker.Erase();
                }
                group.Erase();
            }
        }
    }
}
