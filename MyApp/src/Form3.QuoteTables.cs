/*
 * Builds and maintains the SQLite storage behind the quote manager: a project database with one
 * project-list table, and one quote database per project holding a main table, the index table 表索引
 * and a project-info table. 表索引 maps a 类型, 图号 and 箱号 to a generated table name of the form
 * prefix_N. The 箱号 and 元件 tables are created on demand under those names and are found again only
 * through that index. Most methods return early when the quote database file is missing, so
 * EnsureQuoteDbExists runs first, as InsertProjectInfoToQuoteDb does. LoadPriceFormatConfig reads
 * that project-info row into the four price-format fields of the form.
 * ConvertFormulaColumnsToDouble separately retypes the formula columns of a DataTable to double.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using System.Runtime.InteropServices;
using System.Data;
using System.Data.SQLite;

namespace MyApp
{
    /// <summary>
    /// 报价管理器主窗体
    /// </summary>
    public partial class Form3
    {
        /// <summary>
        /// Returns the same instance when no formula column is string-typed. Otherwise it builds a
        /// new table with the same column names, typing every formula column as double. Only names
        /// and types are copied, so keys and constraints are not carried over, and every copied row
        /// is in the Added state.
        /// </summary>
        private static System.Data.DataTable ConvertFormulaColumnsToDouble(System.Data.DataTable table)
        {
            if (table == null || table.Columns.Count == 0) return table;

            bool hasStringFormulaColumn = false;
            foreach (System.Data.DataColumn col in table.Columns)
            {
                // A single string-typed formula column is enough to trigger the copy. A table
                // whose formula columns are all numeric is returned unchanged.
                if (s_公式列集合.Contains(col.ColumnName) && col.DataType == typeof(string))
                {
                    hasStringFormulaColumn = true;
                    break;
                }
            }
            if (!hasStringFormulaColumn) return table;

            var result = new System.Data.DataTable();
            foreach (System.Data.DataColumn col in table.Columns)
            {
                // Membership in s_公式列集合 alone decides the type. An int formula column in a copied
                // table also becomes double.
                System.Type colType = s_公式列集合.Contains(col.ColumnName) ? typeof(double) : col.DataType;
                result.Columns.Add(col.ColumnName, colType);
            }

            foreach (System.Data.DataRow srcRow in table.Rows)
            {
                System.Data.DataRow newRow = result.NewRow();
                foreach (System.Data.DataColumn col in table.Columns)
                {
                    if (s_公式列集合.Contains(col.ColumnName))
                    {
                        object raw = srcRow[col];
                        // Nulls become 0, so formula columns in the result never hold DBNull.
                        if (raw == null || raw == DBNull.Value)
                            newRow[col.ColumnName] = 0d;
                        else if (raw is double)
                            newRow[col.ColumnName] = raw;
                        else
                        {
                            // Other values are parsed from their trimmed text with the current
                            // culture. For example, " 12.5 " gives 12.5, an int 3 gives 3.0, and
                            // "abc" gives 0.
                            double parsed;
                            newRow[col.ColumnName] = double.TryParse(raw.ToString().Trim(), out parsed) ? parsed : 0d;
                        }
                    }
                    else
                    {
                        // Non-formula values are copied as they are. The column type is unchanged,
                        // so no conversion can fail here.
                        newRow[col.ColumnName] = srcRow[col];
                    }
                }
                result.Rows.Add(newRow);
            }
            // The table name is copied so callers that look the table up by name still find it.
            result.TableName = table.TableName;
            return result;
        }

        /// <summary>
        /// Creates the folder and the project-list table if they are missing, then adds the four
        /// 成套厂 columns through EnsureColumns on ProjectsTableName. Both steps skip what already
        /// exists, so repeated calls change nothing. Any failure goes on to the caller.
        /// </summary>
        private void EnsureProjectDbExists(string dbPath)
        {
            string dir = System.IO.Path.GetDirectoryName(dbPath);
            // The folder must exist before the connection opens, because SQLite does not create
            // missing directories.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            using (var conn = new SQLiteConnection(GetConnString(dbPath)))
            {
                conn.Open();
                string sql = "CREATE TABLE IF NOT EXISTS advancedDataGridView6Table ( " +
                             " 项目编号 TEXT, 项目名称 TEXT, 客户名称 TEXT, 客户地址 TEXT, " +
                             " 联系人 TEXT, 联系电话 TEXT, 项目日期 TEXT, 箱柜台数 REAL, " +
                             " 成本总价 REAL, 报出总价 REAL, 利润 REAL, 利润率 REAL, 备注 TEXT);";
                using (var cmd = new SQLiteCommand(sql, conn)) { cmd.ExecuteNonQuery(); }
                EnsureColumns(conn, ProjectsTableName, new string[] { "成套厂名称", "成套厂地址", "成套厂联系人", "成套厂联系电话" });
            }
        }

        private static void EnsureColumns(SQLiteConnection conn, string tableName, string[] columns)
        {
            if (columns == null || columns.Length == 0) return;
            // The match ignores case, so an existing "框handle" counts as 框Handle. A name repeated
            // in columns is not added to this set after its ALTER, so the second ALTER for it
            // throws.
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // tableName is spliced into the SQL as it is, so a caller whose name needs quoting
            // passes it already quoted, as CreateXianghaoTable does.
            using (var pragma = new SQLiteCommand("PRAGMA table_info(" + tableName + ");", conn))
            using (var reader = pragma.ExecuteReader())
            {
                while (reader.Read())
                {
                    var name = reader["name"];
                    if (name != null && name != DBNull.Value) existing.Add(name.ToString());
                }
            }

            foreach (var col in columns)
            {
                if (existing.Contains(col)) continue;
                string sql = "ALTER TABLE " + tableName + " ADD COLUMN " + col + " TEXT;";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the column names of advancedDataGridView6Table in table order. If the table is
        /// missing the list is empty, and any error is swallowed with the names read so far
        /// returned.
        /// </summary>
        private static List<string> GetProjectTableColumns(SQLiteConnection conn)
        {
            List<string> cols = new List<string>();
            try
            {
                using (var cmd = new SQLiteCommand("PRAGMA table_info(advancedDataGridView6Table);", conn))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var name = reader["name"];
                        if (name != null && name != DBNull.Value) cols.Add(name.ToString());
                    }
                }
            }
            catch { }
            return cols;
        }

        /// <summary>
        /// A blank projectId does nothing. Otherwise it creates the folder and the three tables,
        /// then adds any missing columns to existing tables. The CREATE statements already include
        /// these columns, so EnsureColumns changes only tables that predate them. Errors go on to
        /// the caller.
        /// </summary>
        private void EnsureQuoteDbExists(string projectId)
        {
            if (string.IsNullOrWhiteSpace(projectId)) return;
            string dbPath = GetQuoteDbPath(projectId);
            string dir = System.IO.Path.GetDirectoryName(dbPath);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            using (var conn = new SQLiteConnection(GetConnString(dbPath)))
            {
                conn.Open();
                string sqlMain = "CREATE TABLE IF NOT EXISTS advancedDataGridView9Table ( " +
                                 " 序号 TEXT, 图号 TEXT, 图名 TEXT, 台数 TEXT, 箱柜数量 REAL, " +
                                 " 单价 REAL, 总价 REAL, 成本总价 REAL, 毛利 REAL, 毛利率 REAL, " +
                                 " 框Handle TEXT, 文本Handle TEXT);";
                string sqlIndex = "CREATE TABLE IF NOT EXISTS 表索引 ( " +
                                  " 类型 TEXT, 图号 TEXT, 箱号 TEXT, 实际表名 TEXT);";
                string sqlProject = "CREATE TABLE IF NOT EXISTS " + ProjectInfoTableName + " ( " +
                                    " 项目编号 TEXT, 项目名称 TEXT, 客户名称 TEXT, 客户地址 TEXT, " +
                                    " 联系人 TEXT, 联系电话 TEXT, 项目日期 TEXT, 备注 TEXT, " +
                                    " 成套厂名称 TEXT, 成套厂地址 TEXT, 成套厂联系人 TEXT, 成套厂联系电话 TEXT, " +
                                    " 单台小数位 TEXT, 单台取整方式 TEXT, 项目小数位 TEXT, 项目取整方式 TEXT);";
                // The tables are created before EnsureColumns runs, because EnsureColumns throws
                // on a table that does not exist.
                foreach (string sql in new string[] { sqlMain, sqlIndex, sqlProject })
                {
                    using (var cmd = new SQLiteCommand(sql, conn)) { cmd.ExecuteNonQuery(); }
                }
                EnsureColumns(conn, ProjectInfoTableName, new string[] {
                    "成套厂名称", "成套厂地址", "成套厂联系人", "成套厂联系电话", "单台小数位", "单台取整方式", "项目小数位", "项目取整方式" });
                EnsureColumns(conn, TuhaoTableName, new string[] { "框Handle", "文本Handle" });
            }
        }

        /// <summary>
        /// Quotes a 图号 as a SQL identifier by wrapping it in double quotes and doubling any inner
        /// quote. For example, ab"c becomes "ab""c". A blank 图号 gives the fixed name "图号箱号表".
        /// </summary>
        private static string GetXianghaoTableName(string tuhao)
        {
            if (string.IsNullOrWhiteSpace(tuhao)) return "\"图号箱号表\"";
            return "\"" + tuhao.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Returns at once when either key is blank, when the index already names a table, or when
        /// the quote database file is missing. Otherwise it creates a new 箱号_N table and registers
        /// it in 表索引 with an empty 箱号, which is exactly what GetXianghaoTableByIndex looks up.
        /// </summary>
        private void EnsureXianghaoTableExists(string projectId, string tuhao)
        {
            if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(tuhao)) return;

            // LookupTableByIndex also returns "" on any error, so a failed lookup leads on to
            // creating a new table.
            string existingTable = GetXianghaoTableByIndex(projectId, tuhao);
            if (!string.IsNullOrEmpty(existingTable))
            {
                return;
            }

            string dbPath = GetQuoteDbPath(projectId);
            if (!File.Exists(dbPath)) return;

            // The name comes from the index before this table and its index row are written. Two
            // callers running at once could therefore be handed the same name, and the second
            // CREATE TABLE would fail; the error goes on to the caller.
            string realTableName = GetNextTableId(projectId, "箱号");
            try
            {
                using (var conn = new SQLiteConnection(GetConnString(dbPath)))
                {
                    conn.Open();
                    string sql = "CREATE TABLE \"" + realTableName + "\" ( " +
                                 " 序号 TEXT, 箱号 TEXT, 型号 TEXT, 规格 TEXT, 单位 TEXT, 数量 TEXT, " +
                                 " 单台成本 REAL, 成本价 REAL, 单台报出 REAL, 报出价 REAL, " +
                                 " 利润 REAL, 利润率 REAL, 毛利率 REAL, 箱柜类型 TEXT, 备注 TEXT, 图纸 TEXT, " +
                                 " 框Handle TEXT, 文本Handle TEXT);";
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }

                // The index row is written only after CREATE TABLE succeeds, because an exception
                // skips this call. If the insert itself fails, the table exists without an index
                // row, and the error goes on to the caller.
                AddTableIndex(projectId, "箱号", tuhao, "", realTableName);
            }
            catch (System.Exception ex)
            {
                // The original exception is kept as the inner exception, and its message is
                // appended after the fixed prefix.
                throw new InvalidOperationException("箱号表创建失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns the next 序号 as text: the row count of the 图号's 箱号 table plus one. For example, 3
        /// rows give "4". Blank keys, an unindexed 图号, a missing file or any error give "1". Rows
        /// are counted, so gaps in existing 序号 values do not affect the result.
        /// </summary>
        private string GetXianghaoCount(string projectId, string tuhao)
        {
            if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(tuhao)) return "1";

            string tableName = GetXianghaoTableByIndex(projectId, tuhao);
            if (string.IsNullOrEmpty(tableName)) return "1";

            string dbPath = GetQuoteDbPath(projectId);
            if (!File.Exists(dbPath)) return "1";

            try
            {
                using (var conn = new SQLiteConnection(GetConnString(dbPath)))
                {
                    conn.Open();
                    string sql = "SELECT COUNT(*) FROM \"" + tableName + "\";";
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        int count = 0;
                        object val = cmd.ExecuteScalar();
                        if (val != null && val != DBNull.Value)
                            count = Convert.ToInt32(val);
                        return (count + 1).ToString();
                    }
                }
            }
            catch
            {
                return "1";
            }
        }

        /// <summary>
        /// Works like GetXianghaoCount, but on the 元件 table indexed by both 图号 and 箱号. A blank
        /// tuhao is not checked here, but LookupTableByIndex returns "" for it, so it also yields
        /// "1".
        /// </summary>
        private string GetYuanjianCount(string projectId, string tuhao, string xianghao)
        {
            if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(xianghao)) return "1";

            string tableName = GetYuanjianTableByIndex(projectId, tuhao, xianghao);
            if (string.IsNullOrEmpty(tableName)) return "1";

            string dbPath = GetQuoteDbPath(projectId);
            if (!File.Exists(dbPath)) return "1";

            try
            {
                using (var conn = new SQLiteConnection(GetConnString(dbPath)))
                {
                    conn.Open();
                    string sql = "SELECT COUNT(*) FROM \"" + tableName + "\";";
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        int count = 0;
                        object val = cmd.ExecuteScalar();
                        if (val != null && val != DBNull.Value)
                            count = Convert.ToInt32(val);
                        return (count + 1).ToString();
                    }
                }
            }
            catch
            {
                return "1";
            }
        }

        /// <summary>
        /// Applies the same identifier quoting as GetXianghaoTableName to a 箱号, with "元件表" as the
        /// name for a blank input.
        /// </summary>
        private static string GetYuanjianTableName(string xianghao)
        {
            if (string.IsNullOrWhiteSpace(xianghao)) return "\"元件表\"";
            return "\"" + xianghao.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Follows the same steps as EnsureXianghaoTableExists with the 元件 prefix, storing both 图号
        /// and 箱号 in the index row. Here every error, including a failed index insert, is
        /// swallowed. A caller therefore learns of success only by looking the table up again.
        /// </summary>
        private void EnsureYuanjianTableExists(string projectId, string tuhao, string xianghao)
        {
            if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(tuhao) || string.IsNullOrWhiteSpace(xianghao)) return;

            string existingTable = GetYuanjianTableByIndex(projectId, tuhao, xianghao);
            if (!string.IsNullOrEmpty(existingTable))
            {
                return;
            }

            string dbPath = GetQuoteDbPath(projectId);
            if (!File.Exists(dbPath)) return;

            string realTableName = GetNextTableId(projectId, "元件");
            try
            {
                using (var conn = new SQLiteConnection(GetConnString(dbPath)))
                {
                    conn.Open();
                    string sql = "CREATE TABLE \"" + realTableName + "\" ( " +
                                 " 序号 TEXT, 元件名称 TEXT, 规格 TEXT, 单位 TEXT, 数量 TEXT, " +
                                 " 表价 REAL, 采购单价 REAL, 采购系数 TEXT, 采购价 REAL, " +
                                 " 报出单价 REAL, 报出系数 TEXT, 报出价 REAL, " +
                                 " 图纸规格 TEXT, 品牌 TEXT, 系列 TEXT, 类型 TEXT, 备注 TEXT, " +
                                 " 框Handle TEXT, 文本Handle TEXT);";
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }

                AddTableIndex(projectId, "元件", tuhao, xianghao, realTableName);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scans 表索引 for names matching prefix_%, takes the largest whole-number suffix and returns
        /// prefix_(max+1). For example, 箱号_1, 箱号_3 and 箱号_x give 箱号_4. Only index rows are counted,
        /// so tables not listed in 表索引 play no part. A blank id, a missing file or any error gives
        /// prefix_1.
        /// </summary>
        private string GetNextTableId(string projectId, string prefix)
        {
            if (string.IsNullOrWhiteSpace(projectId)) return prefix + "_1";

            string dbPath = GetQuoteDbPath(projectId);
            if (!File.Exists(dbPath)) return prefix + "_1";

            try
            {
                using (var conn = new SQLiteConnection(GetConnString(dbPath)))
                {
                    conn.Open();
                    string sql = "SELECT 实际表名 FROM 表索引 WHERE 实际表名 LIKE @p;";
                    int maxNum = 0;
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        // In LIKE, _ matches any single character, so a name such as 箱号X5 also
                        // matches. The StartsWith check below filters those rows out.
                        cmd.Parameters.AddWithValue("@p", prefix + "_%");
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string realName = reader.IsDBNull(0) ? "" : reader.GetString(0);
                                string suffix = realName.StartsWith(prefix + "_") ? realName.Substring(prefix.Length + 1) : "";
                                int num;
                                // Non-numeric suffixes fail TryParse and are skipped. Only a
                                // positive number can raise maxNum above 0.
                                if (int.TryParse(suffix, out num) && num > maxNum)
                                    maxNum = num;
                            }
                        }
                    }
                    return prefix + "_" + (maxNum + 1).ToString();
                }
            }
            catch
            {
                return prefix + "_1";
            }
        }

        /// <summary>
        /// Inserts one index row without checking for an existing one. Null 图号 or 箱号 are stored as
        /// "", so they match lookups that pass "". Errors are rethrown with the original as the
        /// inner exception, so callers can tell that registration failed.
        /// </summary>
        private void AddTableIndex(string projectId, string type, string tuhao, string xianghao, string realTableName)
        {
            if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(realTableName)) return;
            string dbPath = GetQuoteDbPath(projectId);
            if (!File.Exists(dbPath)) return;

            try
            {
                using (var conn = new SQLiteConnection(GetConnString(dbPath)))
                {
                    conn.Open();
                    string sql = "INSERT INTO 表索引 (类型, 图号, 箱号, 实际表名) VALUES (@t, @th, @xh, @real);";
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@t", type);
                        cmd.Parameters.AddWithValue("@th", tuhao ?? "");
                        cmd.Parameters.AddWithValue("@xh", xianghao ?? "");
                        cmd.Parameters.AddWithValue("@real", realTableName);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw new InvalidOperationException("表索引写入失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Deletes every index row with that 类型, 图号 and 箱号. The real table itself is not dropped.
        /// Errors are swallowed.
        /// </summary>
        private void RemoveTableIndex(string projectId, string type, string tuhao, string xianghao)
        {
            if (string.IsNullOrWhiteSpace(projectId)) return;
            string dbPath = GetQuoteDbPath(projectId);
            if (!File.Exists(dbPath)) return;

            try
            {
                using (var conn = new SQLiteConnection(GetConnString(dbPath)))
                {
                    conn.Open();
                    string sql = "DELETE FROM 表索引 WHERE 类型=@t AND 图号=@th AND 箱号=@xh;";
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@t", type);
                        cmd.Parameters.AddWithValue("@th", tuhao ?? "");
                        cmd.Parameters.AddWithValue("@xh", xianghao ?? "");
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A 箱号 table is indexed with an empty 箱号, so the 图号 alone identifies it.
        /// </summary>
        private string GetXianghaoTableByIndex(string projectId, string tuhao)
        {
            return LookupTableByIndex(projectId, "箱号", tuhao, "");
        }

        private string GetYuanjianTableByIndex(string projectId, string tuhao, string xianghao)
        {
            return LookupTableByIndex(projectId, "元件", tuhao, xianghao);
        }

        /// <summary>
        /// Opens its own connection for a single lookup. A blank projectId or tuhao, a missing file
        /// or any error all give "".
        /// </summary>
        private string LookupTableByIndex(string projectId, string type, string tuhao, string xianghao)
        {
            if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(tuhao)) return "";

            string dbPath = GetQuoteDbPath(projectId);
            if (!File.Exists(dbPath)) return "";

            try
            {
                using (var conn = new SQLiteConnection(GetConnString(dbPath)))
                {
                    conn.Open();
                    return LookupTableByIndex(type, tuhao, xianghao, conn);
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Uses a connection the caller has already opened and still owns; it is left open.
        /// Matching uses exact equality, and with LIMIT 1 a duplicated index entry yields just one
        /// of its rows. The name is returned unquoted.
        /// </summary>
        private string LookupTableByIndex(string type, string tuhao, string xianghao, SQLiteConnection conn)
        {
            if (conn == null || string.IsNullOrWhiteSpace(tuhao)) return "";
            try
            {
                string sql = "SELECT 实际表名 FROM 表索引 WHERE 类型=@t AND 图号=@th AND 箱号=@xh LIMIT 1;";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@t", type);
                    cmd.Parameters.AddWithValue("@th", tuhao);
                    cmd.Parameters.AddWithValue("@xh", xianghao ?? "");
                    object val = cmd.ExecuteScalar();
                    return (val != null && val != DBNull.Value) ? val.ToString() : "";
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// This overload and the next reuse the caller's connection, so many lookups can share one
        /// open connection.
        /// </summary>
        private string GetXianghaoTableByIndex(string tuhao, SQLiteConnection conn)
        {
            return LookupTableByIndex("箱号", tuhao, "", conn);
        }

        private string GetYuanjianTableByIndex(string tuhao, string xianghao, SQLiteConnection conn)
        {
            return LookupTableByIndex("元件", tuhao, xianghao, conn);
        }

        /// <summary>
        /// Unlike EnsureXianghaoTableExists, this writes no index row and includes a 箱名 column; the
        /// handle columns are added after it, as the readers that scan every 箱号 table need them.
        /// The caller must register the table itself.
        /// </summary>
        private void CreateXianghaoTable(string projectId, string realTableName)
        {
            // A missing file returns silently. Every error is swallowed, including a table that
            // already exists.
            string dbPath = GetQuoteDbPath(projectId);
            if (!File.Exists(dbPath)) return;

            try
            {
                using (var conn = new SQLiteConnection(GetConnString(dbPath)))
                {
                    conn.Open();
                    string sql = "CREATE TABLE \"" + realTableName + "\" ( " +
                                 " 序号 TEXT, 箱号 TEXT, 箱名 TEXT, 型号 TEXT, 规格 TEXT, 单位 TEXT, 数量 TEXT, " +
                                 " 单台成本 REAL, 成本价 REAL, 单台报出 REAL, 报出价 REAL, " +
                                 " 利润 REAL, 利润率 REAL, 毛利率 REAL, 箱柜类型 TEXT, 备注 TEXT, 图纸 TEXT);";
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    EnsureColumns(conn, "\"" + realTableName + "\"", new[] { "框Handle", "文本Handle" });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Expects a name that is already quoted, since it is spliced into the SQL. It sets 序号 to
        /// "1", "2" and so on in rowid order; for example, rowids 2, 5 and 9 get "1", "2" and "3".
        /// Each UPDATE runs on its own with errors swallowed, so a failure midway leaves the
        /// earlier rows renumbered.
        /// </summary>
        private void RenumberTable(string projectId, string quotedTableName)
        {
            if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(quotedTableName)) return;
            string dbPath = GetQuoteDbPath(projectId);
            if (!File.Exists(dbPath)) return;

            try
            {
                using (var conn = new SQLiteConnection(GetConnString(dbPath)))
                {
                    conn.Open();
                    // All rowids are read and the reader is closed before any UPDATE runs on the
                    // same table.
                    string selectSql = "SELECT rowid FROM " + quotedTableName + " ORDER BY rowid;";
                    var rowIds = new List<long>();
                    using (var cmd = new SQLiteCommand(selectSql, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read()) rowIds.Add(reader.GetInt64(0));
                    }

                    int seq = 1;
                    foreach (long rid in rowIds)
                    {
                        string sql = "UPDATE " + quotedTableName + " SET 序号 = @seq WHERE rowid = @rid;";
                        using (var cmd = new SQLiteCommand(sql, conn))
                        {
                            cmd.Parameters.AddWithValue("@seq", seq.ToString());
                            cmd.Parameters.AddWithValue("@rid", rid);
                            cmd.ExecuteNonQuery();
                        }
                        seq++;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces the project-info row: it deletes the rows for projectId, then inserts one row
        /// holding only the ProjectInfoColumns that values contains. Other keys are ignored, and
        /// null values are stored as "". The two steps do not share a transaction, and errors go on
        /// to the caller.
        /// </summary>
        private void InsertProjectInfoToQuoteDb(string projectId, Dictionary<string,string> values)
        {
            if (string.IsNullOrWhiteSpace(projectId) || values == null) return;
            EnsureQuoteDbExists(projectId);
            string dbPath = GetQuoteDbPath(projectId);
            using (var conn = new SQLiteConnection(GetConnString(dbPath)))
            {
                conn.Open();
                string delSql = "DELETE FROM " + ProjectInfoTableName + " WHERE 项目编号 = @id;";
                using (var delCmd = new SQLiteCommand(delSql, conn))
                {
                    delCmd.Parameters.AddWithValue("@id", projectId);
                    delCmd.ExecuteNonQuery();
                }

                List<string> columns = new List<string>();
                List<string> paraNames = new List<string>();
                // Column and parameter names come from ProjectInfoColumns, not from the dictionary
                // keys.
                foreach (string col in ProjectInfoColumns)
                {
                    if (values.ContainsKey(col))
                    {
                        columns.Add(col);
                        paraNames.Add("@" + col);
                    }
                }
                // This return comes after the delete, so a dictionary with no matching key leaves
                // the project with no info row.
                if (columns.Count == 0) return;
                string sql = "INSERT INTO " + ProjectInfoTableName + " (" + string.Join(", ", columns.ToArray()) +
                             ") VALUES (" + string.Join(", ", paraNames.ToArray()) + ");";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    foreach (string col in columns)
                    {
                        cmd.Parameters.AddWithValue("@" + col, values[col] ?? "");
                    }
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the first info row for projectId as strings, with DBNull read as "".
        /// ProjectInfoColumns entries that the table lacks are left out of the result rather than
        /// set to "". A missing table or no matching row gives an empty dictionary, and errors are
        /// swallowed with whatever was collected so far returned.
        /// </summary>
        private Dictionary<string,string> GetProjectInfoFromQuoteDb(string projectId)
        {
            Dictionary<string,string> dict = new Dictionary<string,string>();
            if (string.IsNullOrWhiteSpace(projectId)) return dict;
            string dbPath = GetQuoteDbPath(projectId);
            if (!File.Exists(dbPath)) return dict;

            try
            {
                using (var conn = new SQLiteConnection(GetConnString(dbPath)))
                {
                    conn.Open();
                    string checkSql = "SELECT name FROM sqlite_master WHERE type='table' AND name=@n;";
                    using (var checkCmd = new SQLiteCommand(checkSql, conn))
                    {
                        checkCmd.Parameters.AddWithValue("@n", ProjectInfoTableName);
                        // ExecuteScalar returns null when the query finds no such table.
                        if (checkCmd.ExecuteScalar() == null) return dict;
                    }
                    string sql = "SELECT * FROM " + ProjectInfoTableName + " WHERE 项目编号 = @id LIMIT 1;";
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@id", projectId);
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // Names are compared ignoring case, so a column created in a
                                // different case still counts as present.
                                HashSet<string> columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    columns.Add(reader.GetName(i));
                                }
                                foreach (string col in ProjectInfoColumns)
                                {
                                    if (columns.Contains(col))
                                    {
                                        object val = reader[col];
                                        dict[col] = (val == null || val == DBNull.Value) ? "" : val.ToString();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return dict;
        }

        /// <summary>
        /// Sets the four format fields to their defaults first. A blank id, a missing file, no row
        /// or a blank stored value therefore leaves the default for that field, and each non-blank
        /// stored value overrides its field on its own. The values are stored as text and are not
        /// checked here.
        /// </summary>
        private void LoadPriceFormatConfig(string projectId)
        {
            _单台小数位文本 = "保留2位小数";
            _单台取整方式 = "不取整";
            _项目小数位文本 = "保留2位小数";
            _项目取整方式 = "不取整";

            try
            {
                Dictionary<string, string> info = GetProjectInfoFromQuoteDb(projectId);
                if (info == null || info.Count == 0) return;

                string val;
                if (info.TryGetValue("单台小数位", out val) && !string.IsNullOrWhiteSpace(val)) _单台小数位文本 = val;
                if (info.TryGetValue("单台取整方式", out val) && !string.IsNullOrWhiteSpace(val)) _单台取整方式 = val;
                if (info.TryGetValue("项目小数位", out val) && !string.IsNullOrWhiteSpace(val)) _项目小数位文本 = val;
                if (info.TryGetValue("项目取整方式", out val) && !string.IsNullOrWhiteSpace(val)) _项目取整方式 = val;
            }
            catch
            {
            }
        }
    }
}
