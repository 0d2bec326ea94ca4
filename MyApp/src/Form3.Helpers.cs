/*
 * Removes quote rows tied to a drawing frame handle from the current project's SQLite database,
 * and supplies the small grid, path, logging and formatting helpers that code uses. The deletion
 * looks first in the drawing-number table, then in each box table, then in each component table
 * listed in 表索引, and stops at the first level that matches. After a match it clears both caches,
 * renumbers the affected tables, recalculates, reloads only the grids that show the deleted data,
 * and deletes the other collected frames before saving the drawing. The _isReloading flag is held
 * true during deletion and during SelectRowByValue, and is cleared in finally blocks.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data;
using System.Data.SQLite;

namespace MyApp
{
    public partial class Form3 : Form
    {
        /// <summary>AutoCAD 删除了框 → 删掉当前项目里挂在这个框Handle上的报价行</summary>
        private void CheckAndClearOwnerLinks(string handle) { DeleteRowsByFrameHandle(handle); }

        /// <summary>
        /// The order of the three levels matters: a frame found in the drawing-number table is
        /// deleted as a whole drawing entry and its boxes and components are never searched for
        /// that handle.
        /// </summary>
        private void DeleteRowsByFrameHandle(string frameHandle)
        {
            // A blank handle returns before _isReloading is touched; every later return, including
            // the missing-database one, passes through the finally that clears it.
            if (string.IsNullOrWhiteSpace(frameHandle)) return;
            if (string.IsNullOrWhiteSpace(_currentProjectId))
            {
                Log("[DeleteRowsByFrameHandle] _currentProjectId 为空,放弃");
                return;
            }

            _isReloading = true;
            try
            {
                string dbPath = GetQuoteDbPath(_currentProjectId);
                if (!File.Exists(dbPath))
                {
                    Log("[DeleteRowsByFrameHandle] 数据库不存在: " + dbPath);
                    return;
                }

                // found gates the later levels, and the two names record which level hit: a
                // drawing-number hit leaves willDelXianghao null, while a box or component hit
                // sets both. The tail uses that to choose what to renumber and reload.
                bool found = false;
                string willDelTuhao = null;
                string willDelXianghao = null;
                // The cascade list is filled before the delete calls, because it has to be
                // collected from rows that those calls remove.
                var cascadeFrames = new List<string>();  // 级联删除的框Handle列表

                using (var conn = new SQLiteConnection(GetConnString(dbPath)))
                {
                    conn.Open();

                    // 1) 图号表
                    using (var cmd = new SQLiteCommand(
                        "SELECT 图号 FROM advancedDataGridView9Table WHERE 框Handle=@fh;", conn))
                    {
                        cmd.Parameters.AddWithValue("@fh", frameHandle);
                        using (var r = cmd.ExecuteReader())
                        {
                            // Only the first matching row is read, so if several rows share the
                            // handle, only the first 图号 is acted on.
                            if (r.Read())
                            {
                                // A NULL 图号 becomes "", which fails the check below, so the search
                                // falls through to the box tables even though a row matched.
                                willDelTuhao = r.IsDBNull(0) ? "" : r.GetString(0);
                                Log("[DeleteRowsByFrameHandle] 命中图号表: " + willDelTuhao);
                            }
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(willDelTuhao))
                    {
                        CollectFrameHandlesForTuhao(_currentProjectId, willDelTuhao, cascadeFrames);
                        DeleteTuhao(_currentProjectId, willDelTuhao);
                        found = true;
                    }

                    // 2) 箱号表
                    if (!found)
                    {
                        // Every index entry is read into a list first, and that reader is disposed
                        // before any per-table query runs on the same connection. Each entry is
                        // packed as "table|图号", for example "T1|A100".
                        var 箱号列表 = new List<string>();
                        using (var cmd = new SQLiteCommand(
                            "SELECT 实际表名, 图号 FROM 表索引 WHERE 类型='箱号';", conn))
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                var 实表名 = r.IsDBNull(0) ? "" : r.GetString(0);
                                var 图号 = r.IsDBNull(1) ? "" : r.GetString(1);
                                if (!string.IsNullOrWhiteSpace(实表名)) 箱号列表.Add(实表名 + "|" + 图号);
                            }
                        }
                        Log("[DeleteRowsByFrameHandle] 箱号表数量: " + 箱号列表.Count);
                        foreach (var it in 箱号列表)
                        {
                            // Splitting recovers the table and 图号 by position, so "T1|A100" gives
                            // t = "T1" and th = "A100". An entry without a pipe gets th = "".
                            var parts = it.Split('|');
                            var t = parts[0];
                            var th = parts.Length > 1 ? parts[1] : "";

                            using (var cmd = new SQLiteCommand(
                                "SELECT 箱号 FROM \"" + t.Replace("\"", "\"\"") + "\" WHERE 框Handle=@fh;", conn))
                            {
                                cmd.Parameters.AddWithValue("@fh", frameHandle);
                                using (var r = cmd.ExecuteReader())
                                {
                                    if (r.Read())
                                    {
                                        willDelTuhao = th;
                                        willDelXianghao = r.IsDBNull(0) ? "" : r.GetString(0);
                                        Log("[DeleteRowsByFrameHandle] 命中箱号表: 图号=" + th + " 箱号=" + willDelXianghao);
                                        // This break leaves the foreach, not just the reader, so
                                        // only the first box table holding the handle is used.
                                        break;
                                    }
                                }
                            }
                            if (!string.IsNullOrWhiteSpace(willDelXianghao)) break;
                        }
                        // A matched box row whose 箱号 is NULL or blank is not treated as a hit, and
                        // the search moves on to the component tables. In that case th remains in
                        // willDelTuhao unless a later hit overwrites it.
                        if (!string.IsNullOrWhiteSpace(willDelXianghao))
                        {
                            CollectFrameHandlesForXianghao(_currentProjectId, willDelTuhao, willDelXianghao, cascadeFrames);
                            DeleteXianghao(_currentProjectId, willDelTuhao, willDelXianghao);
                            found = true;
                        }
                    }

                    // 3) 元件表
                    if (!found)
                    {
                        var 元件列表 = new List<string>();
                        using (var cmd = new SQLiteCommand(
                            "SELECT 实际表名, 图号, 箱号 FROM 表索引 WHERE 类型='元件';", conn))
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                var 实表名 = r.IsDBNull(0) ? "" : r.GetString(0);
                                var 图号 = r.IsDBNull(1) ? "" : r.GetString(1);
                                var 箱号 = r.IsDBNull(2) ? "" : r.GetString(2);
                                if (!string.IsNullOrWhiteSpace(实表名)) 元件列表.Add(实表名 + "|" + 图号 + "|" + 箱号);
                            }
                        }
                        Log("[DeleteRowsByFrameHandle] 元件表数量: " + 元件列表.Count + " 查找Handle=" + frameHandle);
                        foreach (var it in 元件列表)
                        {
                            var parts = it.Split('|');
                            var t = parts[0];
                            var th = parts.Length > 1 ? parts[1] : "";
                            var xh = parts.Length > 2 ? parts[2] : "";

                            // This pass only writes every row's 序号 and handle to the log. It does
                            // not affect the count or the delete that follow.
                            using (var cmd = new SQLiteCommand(
                                "SELECT 序号, 框Handle FROM \"" + t.Replace("\"", "\"\"") + "\";", conn))
                            using (var r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    var 序号 = r.IsDBNull(0) ? "" : r.GetString(0);
                                    var 框Handle = r.IsDBNull(1) ? "" : r.GetString(1);
                                    Log("  [元件表 " + t + "] 序号=" + 序号 + " 框Handle=[" + 框Handle + "]");
                                }
                            }
                            using (var cmd = new SQLiteCommand(
                                "SELECT COUNT(*) FROM \"" + t.Replace("\"", "\"\"") + "\" WHERE 框Handle=@fh;", conn))
                            {
                                cmd.Parameters.AddWithValue("@fh", frameHandle);
                                var cntObj = cmd.ExecuteScalar();
                                // COUNT(*) normally returns a value, but a null or DBNull result
                                // is read as 0, which means no match.
                                int cnt = cntObj == null || cntObj == DBNull.Value ? 0 : Convert.ToInt32(cntObj);
                                // Component rows are deleted right here on the open connection. No
                                // cascade handles are collected at this level, so a component hit
                                // never triggers the cascade or the drawing save below.
                                if (cnt > 0)
                                {
                                    willDelTuhao = th;
                                    willDelXianghao = xh;
                                    Log("[DeleteRowsByFrameHandle] 命中元件表: 图号=" + th + " 箱号=" + xh + " 匹配行数=" + cnt);
                                    using (var cmd2 = new SQLiteCommand(
                                        "DELETE FROM \"" + t.Replace("\"", "\"\"") + "\" WHERE 框Handle=@fh;", conn))
                                    {
                                        cmd2.Parameters.AddWithValue("@fh", frameHandle);
                                        int affected = cmd2.ExecuteNonQuery();
                                        Log("[DeleteRowsByFrameHandle] DELETE 完成,影响行数=" + affected);
                                    }
                                    found = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                // found is true only after one level has both matched and deleted, so no caches,
                // renumbering or reloads happen for an unknown handle.
                if (found)
                {
                    Log("[DeleteRowsByFrameHandle] 删除成功: Handle=" + frameHandle + " cascadeFrames=" + cascadeFrames.Count);
                    // Both caches are cleared before renumbering and reloading, so later reads go
                    // back to the database rather than to entries for deleted rows.
                    _xianghaoCache.Clear();
                    _yuanjianCache.Clear();
                    // With both names set (a box or component hit), the component table of that
                    // box and the box table of that drawing number are renumbered. An empty lookup
                    // result skips renumbering for that table.
                    if (!string.IsNullOrWhiteSpace(willDelTuhao) && !string.IsNullOrWhiteSpace(willDelXianghao))
                    {
                        var yt = GetYuanjianTableByIndex(_currentProjectId, willDelTuhao, willDelXianghao);
                        // The looked-up name is wrapped in double quotes here, so RenumberTable
                        // receives a quoted identifier.
                        if (!string.IsNullOrEmpty(yt)) RenumberTable(_currentProjectId, "\"" + yt + "\"");
                        var xt = GetXianghaoTableByIndex(_currentProjectId, willDelTuhao);
                        if (!string.IsNullOrEmpty(xt)) RenumberTable(_currentProjectId, "\"" + xt + "\"");
                    }
                    else if (!string.IsNullOrWhiteSpace(willDelTuhao))
                    {
                        var xt = GetXianghaoTableByIndex(_currentProjectId, willDelTuhao);
                        if (!string.IsNullOrEmpty(xt)) RenumberTable(_currentProjectId, "\"" + xt + "\"");
                    }
                    // RecalcAllFromDatabase shows its own failure to the user; the grid reloads and
                    // the cascade still run after the rows are already deleted.
                    try
                    {
                        RecalcAllFromDatabase(_currentProjectId);
                    }
                    catch
                    {
                    }
                    // 刷新下栏
                    if (!string.IsNullOrWhiteSpace(willDelTuhao) && !string.IsNullOrWhiteSpace(willDelXianghao))
                    {
                        // 只在 当前选中 和 删除项一致 时刷新
                        if (_currentTuhao == willDelTuhao)
                        {
                            // The box grid is reloaded only when the deleted item belongs to the
                            // drawing number currently selected. The component grid is reloaded
                            // only when the selected box also matches.
                            ReloadXianghaoByTuhao(_currentProjectId, willDelTuhao);
                            if (_currentXianghao == willDelXianghao)
                                ReloadYuanjianByXianghao(_currentProjectId, willDelTuhao, willDelXianghao);
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(willDelTuhao))
                    {
                        // A drawing-number-level hit always reloads the top grid, because the
                        // deleted row may be on screen whatever is selected.
                        ReloadTuhaoByProject(_currentProjectId);
                        if (_currentTuhao == willDelTuhao)
                            ReloadXianghaoByTuhao(_currentProjectId, willDelTuhao);
                    }

                    // 级联删除其他框
                    Log("[DeleteRowsByFrameHandle] cascadeFrames 数量: " + cascadeFrames.Count + " 当前Handle=" + frameHandle);
                    if (cascadeFrames.Count > 0)
                    {
                        var otherHandles = new List<string>();
                        foreach (var oh in cascadeFrames)
                        {
                            // The handle that started this call is removed from the list, so only
                            // the other frames are passed on for deletion.
                            if (oh != frameHandle) otherHandles.Add(oh);
                        }
                        if (otherHandles.Count > 0)
                        {
                            Log("[DeleteRowsByFrameHandle] 级联删除框Handle数: " + otherHandles.Count);
                            DeleteFramesByHandles(otherHandles);
                        }
                        // The drawing is saved whenever anything was collected, even when the only
                        // collected handle was the triggering one.
                        SaveCurrentDwg();
                        Log("[DeleteRowsByFrameHandle] 级联删除完成");
                    }
                }
            }
            finally
            {
                _isReloading = false;
            }
        }

        /// <summary>
        /// Makes sure the project database exists before base.OnLoad raises Load, so Load handlers
        /// can rely on the file. Any failure is swallowed and the form still loads.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            try { EnsureProjectDbExists(GetDbFullPath(ProjectsDbPath)); }
            catch { }
            base.OnLoad(e);
        }

        /// <summary>
        /// Appends one line per call to diag.log in _baseDir, such as "14:03:07.125 msg". The file
        /// is opened for each call, and any I/O exception is swallowed so that logging never stops
        /// the caller.
        /// </summary>
        private void Log(string msg)
        {
            try
            {
                var path = Path.Combine(_baseDir, "diag.log");
                File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg + "\r\n");
            }
            catch { }
        }

        /// <summary>
        /// Resolves relative to _baseDir. Per Path.Combine, an absolute second argument is returned
        /// unchanged.
        /// </summary>
        private string GetDbFullPath(string relativePath)
        {
            return Path.Combine(_baseDir, relativePath);
        }

        private string GetConnString(string dbPath)
        {
            // BusyTimeout=3000 makes a locked database wait up to 3000 ms before an operation
            // fails.
            return "Data Source=" + dbPath + ";Version=3;BusyTimeout=3000;";
        }

        /// <summary>
        /// Each invalid file-name character in the id becomes '_', so "A/B" maps to
        /// sjk\bjb\项目A_B.db. A null id throws at Replace, so callers check it first.
        /// </summary>
        private string GetQuoteDbPath(string projectId)
        {
            string safeId = projectId;
            foreach (var c in Path.GetInvalidFileNameChars()) safeId = safeId.Replace(c, '_');
            return GetDbFullPath("sjk\\bjb\\项目" + safeId + ".db");
        }

        // 工具函数
        private static decimal ParseDecimal(object v)
        {
            // Null, DBNull and unparseable text all give 0. Parsing uses the current culture, so "
            // 12.50 " gives 12.50m.
            if (v == null || v == DBNull.Value) return 0m;
            decimal d;
            return decimal.TryParse(v.ToString().Trim(), out d) ? d : 0m;
        }

        // ========= 工具函数 =========
        private static System.Windows.Forms.DataGridViewColumn FindColumn(System.Windows.Forms.DataGridView dgv, string name)
        {
            // A column matches if its DataPropertyName, HeaderText or Name equals the given name,
            // and the first match in collection order wins.
            if (dgv == null || dgv.Columns == null) return null;
            foreach (System.Windows.Forms.DataGridViewColumn col in dgv.Columns)
            {
                if (col == null) continue;
                if (col.DataPropertyName == name || col.HeaderText == name || col.Name == name)
                    return col;
            }
            return null;
        }

        private static string GetCellString(System.Windows.Forms.DataGridViewRow row, string name)
        {
            // A missing row, grid or column yields "", which GetCellDecimal then turns into 0.
            if (row == null || row.DataGridView == null) return "";
            var col = FindColumn(row.DataGridView, name);
            if (col == null) return "";
            var v = row.Cells[col.Index].Value;
            return v == null ? "" : v.ToString().Trim();
        }

        private static decimal GetCellDecimal(System.Windows.Forms.DataGridViewRow row, string name)
        {
            return ParseDecimal(GetCellString(row, name));
        }

        /// <summary>
        /// 无论 C# 版本如何,安全地把单元格值转成 string
        /// </summary>
        private static string GetCellValueAsString(System.Windows.Forms.DataGridViewRow row, string colName)
        {
            // Unlike FindColumn, each column is compared on a single key: DataPropertyName if set,
            // else HeaderText, else Name. A column bound to "x" with header "项目编号" is therefore
            // not found by "项目编号".
            if (row == null || row.Cells == null || string.IsNullOrEmpty(colName)) return "";
            var dgv = row.DataGridView;
            if (dgv != null)
            {
                foreach (System.Windows.Forms.DataGridViewColumn col in dgv.Columns)
                {
                    if (col == null) continue;
                    string key = (!string.IsNullOrEmpty(col.DataPropertyName)) ? col.DataPropertyName
                               : (!string.IsNullOrEmpty(col.HeaderText)) ? col.HeaderText : col.Name;
                    if (key == colName)
                    {
                        object v = row.Cells[col.Index].Value;
                        return v == null ? "" : v.ToString().Trim();
                    }
                }
            }
            return "";
        }


        /// <summary>
        /// The value is stored as a double, not a decimal, and an unknown column name is silently
        /// ignored.
        /// </summary>
        private static void SetCell(System.Windows.Forms.DataGridViewRow row, string colName, decimal value)
        {
            if (row == null || row.DataGridView == null) return;
            var col = FindColumn(row.DataGridView, colName);
            if (col == null) return;
            row.Cells[col.Index].Value = value == 0m ? 0d : (double)value;
        }

        private static System.Windows.Forms.DataGridViewRow GetFirstSelectedRow(System.Windows.Forms.DataGridView dgv)
        {
            // SelectedRows holds only fully selected rows. When it is empty, the current row is
            // used, and the new-row placeholder is never returned.
            if (dgv == null || dgv.Rows == null || dgv.Rows.Count == 0) return null;
            foreach (System.Windows.Forms.DataGridViewRow r in dgv.SelectedRows)
                if (r != null && !r.IsNewRow) return r;
            if (dgv.CurrentRow != null && !dgv.CurrentRow.IsNewRow) return dgv.CurrentRow;
            return null;
        }

        /// <summary>
        /// Returns the union of fully selected rows and the rows of selected cells, with duplicates
        /// removed by row index. Fully selected rows come first, then rows found through cells.
        /// </summary>
        private static List<System.Windows.Forms.DataGridViewRow> GetAllSelectedRows(System.Windows.Forms.DataGridView dgv)
        {
            var rows = new List<System.Windows.Forms.DataGridViewRow>();
            if (dgv == null || dgv.Rows == null || dgv.Rows.Count == 0) return rows;
            var idxSet = new HashSet<int>();
            if (dgv.SelectedRows != null)
            {
                foreach (System.Windows.Forms.DataGridViewRow r in dgv.SelectedRows)
                {
                    if (r == null || r.IsNewRow) continue;
                    if (idxSet.Add(r.Index)) rows.Add(r);
                }
            }
            if (dgv.SelectedCells != null)
            {
                foreach (System.Windows.Forms.DataGridViewCell cell in dgv.SelectedCells)
                {
                    if (cell == null || cell.RowIndex < 0) continue;
                    var r = dgv.Rows[cell.RowIndex];
                    if (r == null || r.IsNewRow) continue;
                    if (idxSet.Add(r.Index)) rows.Add(r);
                }
            }
            // The current row is the fallback only when nothing is selected at all.
            if (rows.Count == 0 && dgv.CurrentRow != null && !dgv.CurrentRow.IsNewRow)
            {
                rows.Add(dgv.CurrentRow);
            }
            return rows;
        }

        /// <summary>
        /// 获取第一个选中项目行（跳过空行）
        /// </summary>
        private System.Windows.Forms.DataGridViewRow GetFirstSelectedProjectRow()
        {
            // Applies the same selection rule as GetFirstSelectedRow, fixed to the project grid
            // advancedDataGridView6.
            var dgv = this.advancedDataGridView6;
            if (dgv == null || dgv.Rows == null || dgv.Rows.Count == 0) return null;
            foreach (System.Windows.Forms.DataGridViewRow r in dgv.SelectedRows)
                if (r != null && !r.IsNewRow) return r;
            if (dgv.CurrentRow != null && !dgv.CurrentRow.IsNewRow) return dgv.CurrentRow;
            return null;
        }

        /// <summary>
        /// 通过项目编号查找行
        /// </summary>
        private System.Windows.Forms.DataGridViewRow FindProjectRowById(string projectId)
        {
            if (string.IsNullOrWhiteSpace(projectId)) return null;
            var dgv = this.advancedDataGridView6;
            if (dgv == null || dgv.Rows == null) return null;
            foreach (System.Windows.Forms.DataGridViewRow r in dgv.Rows)
            {
                if (r == null || r.IsNewRow) continue;
                // Cell text is trimmed but projectId is not, so an id with surrounding spaces
                // never matches.
                if (GetCellValueAsString(r, "项目编号") == projectId) return r;
            }
            return null;
        }

        private static void SetCurrentCell(System.Windows.Forms.DataGridView dgv, int rowIndex, int colIndex = 0)
        {
            // An out-of-range row index is a silent no-op, while an out-of-range column index
            // falls back to column 0. Any exception from changing the selection is swallowed.
            if (dgv == null || dgv.Rows == null || rowIndex < 0 || rowIndex >= dgv.Rows.Count) return;
            try
            {
                if (dgv.Rows[rowIndex].IsNewRow) return;
                if (colIndex < 0 || colIndex >= dgv.Columns.Count) colIndex = 0;
                dgv.ClearSelection();
                dgv.Rows[rowIndex].Selected = true;
                dgv.CurrentCell = dgv.Rows[rowIndex].Cells[colIndex];
            }
            catch { }
        }

        /// <summary>
        /// 通过值定位行 (项目编号/图号/箱号等)，优先按 DataPropertyName
        /// </summary>
        private void SelectRowByValue(System.Windows.Forms.DataGridView dgv, string colName, string value)
        {
            if (dgv == null || dgv.Rows == null || string.IsNullOrEmpty(value)) return;
            try
            {
                // The flag is set while the selection changes and is set to false on exit whatever
                // its earlier value was. Only the first row whose value matches exactly is
                // selected.
                _isReloading = true;
                foreach (System.Windows.Forms.DataGridViewRow r in dgv.Rows)
                {
                    if (r == null || r.IsNewRow) continue;
                    string v = GetCellValueAsString(r, colName);
                    if (v == value)
                    {
                        dgv.ClearSelection();
                        r.Selected = true;
                        dgv.CurrentCell = r.Cells[0];
                        return;
                    }
                }
            }
            catch { }
            finally { _isReloading = false; }
        }

        private static int GetSelectedRowIndex(System.Windows.Forms.DataGridView dgv)
        {
            if (dgv == null) return -1;
            // Returns -1 both when there is no current row and when the current row is the new-row
            // placeholder.
            if (dgv.CurrentRow == null || dgv.CurrentRow.IsNewRow) return -1;
            return dgv.CurrentRow.Index;
        }

        private static string MakeSafeFileName(string s)
        {
            // Null or empty input gives "未命名". Otherwise each invalid file-name character becomes
            // '_', so "a:b" gives "a_b".
            if (string.IsNullOrEmpty(s)) return "未命名";
            foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }

        private static string EscapeJsonString(string s)
        {
            if (s == null) return "";
            // Backslashes are escaped first so that the backslashes added by the later
            // replacements are not doubled again. For example, a"b becomes a\"b.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }


        private string ShowInputDialog(string title, string prompt, string defaultValue)
        {
            // The dialog is owned by this form and centred on it. Enter and Esc trigger OK and
            // Cancel through AcceptButton and CancelButton.
            using (var form = new Form())
            {
                form.Text = title;
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.Width = 340;
                form.Height = 170;

                var label = new Label();
                label.Text = prompt;
                label.Left = 12;
                label.Top = 15;
                label.Width = 300;
                label.Height = 30;
                form.Controls.Add(label);

                var textBox = new TextBox();
                textBox.Text = defaultValue;
                textBox.Left = 12;
                textBox.Top = 55;
                textBox.Width = 300;
                form.Controls.Add(textBox);

                var okButton = new Button();
                okButton.Text = "确定";
                okButton.Left = 210;
                okButton.Top = 92;
                okButton.Width = 90;
                okButton.DialogResult = DialogResult.OK;
                form.Controls.Add(okButton);

                var cancelButton = new Button();
                cancelButton.Text = "取消";
                cancelButton.Left = 108;
                cancelButton.Top = 92;
                cancelButton.Width = 90;
                cancelButton.DialogResult = DialogResult.Cancel;
                form.Controls.Add(cancelButton);

                form.AcceptButton = okButton;
                form.CancelButton = cancelButton;

                if (form.ShowDialog(this) == DialogResult.OK)
                    return textBox.Text;
                // Cancel returns "", so callers cannot tell a cancelled dialog from an empty
                // entry.
                return "";
            }
        }

        private static void EnableDoubleBuffered(System.Windows.Forms.DataGridView dgv)
        {
            if (dgv == null) return;
            try
            {
                // DoubleBuffered is not public on DataGridView, so it is set through reflection.
                // If that fails, the grid is left as it was.
                typeof(System.Windows.Forms.DataGridView).InvokeMember("DoubleBuffered",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.SetProperty,
                    null, dgv, new object[] { true });
            }
            catch { }
        }

        /// <summary>禁用指定列的编辑</summary>
        private static void ApplyReadOnlyColumns(System.Windows.Forms.DataGridView dgv, params string[] colNames)
        {
            // Names that match no column are skipped without error.
            if (dgv == null || colNames == null) return;
            foreach (var colName in colNames)
            {
                var col = FindColumn(dgv, colName);
                if (col != null) col.ReadOnly = true;
            }
        }

        // ========== 小数位工具 ==========
        private static string ToFormatString(string 小数位文本)
        {
            // The text maps to a standard numeric format, so "4位" gives "F4" and "整数" gives "F0".
            int decimals = 解析小数位(小数位文本);
            if (decimals < 0) decimals = 2;
            return "F" + decimals.ToString();
        }

        /// <summary>解析形如「2位」「4位」「整数」的文本为小数位数</summary>
        private static int 解析小数位(string text)
        {
            // Checks run in order and use Contains, so "整数" wins over any digit, and "12位" matches
            // "2位" and gives 2. Blank or unrecognised text gives 2.
            if (string.IsNullOrWhiteSpace(text)) return 2;
            var t = text.Trim();
            if (t.Contains("整数")) return 0;
            if (t.Contains("1位")) return 1;
            if (t.Contains("2位")) return 2;
            if (t.Contains("3位")) return 3;
            if (t.Contains("4位")) return 4;
            if (t.Contains("5位")) return 5;
            if (t.Contains("6位")) return 6;
            return 2;
        }

        /// <summary>
        /// 把公式计算列的 DefaultCellStyle.Format 设成对应格式。
        /// </summary>
        private void ApplyPriceFormat(System.Windows.Forms.DataGridView dgv, string 小数位文本)
        {
            if (dgv == null || dgv.Columns == null) return;
            string fmt = ToFormatString(小数位文本);
            foreach (System.Windows.Forms.DataGridViewColumn col in dgv.Columns)
            {
                if (col == null) continue;
                // The key is DataPropertyName, falling back to HeaderText and never to Name. Only
                // columns whose key is in s_公式列集合 get the new format.
                string name = (!string.IsNullOrEmpty(col.DataPropertyName)) ? col.DataPropertyName : col.HeaderText;
                if (string.IsNullOrEmpty(name)) continue;
                if (s_公式列集合.Contains(name))
                {
                    col.DefaultCellStyle.Format = fmt;
                }
            }
        }
    }
}
