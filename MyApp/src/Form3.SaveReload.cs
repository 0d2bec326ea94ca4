/*
 * Keeps a per-project SQLite quote database in step with three bound grids: the 图号 list, the 箱号
 * rows for each 图号, and the 元件 rows for each 箱号. Tables for 箱号 and 元件 are found through entries in
 * 表索引. The insert and delete methods change single rows or tables directly in the database.
 * SaveTableToDatabase rewrites a whole table from its DataTable inside one transaction, and the
 * Save wrappers first end grid edits and then call it for the current or cached tables. The reload
 * methods cascade: reloading 图号 selects the first row and reloads its 箱号, which in turn reloads
 * that row's 元件. Each reload sets _isReloading and restores its earlier value afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Windows.Forms;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;
using Acg = Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace MyApp
{
    public partial class Form3 : Form
    {
  

        // ===== 方法：删除元件（行）=====
        // 按序号删除元件表中对应的记录。
        private void DeleteYuanjian(string projectId, string tuhao, string xianghao, string seq)
        {
            // 图号 is not checked here and goes to the index lookup as given. A missing database
            // file means there is nothing to delete, so none is created.
            if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(xianghao)) return;

            string dbPath = GetQuoteDbPath(projectId);
            if (!File.Exists(dbPath)) return;

            // If 表索引 has no table for this 图号/箱号 pair, nothing is deleted. The table name is
            // spliced into the SQL because identifiers cannot be bound as parameters.
            string yuanjianTable = GetYuanjianTableByIndex(projectId, tuhao, xianghao);
            if (string.IsNullOrEmpty(yuanjianTable)) return;

            using (SQLiteConnection conn = new SQLiteConnection(GetConnString(dbPath)))
            {
                conn.Open();
                // 序号 is compared with the string passed in, and every row with that 序号 is removed.
                using (SQLiteCommand cmd = new SQLiteCommand($"DELETE FROM \"{yuanjianTable}\" WHERE 序号 = @seq;", conn))
                {
                    cmd.Parameters.AddWithValue("@seq", seq);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Appends one 元件 row that holds only a name. Unit is 只, quantity and both coefficients are
        /// "1", the five price columns are 0 and 类型 is '元件'. Columns not listed, such as 规格, take
        /// their table defaults.
        /// </summary>
        private void InsertYuanjian(string projectId, string tuhao, string xianghao, string name)
        {
            if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(tuhao) || string.IsNullOrWhiteSpace(xianghao)) return;

            // Unlike the delete methods, this creates the database when it is missing, so the
            // first insert into a new project works.
            EnsureQuoteDbExists(projectId);
            string dbPath = GetQuoteDbPath(projectId);

           
                // The table is created and registered first. The index lookup after it checks that
                // registration happened, and on failure a message is shown instead of an exception
                // being thrown.
                EnsureYuanjianTableExists(projectId, tuhao, xianghao);
                string yuanjianTable = GetYuanjianTableByIndex(projectId, tuhao, xianghao);
                if (string.IsNullOrEmpty(yuanjianTable))
                {
                    MessageBox.Show($"元件表创建失败(表索引未注册),图号={tuhao} 箱号={xianghao}");
                    return;
                }

                using (SQLiteConnection conn = new SQLiteConnection(GetConnString(dbPath)))
                {
                    conn.Open();

                    string seq;
                    // CAST makes "10" count as larger than "9". On an empty table MAX is NULL and
                    // COALESCE turns it into 0, so the first row gets "1".
                    using (SQLiteCommand maxCmd = new SQLiteCommand($"SELECT COALESCE(MAX(CAST(序号 AS INTEGER)), 0) FROM \"{yuanjianTable}\";", conn))
                    {
                        int maxSeq = 0;
                        object o = maxCmd.ExecuteScalar();
                        // The DBNull check leaves maxSeq at 0 when the scalar has no value.
                        if (o != null && o != DBNull.Value) maxSeq = Convert.ToInt32(o);
                        // The sequence number is the highest numeric 序号 plus one, so a gap left by
                        // a deletion gives no duplicate. For example, rows 1, 2 and 4 give "5".
                        seq = (maxSeq + 1).ToString();
                    }

                    string insertSql =
                        $"INSERT INTO \"{yuanjianTable}\" (序号, 元件名称, 单位, 数量, 采购系数, 报出系数, " +
                        " 表价, 采购单价, 采购价, 报出单价, 报出价, 类型) " +
                        "VALUES (@seq, @name, @unit, @shuliang, @caigou, @baochu, 0, 0, 0, 0, 0, '元件');";

                    using (SQLiteCommand cmd = new SQLiteCommand(insertSql, conn))
                    {
                        cmd.Parameters.AddWithValue("@seq", seq);
                        cmd.Parameters.AddWithValue("@name", name);
                        cmd.Parameters.AddWithValue("@unit", "只");
                        cmd.Parameters.AddWithValue("@shuliang", "1");
                        cmd.Parameters.AddWithValue("@caigou", "1");
                        cmd.Parameters.AddWithValue("@baochu", "1");
                        cmd.ExecuteNonQuery();
                    }
                }
            
        }

        /// <summary>
        /// Same flow as InsertYuanjian, but it fills 规格 with spec, leaves 元件名称 as an empty string
        /// and records the frame handle in 框Handle.
        /// </summary>
        private void InsertYuanjianSpec(string projectId, string tuhao, string xianghao, string spec, string frameHandle)
        {
            if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(tuhao) || string.IsNullOrWhiteSpace(xianghao)) return;

            EnsureQuoteDbExists(projectId);
            string dbPath = GetQuoteDbPath(projectId);

           
                EnsureYuanjianTableExists(projectId, tuhao, xianghao);
                string yuanjianTable = GetYuanjianTableByIndex(projectId, tuhao, xianghao);
                if (string.IsNullOrEmpty(yuanjianTable))
                {
                    MessageBox.Show($"元件表创建失败(表索引未注册),图号={tuhao} 箱号={xianghao}");
                    return;
                }

                using (SQLiteConnection conn = new SQLiteConnection(GetConnString(dbPath)))
                {
                    conn.Open();

                    string seq;
                    using (SQLiteCommand maxCmd = new SQLiteCommand($"SELECT COALESCE(MAX(CAST(序号 AS INTEGER)), 0) FROM \"{yuanjianTable}\";", conn))
                    {
                        int maxSeq = 0;
                        object o = maxCmd.ExecuteScalar();
                        if (o != null && o != DBNull.Value) maxSeq = Convert.ToInt32(o);
                        // Same numbering as InsertYuanjian: the highest numeric 序号 plus one, so an
                        // empty table gives "1".
                        seq = (maxSeq + 1).ToString();
                    }

                    string insertSql =
                        $"INSERT INTO \"{yuanjianTable}\" (序号, 元件名称, 规格, 单位, 数量, 采购系数, 报出系数, " +
                        " 表价, 采购单价, 采购价, 报出单价, 报出价, 类型, 框Handle) " +
                        "VALUES (@seq, '', @spec, @unit, @shuliang, @caigou, @baochu, 0, 0, 0, 0, 0, '元件', @frameHandle);";

                    using (SQLiteCommand cmd = new SQLiteCommand(insertSql, conn))
                    {
                        cmd.Parameters.AddWithValue("@seq", seq);
                        cmd.Parameters.AddWithValue("@spec", spec);
                        cmd.Parameters.AddWithValue("@unit", "只");
                        cmd.Parameters.AddWithValue("@shuliang", "1");
                        cmd.Parameters.AddWithValue("@caigou", "1");
                        cmd.Parameters.AddWithValue("@baochu", "1");
                        // A null handle is stored as an empty string, so this path never writes
                        // NULL into 框Handle.
                        cmd.Parameters.AddWithValue("@frameHandle", frameHandle ?? "");
                        cmd.ExecuteNonQuery();
                    }
                }
            
        }

        // ===== 方法：删除箱号（行）=====
        // 删除该箱号的元件表，以及箱号表中对应记录。
        private void DeleteXianghao(string projectId, string tuhao, string xianghao)
        {
            // 箱号 is not checked, and a blank value is matched exactly as given.
            if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(tuhao)) return;

            string dbPath = GetQuoteDbPath(projectId);
            if (!File.Exists(dbPath)) return;

            // If no table is registered, the DROP is skipped, but the 箱号 row and the index entry
            // are still removed below.
            string yuanjianTable = GetYuanjianTableByIndex(projectId, tuhao, xianghao);

            using (SQLiteConnection conn = new SQLiteConnection(GetConnString(dbPath)))
            {
                conn.Open();

                if (!string.IsNullOrEmpty(yuanjianTable))
                {
                    // IF EXISTS lets an index entry that points to a table already gone pass
                    // without error.
                    using (SQLiteCommand cmdDropY = new SQLiteCommand($"DROP TABLE IF EXISTS \"{yuanjianTable}\";", conn))
                        cmdDropY.ExecuteNonQuery();
                }

                string xianghaoTable = GetXianghaoTableByIndex(projectId, tuhao);
                if (!string.IsNullOrEmpty(xianghaoTable))
                {
                    // Removes every row with this 箱号 from the 图号's 箱号 table.
                    using (SQLiteCommand delCmd = new SQLiteCommand($"DELETE FROM \"{xianghaoTable}\" WHERE 箱号 = @xh;", conn))
                    {
                        delCmd.Parameters.AddWithValue("@xh", xianghao);
                        delCmd.ExecuteNonQuery();
                    }
                }
            }

            // The index entry is removed last, after the connection above has closed.
            RemoveTableIndex(projectId, "元件", tuhao, xianghao);
        }
        

        /// <summary>
        /// Appends a 箱号 row with an empty 箱名, unit 台, quantity "1", all cost, price and profit
        /// fields 0, and the two handles.
        /// </summary>
        private void InsertXianghao(string projectId, string tuhao, string xianghao, string frameHandle, string textHandle)
        {
            if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(tuhao)) return;

            EnsureQuoteDbExists(projectId);
            string dbPath = GetQuoteDbPath(projectId);

            // The first 箱号 for a 图号 has no table yet. A new id with prefix "xh" is taken, the
            // table is created, and it is registered in 表索引 under kind 箱号 with an empty 箱号 field.
            string xianghaoTable = GetXianghaoTableByIndex(projectId, tuhao);
            if (string.IsNullOrEmpty(xianghaoTable))
            {
                xianghaoTable = GetNextTableId(projectId, "xh");
                CreateXianghaoTable(projectId, xianghaoTable);
                AddTableIndex(projectId, "箱号", tuhao, "", xianghaoTable);
            }

            using (SQLiteConnection conn = new SQLiteConnection(GetConnString(dbPath)))
            {
                conn.Open();
                // Runs before the INSERT, which names 箱名, 框Handle and 文本Handle among its columns.
                EnsureColumns(conn, $"\"{xianghaoTable}\"", new[] { "箱名", "框Handle", "文本Handle" });
            }

            // The sequence number is read before the insert, so the new row gets the row count
            // from before it was added, plus one.
            string seq = GetXianghaoCount(projectId, tuhao);

            // 序号 here comes from GetXianghaoCount, not from MAX(序号)+1 as in the 元件 inserts.
            string insertSql =
                $"INSERT INTO \"{xianghaoTable}\" (序号, 箱号, 箱名, 单位, 数量,  单台成本, 成本价, 单台报出, 报出价, 利润, 利润率, 毛利率, 框Handle, 文本Handle) " +
                "VALUES (@seq, @xh, @xm, @unit, @shuliang, 0, 0, 0, 0, 0, 0, 0, @frameHandle, @textHandle);";

            // A second connection is opened for the insert; the first was used only for the column
            // check.
            using (SQLiteConnection conn = new SQLiteConnection(GetConnString(dbPath)))
            {
                conn.Open();

                using (SQLiteCommand cmd = new SQLiteCommand(insertSql, conn))
                {
                    cmd.Parameters.AddWithValue("@seq", seq);
                    cmd.Parameters.AddWithValue("@xh", xianghao);
                    cmd.Parameters.AddWithValue("@xm", "");
                    cmd.Parameters.AddWithValue("@unit", "台");
                    cmd.Parameters.AddWithValue("@shuliang", "1");
                    cmd.Parameters.AddWithValue("@frameHandle", frameHandle ?? "");
                    cmd.Parameters.AddWithValue("@textHandle", textHandle ?? "");
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Drops every table registered under this 图号 in 表索引, whatever its kind, then deletes the
        /// 图号 row and its index entries. A blank 图号 is not rejected and matches only rows with that
        /// exact value.
        /// </summary>
        private void DeleteTuhao(string projectId, string tuhao)
        {
            if (string.IsNullOrWhiteSpace(projectId)) return;

            string dbPath = GetQuoteDbPath(projectId);
            if (!File.Exists(dbPath)) return;

            using (SQLiteConnection conn = new SQLiteConnection(GetConnString(dbPath)))
            {
                conn.Open();

                // Table names are read in full and the reader is closed before any DROP runs on
                // the same connection.
                List<string> tableNames = new List<string>();
                string selectSql = "SELECT 实际表名 FROM 表索引 WHERE 图号 = @th;";
                using (SQLiteCommand selCmd = new SQLiteCommand(selectSql, conn))
                {
                    selCmd.Parameters.AddWithValue("@th", tuhao);
                    using (SQLiteDataReader reader = selCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // NULL or blank entries in 实际表名 are skipped, so they are never
                            // dropped.
                            string t = reader.IsDBNull(0) ? "" : reader.GetString(0);
                            if (!string.IsNullOrWhiteSpace(t)) tableNames.Add(t);
                        }
                    }
                }

                foreach (string t in tableNames)
                {
                    using (SQLiteCommand drop = new SQLiteCommand($"DROP TABLE IF EXISTS \"{t}\";", conn))
                        drop.ExecuteNonQuery();
                }

                // TuhaoTableName goes into the SQL without quotes, unlike the per-箱号 and per-元件
                // names, which are quoted.
                using (SQLiteCommand delTuhao = new SQLiteCommand($"DELETE FROM {TuhaoTableName} WHERE 图号 = @th;", conn))
                {
                    delTuhao.Parameters.AddWithValue("@th", tuhao);
                    delTuhao.ExecuteNonQuery();
                }

                using (SQLiteCommand delIndex = new SQLiteCommand($"DELETE FROM 表索引 WHERE 图号 = @th;", conn))
                {
                    delIndex.Parameters.AddWithValue("@th", tuhao);
                    delIndex.ExecuteNonQuery();
                }
            }
        }
        // ===== 方法：全表落盘保存 =====
        // 先结束对应表格的编辑；表有改动或强制保存时，删除库中原有记录后整表重新写入。

        private void SaveTableToDatabase(DataTable table, string projectId, string tableName,
            string whereClause, Dictionary<string, string> whereParams, bool force = false)
        {
            // tableName is used exactly as given, so callers quote per-table names themselves.
            // whereClause limits which rows are deleted, and each whereParams entry is bound by
            // its key.
            if (table == null || string.IsNullOrWhiteSpace(projectId)) return;
            string dbPath = GetQuoteDbPath(projectId);
            if (!File.Exists(dbPath)) return;

            DataGridView grid = null;
            // The grid is chosen by reference equality with the three current tables. Cached
            // tables that are not current get no EndEdit here.
            if (table == _tuhaoTable) grid = advancedDataGridView9;
            else if (table == _xianghaoTable) grid = advancedDataGridView4;
            else if (table == _yuanjianTable) grid = advancedDataGridView5;

            // EndEdit comes before GetChanges so that a cell still being edited counts as a
            // change.
            if (grid != null)
                grid.EndEdit();

            // An empty DataTable returns before the DELETE, even with force, so clearing every
            // grid row never clears the database table.
            if (table.Rows.Count == 0) return;
            // GetChanges returns null when no row has been added, modified or deleted since the
            // last AcceptChanges.
            if (!force && table.GetChanges() == null) return;

            using (SQLiteConnection conn = new SQLiteConnection(GetConnString(dbPath)))
            {
                conn.Open();

                // The DELETE and all INSERTs share one transaction. An exception before Commit
                // disposes tx uncommitted, which rolls back and keeps the old rows.
                using (SQLiteTransaction tx = conn.BeginTransaction())
                {
                    // With no whereClause every row is deleted, and the table is then rebuilt
                    // entirely from the DataTable.
                    string deleteSql = $"DELETE FROM {tableName}";
                    if (!string.IsNullOrWhiteSpace(whereClause))
                        deleteSql += " WHERE " + whereClause;
                    deleteSql += ";";

                    using (SQLiteCommand deleteCmd =
                        new SQLiteCommand(deleteSql, conn))
                    {
                        if (whereParams != null)
                        {
                            foreach (KeyValuePair<string, string> kv in whereParams)
                                deleteCmd.Parameters.AddWithValue(kv.Key, kv.Value);
                        }

                        deleteCmd.ExecuteNonQuery();
                    }

                    if (table.Rows.Count > 0)
                    {
                        // The column list comes from the DataTable, so every DataTable column must
                        // exist in the database table; otherwise the INSERT throws and the
                        // transaction rolls back.
                        List<string> columns = new List<string>(table.Columns.Count);
                        foreach (DataColumn col in table.Columns)
                            columns.Add(col.ColumnName);

                        List<string> parameters = new List<string>(columns.Count);
                        foreach (string col in columns)
                            parameters.Add("@" + col);

                        // Column names go into the SQL unquoted and the parameters are named "@"
                        // plus the column name. For example, columns 序号 and 箱号 give "(序号, 箱号)
                        // VALUES (@序号, @箱号)".
                        string insertSql =
                            "INSERT INTO " + tableName +
                            " (" + string.Join(", ", columns.ToArray()) + ") VALUES (" +
                            string.Join(", ", parameters.ToArray()) + ");";

                        using (SQLiteCommand insertCmd = new SQLiteCommand(insertSql, conn))
                        {
                            foreach (string col in columns)
                            {
                                // Every parameter is typed String, so every value is written as
                                // text produced by ToString with the current culture.
                                insertCmd.Parameters.Add("@" + col, DbType.String);
                            }

                            // A failed Prepare is ignored, and the statement still runs once per
                            // row.
                            try { insertCmd.Prepare(); } catch { }

                            foreach (DataRow row in table.Rows)
                            {
                                // Rows marked Deleted are left out of the rewrite; this is how a
                                // grid deletion reaches the database. Reading their fields would
                                // also throw.
                                if (row.RowState == DataRowState.Deleted) continue;

                                foreach (string col in columns)
                                {
                                    object v = row[col];
                                    // NULL and DBNull are written as empty strings, so this save
                                    // never stores NULL.
                                    insertCmd.Parameters["@" + col].Value =
                                        (v == null || v == DBNull.Value) ? "" : v.ToString();
                                }

                                insertCmd.ExecuteNonQuery();
                            }
                        }
                    }

                    tx.Commit();
                }

                // Runs only after Commit succeeded. It resets row states so the next IfDirty call
                // sees no changes, and removes rows marked Deleted from the DataTable.
                table.AcceptChanges();
            }
        }

        private void SaveTuhaoTableIfDirty()
        {
            // Non-forced save of the 图号 table: it writes only when GetChanges reports edits.
            SaveTableToDatabase(_tuhaoTable, _currentProjectId, TuhaoTableName, null, null, false);
        }

        private void SaveXianghaoTableIfDirty()
        {
            // TableName must hold the database table name, which ReloadXianghaoByTuhao sets. A
            // blank name means the DataTable is not tied to a database table, so it is skipped.
            if (_xianghaoTable == null || string.IsNullOrWhiteSpace(_xianghaoTable.TableName)) return;
            SaveTableToDatabase(_xianghaoTable, _currentProjectId, $"\"{_xianghaoTable.TableName}\"", null, null, false);
        }

        private void SaveYuanjianTableIfDirty()
        {
            if (_yuanjianTable == null || string.IsNullOrWhiteSpace(_yuanjianTable.TableName)) return;
            // Same check as the 箱号 wrapper, applied to the current 元件 table.
            SaveTableToDatabase(_yuanjianTable, _currentProjectId, $"\"{_yuanjianTable.TableName}\"", null, null, false);
        }
      
        /// <summary>
        /// Saves only the three current tables, and with force true by default even unchanged ones.
        /// Errors are shown in a message box owned by this form.
        /// </summary>
        private void SaveAllQuoteTablesIfDirty(bool force = true, bool preserveSelection = true)
        {
            if (string.IsNullOrWhiteSpace(_currentProjectId)) return;

            try
            {
                // All three grids end editing first, so pending cell values are in the tables
                // before any save checks them.
                if (advancedDataGridView5 != null) advancedDataGridView5.EndEdit();
                if (advancedDataGridView4 != null) advancedDataGridView4.EndEdit();
                if (advancedDataGridView9 != null) advancedDataGridView9.EndEdit();

                // Component tables are saved before cabinet tables, and those before the drawing
                // table. A failed save does not stop the saves after it; the first error is shown
                // once they have run.
                Exception error = null;
                if (_yuanjianTable != null && !string.IsNullOrWhiteSpace(_yuanjianTable.TableName))
                    try { SaveTableToDatabase(_yuanjianTable, _currentProjectId, $"\"{_yuanjianTable.TableName}\"", null, null, force); } catch (Exception ex) { error = error ?? ex; }

                if (_xianghaoTable != null && !string.IsNullOrWhiteSpace(_xianghaoTable.TableName))
                    try { SaveTableToDatabase(_xianghaoTable, _currentProjectId, $"\"{_xianghaoTable.TableName}\"", null, null, force); } catch (Exception ex) { error = error ?? ex; }

                // The 图号 save is not wrapped individually. If it throws, the outer catch shows
                // that exception in place of any earlier stored error.
                if (_tuhaoTable != null)
                    SaveTableToDatabase(_tuhaoTable, _currentProjectId, TuhaoTableName, null, null, force);
                if (error != null) throw error;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "保存失败:\n" + ex.Message, "保存", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Force-saves the 图号 table and every cached 箱号 and 元件 table, not just the current ones,
        /// then recalculates and reloads the project list.
        /// </summary>
        private void SaveAllToDatabaseSilent()
        {
            if (string.IsNullOrWhiteSpace(_currentProjectId)) return;

            if (advancedDataGridView5 != null) advancedDataGridView5.EndEdit();
            if (advancedDataGridView4 != null) advancedDataGridView4.EndEdit();
            if (advancedDataGridView9 != null) advancedDataGridView9.EndEdit();

            // A failed save does not stop the saves, the recalculation or the reload after it; the
            // first error is shown at the end, without an owner, as the window may be closing.
            Exception error = null;
            try
            {
                if (_tuhaoTable != null)
                    try { SaveTableToDatabase(_tuhaoTable, _currentProjectId, TuhaoTableName, null, null, true); } catch (Exception ex) { error = error ?? ex; }

                // Only the three grids received EndEdit above. A cached table that is not bound
                // keeps only what was already committed to it.
                foreach (KeyValuePair<string, DataTable> kv in _xianghaoCache)
                {
                    if (kv.Value != null && !string.IsNullOrWhiteSpace(kv.Value.TableName))
                        try { SaveTableToDatabase(kv.Value, _currentProjectId, $"\"{kv.Value.TableName}\"", null, null, true); } catch (Exception ex) { error = error ?? ex; }
                }

                foreach (KeyValuePair<string, DataTable> kv in _yuanjianCache)
                {
                    if (kv.Value != null && !string.IsNullOrWhiteSpace(kv.Value.TableName))
                        try { SaveTableToDatabase(kv.Value, _currentProjectId, $"\"{kv.Value.TableName}\"", null, null, true); } catch (Exception ex) { error = error ?? ex; }
                }

                // 保存后重新计算，并回刷标题主表
                RecalcAllFromDatabase(_currentProjectId);
                // Runs after RecalcAllFromDatabase, so the project list reads the totals just
                // recalculated.
                ReloadProjectsFromDatabase();
            }
            catch (Exception ex)
            {
                // Exceptions from the recalculation or the reload land here, but an earlier save
                // error is kept as the one shown.
                error = error ?? ex;
            }
            if (error != null)
                MessageBox.Show("保存失败:\n" + error.Message, "保存", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        /// <summary>
        /// Rebuilds the project list grid. Totals come from advancedDataGridView6Table in the
        /// projects database, read in rowid order. Descriptive fields come from each project's
        /// quote database, and both are merged into a 13-column string table.
        /// </summary>
        private void ReloadProjectsFromDatabase()
        {
            string dbPath = GetDbFullPath(ProjectsDbPath);
            // If the projects database is missing, the grid keeps whatever it showed before.
            if (!File.Exists(dbPath)) return;

            DataTable mainTable = new DataTable();
            using (SQLiteConnection conn = new SQLiteConnection(GetConnString(dbPath)))
            {
                conn.Open();
                string mainSql =
                    "SELECT 项目编号, 箱柜台数, 成本总价, 报出总价, 利润, 利润率 " +
                    "FROM advancedDataGridView6Table ORDER BY rowid;";

                using (SQLiteDataAdapter mainAdapter = new SQLiteDataAdapter(mainSql, conn))
                {
                    mainAdapter.Fill(mainTable);
                }
            }

            DataTable wideTable = new DataTable();
            wideTable.Columns.Add("项目编号", typeof(string));
            wideTable.Columns.Add("项目名称", typeof(string));
            wideTable.Columns.Add("客户名称", typeof(string));
            wideTable.Columns.Add("客户地址", typeof(string));
            wideTable.Columns.Add("联系人", typeof(string));
            wideTable.Columns.Add("联系电话", typeof(string));
            wideTable.Columns.Add("项目日期", typeof(string));
            wideTable.Columns.Add("箱柜台数", typeof(string));
            wideTable.Columns.Add("成本总价", typeof(string));
            wideTable.Columns.Add("报出总价", typeof(string));
            wideTable.Columns.Add("利润", typeof(string));
            wideTable.Columns.Add("利润率", typeof(string));
            wideTable.Columns.Add("备注", typeof(string));

            foreach (DataRow mainRow in mainTable.Rows)
            {
                // DBNull.ToString() gives "", so a NULL or blank 项目编号 skips the row.
                string projectId = mainRow["项目编号"] == null ? "" : mainRow["项目编号"].ToString().Trim();
                if (string.IsNullOrEmpty(projectId)) continue;

                // One quote-database lookup is made per project row.
                Dictionary<string, string> projectInfo = GetProjectInfoFromQuoteDb(projectId);

                DataRow wideRow = wideTable.NewRow();
                wideRow["项目编号"] = projectId;
                wideRow["项目名称"] = GetInfoOrDefault(projectInfo, "项目名称");
                wideRow["客户名称"] = GetInfoOrDefault(projectInfo, "客户名称");
                wideRow["客户地址"] = GetInfoOrDefault(projectInfo, "客户地址");
                wideRow["联系人"] = GetInfoOrDefault(projectInfo, "联系人");
                wideRow["联系电话"] = GetInfoOrDefault(projectInfo, "联系电话");
                wideRow["项目日期"] = GetInfoOrDefault(projectInfo, "项目日期");
                wideRow["备注"] = GetInfoOrDefault(projectInfo, "备注");

                // The totals are copied as strings, and a NULL value becomes "".
                wideRow["箱柜台数"] = mainRow["箱柜台数"] == null ? "" : mainRow["箱柜台数"].ToString();
                wideRow["成本总价"] = mainRow["成本总价"] == null ? "" : mainRow["成本总价"].ToString();
                wideRow["报出总价"] = mainRow["报出总价"] == null ? "" : mainRow["报出总价"].ToString();
                wideRow["利润"] = mainRow["利润"] == null ? "" : mainRow["利润"].ToString();
                wideRow["利润率"] = mainRow["利润率"] == null ? "" : mainRow["利润率"].ToString();

                wideTable.Rows.Add(wideRow);
            }

            // With AutoGenerateColumns off, the grid shows only the columns already defined on it,
            // matched by DataPropertyName.
            advancedDataGridView6.AutoGenerateColumns = false;

            // The table returned by ConvertFormulaColumnsToDouble is the one bound, not the one
            // built above.
            wideTable = ConvertFormulaColumnsToDouble(wideTable);
            advancedDataGridView6.DataSource = wideTable;
    
        }

        /// <summary>
        /// Returns "" for a null dictionary, a missing key or a null value.
        /// </summary>
        private static string GetInfoOrDefault(Dictionary<string, string> info, string key)
        {
            if (info == null) return "";
            return info.TryGetValue(key, out string value) ? (value ?? "") : "";
        }
        // ===== 方法：按当前项目重新加载图号列表 =====
        // 从该项目的报价数据库图号表读取图号数据。
        private void ReloadTuhaoByProject(string projectId)
        {
            // The old flag value is saved and restored in finally. A nested reload, such as the 箱号
            // reload called below, therefore leaves the outer reload's flag set, and an exception
            // still restores it.
            bool oldReloading = _isReloading;
            _isReloading = true;
            try
            {
                // With no project or no database file, passing empty strings down makes the 箱号
                // reload clear its grid and, in turn, the 元件 level.
                if (string.IsNullOrWhiteSpace(projectId) ||
                    !File.Exists(GetQuoteDbPath(projectId)))
                {
                    advancedDataGridView9.DataSource = null;
                    _tuhaoTable = null;
                    _currentTuhao = "";
                    ReloadXianghaoByTuhao("", "");
                    return;
                }

                // 重新从数据库读取主表，再应用 SQLite 公式列
string dbPath = GetQuoteDbPath(projectId);
// Numeric ordering puts "2" before "10".
string sql = $"SELECT * FROM {TuhaoTableName} ORDER BY CAST(序号 AS INTEGER);";
DataTable table = new DataTable();
using (SQLiteConnection conn = new SQLiteConnection(GetConnString(dbPath)))
{
    conn.Open();
    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
    using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(cmd))
    {
        adapter.Fill(table);
    }
}

table = ConvertFormulaColumnsToDouble(table);
advancedDataGridView9.AutoGenerateColumns = false;
advancedDataGridView9.DataSource = table;
// _tuhaoTable is the same DataTable just bound, so the save methods can find this grid by
// reference equality.
_tuhaoTable = advancedDataGridView9.DataSource as DataTable;
// Formats the grid's price columns using the setting held in _单台小数位文本.
ApplyPriceFormat(advancedDataGridView9, _单台小数位文本); 

                _currentTuhao = "";
                // The first row becomes current and its 图号 drives the 箱号 reload. An empty table
                // leaves _currentTuhao as "", which clears the lower levels.
                if (advancedDataGridView9.Rows.Count > 0)
                {
                    SetCurrentCell(advancedDataGridView9, 0, 0);
                    _currentTuhao = GetCellValueAsString(advancedDataGridView9.Rows[0], "图号");
                }

                // The cascade passes the field _currentProjectId, not the projectId argument of
                // this method.
                ReloadXianghaoByTuhao(_currentProjectId, _currentTuhao);
            }
            finally
            {
                _isReloading = oldReloading;
            }
        }

        // ===== 方法：按当前图号重新加载箱号列表 =====
        // 没有箱号表就自动创建，重建缓存，确保显示的与数据库一致。
        private void ReloadXianghaoByTuhao(string projectId, string tuhao)
        {
            bool oldReloading = _isReloading;
            _isReloading = true;
            try
            {
                // Commits any pending cell edit into the old table before its DataSource is
                // replaced. The edit is not saved to the database here.
                if (advancedDataGridView4 != null) advancedDataGridView4.EndEdit();

                if (string.IsNullOrWhiteSpace(projectId) ||
                    string.IsNullOrWhiteSpace(tuhao) ||
                    !File.Exists(GetQuoteDbPath(projectId)))
                {
                    advancedDataGridView4.DataSource = null;
                    _xianghaoTable = null;
                    _currentXianghao = "";
                    ReloadYuanjianByXianghao("", "", "");
                    return;
                }

                string dbPath = GetQuoteDbPath(projectId);
                string xianghaoTableName = GetXianghaoTableByIndex(projectId, tuhao);

                // As in InsertXianghao, a missing 箱号 table is created and registered, so this
                // reload always leaves a table for the 图号.
                if (string.IsNullOrEmpty(xianghaoTableName))
                {
                    xianghaoTableName = GetNextTableId(projectId, "xh");
                    CreateXianghaoTable(projectId, xianghaoTableName);
                    AddTableIndex(projectId, "箱号", tuhao, "", xianghaoTableName);
                }

                // 重建箱号缓存，确保显示的是库内容（含 框Handle 等列）。
                if (_xianghaoCache.ContainsKey(tuhao))
                    _xianghaoCache.Remove(tuhao);

                string sql = $"SELECT * FROM \"{xianghaoTableName}\" ORDER BY CAST(序号 AS INTEGER);";
                DataTable table = new DataTable();
                using (SQLiteConnection conn = new SQLiteConnection(GetConnString(dbPath)))
                {
                    conn.Open();
                    // Runs before the SELECT so that 箱名 is part of the result columns.
                    EnsureColumns(conn, $"\"{xianghaoTableName}\"", new[] { "箱名" });

                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(cmd))
                    {
                        adapter.Fill(table);
                    }
                }

                // 包装公式列为常规数值列，让 ADGV 排序/计算正常工作
                table = ConvertFormulaColumnsToDouble(table);
                // TableName links this DataTable to its database table; every Save method uses it
                // as the write target.
                table.TableName = xianghaoTableName;
                // The cache is keyed by 图号 and now holds the fresh table, so any unsaved edits in
                // the previously cached table are dropped.
                _xianghaoCache[tuhao] = table;
                advancedDataGridView4.AutoGenerateColumns = false;
                advancedDataGridView4.DataSource = table;
                _xianghaoTable = advancedDataGridView4.DataSource as DataTable;
                ApplyPriceFormat(advancedDataGridView4, _单台小数位文本);

                _currentXianghao = "";
                if (advancedDataGridView4.Rows.Count > 0)
                {
                    SetCurrentCell(advancedDataGridView4, 0, 0);
                    _currentXianghao = GetCellValueAsString(advancedDataGridView4.Rows[0], "箱号");
                }

                // Uses the field _currentTuhao, not the tuhao argument, when cascading to the 元件
                // level.
                ReloadYuanjianByXianghao(_currentProjectId, _currentTuhao, _currentXianghao);
            }
            finally
            {
                _isReloading = oldReloading;
            }
        }
    }
}
