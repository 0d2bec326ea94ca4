/*
 * Links grid rows to drawing entities through hex handle strings, and handles the grid events of
 * this form. Two methods read the per-project SQLite database and append handles from 框Handle
 * columns to a list the caller owns, for a tuhao or a single xianghao. DeleteFramesByHandles and
 * ZoomToFrameHandle take handle text in that same form. The event handlers share
 * _currentProjectId, _tuhaoTable, _xianghaoCache and _yuanjianCache: switching projects saves and
 * clears them before the new project loads. SaveCurrentDwg throttles itself through the static
 * _lastDwgSaveTime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;

using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcadDoc = Autodesk.AutoCAD.ApplicationServices.Document;
using AcadDb = Autodesk.AutoCAD.DatabaseServices.Database;
using AcadEd = Autodesk.AutoCAD.EditorInput.Editor;
using WinDataTable = System.Data.DataTable;
using WinDataRow = System.Data.DataRow;
using AutoExtents3d = Autodesk.AutoCAD.DatabaseServices.Extents3d;
using AutoPoint3d   = Autodesk.AutoCAD.Geometry.Point3d;
using AutoPoint2d   = Autodesk.AutoCAD.Geometry.Point2d;

namespace MyApp
{
    public partial class Form3 : Form
    {
        // ==================================================
        // CAD 工具函数
        // ==================================================

        private static void ZoomToFrameHandle(string handle)
        {
            // A blank handle returns at once and leaves the drawing and the view untouched.
            if (string.IsNullOrWhiteSpace(handle)) return;

            try
            {
                AcadDoc doc = AcadApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database;
                AcadEd ed = doc.Editor;

                Autodesk.AutoCAD.DatabaseServices.Extents3d ext;

                // The transaction only reads the extents into ext, so every early exit commits and
                // returns. The view is changed after the transaction has closed.
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
                {
                    long hVal;
                    // Handles are bare hexadecimal text. For example, "2A3F" parses to 8192 + 2560
                    // + 48 + 15 = 10815. Text with a "0x" prefix, or any non-hex text, fails here
                    // and the method returns quietly.
                    if (!long.TryParse(handle, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out hVal))
                    { tr.Commit(); return; }

                    Autodesk.AutoCAD.DatabaseServices.Handle ah = new Autodesk.AutoCAD.DatabaseServices.Handle(hVal);
                    Autodesk.AutoCAD.DatabaseServices.ObjectId id;
                    // A handle that does not exist in the active drawing's database gives no zoom.
                    if (!db.TryGetObjectId(ah, out id) || id.IsNull) { tr.Commit(); return; }

                    // The "as" cast yields null for objects that are not entities, because only
                    // entities have extents to zoom to.
                    Autodesk.AutoCAD.DatabaseServices.Entity ent = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                    if (ent == null) { tr.Commit(); return; }

                    // GeometricExtents can throw for an entity without usable geometry, and such
                    // an entity is simply skipped.
                    try { ext = ent.GeometricExtents; }
                    catch { tr.Commit(); return; }

                    tr.Commit();
                }

                using (Autodesk.AutoCAD.DatabaseServices.ViewTableRecord view = ed.GetCurrentView())
                {
                    // Rebuilds the visible rectangle from the view's center and size, so it can be
                    // compared with the entity's extents.
                    double vLeft = view.CenterPoint.X - view.Width / 2;
                    double vRight = view.CenterPoint.X + view.Width / 2;
                    double vBottom = view.CenterPoint.Y - view.Height / 2;
                    double vTop = view.CenterPoint.Y + view.Height / 2;

                    // The view changes only when some edge of the entity lies past the current
                    // view. An entity that is already fully visible leaves the zoom and pan as
                    // they are.
                    bool outside = ext.MinPoint.X < vLeft
                                || ext.MaxPoint.X > vRight
                                || ext.MinPoint.Y < vBottom
                                || ext.MaxPoint.Y > vTop;

                    if (!outside) return;

                    double cx = (ext.MinPoint.X + ext.MaxPoint.X) / 2.0;
                    double cy = (ext.MinPoint.Y + ext.MaxPoint.Y) / 2.0;
                    // The new view is twice the entity's size plus 40 drawing units. For example,
                    // a 100 x 50 entity centered at (200, 300) gives a 240 x 140 view centered at
                    // (200, 300).
                    double boxW = (ext.MaxPoint.X - ext.MinPoint.X) * 2.0 + 40.0;
                    double boxH = (ext.MaxPoint.Y - ext.MinPoint.Y) * 2.0 + 40.0;

                    view.CenterPoint = new AutoPoint2d(cx, cy);
                    view.Height = boxH;
                    view.Width = boxW;
                    ed.SetCurrentView(view);
                }
            }
            catch { /* 静默失败 */ }
        }

        /// <summary>
        /// Uses _lastDwgSaveTime to skip calls that come within 30 seconds of the last successful
        /// save. A call 20 s after a save does nothing, and one 31 s after saves again.
        /// </summary>
        private static void SaveCurrentDwg()
        {
            try
            {
                if ((DateTime.Now - _lastDwgSaveTime).TotalSeconds < 30) return;

                AcadDoc doc = AcadApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                AcadDb db = doc.Database;
                // Only a drawing that is already stored in an existing file is saved, over that
                // same file in the newest DWG format. An unsaved new drawing is never written
                // here.
                if (!string.IsNullOrEmpty(db.Filename) && File.Exists(db.Filename))
                {
                    db.SaveAs(db.Filename, Autodesk.AutoCAD.DatabaseServices.DwgVersion.Newest);
                    // The timestamp moves only after SaveAs returns, so a failed save is retried
                    // on the next call.
                    _lastDwgSaveTime = DateTime.Now;
                }
            }
            catch { /* 静默失败 */ }
        }

        private void DeleteFrameByHandle(string handle)
        {
            // Routes a single delete through the same lock, transaction and logging as a batch.
            DeleteFramesByHandles(new string[] { handle });
        }

        /// <summary>
        /// 批量删除一组 Handle 对应的 CAD 实体（框 + 关联 PATEXT + 组）。
        /// 单次事务内逐个擦除并提交，避免频繁开关事务导致 CAD DB 损坏并触发 Bug Check。
        /// </summary>
        private void DeleteFramesByHandles(IEnumerable<string> handles)
        {
            // Null input and blank handles are dropped. Duplicates are kept, so a repeated handle
            // reaches an entity that was already erased, and the IsErased check or the per-handle
            // catch absorbs it.
            List<string> list = new List<string>();
            if (handles != null)
            {
                foreach (string h in handles)
                    if (!string.IsNullOrWhiteSpace(h)) list.Add(h);
            }
            if (list.Count == 0)
            { Log("[DeleteFramesByHandles] 无有效 handle,跳过"); return; }

            try
            {
                AcadDoc doc = AcadApp.DocumentManager.MdiActiveDocument;
                if (doc == null)
                { Log("[DeleteFramesByHandles] doc 为 null"); return; }

                // The document lock is held for the whole write, because the drawing is changed
                // from form code rather than from a command.
                using (Autodesk.AutoCAD.ApplicationServices.DocumentLock docLock = doc.LockDocument())
                {
                    Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database;
                    int deleted = 0;
                    // The transaction is disposed without commit if an exception escapes the loop,
                    // and then every erasure of the batch is rolled back.
                    using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (string handle in list)
                        {
                            // A failure on one handle is logged and the loop goes on. Erasures
                            // already made stay pending in the same transaction.
                            try
                            {
                                long hVal;
                                if (!long.TryParse(handle, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out hVal))
                                { Log("[DeleteFramesByHandles] Handle 解析失败: " + handle); continue; }

                                Autodesk.AutoCAD.DatabaseServices.Handle ah = new Autodesk.AutoCAD.DatabaseServices.Handle(hVal);
                                Autodesk.AutoCAD.DatabaseServices.ObjectId id;
                                if (!db.TryGetObjectId(ah, out id) || id.IsNull)
                                { Log("[DeleteFramesByHandles] Handle 找不到对象: " + handle); continue; }

                                Autodesk.AutoCAD.DatabaseServices.Entity ent = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite) as Autodesk.AutoCAD.DatabaseServices.Entity;
                                if (ent == null) { Log("[DeleteFramesByHandles] 实体为 null: " + handle); continue; }

                                // Passes the same transaction, so whatever this call erases
                                // commits or rolls back together with the frame itself.
                                PaTextSelector.EraseGroupForEntity(tr, id);
                                if (!ent.IsErased) ent.Erase();
                                // The count includes entities that were already erased when
                                // opened, because the increment does not depend on the IsErased
                                // check.
                                deleted++;
                            }
                            catch (Exception ex)
                            {
                                Log("[DeleteFramesByHandles] 单个删除失败 " + handle + ": " + ex.Message);
                            }
                        }
                        tr.Commit();
                    }

                    // Redraws after the commit, so the erased entities disappear from the screen.
                    doc.Editor.UpdateScreen();
                    doc.Editor.Regen();
                    // A gap between the requested and deleted counts equals the handles skipped or
                    // failed above.
                    Log("[DeleteFramesByHandles] 批量删除完成: 请求=" + list.Count + " 实删=" + deleted);
                }
            }
            catch (Exception ex)
            {
                Log("[DeleteFramesByHandles] 异常: " + ex.Message);
            }
        }

        /// <summary>
        /// 为单个图号收集其包含的所有框 Handle
        /// </summary>
        private void CollectFrameHandlesForTuhao(string projectId, string tuhao, List<string> handles)
        {
            // Both the project and the tuhao are required; otherwise the list is left as it is.
            if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(tuhao)) return;
            try
            {
                string dbPath = GetQuoteDbPath(projectId);
                if (!File.Exists(dbPath))
                { Log("[CollectFrameHandlesForTuhao] 数据库不存在: " + dbPath); return; }

                // The list is appended to and never cleared, so a caller can gather several tuhao
                // into one list. The before value only feeds the count logged at the end.
                int before = handles.Count;
                using (System.Data.SQLite.SQLiteConnection conn = new System.Data.SQLite.SQLiteConnection(GetConnString(dbPath)))
                {
                    conn.Open();
                    // The table name comes from an index lookup. A null name, or a name whose
                    // table is missing from this file, adds nothing.
                    string xhTable = GetXianghaoTableByIndex(projectId, tuhao);
                    Log("[CollectFrameHandlesForTuhao] 图号=" + tuhao + " 箱号表名=" + (xhTable ?? "(null)"));
                    if (!string.IsNullOrEmpty(xhTable) && TableExists(conn, xhTable))
                    {
                        // Each xianghao row adds its own frame handle and then every handle in
                        // that xianghao's yuanjian table. The inner reader runs while the outer
                        // one is still open on the same connection.
                        using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand("SELECT 框Handle, 箱号 FROM \"" + xhTable + "\";", conn))
                        using (System.Data.SQLite.SQLiteDataReader r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                string h = r.IsDBNull(0) ? "" : r.GetString(0);
                                if (!string.IsNullOrWhiteSpace(h)) handles.Add(h);
                                string xiang = r.IsDBNull(1) ? "" : r.GetString(1);
                                Log("[CollectFrameHandlesForTuhao]   箱号=" + xiang + " 框Handle=" + h);
                                // A row with a blank 箱号 adds only its own frame handle, because no
                                // yuanjian table can be looked up for it.
                                if (!string.IsNullOrWhiteSpace(xiang))
                                {
                                    string yjTable = GetYuanjianTableByIndex(projectId, tuhao, xiang);
                                    if (!string.IsNullOrEmpty(yjTable) && TableExists(conn, yjTable))
                                    {
                                        using (System.Data.SQLite.SQLiteCommand cmd2 = new System.Data.SQLite.SQLiteCommand("SELECT 框Handle FROM \"" + yjTable + "\";", conn))
                                        using (System.Data.SQLite.SQLiteDataReader r2 = cmd2.ExecuteReader())
                                        {
                                            while (r2.Read())
                                            {
                                                string h2 = r2.IsDBNull(0) ? "" : r2.GetString(0);
                                                if (!string.IsNullOrWhiteSpace(h2)) handles.Add(h2);
                                                Log("[CollectFrameHandlesForTuhao]     元件框Handle=" + h2);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // On an exception, handles added before the failure stay in the list and only the
                // message is logged.
                Log("[CollectFrameHandlesForTuhao] 新增框Handle数: " + (handles.Count - before));
            }
            catch (Exception ex)
            {
                Log("[CollectFrameHandlesForTuhao] 异常: " + ex.Message);
            }
        }

        /// <summary>
        /// 收集单个箱号及其下全部元件的框 Handle。
        /// </summary>
        private void CollectFrameHandlesForXianghao(string projectId, string tuhao, string xianghao, List<string> handles)
        {
            // All three keys are required; otherwise nothing is added.
            if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(tuhao) || string.IsNullOrWhiteSpace(xianghao)) return;
            try
            {
                string dbPath = GetQuoteDbPath(projectId);
                if (!File.Exists(dbPath))
                { Log("[CollectFrameHandlesForXianghao] 数据库不存在: " + dbPath); return; }

                int before = handles.Count;
                using (System.Data.SQLite.SQLiteConnection conn = new System.Data.SQLite.SQLiteConnection(GetConnString(dbPath)))
                {
                    conn.Open();
                    string xhTable = GetXianghaoTableByIndex(projectId, tuhao);
                    Log("[CollectFrameHandlesForXianghao] 图号=" + tuhao + " 箱号=" + xianghao + " 箱号表名=" + (xhTable ?? "(null)"));
                    if (!string.IsNullOrEmpty(xhTable) && TableExists(conn, xhTable))
                    {
                        // The 箱号 value is bound as a parameter. Every row that matches adds its
                        // handle, so duplicate 箱号 rows each contribute.
                        using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand("SELECT 框Handle FROM \"" + xhTable + "\" WHERE 箱号=@xh;", conn))
                        {
                            cmd.Parameters.AddWithValue("@xh", xianghao);
                            using (System.Data.SQLite.SQLiteDataReader r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    string h = r.IsDBNull(0) ? "" : r.GetString(0);
                                    if (!string.IsNullOrWhiteSpace(h)) handles.Add(h);
                                    Log("[CollectFrameHandlesForXianghao]   箱号自身框Handle=" + h);
                                }
                            }
                        }
                    }

                    // The yuanjian table is looked up even when the xianghao table is missing, so
                    // component handles can still be collected.
                    string yjTable = GetYuanjianTableByIndex(projectId, tuhao, xianghao);
                    Log("[CollectFrameHandlesForXianghao] 元件表名=" + (yjTable ?? "(null)"));
                    if (!string.IsNullOrEmpty(yjTable) && TableExists(conn, yjTable))
                    {
                        using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand("SELECT 框Handle FROM \"" + yjTable + "\";", conn))
                        using (System.Data.SQLite.SQLiteDataReader r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                string h = r.IsDBNull(0) ? "" : r.GetString(0);
                                if (!string.IsNullOrWhiteSpace(h)) handles.Add(h);
                                Log("[CollectFrameHandlesForXianghao]     元件框Handle=" + h);
                            }
                        }
                    }
                }
                Log("[CollectFrameHandlesForXianghao] 新增框Handle数: " + (handles.Count - before));
            }
            catch (Exception ex)
            {
                Log("[CollectFrameHandlesForXianghao] 异常: " + ex.Message);
            }
        }

        /// <summary>
        /// 判断数据库连接下是否存在指定表
        /// </summary>
        private static bool TableExists(System.Data.SQLite.SQLiteConnection conn, string tableName)
        {
            // Returns false for a null connection or a blank name without querying.
            if (conn == null || string.IsNullOrWhiteSpace(tableName)) return false;
            try
            {
                // A name wrapped in double quotes for use in SQL loses the quotes here, so it
                // matches the bare names stored in sqlite_master.
                string name = tableName.Trim().Trim('"');
                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(
                    "SELECT name FROM sqlite_master WHERE type='table' AND name=@n;", conn))
                {
                    cmd.Parameters.AddWithValue("@n", name);
                    object o = cmd.ExecuteScalar();
                    // ExecuteScalar returns null when no row matches, which means the table is
                    // absent.
                    return o != null && o != DBNull.Value;
                }
            }
            catch { return false; }
        }

        // ==================================================
        // 事件处理
        // ==================================================

        private void advancedDataGridView6_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // A negative row index means the header was double-clicked, and that is ignored.
            if (e.RowIndex < 0) return;

            DataGridViewRow row = advancedDataGridView6.Rows[e.RowIndex];
            string pid = GetCellValueAsString(row, "项目编号");
            if (string.IsNullOrWhiteSpace(pid)) return;

            // Saving and clearing happen only when a different project was already loaded. The
            // first entry, or a double-click on the current project, skips straight to reloading.
            if (!string.IsNullOrWhiteSpace(_currentProjectId) && _currentProjectId != pid)
            {
                // 切换项目 → 先强制把当前项目所有可能仍在编辑状态的数据落库，再切换
                try
                {
                    // EndEdit pushes any cell still being edited into its bound table before the
                    // tables are saved.
                    if (advancedDataGridView5 != null) advancedDataGridView5.EndEdit();
                    if (advancedDataGridView4 != null) advancedDataGridView4.EndEdit();
                    if (advancedDataGridView9 != null) advancedDataGridView9.EndEdit();

                    // Saves in a fixed order: the tuhao table, then each cached xianghao table,
                    // then each cached yuanjian table. Cached names are wrapped in double quotes
                    // before they are passed on. An exception stops the remaining saves and jumps
                    // to the warning.
                    if (_tuhaoTable != null) SaveTableToDatabase(_tuhaoTable, _currentProjectId, TuhaoTableName, null, null, true);

                    foreach (KeyValuePair<string, WinDataTable> kv in _xianghaoCache)
                    {
                        if (kv.Value != null && !string.IsNullOrWhiteSpace(kv.Value.TableName))
                            SaveTableToDatabase(kv.Value, _currentProjectId, "\"" + kv.Value.TableName + "\"", null, null, true);
                    }
                    foreach (KeyValuePair<string, WinDataTable> kv in _yuanjianCache)
                    {
                        if (kv.Value != null && !string.IsNullOrWhiteSpace(kv.Value.TableName))
                            SaveTableToDatabase(kv.Value, _currentProjectId, "\"" + kv.Value.TableName + "\"", null, null, true);
                    }
                }
                catch (Exception ex)
                {
                    /* 保存失败也继续切换，避免锁死 */
                    MessageBox.Show(this, "保存当前项目失败,部分修改未保存:\n" + ex.Message, "切换项目", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // The caches are cleared even after a failed save, so the old project's unsaved
                // edits are dropped rather than mixed into the new project.
                _xianghaoCache.Clear();
                _yuanjianCache.Clear();
                _tuhaoTable = null;
            }
            // The new project id is set before loading, so the loading code sees it as current.
            _currentProjectId = pid;
            EnterProjectCore(pid);
        }

        private void EnterProjectCore(string pid)
        {
            tabControl2.SelectedTab = tabPage4;
            // The database step runs before the price configuration, totals and tuhao rows are
            // read.
            EnsureQuoteDbExists(pid);
            LoadPriceFormatConfig(pid);
            RecalcAllFromDatabase(pid);
            ReloadTuhaoByProject(pid);

            // 保留前端配置的小数位设置
            ApplyPriceFormat(advancedDataGridView9, _单台小数位文本);
            ApplyPriceFormat(advancedDataGridView4, _单台小数位文本);
            ApplyPriceFormat(advancedDataGridView5, _单台小数位文本);
            ApplyPriceFormat(advancedDataGridView6, _项目小数位文本);
        }

        /// <summary>
        /// DataGridView 右键点击时，如果当前击中的行不在已选行里，先治成只选该行，再弹菜单。
        /// 这样菜单作用范围始终是"右键那行或已选的多行"，不会出现错乱。
        /// </summary>
        private void Grid_MouseDown_KeepMultiSelect(object sender, MouseEventArgs e)
        {
            // Only the right button changes the selection, so left-click behavior stays as it is.
            if (e.Button != MouseButtons.Right) return;
            DataGridView grid = sender as DataGridView;
            if (grid == null) return;

            DataGridView.HitTestInfo hit = grid.HitTest(e.X, e.Y);
            // Clicks on column headers or empty space keep the current selection.
            if (hit.Type != DataGridViewHitTestType.Cell && hit.Type != DataGridViewHitTestType.RowHeader) return;
            if (hit.RowIndex < 0) return;

            // If the clicked row is already selected, the whole multi-row selection is kept for
            // the menu.
            foreach (DataGridViewRow r in grid.SelectedRows)
            {
                if (r.Index == hit.RowIndex) return;
            }

            grid.ClearSelection();
            grid.Rows[hit.RowIndex].Selected = true;
            // Moves the current cell onto the clicked row, so the current row and the selection
            // agree.
            grid.CurrentCell = grid.Rows[hit.RowIndex].Cells[0];
        }

        /// <summary>
        /// DataGridView 按键 Delete → 触发右键菜单的"删除"命令(作用于选中的所有行)。
        /// 只在有选中行、且当前单元格不在编辑状态时生效,防止冲掉正常的文本编辑删除。
        /// </summary>
        private void Grid_KeyDown_Delete(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Delete) return;
            DataGridView grid = sender as DataGridView;
            if (grid == null) return;
            // Needs either selected rows or selected cells; otherwise the key passes through.
            if (grid.SelectedRows.Count == 0 && grid.SelectedCells.Count == 0) return;
            // While a cell is in edit mode, Delete keeps its normal text-editing role.
            if (grid.IsCurrentCellInEditMode) return;

            // Both flags are set before choosing the grid, so the grid's own Delete handling never
            // runs. A grid outside the three below still has the key swallowed, with no action
            // taken.
            e.SuppressKeyPress = true;
            e.Handled = true;

            if (grid == advancedDataGridView9)
            {
                // The handler is called with null sender and args, so keyboard and menu deletes
                // take the same path.
                MenuTuhao_Delete_Click(null, null);
            }
            else if (grid == advancedDataGridView4)
            {
                MenuXianghao_Delete_Click(null, null);
            }
            else if (grid == advancedDataGridView5)
            {
                MenuYuanjian_Delete_Click(null, null);
            }
        }
        /// <summary>
        /// 各表右键菜单构建：菜单与表名深度绑定，不依赖任何选项卡选择。
        /// </summary>
        private void BuildContextMenus()
        {
            // ────── 图号菜单(绑定 advancedDataGridView9) ──────
            _menuTuhao = new ContextMenuStrip();
            // Each grid gets its own strip, so the menu's items always act on that grid whatever
            // tab is selected.
            _menuTuhao.Items.Add("新建图号", null, MenuTuhao_New_Click);
            _menuTuhao.Items.Add("删除图号", null, MenuTuhao_Delete_Click);
            _menuTuhao.Items.Add(new ToolStripSeparator());
            // Each move item's lambda captures its grid directly and passes a different
            // RowMoveAction; it never depends on the sender.
            _menuTuhao.Items.Add("置顶", null, (s, e2) => MoveSelectedRowInGrid(advancedDataGridView9, RowMoveAction.Top));
            _menuTuhao.Items.Add("向上移动", null, (s, e2) => MoveSelectedRowInGrid(advancedDataGridView9, RowMoveAction.Up));
            _menuTuhao.Items.Add("向下移动", null, (s, e2) => MoveSelectedRowInGrid(advancedDataGridView9, RowMoveAction.Down));
            _menuTuhao.Items.Add("置底", null, (s, e2) => MoveSelectedRowInGrid(advancedDataGridView9, RowMoveAction.Bottom));
            _menuTuhao.Items.Add("移动到...", null, (s, e2) => MoveSelectedRowInGrid(advancedDataGridView9, RowMoveAction.To));
            advancedDataGridView9.ContextMenuStrip = _menuTuhao;

            // ────── 箱号菜单(绑定 advancedDataGridView4) ──────
            _menuXianghao = new ContextMenuStrip();
            // Same layout as the tuhao menu, bound to the xianghao grid.
            _menuXianghao.Items.Add("新建箱号", null, MenuXianghao_New_Click);
            _menuXianghao.Items.Add("删除箱号", null, MenuXianghao_Delete_Click);
            _menuXianghao.Items.Add(new ToolStripSeparator());
            _menuXianghao.Items.Add("置顶", null, (s, e2) => MoveSelectedRowInGrid(advancedDataGridView4, RowMoveAction.Top));
            _menuXianghao.Items.Add("向上移动", null, (s, e2) => MoveSelectedRowInGrid(advancedDataGridView4, RowMoveAction.Up));
            _menuXianghao.Items.Add("向下移动", null, (s, e2) => MoveSelectedRowInGrid(advancedDataGridView4, RowMoveAction.Down));
            _menuXianghao.Items.Add("置底", null, (s, e2) => MoveSelectedRowInGrid(advancedDataGridView4, RowMoveAction.Bottom));
            _menuXianghao.Items.Add("移动到...", null, (s, e2) => MoveSelectedRowInGrid(advancedDataGridView4, RowMoveAction.To));
            advancedDataGridView4.ContextMenuStrip = _menuXianghao;

            // ────── 元件菜单(绑定 advancedDataGridView5) ──────
            _menuYuanjian = new ContextMenuStrip();
            _menuYuanjian.Items.Add("新建元件", null, MenuYuanjian_New_Click);
            _menuYuanjian.Items.Add("删除元件", null, MenuYuanjian_Delete_Click);
            // Only the yuanjian menu offers a merge item, placed before its separator.
            _menuYuanjian.Items.Add("合并元件", null, MenuYuanjian_Merge_Click);
            _menuYuanjian.Items.Add(new ToolStripSeparator());
            _menuYuanjian.Items.Add("置顶", null, (s, e2) => MoveSelectedRowInGrid(advancedDataGridView5, RowMoveAction.Top));
            _menuYuanjian.Items.Add("向上移动", null, (s, e2) => MoveSelectedRowInGrid(advancedDataGridView5, RowMoveAction.Up));
            _menuYuanjian.Items.Add("向下移动", null, (s, e2) => MoveSelectedRowInGrid(advancedDataGridView5, RowMoveAction.Down));
            _menuYuanjian.Items.Add("置底", null, (s, e2) => MoveSelectedRowInGrid(advancedDataGridView5, RowMoveAction.Bottom));
            _menuYuanjian.Items.Add("移动到...", null, (s, e2) => MoveSelectedRowInGrid(advancedDataGridView5, RowMoveAction.To));
            advancedDataGridView5.ContextMenuStrip = _menuYuanjian;
        }
    }
}
