/*
 * Manages the projects database table and turns texts picked in CAD into 图号, 箱号 and 元件 rows in a
 * per-project quote database. A pick arrives through OnPaTextsPicked and goes to one of three
 * handlers by mode. The handlers depend on each other through shared state: a 图号 pick sets
 * _currentTuhao, which the 箱号 handler requires, and a 箱号 pick sets _currentXianghao, which the 元件
 * handler requires. Each handler raises _isReloading for its whole run and treats a text already
 * stored under the same text handle as a toggle, removing it and its frames. After changing the
 * database it clears caches, recalculates the project, reloads and saves the grid, and saves the
 * DWG.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Windows.Forms;

namespace MyApp
{
    public partial class Form3
    {
        // ============ 项目表辅助方法 ============

        /// <summary>向项目表(advancedDataGridView6Table)插入一条记录,只写入该表已存在的列</summary>
        private int InsertProjectToDatabase(Dictionary<string, string> values)
        {
            // An empty or null dictionary returns 0 before any file work, so it never creates the
            // database file.
            if (values == null || values.Count == 0) return 0;
            var dbPath = GetDbFullPath(ProjectsDbPath);
            // If the file is missing, creation is tried once and the path is checked again; a
            // FileNotFoundException is thrown only when the file still does not exist.
            if (!System.IO.File.Exists(dbPath))
            {
                EnsureProjectDbExists(dbPath);
                if (!System.IO.File.Exists(dbPath))
                    throw new System.IO.FileNotFoundException("无法创建项目数据库文件: " + dbPath, dbPath);
            }
            int n;
            using (var conn = new SQLiteConnection(GetConnString(dbPath)))
            {
                conn.Open();
                // 读取项目表的实际列，仅写入存在的列
                var existingCols = new HashSet<string>(GetProjectTableColumns(conn), StringComparer.OrdinalIgnoreCase);
                var cols = new List<string>();
                var prms = new List<string>();
                foreach (var key in values.Keys)
                {
                    // Column order in the statement follows the dictionary's enumeration order,
                    // and each kept key gets a parameter of the same name.
                    if (existingCols.Contains(key))
                    {
                        cols.Add(key);
                        prms.Add("@" + key);
                    }
                }
                // When no key matches a column, nothing is inserted and n stays 0, but the
                // quote-database step below still runs.
                if (cols.Count == 0)
                {
                    n = 0;
                }
                else
                {
                    // Only key names that passed the column check reach the SQL text, and every
                    // value is bound as a parameter. For example, {项目编号:P1, 备注:x} on a table
                    // without 备注 gives INSERT INTO advancedDataGridView6Table (项目编号) VALUES
                    // (@项目编号).
                    var sql = "INSERT INTO advancedDataGridView6Table (" + string.Join(", ", cols.ToArray()) +
                              ") VALUES (" + string.Join(", ", prms.ToArray()) + ");";
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        foreach (var c in cols)
                        {
                            cmd.Parameters.AddWithValue("@" + c, values[c]);
                        }
                        n = cmd.ExecuteNonQuery();
                    }
                }
            }
            // This runs after the project connection is closed and receives the full dictionary,
            // including keys dropped above. It runs whenever 项目编号 is non-blank, even when the
            // project insert wrote no row.
            string pid;
            values.TryGetValue("项目编号", out pid);
            if (!string.IsNullOrWhiteSpace(pid))
                InsertProjectInfoToQuoteDb(pid, values);
            // Returns only the row count of the project-table insert; the quote-database step adds
            // nothing to it.
            return n;
        }

        /// <summary>从项目表删除一个项目,返回影响行数</summary>
        private int DeleteProjectFromDatabase(string projectId)
        {
            // A blank ID deletes nothing and returns 0. Unlike the read methods, a missing file
            // here throws instead of returning an empty result.
            if (string.IsNullOrWhiteSpace(projectId)) return 0;
            var dbPath = GetDbFullPath(ProjectsDbPath);
            if (!System.IO.File.Exists(dbPath))
                throw new System.IO.FileNotFoundException("找不到项目数据库文件: " + dbPath, dbPath);
            using (var conn = new SQLiteConnection(GetConnString(dbPath)))
            {
                conn.Open();
                // Every row carrying this ID is removed, so duplicate IDs all go and the return
                // value can exceed 1.
                const string sql = "DELETE FROM advancedDataGridView6Table WHERE 项目编号 = @id;";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", projectId);
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>按项目编号删除该项目的报价库文件</summary>
        private void CascadeDeleteByProject(string projectId)
        {
            // Does nothing when the ID is blank or the quote file does not exist. The
            // project-table row is left alone; removing it is DeleteProjectFromDatabase's job.
            if (string.IsNullOrWhiteSpace(projectId)) return;
            var dbPath = GetQuoteDbPath(projectId);
            if (!System.IO.File.Exists(dbPath)) return;
            // A failed delete, for example when the file is locked, is swallowed, so the caller
            // cannot tell whether the file is gone.
            try { System.IO.File.Delete(dbPath); } catch { }
        }

        /// <summary>读取项目表全部记录(供项目UI刷新使用)</summary>
        private List<Dictionary<string, object>> ReadAllProjectsFromDatabase()
        {
            var list = new List<Dictionary<string, object>>();
            try
            {
                var dbPath = GetDbFullPath(ProjectsDbPath);
                // A missing database gives an empty list rather than an error.
                if (!System.IO.File.Exists(dbPath)) return list;
                using (var conn = new SQLiteConnection(GetConnString(dbPath)))
                {
                    conn.Open();
                    // 按 rowid 排序确保稳定性
                    using (var cmd = new SQLiteCommand("SELECT * FROM advancedDataGridView6Table ORDER BY rowid;", conn))
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            // Keys are case-sensitive here, unlike the case-insensitive column
                            // check used when inserting.
                            var row = new Dictionary<string, object>(StringComparer.Ordinal);
                            for (int i = 0; i < rd.FieldCount; i++)
                            {
                                var v = rd.GetValue(i);
                                // SQL NULL becomes an empty string so consumers never see DBNull;
                                // non-null values keep their stored type.
                                if (v == null || v == DBNull.Value) v = "";
                                row[rd.GetName(i)] = v;
                            }
                            list.Add(row);
                        }
                    }
                }
            }
            catch { /* 读取失败返回已收集的数据(可能为空) */ }
            return list;
        }

        /// <summary>按项目编号读取项目表元数据;未找到或读取失败返回null</summary>
        private Dictionary<string, object> ReadProjectMetaData(string pid)
        {
            // Keys are case-sensitive column names, with NULL values stored as empty strings, as
            // in ReadAllProjectsFromDatabase.
            var dict = new Dictionary<string, object>(StringComparer.Ordinal);
            try
            {
                var dbPath = GetDbFullPath(ProjectsDbPath);
                using (var conn = new SQLiteConnection(GetConnString(dbPath)))
                {
                    conn.Open();
                    // LIMIT 1 returns only the first matching row when an ID is duplicated.
                    using (var cmd = new SQLiteCommand("SELECT * FROM advancedDataGridView6Table WHERE 项目编号 = @p LIMIT 1;", conn))
                    {
                        cmd.Parameters.AddWithValue("@p", pid);
                        using (var rd = cmd.ExecuteReader())
                        {
                            // Null covers both "no such project" and, through the catch below, any
                            // read error, so callers cannot tell them apart.
                            if (!rd.Read()) return null;
                            for (int i = 0; i < rd.FieldCount; i++)
                            {
                                var v = rd.GetValue(i);
                                if (v == null || v == DBNull.Value) v = "";
                                dict[rd.GetName(i)] = v;
                            }
                        }
                    }
                }
            }
            catch { return null; }
            return dict;
        }

        // ============ DB 序号计算 ============

        /// <summary>从DB计算下一个序号(COUNT(*) + 1),不依赖DGV当前行数</summary>
        private string GetNextSeqNumber(string tableName, string nameCol, string projectId, string tuhao = null)
        {
            // Blank project, missing quote file and any query error all give "1", so a missing
            // table also starts numbering at 1.
            if (string.IsNullOrWhiteSpace(projectId)) return "1";
            var dbPath = GetQuoteDbPath(projectId);
            if (!System.IO.File.Exists(dbPath)) return "1";
            try
            {
                using (var conn = new SQLiteConnection(GetConnString(dbPath)))
                {
                    conn.Open();
                    string sql;
                    // Only a null tuhao counts the whole table; an empty string still filters on
                    // 图号 = ''. Example: 4 rows, 2 with 图号 'A' gives "5" globally and "3" for 'A'.
                    if (tuhao == null)
                    {
                        // 全局计数
                        sql = "SELECT COUNT(*) FROM " + tableName + ";";
                        using (var cmd = new SQLiteCommand(sql, conn))
                        {
                            int count = 0;
                            object r = cmd.ExecuteScalar();
                            if (r != null && r != DBNull.Value) count = Convert.ToInt32(r);
                            // The result is the row count plus one, not the highest stored 序号 plus
                            // one, so gaps left by deletions are reused.
                            return (count + 1).ToString();
                        }
                    }
                    else
                    {
                        // 按图号计数
                        sql = "SELECT COUNT(*) FROM " + tableName + " WHERE 图号 = @th;";
                        using (var cmd = new SQLiteCommand(sql, conn))
                        {
                            cmd.Parameters.AddWithValue("@th", tuhao);
                            int count = 0;
                            object r = cmd.ExecuteScalar();
                            if (r != null && r != DBNull.Value) count = Convert.ToInt32(r);
                            return (count + 1).ToString();
                        }
                    }
                }
            }
            catch { return "1"; }
        }

        // ============ 图号+箱号扒数 ============

        /// <summary>向 CAD 发送一条扒数据命令(先取消当前正在执行的命令)</summary>
        private void SendCadPaCommand(string cmd)
        {
            try
            {
                // Commands go to whichever drawing is active in CAD at the moment of the call.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Without an active document the user is warned and nothing is sent.
                if (doc == null) { MessageBox.Show(this, "未找到 CAD 文档,请在 CAD 中操作。", "扒数据", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                doc.SendStringToExecute("\x03\x03", false, false, false);
                // The trailing space acts as Enter in the CAD command line, so the command runs
                // without further input.
                doc.SendStringToExecute(cmd + " ", false, false, false);
            }
            catch (Exception ex)
            {
                // Any failure is shown to the user and not rethrown.
                MessageBox.Show(this, "发送CAD命令失败:\n" + ex.Message, "扒数据", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// CAD 扒数据命令回传入口:按模式插入选中的文字。
        /// </summary>
        public void OnPaTextsPicked(PaMode mode, List<PaTextResult> results)
        {
            // An empty pick returns quietly; a missing project is the only case reported to the
            // user.
            if (results == null || results.Count == 0) return;
            if (string.IsNullOrWhiteSpace(_currentProjectId))
            {
                MessageBox.Show(this, "请先在项目表中双击选择一个项目,再扒数据。", "扒数据", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A mode outside these three cases does nothing.
            switch (mode)
            {
                case PaMode.Tuhao:
                    PaTuhaoInsert(results);
                    break;
                case PaMode.Xianghao:
                    PaXianghaoInsert(results);
                    break;
                case PaMode.Yuanjian:
                    PaYuanjianInsert(results);
                    break;
            }
        }

        /// <summary>扒图号:插入选中的文字作为图号</summary>
        private void PaTuhaoInsert(List<PaTextResult> results)
        {
            // Holds the text of the last newly inserted 图号. The finally block uses it to select
            // that row and load its 箱号 even if a later step throws.
            string lastInserted = null;
            try
            {
                // Reset in finally, so it is cleared even when a step throws.
                _isReloading = true;
                // 先接受三张表的未决更改
                if (_tuhaoTable   != null) _tuhaoTable.AcceptChanges();
                if (_xianghaoTable != null) _xianghaoTable.AcceptChanges();
                if (_yuanjianTable != null) _yuanjianTable.AcceptChanges();
                var deletedFrameHandles = new List<string>();
                int dupCount = 0, insertCount = 0;
                foreach (var r in results)
                {
                    if (string.IsNullOrWhiteSpace(r.Text)) continue;
                    var t = r.Text.Trim();
                    // A non-empty frame handle means this text, under this text handle, is already
                    // stored. Picking it again toggles it off instead of adding a duplicate.
                    var existFrame = GetTuhaoFrameHandleByTextHandle(_currentProjectId, t, r.TextHandle);
                    if (!string.IsNullOrEmpty(existFrame))
                    {
                        // 已存在(按文本Handle匹配):删除图号及其框
                        DeleteTuhao(_currentProjectId, t);
                        // The stored frame is deleted at once, while the frame just picked is
                        // queued and removed in one batch after the loop.
                        DeleteFrameByHandle(existFrame);
                        if (!string.IsNullOrWhiteSpace(r.FrameHandle)) deletedFrameHandles.Add(r.FrameHandle);
                        dupCount++;
                    }
                    else
                    {
                        // New rows keep both handles so a later pick of the same text can be
                        // matched and toggled off.
                        InsertTuhao(_currentProjectId, t, r.FrameHandle, r.TextHandle);
                        lastInserted = t;
                        insertCount++;
                    }
                }
                // Blank picked frame handles were never queued, so only real handles reach this
                // call.
                DeleteFramesByHandles(deletedFrameHandles);
                // 清空箱号/元件缓存
                _xianghaoCache.Clear();
                _yuanjianCache.Clear();

                // 自动重算本项目数据
                try { RecalcAllFromDatabase(_currentProjectId); } catch { }

                // Reloaded after the database changes and before saving, so the save works on the
                // table as read back.
                ReloadTuhaoByProject(_currentProjectId);

                // 插入后强制保存到 DB
                try
                {
                    // EndEdit commits any cell still being edited into the table before it is
                    // written.
                    if (advancedDataGridView9 != null) advancedDataGridView9.EndEdit();
                    if (_tuhaoTable != null)
                    {
                        SaveTableToDatabase(_tuhaoTable, _currentProjectId, TuhaoTableName, null, null, true);
                        _tuhaoTable.AcceptChanges();
                    }
                }
                catch { }

                // 保存当前 DWG
                SaveCurrentDwg();

                // 全部是重复项而无新插入时记录日志
                if (dupCount > 0 && insertCount == 0)
                {
                    Log("[PaTuhaoInsert] 删除了 " + dupCount + " 条重复图号");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "扒图号失败:\n" + ex.Message, "扒图号", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _isReloading = false;
                // _currentTuhao changes only when something was inserted; a pick made only of
                // duplicates leaves the current selection as it was.
                if (!string.IsNullOrWhiteSpace(lastInserted))
                {
                    _currentTuhao = lastInserted;
                    SelectRowByValue(advancedDataGridView9, "图号", lastInserted);
                    // 同步刷新箱号表
                    ReloadXianghaoByTuhao(_currentProjectId, lastInserted);
                }
            }
        }

        /// <summary>扒箱号:插入选中的文字作为箱号(基于当前已选图号)</summary>
        private void PaXianghaoInsert(List<PaTextResult> results)
        {
            string lastInserted = null;
            // A 箱号 always belongs to a 图号, so without a selected 图号 nothing is done.
            if (string.IsNullOrWhiteSpace(_currentTuhao))
            {
                MessageBox.Show(this, "请先在图号表中选择一个图号,再扒箱号。", "扒箱号", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                _isReloading = true;
                // 先接受三张表的未决更改
                if (_tuhaoTable   != null) _tuhaoTable.AcceptChanges();
                if (_xianghaoTable != null) _xianghaoTable.AcceptChanges();
                if (_yuanjianTable != null) _yuanjianTable.AcceptChanges();
                var deletedFrameHandles = new List<string>();
                int dupCount = 0, insertCount = 0;
                foreach (var r in results)
                {
                    if (string.IsNullOrWhiteSpace(r.Text)) continue;
                    var t = r.Text.Trim();
                    // The match is scoped to the current project and 图号, so the same text under
                    // another 图号 is treated as new.
                    var existFrame = GetXianghaoFrameHandleByTextHandle(_currentProjectId, _currentTuhao, t, r.TextHandle);
                    if (!string.IsNullOrEmpty(existFrame))
                    {
                        DeleteXianghao(_currentProjectId, _currentTuhao, t);
                        DeleteFrameByHandle(existFrame);
                        if (!string.IsNullOrWhiteSpace(r.FrameHandle)) deletedFrameHandles.Add(r.FrameHandle);
                        dupCount++;
                    }
                    else
                    {
                        InsertXianghao(_currentProjectId, _currentTuhao, t, r.FrameHandle, r.TextHandle);
                        lastInserted = t;
                        insertCount++;
                    }
                }
                DeleteFramesByHandles(deletedFrameHandles);
                // 清空箱号/元件缓存
                _xianghaoCache.Clear();
                _yuanjianCache.Clear();

                // 自动重算本项目数据
                try { RecalcAllFromDatabase(_currentProjectId); } catch { }

                ReloadXianghaoByTuhao(_currentProjectId, _currentTuhao);

                // 插入后强制保存到 DB
                try
                {
                    if (advancedDataGridView4 != null) advancedDataGridView4.EndEdit();
                    // The 箱号 table name is dynamic, so it is wrapped in double quotes as an SQLite
                    // identifier and skipped when blank.
                    if (_xianghaoTable != null && !string.IsNullOrWhiteSpace(_xianghaoTable.TableName))
                    {
                        SaveTableToDatabase(_xianghaoTable, _currentProjectId, "\"" + _xianghaoTable.TableName + "\"", null, null, true);
                        _xianghaoTable.AcceptChanges();
                    }
                }
                catch { }

                // 保存当前 DWG
                SaveCurrentDwg();

                // 全部是重复项而无新插入时记录日志
                if (dupCount > 0 && insertCount == 0)
                {
                    Log("[PaXianghaoInsert] 删除了 " + dupCount + " 条重复箱号");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "扒箱号失败:\n" + ex.Message, "扒箱号", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _isReloading = false;
                if (!string.IsNullOrWhiteSpace(lastInserted))
                {
                    // Selecting the last inserted 箱号 makes it the target of the next 元件 pick.
                    _currentXianghao = lastInserted;
                    SelectRowByValue(advancedDataGridView4, "箱号", lastInserted);
                    ReloadYuanjianByXianghao(_currentProjectId, _currentTuhao, lastInserted);
                }
            }
        }

        /// <summary>扒元件:插入选中的文字作为元件(基于当前已选图号+箱号)</summary>
        private void PaYuanjianInsert(List<PaTextResult> results)
        {
            // Only the 箱号 is checked here; the current 图号 is used as it stands in the calls below.
            if (string.IsNullOrWhiteSpace(_currentXianghao))
            {
                MessageBox.Show(this, "请先在箱号表中选择一个箱号,再扒元件。", "扒元件", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                _isReloading = true;
                // 先接受三张表的未决更改
                if (_yuanjianTable != null) _yuanjianTable.AcceptChanges();
                if (_xianghaoTable != null) _xianghaoTable.AcceptChanges();
                if (_tuhaoTable   != null) _tuhaoTable.AcceptChanges();

                // 确保报价库和元件表存在
                EnsureQuoteDbExists(_currentProjectId);
                var quoteDbPath = GetQuoteDbPath(_currentProjectId);
                // The table is ensured first, then its name is looked up by 图号 and 箱号; an empty
                // name stops the pick with a message, and finally still clears the flag.
                EnsureYuanjianTableExists(_currentProjectId, _currentTuhao, _currentXianghao);
                string yuanjianTable = GetYuanjianTableByIndex(_currentProjectId, _currentTuhao, _currentXianghao);
                if (string.IsNullOrEmpty(yuanjianTable))
                {
                    MessageBox.Show("元件表创建失败(表索引未注册),图号=" + _currentTuhao + " 箱号=" + _currentXianghao);
                    return;
                }

                // 确保元件表有框Handle/文本Handle列
                using (var conn = new SQLiteConnection(GetConnString(quoteDbPath)))
                {
                    conn.Open();
                    // Done on its own connection before matching, because the SELECT, DELETE and
                    // INSERT below all refer to these two columns.
                    EnsureColumns(conn, "\"" + yuanjianTable + "\"", new[] { "框Handle", "文本Handle" });
                }

                // 过滤空文本
                var valid = new List<PaTextResult>();
                foreach (var r in results)
                {
                    if (string.IsNullOrWhiteSpace(r.Text)) continue;
                    // Copies are trimmed and null handles become empty strings, so the comparisons
                    // below never meet null.
                    valid.Add(new PaTextResult { Text = r.Text.Trim(), FrameHandle = r.FrameHandle ?? "", TextHandle = r.TextHandle ?? "" });
                }
                // If every text was blank, the method returns before any frame deletion,
                // recalculation or save.
                if (valid.Count == 0) return;

                // Merged mode needs at least two texts that share one frame handle. A single text
                // always takes the per-text path, and several texts with no frame count as one
                // frame because empty strings compare equal.
                bool allSameFrame = valid.Count > 1;
                string firstFrameHandle = valid[0].FrameHandle;
                if (allSameFrame)
                {
                    foreach (var v in valid)
                    {
                        if (v.FrameHandle != firstFrameHandle) { allSameFrame = false; break; }
                    }
                }

                var pickedFrameHandles = new List<string>();
                var deletedFrameHandles = new List<string>();
                var ins = new List<PaTextResult>();
                var unmatchedTexts = new List<string>();
                int skipDup = 0;

                using (var conn = new SQLiteConnection(GetConnString(quoteDbPath)))
                {
                    conn.Open();
                    if (allSameFrame)
                    {
                        // —— 同一框：先合并所有文字，再规格化匹配 ——
                        var allTexts = new List<string>();
                        var allTextHandles = new List<string>();
                        foreach (var v in valid)
                        {
                            allTexts.Add(v.Text); allTextHandles.Add(v.TextHandle ?? "");
                        }
                        // Texts are joined in pick order but handles are sorted first. Example:
                        // texts 3P, 63A with handles 2B, 1A give spec 3P63A and handle key 1A|2B,
                        // so the handle key does not depend on pick order but the spec does.
                        string joinedSpec = string.Join("", allTexts.ToArray());
                        var sortedThs = new List<string>(allTextHandles);
                        sortedThs.Sort(StringComparer.Ordinal);
                        string joinedTh = string.Join("|", sortedThs.ToArray());

                        // ① 和旧数据规格化匹配(文本Handle 排序拼接)
                        var mergedOldFrames = new List<string>();
                        // A stored row counts even when its 框Handle is empty, so re-picking it
                        // still toggles it off.
                        bool mergedMatch = false;
                        // A merged row is matched only when both the joined spec and the sorted
                        // handle key are equal to what was stored.
                        using (var cmd = new SQLiteCommand("SELECT 框Handle FROM \"" + yuanjianTable + "\" WHERE 规格=@spec AND 文本Handle=@th;", conn))
                        {
                            cmd.Parameters.AddWithValue("@spec", joinedSpec);
                            cmd.Parameters.AddWithValue("@th", joinedTh);
                            using (var rdr = cmd.ExecuteReader())
                            while (rdr.Read())
                            {
                                mergedMatch = true;
                                var fh = rdr["框Handle"];
                                if (fh != null && fh != DBNull.Value)
                                {
                                    var fhStr = fh.ToString();
                                    // Frame handles are collected without duplicates, and blank
                                    // ones are skipped.
                                    if (!string.IsNullOrWhiteSpace(fhStr) && !mergedOldFrames.Contains(fhStr)) mergedOldFrames.Add(fhStr);
                                }
                            }
                        }
                        // ② 和旧数据逐文字按文本Handle匹配
                        var perTextOldFrames = new List<string>();
                        var perTextMatchedTexts = new List<string>();
                        foreach (var v in valid)
                        {
                            // Each text is also looked up on its own handle, which catches rows
                            // stored by an earlier pick that did not use merged mode.
                            var fhList = GetYuanjianFrameHandlesByTextHandle(_currentProjectId, _currentTuhao, _currentXianghao, v.Text, v.TextHandle);
                            foreach (var fh in fhList)
                                if (!perTextOldFrames.Contains(fh)) perTextOldFrames.Add(fh);
                            if (fhList.Count > 0) if (!perTextMatchedTexts.Contains(v.Text)) perTextMatchedTexts.Add(v.Text);
                        }

                        bool perTextMatch = perTextMatchedTexts.Count > 0;

                        // Any match toggles the selection off: matching rows are deleted and
                        // nothing is inserted for this pick.
                        if (mergedMatch || perTextMatch)
                        {
                            if (mergedMatch)
                            {
                                // 删除规格化匹配的行(文本Handle 排序拼接一致)
                                using (var cmd = new SQLiteCommand("DELETE FROM \"" + yuanjianTable + "\" WHERE 规格=@spec AND 文本Handle=@th;", conn))
                                {
                                    cmd.Parameters.AddWithValue("@spec", joinedSpec);
                                    cmd.Parameters.AddWithValue("@th", joinedTh);
                                    // Deleted rows are added to skipDup, which drives the
                                    // duplicate log line later.
                                    int n = cmd.ExecuteNonQuery();
                                    skipDup += n;
                                }
                                foreach (var rfh in mergedOldFrames)
                                    if (!deletedFrameHandles.Contains(rfh)) deletedFrameHandles.Add(rfh);
                            }
                            if (perTextMatch)
                            {
                                // 删除逐文字精确匹配的行(文本Handle 原样一致)
                                foreach (var v in valid)
                                {
                                    // Blank handles are skipped so rows stored with an empty
                                    // 文本Handle are not deleted in bulk.
                                    if (string.IsNullOrWhiteSpace(v.TextHandle)) continue;
                                    // Matches the exact single handle only, so a merged row whose
                                    // 文本Handle is a joined key is not removed by this step.
                                    using (var chk = new SQLiteCommand("SELECT COUNT(*) FROM \"" + yuanjianTable + "\" WHERE 文本Handle=@th;", conn))
                                    {
                                        chk.Parameters.AddWithValue("@th", v.TextHandle);
                                        object countObj = chk.ExecuteScalar();
                                        int cnt = (countObj != null && countObj != DBNull.Value) ? Convert.ToInt32(countObj) : 0;
                                        if (cnt > 0)
                                        {
                                            using (var cmd = new SQLiteCommand("DELETE FROM \"" + yuanjianTable + "\" WHERE 文本Handle=@th;", conn))
                                            {
                                                cmd.Parameters.AddWithValue("@th", v.TextHandle);
                                                int n = cmd.ExecuteNonQuery();
                                                skipDup += n;
                                            }
                                        }
                                    }
                                }
                                foreach (var ofh in perTextOldFrames)
                                    if (!deletedFrameHandles.Contains(ofh)) deletedFrameHandles.Add(ofh);
                            }
                            // The frame just picked is removed as well, so a toggled-off selection
                            // leaves no frame in the drawing.
                            if (!string.IsNullOrWhiteSpace(firstFrameHandle)) if (!pickedFrameHandles.Contains(firstFrameHandle)) pickedFrameHandles.Add(firstFrameHandle);
                            Log("[PaYuanjianInsert] 合并模式:删除重复项 mergedMatch=" + mergedMatch + " perTextMatch=" + perTextMatch + ", 删除行数=" + skipDup + ", 删除旧框数=" + deletedFrameHandles.Count);
                        }
                        else
                        {
                            // 无任何匹配:整段合并插入(规格=所有文字拼接, 文本Handle=排序后用|拼接)
                            ins.Add(new PaTextResult { Text = joinedSpec, FrameHandle = firstFrameHandle, TextHandle = joinedTh });
                        }
                    }
                    else
                    {
                        // —— 不是同一框：逐条按文本Handle匹配 ——
                        foreach (var v in valid)
                        {
                            // Each text is matched by its own handle. A match deletes all rows
                            // with that handle and queues their frames; otherwise the text is
                            // queued for insertion.
                            var oldFrames = GetYuanjianFrameHandlesByTextHandle(_currentProjectId, _currentTuhao, _currentXianghao, v.Text, v.TextHandle);
                            if (oldFrames.Count > 0)
                            {
                                using (var cmd = new SQLiteCommand("DELETE FROM \"" + yuanjianTable + "\" WHERE 文本Handle=@th;", conn))
                                {
                                    cmd.Parameters.AddWithValue("@th", v.TextHandle);
                                    int n = cmd.ExecuteNonQuery();
                                    skipDup += n;
                                }
                                foreach (var ofh in oldFrames)
                                    deletedFrameHandles.Add(ofh);
                                if (!string.IsNullOrWhiteSpace(v.FrameHandle)) pickedFrameHandles.Add(v.FrameHandle);
                            }
                            else
                            {
                                ins.Add(v);
                            }
                        }
                    }

                    // 插入新元件(序号接续DB已有最大值)
                    if (ins.Count > 0)
                    {
                        int seqOffset = 0;
                        // COALESCE turns an empty table into 0, so the first row gets 1.
                        using (var maxCmd = new SQLiteCommand("SELECT COALESCE(MAX(CAST(序号 AS INTEGER)), 0) FROM \"" + yuanjianTable + "\";", conn))
                        {
                            object maxObj = maxCmd.ExecuteScalar();
                            if (maxObj != null && maxObj != DBNull.Value) seqOffset = Convert.ToInt32(maxObj);
                        }
                        // Each new 元件 starts with unit 只, quantity and both coefficients at 1, all
                        // prices at 0 and type 元件, so recalculation works from a known base.
                        var sql = "INSERT INTO \"" + yuanjianTable + "\" (序号, 元件名称, 规格, 单位, 数量, 采购系数, 报出系数, "
                                + "表价, 采购单价, 采购价, 报出单价, 报出价, 类型, 框Handle, 文本Handle) "
                                + "VALUES (@seq, @name, @spec, @unit, @shuliang, @caigou, @baochu, "
                                + "0, 0, 0, 0, 0, '元件', @fh, @th);";
                        // 逐条匹配名称并插入
                        for (int mi = 0; mi < ins.Count; mi++)
                        {
                            // A spec with no local name is inserted with an empty name and
                            // remembered for AI lookup after saving.
                            string nm = MatchSpecName(ins[mi].Text) ?? "";
                            if (nm.Length == 0) unmatchedTexts.Add(ins[mi].Text);
                            using (var cmd = new SQLiteCommand(sql, conn))
                            {
                                cmd.Parameters.AddWithValue("@seq", (seqOffset + mi + 1).ToString());
                                cmd.Parameters.AddWithValue("@name", nm);
                                cmd.Parameters.AddWithValue("@spec", ins[mi].Text);
                                cmd.Parameters.AddWithValue("@unit", "只");
                                cmd.Parameters.AddWithValue("@shuliang", "1");
                                cmd.Parameters.AddWithValue("@caigou", "1");
                                cmd.Parameters.AddWithValue("@baochu", "1");
                                cmd.Parameters.AddWithValue("@fh", ins[mi].FrameHandle ?? "");
                                cmd.Parameters.AddWithValue("@th", ins[mi].TextHandle ?? "");
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }

                // Both the old matched frames and the frames just picked are deleted in a single
                // call.
                var toDel = new List<string>(deletedFrameHandles);
                toDel.AddRange(pickedFrameHandles);
                DeleteFramesByHandles(toDel);
                // Renumbered after all deletes and inserts, so 序号 has no gaps left by toggled-off
                // rows.
                RenumberTable(_currentProjectId, "\"" + yuanjianTable + "\"");
                _yuanjianCache.Clear();
                _xianghaoCache.Clear();
                // 自动重算本项目数据
                try { RecalcAllFromDatabase(_currentProjectId); } catch { }
                ReloadYuanjianByXianghao(_currentProjectId, _currentTuhao, _currentXianghao);

                // 插入后强制保存到 DB
                try
                {
                    if (advancedDataGridView5 != null) advancedDataGridView5.EndEdit();
                    if (_yuanjianTable != null)
                    {
                        // The grid's table is saved under its own TableName, which is quoted here
                        // the same way yuanjianTable is quoted in the SQL above.
                        SaveTableToDatabase(_yuanjianTable, _currentProjectId, "\"" + _yuanjianTable.TableName + "\"", null, null, true);
                        _yuanjianTable.AcceptChanges();
                    }
                }
                catch { }

                // 保存当前 DWG
                SaveCurrentDwg();

                if (skipDup > 0)
                {
                    Log("[PaYuanjianInsert] 删除了 " + skipDup + " 条重复元件(匹配框:" + deletedFrameHandles.Count + ")");
                }
                // AI lookup runs last, after the rows and the DWG have been saved, with the texts
                // that got no local name.
                if (unmatchedTexts.Count > 0)
                {
                    Log("[PaYuanjianInsert] " + unmatchedTexts.Count + " 条本地未匹配,提交AI识别");
                    AiFillMissingNames(unmatchedTexts, yuanjianTable);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "扒元件失败:\n" + ex.Message, "扒元件", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { _isReloading = false; }
        }

        // ============ 工具方法 ============

        private bool TuhaoExists(string projectId, string tuhao)
        {
            // True only when a non-empty frame handle is stored, so a 图号 saved with a blank frame
            // handle reads as missing.
            return !string.IsNullOrEmpty(GetTuhaoFrameHandle(projectId, tuhao));
        }
    }
}
