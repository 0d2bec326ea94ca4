/*
 * Handles the project-level commands of the form: deleting a project, filtering the project grid
 * by keyword, exporting one project as a zip, and final saving and cleanup when the form is
 * disposed. Deletion confirms with the user, removes the project and its drawing/box/component
 * data, then resets the form's current ids and caches before reloading the lists. Search builds a
 * DataView row filter with an escaped LIKE pattern on the grid's DataTable. Export saves pending
 * data first, then copies the project database through an ATTACH-based table copy, writes a
 * meta.json beside it and zips both. The zip either goes to an executable found in the parent
 * directory or into a file the user picks, and temporary files are removed in a finally block.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Linq;
using System.Drawing;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using System.Data.SQLite;


namespace MyApp
{
     public partial class Form3 : System.Windows.Forms.Form
    {
        /// <summary>
        /// The selected row is identified only by its 项目编号 cell, so a row without that value stops
        /// before any confirmation or deletion.
        /// </summary>
        private void toolStripButton6_Click(object sender, EventArgs e)
        {
            // 删除项目:先弹出确认对话框,再删除数据库中对应的记录。
            // 用「项目编号」作为选中行记录的标识。
            DataGridViewRow rowSel = GetFirstSelectedProjectRow();
            if (rowSel == null)
            {
                System.Windows.Forms.MessageBox.Show(this, "请先在项目表格中选择要删除的项目。",
                    "删除项目", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            string projectId = GetCellValueAsString(rowSel, "项目编号");
            if (string.IsNullOrWhiteSpace(projectId))
            {
                System.Windows.Forms.MessageBox.Show(this,
                    "选中行没有\u201c项目编号\u201d,无法定位要删除的数据库记录。",
                    "删除项目", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // Button2 (No) is the default, so pressing Enter on this prompt does not delete
            // anything.
            DialogResult dr = System.Windows.Forms.MessageBox.Show(this,
                "确定要删除项目编号为 \u201c" + projectId + "\u201d 的项目吗?\n"
                + "该项目下的所有图号/箱号/元件数据也会一并删除!\n此操作不可恢复。",
                "删除项目", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2);

            if (dr != DialogResult.Yes) return;

            // Any exception from the delete, cascade or reload steps lands in the catch below. If
            // it is thrown before the reset steps, the current ids and caches keep their old
            // values.
            try
            {
                // 1) 删除 项目目录 中该项目对应的记录
                int n = DeleteProjectFromDatabase(projectId);

                // 2) 连带删除该项目下的「图号/箱号/元件」数据
                CascadeDeleteByProject(projectId);

                // 3) 清理本窗口的当前选中状态与上下级数据缓存
                _currentProjectId = "";
                // The ids and caches are cleared before the reloads, so that nothing reloaded
                // afterwards is keyed to the deleted project.
                _currentTuhao = "";
                _currentXianghao = "";
                _xianghaoCache.Clear();
                _yuanjianCache.Clear();
                _tuhaoTable = null;

                // 4) 重新加载项目列表,联动图号/箱号/元件三级
                ReloadProjectsFromDatabase();
                // An empty project id is passed because no project is current after the deletion.
                ReloadTuhaoByProject("");
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(this, "删除项目失败:\n" + ex.Message,
                    "删除项目", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        /// <summary>
        /// Filters through tbl.DefaultView. The DataTable keeps all rows, so clearing RowFilter
        /// brings back every project.
        /// </summary>
        private void button28_Click(object sender, EventArgs e)
        {
            // 按comboBox2选中的字段(项目名称/项目编号/客户名称),以textBox1中的
            // 关键词,对「项目名录」表(AdvancedDataGridView 的 DataSource DataTable)
            // 做包含(SQL LIKE '%关键词%')搜索过滤。
            string pickedField = (comboBox2.Text == null ? "" : comboBox2.Text).Trim();
            // Unrecognised combo text maps to "", which is treated here as "no field chosen".
            string columnName = MapSearchFieldToColumn(pickedField);
            if (string.IsNullOrEmpty(columnName))
            {
                System.Windows.Forms.MessageBox.Show(this,
                    "请先在搜索条件下拉框中选择有效的搜索字段(项目名称 / 项目编号 / 客户名称)。",
                    "查找", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            string keyword = (textBox1.Text == null ? "" : textBox1.Text).Trim();

            // The cast gives null when the grid has no DataSource or is bound to something other
            // than a DataTable.
            DataTable tbl = advancedDataGridView6.DataSource as DataTable;
            if (tbl == null)
            {
                // 没有项目数据时提示项目数据为空
                System.Windows.Forms.MessageBox.Show(this, "项目表暂无数据,无法搜索。",
                    "查找", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            // Any existing filter is removed only when one is set, and the method returns without
            // the "not found" message.
            if (keyword.Length == 0)
            {
                // 关键词为空:清除过滤,显示全部项目(避免生成无效的 LIKE '%%' 表达式)
                if (tbl.DefaultView.RowFilter.Length > 0)
                    tbl.DefaultView.RowFilter = "";
                return;
            }

            // For example, the keyword a_b'c becomes a[_]b''c, and the filter becomes [项目名称] LIKE
            // '%a[_]b''c%'.
            string escaped = EscapeLikeValue(keyword);
            try
            {
                // 用 columnName 作为列名(带方括号以兼容列名里有空格/特殊字符的情况)
                tbl.DefaultView.RowFilter = "[" + columnName + "] LIKE '%" + escaped + "%'";
            }
            catch (System.Data.SyntaxErrorException ex)
            {
                System.Windows.Forms.MessageBox.Show(this,
                    "搜索条件解析失败,请检查输入的关键词。\n详情:" + ex.Message,
                    "查找", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // DefaultView.Count counts only rows that pass the new filter. The filter stays
            // applied even when it matches nothing, so the grid shows empty until the keyword is
            // cleared.
            if (tbl.DefaultView.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show(this,
                    "没有找到 " + pickedField + " 包含 “" + keyword + "” 的项目。",
                    "查找", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Spaces are removed before matching, so "项目 名称" and the short alias "名称" both map to the
        /// 项目名称 column. Any other text returns "".
        /// </summary>
        private static string MapSearchFieldToColumn(string field)
        {
            if (string.IsNullOrEmpty(field)) return "";
            string f = field.Replace(" ", "").Trim();
            if (f == "项目名称" || f == "名称") return "项目名称";
            if (f == "项目编号" || f == "编号") return "项目编号";
            if (f == "客户名称" || f == "客户") return "客户名称";
            return "";
        }

        /// <summary>
        /// Prepares text for the inside of a quoted LIKE pattern in a DataColumn expression. A
        /// single quote is doubled so that it does not end the literal. The characters %, *, _, [
        /// and ] are each wrapped in brackets, so "50%" becomes "50[%]".
        /// </summary>
        private static string EscapeLikeValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            var sb = new System.Text.StringBuilder(value.Length * 2);
            foreach (char ch in value)
            {
                if (ch == '\'') sb.Append("''");
                else if (ch == '%' || ch == '*' || ch == '_' || ch == '[' || ch == ']') sb.Append('[').Append(ch).Append(']');
                else sb.Append(ch);
            }
            return sb.ToString();
        }




        /// <summary>
        /// projectId is declared outside the try, but it is only used inside it.
        /// </summary>
        private void toolStripButton1_Click(object sender, EventArgs e)
        {
            // 导出项目：项目数据库文件(项目编号.db) + meta.json 打包为单个ZIP,
            // 找到主程序则启动主程序并传入ZIP路径由其导入, 否则让用户保存ZIP文件.
            string projectId = "";
            try
            {
                // 1) 读取所有项目, 多于1个时弹出选择窗口
                var projects = ReadAllProjectsFromDatabase();
                if (projects == null || projects.Count == 0)
                {
                    MessageBox.Show(this, "项目列表为空,无项目可导出。",
                        "导出项目", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // With exactly one project no picker is shown. A missing 项目编号 key gives "", which
                // the check below reports.
                if (projects.Count == 1)
                {
                    // 只有1个就不弹了,直接用
                    projectId = projects[0].ContainsKey("项目编号")
                        ? (projects[0]["项目编号"] ?? "").ToString() : "";
                }
                else
                {
                    projectId = PickProjectDialog(projects);
                    // The picker returns "" both when the user cancels and when it fails, and both
                    // end the export silently.
                    if (string.IsNullOrWhiteSpace(projectId)) return;  // 用户取消
                }
                if (string.IsNullOrWhiteSpace(projectId))
                {
                    MessageBox.Show(this, "未能确定要导出的项目编号。",
                        "导出项目", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // 2) 沉淀最新数据到db文件(确保导出的是当前最新状态)
                SaveAllToDatabaseSilent();

                // 3) 路径
                string srcDbPath = GetQuoteDbPath(projectId);
                // Only an existing database file can be exported. A missing file stops the export
                // before any temporary files are created.
                if (!File.Exists(srcDbPath))
                {
                    MessageBox.Show(this, "项目数据库文件不存在:\n" + srcDbPath,
                        "导出项目", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // metaData supplies both the project name used in the zip file name and every
                // key/value pair written to meta.json.
                var metaData = ReadProjectMetaData(projectId);
                if (metaData == null)
                {
                    MessageBox.Show(this, "项目元数据读取失败,项目编号:" + projectId,
                        "导出项目", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                string projectName = metaData.ContainsKey("项目名称")
                    ? (metaData["项目名称"] ?? "").ToString() : "";
                // The suggested file name follows the pattern name_id_yyyyMMdd.zip. It is used
                // only when the save dialog is shown.
                string baseName = MakeSafeFileName(projectName + "_" + projectId);
                string zipFileName = baseName + "_"
                    + DateTime.Now.ToString("yyyyMMdd") + ".zip";

                // 4) 保存对话框的默认目录:
                //    优先使用 桌面, 桌面不可用则退回 我的文档
                string initialDir = "";
                // Folder lookup failures are swallowed. If neither Desktop nor Personal exists,
                // initialDir stays empty and the dialog keeps its own default folder.
                try
                {
                    string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    if (!string.IsNullOrEmpty(desktop) && Directory.Exists(desktop))
                        initialDir = desktop;
                }
                catch { }
                if (string.IsNullOrEmpty(initialDir))
                {
                    try
                    {
                        string myDocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        if (!string.IsNullOrEmpty(myDocs) && Directory.Exists(myDocs))
                            initialDir = myDocs;
                    }
                    catch { }
                }

                // 5) 创建临时文件夹,将 项目编号.db + meta.json 放入, 再打包成 ZIP
                string tempZipPath = Path.Combine(Path.GetTempPath(),
                    "cadcj_导出_" + Guid.NewGuid().ToString("N") + ".zip");
                // The zip path and the folder each get their own GUID, and the zip is kept outside
                // tempDir. Zipping a directory into a file inside that same directory would pick
                // up the archive being written.
                string tempDir = Path.Combine(Path.GetTempPath(),
                    "cadcj_导出_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempDir);
                // This becomes true once the zip has been handed to another process. The finally
                // block then leaves the zip in place so that process can still read it.
                bool zipSent = false;

                try
                {
                    // The copy is named 项目 + id + .db inside the zip, for example 项目P01.db for the
                    // id P01.
                    string tempDbPath = Path.Combine(tempDir,
                        "项目" + MakeSafeFileName(projectId) + ".db");
                    // This may throw from its file-copy fallback. The outer catch reports the
                    // error, and the finally below still removes the temporary files.
                    BackupSQLiteDb(srcDbPath, tempDbPath);

                    // Builds meta.json by hand in the form {"项目编号": id, "字段": {key: value, ...}}.
                    // Every value is written as a JSON string through ToString, and a null value
                    // becomes "".
                    var sbMeta = new StringBuilder();
                    sbMeta.Append("{\n  \"项目编号\": \"");
                    sbMeta.Append(EscapeJsonString(projectId));
                    sbMeta.Append("\",\n  \"字段\": {");
                    // firstF puts the comma before every pair except the first. An empty metaData
                    // gives an empty 字段 object.
                    bool firstF = true;
                    foreach (var kv in metaData)
                    {
                        if (!firstF) sbMeta.Append(",");
                        firstF = false;
                        sbMeta.Append("\n    \"");
                        sbMeta.Append(EscapeJsonString(kv.Key));
                        sbMeta.Append("\": \"");
                        sbMeta.Append(EscapeJsonString((kv.Value ?? "").ToString()));
                        sbMeta.Append("\"");
                    }
                    sbMeta.Append("\n  }\n}");
                    // UTF-8 is written without a byte-order mark, so the file starts directly with
                    // "{".
                    File.WriteAllText(Path.Combine(tempDir, "meta.json"),
                        sbMeta.ToString(), new System.Text.UTF8Encoding(false));

                    // ZipFile.CreateFromDirectory throws if the target file already exists, so any
                    // leftover file at this path is removed first.
                    if (File.Exists(tempZipPath)) File.Delete(tempZipPath);
                    // The directory's contents are placed at the archive root without an enclosing
                    // folder, so the zip holds the .db file and meta.json side by side.
                    System.IO.Compression.ZipFile.CreateFromDirectory(tempDir, tempZipPath);

                    // 6) 尝试找主程序(成套报价软件.exe 在本程序集所在目录的上层目录)
                    string exePath = null;
                    try
                    {
                        // The assembly's CodeBase URI is turned into a local path, and the
                        // executable is looked for one level above it. Any failure leaves exePath
                        // null, which leads to the save-dialog branch.
                        string binDir = Path.GetDirectoryName(
                            new System.Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
                        string parentDir = Path.GetFullPath(Path.Combine(binDir, ".."));
                        string tryPath = Path.Combine(parentDir, "成套报价软件.exe");
                        if (File.Exists(tryPath)) exePath = tryPath;
                    }
                    catch { }

                    // The zip path is quoted so that spaces in the temp path survive as one
                    // argument. Process.Start returns once the process is launched, not after it
                    // has read the zip.
                    if (!string.IsNullOrEmpty(exePath))
                    {
                        // 找到主窗口 -> 直接发送 ZIP 路径给主窗口自动导入
                        var psi = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = exePath,
                            Arguments = "\"" + tempZipPath + "\"",
                            UseShellExecute = true
                        };
                        System.Diagnostics.Process.Start(psi);
                        zipSent = true;
                        MessageBox.Show(this,
                            "已发送到主窗口!\n\n项目:" + projectName + " (" + projectId + ")\n"
                            + "主窗口将自动导入并打开该项目。",
                            "导出项目", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        // 没找到主窗口 -> 弹保存对话框作为备用
                        using (var dlg = new System.Windows.Forms.SaveFileDialog())
                        {
                            dlg.Title = "导出项目";
                            dlg.Filter = "项目包 (*.zip)|*.zip";
                            dlg.FileName = zipFileName;
                            dlg.RestoreDirectory = true;
                            // An empty initialDir is not assigned, so the dialog falls back to its
                            // own starting folder.
                            if (!string.IsNullOrEmpty(initialDir))
                                dlg.InitialDirectory = initialDir;
                            // On cancel, as after the copy, the finally block removes the temp zip
                            // together with tempDir.
                            if (dlg.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
                                return;
                            string chosenPath = dlg.FileName;
                            // Overwrite is allowed because the save dialog has already handled
                            // confirming any replacement of an existing file.
                            File.Copy(tempZipPath, chosenPath, overwrite: true);
                            MessageBox.Show(this,
                                "导出成功!\n\n项目:" + projectName + " (" + projectId + ")\n"
                                + "文件:" + chosenPath + "\n\n"
                                + "(未找到主窗口程序,已保存为zip文件,可手动导入)",
                                "导出项目", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                }
                finally
                {
                    // Both cleanup steps swallow their errors, so a locked temp file never hides
                    // the outcome reported above.
                    try { Directory.Delete(tempDir, true); } catch { }
                    if (!zipSent) try { File.Delete(tempZipPath); } catch { }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "导出失败:\n" + ex.Message,
                    "导出项目", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }





        /// <summary>
        /// 把源 .db 文件安全地备份到目标路径.
        /// 优先通过数据库连接把所有表复制到一个独立的副本 .db 文件
        ///(不是简单的文件复制, 因为文件复制有并发竞争条件).
        /// 如果数据库方式失败, 退回到文件复制作为兜底.
        /// </summary>
        private void BackupSQLiteDb(string srcDbPath, string dstDbPath)
        {
            // 先确保目标路径没有旧文件
            try
            {
                // If the stale target cannot be deleted, ATTACH may open it with its old tables
                // still there, and CREATE TABLE would then fail and send the method to the
                // file-copy fallback.
                if (File.Exists(dstDbPath)) File.Delete(dstDbPath);
            }
            catch
            {
                // 删除失败时忽略
            }

            // 方案: 打开源库连接, ATTACH 目标文件, 然后把所有表数据复制过去, DETACH 目标.
            // 这样出来的 .db 文件是一个独立的、完整的可用数据库文件.
            Exception lastError = null;
            try
            {
                // The source is opened with pooling off, so this copy leaves no pooled handle on
                // it once the using block ends. It is not opened read-only: an attached database
                // takes the flags of the connection, and the target must be created and written.
                // The statements below write only to dst.
                using (var conn = new SQLiteConnection("Data Source=" + srcDbPath + ";Version=3;Pooling=False;"))
                {
                    // Opening creates no file here. The target file is created by ATTACH when it
                    // does not exist yet.
                    conn.Open();

                    // ATTACH 目标路径
                    using (var cmd = new SQLiteCommand("ATTACH DATABASE @path AS dst;", conn))
                    {
                        // The target path is bound as a parameter, so quotes or spaces in the path
                        // need no escaping in the SQL text.
                        cmd.Parameters.AddWithValue("@path", dstDbPath);
                        cmd.ExecuteNonQuery();
                    }

                    // 读取源库中所有用户表的建表语句
                    string schemaSql = "SELECT name, sql FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%';";
                    // Only table definitions are read, so indexes, views and triggers of the
                    // source are not recreated in the copy.
                    var tableSchemas = new List<KeyValuePair<string, string>>();
                    using (var cmd = new SQLiteCommand(schemaSql, conn))
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // Rows with a null or empty name are skipped. A table with a null
                            // statement still gets an INSERT below without a CREATE.
                            string name = r.IsDBNull(0) ? "" : r.GetString(0);
                            string sql = r.IsDBNull(1) ? "" : r.GetString(1);
                            if (!string.IsNullOrEmpty(name)) tableSchemas.Add(new KeyValuePair<string, string>(name, sql));
                        }
                    }

                    // 创建目标表 + 拷贝数据
                    foreach (var ts in tableSchemas)
                    {
                        string tableName = ts.Key;
                        string tableSql = ts.Value;
                        if (!string.IsNullOrEmpty(tableSql))
                        {
                            // SQLite keeps each statement as "CREATE TABLE " followed by the
                            // name as it was written (quoted or not, IF NOT EXISTS dropped), so
                            // the dst prefix goes right after that leading text.
                            string createSql = "CREATE TABLE dst." + tableSql.Substring("CREATE TABLE ".Length);
                            using (var cmd = new SQLiteCommand(createSql, conn))
                            {
                                cmd.ExecuteNonQuery();
                            }
                        }
                        // SELECT * relies on the target table having the same column order as the
                        // source, which holds because it was created from the same statement. The
                        // table name is placed inside double quotes.
                        using (var cmd = new SQLiteCommand(
                            "INSERT INTO dst.\"" + tableName + "\" SELECT * FROM main.\"" + tableName + "\";",
                            conn))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // DETACH 目标库 -> dst 文件完全独立可用
                    using (var cmd = new SQLiteCommand("DETACH DATABASE dst;", conn))
                    {
                        // Detaching finishes the use of the target file on this connection, so the
                        // finished copy can be zipped once the connection closes.
                        cmd.ExecuteNonQuery();
                    }
                    // Returning here skips the fallback, which only runs when one of the steps
                    // above throws.
                    return;
                }
            }
            catch (Exception ex)
            {
                // A failure part-way through can leave a half-written target file. It is deleted
                // just before the fallback copy.
                lastError = ex;
                // 数据库备份方式失败, 继续到文件复制兜底
            }

            // 兜底: 如果数据库备份方式不可用(如连接被占住),
            // 先尝试释放连接池再复制文件
            try
            {
                // Clearing every connection pool closes pooled SQLite handles that might still
                // hold the source or target file, before the plain file copy.
                SQLiteConnection.ClearAllPools();
            }
            catch { }

            // 删除可能已存在的目标文件
            try
            {
                if (File.Exists(dstDbPath)) File.Delete(dstDbPath);
            }
            catch { }

            // Unlike the earlier steps, this copy is not wrapped, so its exception reaches the
            // caller.
            File.Copy(srcDbPath, dstDbPath, overwrite: true);
        }

        /// <summary>
        /// 弹出一个「选择项目」小对话框(ListView), 让用户选定要导出的项目.
        /// 返回选中的 项目编号, 取消则返回空字符串.
        /// </summary>
        private string PickProjectDialog(List<Dictionary<string, object>> projects)
        {
            // Builds a modal picker in code. Its result is the first column (项目编号) of the selected
            // row. Any exception is swallowed and returns "", which the caller treats the same as
            // a cancel.
            try
            {
                using (var dlg = new System.Windows.Forms.Form())
                {
                    dlg.Text = "选择要导出的项目";
                    dlg.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
                    dlg.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
                    dlg.MaximizeBox = false;
                    dlg.MinimizeBox = false;
                    dlg.ClientSize = new Size(520, 360);

                    var lbl = new System.Windows.Forms.Label
                    {
                        Text = "请选择要导出的项目:",
                        Location = new Point(12, 12),
                        Size = new Size(496, 23),
                        TextAlign = ContentAlignment.MiddleLeft
                    };
                    dlg.Controls.Add(lbl);

                    var listView = new System.Windows.Forms.ListView
                    {
                        Location = new Point(12, 40),
                        Size = new Size(496, 260),
                        View = System.Windows.Forms.View.Details,
                        FullRowSelect = true,
                        MultiSelect = false,
                        HideSelection = false
                    };
                    listView.Columns.Add("项目编号", 100);
                    listView.Columns.Add("项目名称", 160);
                    listView.Columns.Add("客户名称", 130);
                    listView.Columns.Add("项目日期", 90);

                    foreach (var row in projects)
                    {
                        // Missing keys and null values show as empty cells, so a project without a
                        // 项目编号 would return "" if it were picked.
                        string id = row.ContainsKey("项目编号") ? (row["项目编号"] ?? "").ToString() : "";
                        string name = row.ContainsKey("项目名称") ? (row["项目名称"] ?? "").ToString() : "";
                        string customer = row.ContainsKey("客户名称") ? (row["客户名称"] ?? "").ToString() : "";
                        string date = row.ContainsKey("项目日期") ? (row["项目日期"] ?? "").ToString() : "";

                        var item = new System.Windows.Forms.ListViewItem(id);
                        item.SubItems.Add(name);
                        item.SubItems.Add(customer);
                        item.SubItems.Add(date);
                        listView.Items.Add(item);
                    }
                    // The first row is preselected, so pressing Enter right away exports the first
                    // project in the list.
                    if (listView.Items.Count > 0)
                        listView.Items[0].Selected = true;
                    dlg.Controls.Add(listView);

                    var btnExport = new System.Windows.Forms.Button
                    {
                        Text = "导出选中项",
                        DialogResult = System.Windows.Forms.DialogResult.OK,
                        Location = new Point(330, 310),
                        Size = new Size(85, 28)
                    };
                    dlg.Controls.Add(btnExport);

                    var btnCancel = new System.Windows.Forms.Button
                    {
                        Text = "取消",
                        DialogResult = System.Windows.Forms.DialogResult.Cancel,
                        Location = new Point(425, 310),
                        Size = new Size(75, 28)
                    };
                    dlg.Controls.Add(btnCancel);
                    // The accept and cancel buttons let Enter and Esc close the dialog with OK and
                    // Cancel.
                    dlg.AcceptButton = btnExport;
                    dlg.CancelButton = btnCancel;

                    var res = dlg.ShowDialog(this);
                    // OK with no selected row, for example after the user clicks empty space in
                    // the list, also returns "".
                    if (res == System.Windows.Forms.DialogResult.OK &&
                        listView.SelectedItems.Count > 0)
                    {
                        return listView.SelectedItems[0].Text;
                    }
                    return "";
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Saves once more when the form is torn down, ignoring any error. It then detaches the
        /// AutoCAD event handlers so they no longer call into the disposed form. The handler is
        /// removed from both the recorded database and the active document's database. Removing a
        /// handler that was never attached does nothing.
        /// </summary>
        private void Form3_Disposed(object sender, EventArgs e)
        {
            try
            {
                // 关闭窗口时再做一次兜底的最终保存
                SaveAllToDatabaseSilent();
            }
            catch { }
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager.DocumentActivated -= DocumentManager_DocumentActivated;
                if (_erasedSubscribedDb != null)
                {
                    _erasedSubscribedDb.ObjectErased -= Database_ObjectErased;
                    _erasedSubscribedDb = null;
                }
                Autodesk.AutoCAD.ApplicationServices.Document lastDoc =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (lastDoc != null && lastDoc.Database != null)
                {
                    lastDoc.Database.ObjectErased -= Database_ObjectErased;
                }
            }
            catch { }
        }

        /// <summary>
        /// 重写 Dispose, 释放组件资源
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components holds designer-created components and may be null when none were added.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        
    }
}
