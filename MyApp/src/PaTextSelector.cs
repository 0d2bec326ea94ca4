using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace MyApp
{
    /// <summary>扒图号/扒箱号/扒元件画在图上的框、PATEXT 标记和它们的组</summary>
    public static class PaTextSelector
    {
        /// <summary>PATEXT 标记文字所在图层</summary>
        public const string MarkerLayer = "PATEXT";

        /// <summary>
        /// 扒取命令:选文字(DBText/MText),给每次扒取画框(闭合矩形,留边)、在框旁加 PATEXT 标记,
        /// 框和标记放进一个匿名组,再把每个文字的结果交给 CADCJ 打开的报价窗口。
        /// 图号/箱号每个文字一个框;元件一次扒取的全部文字共用一个框(多行标注合成一行)。
        /// </summary>
        public static void Pick(PaMode mode)
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            string name = mode == PaMode.Tuhao ? "图号" : mode == PaMode.Xianghao ? "箱号" : "元件";
            Form3 form = CadCommands.MainForm;
            if (form == null || form.IsDisposed)
            {
                ed.WriteMessage("\n报价窗口未打开,请先运行 CADCJ。\n");
                return;
            }
            PromptSelectionResult psr = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n选择" + name + "文字: " });
            if (psr.Status != PromptStatus.OK) { ed.WriteMessage("\n未选择对象。\n"); return; }

            var results = new List<PaTextResult>();
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var texts = new List<Entity>();
                foreach (ObjectId id in psr.Value.GetObjectIds())
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    string s = TextOf(ent);
                    if (string.IsNullOrWhiteSpace(s)) continue;
                    texts.Add(ent);
                    results.Add(new PaTextResult { Text = s, TextHandle = ent.Handle.ToString() });
                }
                if (texts.Count == 0) { ed.WriteMessage("\n未选中文字。\n"); return; }

                BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                DBDictionary groups = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
                if (mode == PaMode.Yuanjian)
                {
                    string frame = DrawFrame(tr, space, groups, texts, name);
                    foreach (PaTextResult r in results) r.FrameHandle = frame;
                }
                else
                {
                    for (int i = 0; i < texts.Count; i++)
                        results[i].FrameHandle = DrawFrame(tr, space, groups, new List<Entity> { texts[i] }, name);
                }
                tr.Commit();
            }
            ed.WriteMessage("\n扒" + name + ": " + results.Count + " 个文字\n");
            form.OnPaTextsPicked(mode, results);
        }

        /// <summary>文字内容;MText 的多行连成一行。不是文字返回 null。</summary>
        private static string TextOf(Entity ent)
        {
            DBText text = ent as DBText;
            if (text != null) return text.TextString;
            MText mtext = ent as MText;
            return mtext == null ? null : mtext.Text.Replace("\r", "").Replace("\n", "");
        }

        /// <summary>围住这些文字画闭合矩形框,框右上旁加 PATEXT 标记,两者成一个匿名组;返回框的 Handle。</summary>
        private static string DrawFrame(Transaction tr, BlockTableRecord space, DBDictionary groups, List<Entity> texts, string name)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue, h = 0;
            foreach (Entity t in texts)
            {
                Extents3d e = t.GeometricExtents;
                x0 = System.Math.Min(x0, e.MinPoint.X); y0 = System.Math.Min(y0, e.MinPoint.Y);
                x1 = System.Math.Max(x1, e.MaxPoint.X); y1 = System.Math.Max(y1, e.MaxPoint.Y);
                h = System.Math.Max(h, e.MaxPoint.Y - e.MinPoint.Y);
            }
            double m = System.Math.Min(h, 5) * 0.3;   // 留边
            x0 -= m; y0 -= m; x1 += m; y1 += m;

            Polyline frame = new Polyline { Layer = MarkerLayer, Closed = true };
            frame.AddVertexAt(0, new Point2d(x0, y0), 0, 0, 0);
            frame.AddVertexAt(1, new Point2d(x1, y0), 0, 0, 0);
            frame.AddVertexAt(2, new Point2d(x1, y1), 0, 0, 0);
            frame.AddVertexAt(3, new Point2d(x0, y1), 0, 0, 0);
            space.AppendEntity(frame);
            tr.AddNewlyCreatedDBObject(frame, true);

            double mh = System.Math.Max(m * 2, 1);
            DBText marker = new DBText { Layer = MarkerLayer, Position = new Point3d(x1 + m, y1 - mh, 0), Height = mh, TextString = name };
            space.AppendEntity(marker);
            tr.AddNewlyCreatedDBObject(marker, true);

            Group group = new Group("扒" + name, true);
            groups.SetAt("*", group);
            tr.AddNewlyCreatedDBObject(group, true);
            group.Append(frame.ObjectId);
            group.Append(marker.ObjectId);
            return frame.Handle.ToString();
        }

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
