/*
 * Recomputes derived price columns across three levels of rows and rolls their sums up to a
 * project row. The levels are 图号 rows, their 箱号 rows, and each 箱号's 元件 rows. There are two paths.
 * The grid path works on the rows loaded in advancedDataGridView9, advancedDataGridView4 and
 * advancedDataGridView5, driven by cell-change and selection events. RecalcAllFromDatabase instead
 * walks every table of the project's quote database and writes results back with UPDATE
 * statements. Both compute bottom-up, because each level sums cells the level below has just
 * written. The shared flags _isRecalculating and _isReloading, plus _lastRecalcTime, stop the
 * event handlers from re-entering while computed values are written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Windows.Forms;

namespace MyApp
{
    public partial class Form3 : Form
    {
        /// <summary>
        /// Loads the 元件 rows of one 箱号 into advancedDataGridView5 and makes them the current
        /// _yuanjianTable. It always reads from the database rather than from _yuanjianCache, then
        /// stores the fresh table back in that cache.
        /// </summary>
        private void ReloadYuanjianByXianghao(string projectId, string tuhao, string xianghao)
        {
            // Ending the pending edit first lets a half-typed value reach the old data source
            // before that source is replaced below.
            if (this.advancedDataGridView5 != null)
                this.advancedDataGridView5.EndEdit();

            //参数为空或数据库文件不存在时清空表格并返回
            if (string.IsNullOrWhiteSpace(projectId) ||
                string.IsNullOrWhiteSpace(tuhao) ||
                string.IsNullOrWhiteSpace(xianghao) ||
                !File.Exists(GetQuoteDbPath(projectId)))
            {
                advancedDataGridView5.DataSource = null;
                _yuanjianTable = null;
                return;
            }

            // If no 元件 table is found, an empty DataTable is still cached and bound, so the grid
            // shows no rows instead of the previous 箱号's rows.
            string yuanjianTable = GetYuanjianTableByIndex(projectId, tuhao, xianghao);
            string dbPath = GetQuoteDbPath(projectId);

            // The newline separator keeps pairs apart that would otherwise join to the same text,
            // for example 图号 "A1" with 箱号 "2" versus 图号 "A" with 箱号 "12".
            string cacheKey = tuhao + "\n" + xianghao;

            //强制刷新：清掉旧缓存，重新从数据库读
            if (_yuanjianCache.ContainsKey(cacheKey))
                _yuanjianCache.Remove(cacheKey);

            DataTable yuanjianTableData = new DataTable();

            if (!string.IsNullOrEmpty(yuanjianTable))
            {
                // The table name is double-quoted with embedded quotes doubled, as SQLite
                // identifier quoting requires. Casting 序号 to INTEGER sorts the rows numerically,
                // so "10" comes after "9" rather than before "2".
                string detailSql = "SELECT * FROM \"" + yuanjianTable.Replace("\"", "\"\"") + "\" ORDER BY CAST(序号 AS INTEGER);";

                using (SQLiteConnection conn = new SQLiteConnection(GetConnString(dbPath)))
                {
                    conn.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(detailSql, conn))
                    using (SQLiteDataAdapter da = new SQLiteDataAdapter(cmd))
                    {
                        da.Fill(yuanjianTableData);
                    }
                }

                // The table returned by ConvertFormulaColumnsToDouble replaces the filled one, so
                // the returned table is the one that gets cached and bound.
                yuanjianTableData = ConvertFormulaColumnsToDouble(yuanjianTableData);
            }

            yuanjianTableData.TableName = yuanjianTable;

            // 存入缓存
            _yuanjianCache[cacheKey] = yuanjianTableData;

            // With AutoGenerateColumns off, only columns already defined on the grid are shown.
            // Other columns of the table stay in the data but get no grid column.
            advancedDataGridView5.AutoGenerateColumns = false;
            advancedDataGridView5.DataSource = yuanjianTableData;
            _yuanjianTable = yuanjianTableData;

            // Price formatting is applied again after every rebind, using the setting held in
            // _单台小数位文本.
            ApplyPriceFormat(advancedDataGridView5, _单台小数位文本);
        }

        /// <summary>
        /// Fills the four derived cells of one 元件 row from its 表价, 采购系数, 报出系数 and 数量. For example,
        /// 表价 100, 采购系数 0.8, 报出系数 1.5 and 数量 2 give 采购单价 80, 采购价 160, 报出单价 120 and 报出价 240.
        /// RecalcAllFromDatabase uses the same formulas, so both paths agree.
        /// </summary>
        private void RecalcYuanjianRow(DataGridViewRow row)
        {
            if (row == null) return;

            decimal 表价 = GetCellDecimal(row, "表价");
            decimal 采购系数 = GetCellDecimal(row, "采购系数");
            decimal 报出系数 = GetCellDecimal(row, "报出系数");
            decimal 数量 = GetCellDecimal(row, "数量");

            decimal 采购单价 = 表价 * 采购系数;
            decimal 采购价 = 采购单价 * 数量;
            // 报出单价 is built on 采购单价 rather than on 表价, so 报出系数 is applied on top of 采购系数.
            decimal 报出单价 = 采购单价 * 报出系数;
            decimal 报出价 = 报出单价 * 数量;

            SetCell(row, "采购单价", 采购单价);
            SetCell(row, "采购价", 采购价);
            SetCell(row, "报出单价", 报出单价);
            SetCell(row, "报出价", 报出价);
        }

        /// <summary>
        /// Sums 采购价 and 报出价 over every row now in advancedDataGridView5 and treats those sums as
        /// the 单台成本 and 单台报出 of the given 箱号 row. The result only fits the 箱号 whose 元件 are loaded,
        /// which is why callers pass the selected 箱号 row.
        /// </summary>
        private void RecalcXianghaoRowFromYuanjian(DataGridViewRow xianghaoRow)
        {
            if (xianghaoRow == null) return;

            decimal 总成本单价 = 0m;
            decimal 总报出单价 = 0m;

            DataGridView yjGrid = this.advancedDataGridView5;
            if (yjGrid != null && yjGrid.Rows != null)
            {
                foreach (DataGridViewRow row in yjGrid.Rows)
                {
                    if (row == null || row.IsNewRow) continue;

                    总成本单价 += GetCellDecimal(row, "采购价");
                    总报出单价 += GetCellDecimal(row, "报出价");
                }
            }

            // Example: 元件 rows with 采购价 160 and 40 and 报出价 240 and 60, with 数量 3, give 单台成本 200,
            // 成本价 600, 单台报出 300, 报出价 900 and 利润 300.
            decimal 数量 = GetCellDecimal(xianghaoRow, "数量");

            decimal 单台成本 = 总成本单价;
            decimal 成本价 = 单台成本 * 数量;

            decimal 单台报出 = 总报出单价;
            decimal 报出价 = 单台报出 * 数量;

            decimal 利润 = 报出价 - 成本价;
            // With the numbers above, 利润率 is 300/600 = 0.5 and 毛利率 is 300/900, about 0.333. Either
            // rate becomes 0 instead of dividing by zero.
            decimal 利润率 = (成本价 == 0m) ? 0m : (利润 / 成本价);
            decimal 毛利率 = (报出价 == 0m) ? 0m : (利润 / 报出价);

            SetCell(xianghaoRow, "单台成本", 单台成本);
            SetCell(xianghaoRow, "成本价", 成本价);
            SetCell(xianghaoRow, "单台报出", 单台报出);
            SetCell(xianghaoRow, "报出价", 报出价);
            SetCell(xianghaoRow, "利润", 利润);
            SetCell(xianghaoRow, "利润率", 利润率);
            SetCell(xianghaoRow, "毛利率", 毛利率);
        }

        /// <summary>
        /// Sums 数量, 报出价 and 成本价 over every 箱号 row in advancedDataGridView4 and writes the results
        /// into the given 图号 row, then rolls up to the project row. The sums cover whatever 箱号 rows
        /// that grid holds at the time.
        /// </summary>
        private void RecalcTuhaoRowFromXianghao(DataGridViewRow tuhaoRow)
        {
            if (tuhaoRow == null) return;

            decimal 总数量 = 0m;
            decimal 总报出价 = 0m;
            decimal 总成本价 = 0m;

            DataGridView gridXh = this.advancedDataGridView4;
            if (gridXh != null && gridXh.Rows != null)
            {
                foreach (DataGridViewRow row in gridXh.Rows)
                {
                    if (row == null || row.IsNewRow) continue;

                    总数量 += GetCellDecimal(row, "数量");
                    总报出价 += GetCellDecimal(row, "报出价");
                    总成本价 += GetCellDecimal(row, "成本价");
                }
            }

            decimal 台数 = GetCellDecimal(tuhaoRow, "台数");

            decimal 箱柜数量 = 总数量;
            decimal 单价 = 总报出价;
            // Example: 箱号 rows with 报出价 900 and 300, 成本价 600 and 200, and 台数 2 give 单价 1200, 总价
            // 2400, 成本总价 1600 and 毛利 800. A blank or zero 台数 gives 总价 0.
            decimal 总价 = 单价 * 台数;
            decimal 成本总价 = 总成本价 * 台数;
            decimal 毛利 = 总价 - 成本总价;
            // With the numbers above, 毛利率 is 800/2400, about 0.333. It becomes 0 when 总价 is 0.
            decimal 毛利率 = (总价 == 0m) ? 0m : (毛利 / 总价);

            SetCell(tuhaoRow, "箱柜数量", 箱柜数量);
            SetCell(tuhaoRow, "单价", 单价);
            SetCell(tuhaoRow, "总价", 总价);
            SetCell(tuhaoRow, "成本总价", 成本总价);
            SetCell(tuhaoRow, "毛利", 毛利);
            SetCell(tuhaoRow, "毛利率", 毛利率);

            // Each 图号 recalculation ends by refreshing the project totals, so the project row
            // follows the latest 图号 change.
            RecalcProjectRowFromTuhao();
        }

        /// <summary>
        /// Sums 箱柜数量, 成本总价 and 总价 over all 图号 rows in advancedDataGridView9. The totals go into the
        /// row that FindProjectRowById returns for _currentProjectId. Nothing is written when no
        /// project is current or no row is returned.
        /// </summary>
        private void RecalcProjectRowFromTuhao()
        {
            if (string.IsNullOrWhiteSpace(_currentProjectId)) return;

            decimal 箱柜台数 = 0m;
            decimal 成本总价 = 0m;
            decimal 报出总价 = 0m;

            DataGridView gridTh = this.advancedDataGridView9;
            if (gridTh != null && gridTh.Rows != null)
            {
                foreach (DataGridViewRow row in gridTh.Rows)
                {
                    if (row == null || row.IsNewRow) continue;

                    箱柜台数 += GetCellDecimal(row, "箱柜数量");
                    成本总价 += GetCellDecimal(row, "成本总价");
                    报出总价 += GetCellDecimal(row, "总价");
                }
            }

            decimal 利润 = 报出总价 - 成本总价;
            // Here the rate is profit over cost, for example a quote of 120 on a cost of 100 gives
            // 0.2, as in the database path RecalcAllFromDatabase.
            decimal 利润率 = (成本总价 == 0m) ? 0m : (利润 / 成本总价);

            DataGridViewRow projectRow = FindProjectRowById(_currentProjectId);
            if (projectRow != null)
            {
                SetCell(projectRow, "箱柜台数", 箱柜台数);
                SetCell(projectRow, "成本总价", 成本总价);
                SetCell(projectRow, "报出总价", 报出总价);
                SetCell(projectRow, "利润", 利润);
                SetCell(projectRow, "利润率", 利润率);
            }
        }

        /// <summary>
        /// 重新加载数据后，从下往上重算所有层级
        /// </summary>
        private void RecalcAllAfterReload()
        {
            if (string.IsNullOrWhiteSpace(_currentProjectId)) return;

            // Both flags are raised so the CellValueChanged handlers return at once while SetCell
            // writes computed cells. The selection handlers also ignore any selection change this
            // causes.
            _isRecalculating = true;
            _isReloading = true;
            try
            {
                // 1. 先重算所有元件（底层）
                DataGridView gridYj = this.advancedDataGridView5;
                if (gridYj != null && gridYj.Rows != null)
                {
                    foreach (DataGridViewRow row in gridYj.Rows)
                    {
                        if (row == null || row.IsNewRow) continue;
                        // Every loaded 元件 row is recomputed before the 箱号 step, because
                        // RecalcXianghaoRowFromYuanjian reads their 采购价 and 报出价 cells.
                        RecalcYuanjianRow(row);
                    }
                }

                // 2. 重算当前箱号（中层）
                DataGridViewRow currentXh = GetFirstSelectedRow(this.advancedDataGridView4);
                if (currentXh != null)
                {
                    // Only the selected 箱号 is recomputed, because only its 元件 rows are loaded.
                    // Other 箱号 rows keep their stored values.
                    RecalcXianghaoRowFromYuanjian(currentXh);
                }

                // 3. 重算当前图号（上层）
                DataGridViewRow currentTh = GetFirstSelectedRow(this.advancedDataGridView9);
                if (currentTh != null)
                {
                    RecalcTuhaoRowFromXianghao(currentTh);
                }

                // 4. 保存所有计算结果到各表
                SaveYuanjianTableIfDirty();
                // Saving comes before the AcceptChanges calls below, which set every row's
                // RowState to Unchanged.
                SaveXianghaoTableIfDirty();
                SaveTuhaoTableIfDirty();

                // 5. 重置 Modified 状态
                if (_yuanjianTable != null) _yuanjianTable.AcceptChanges();
                if (_xianghaoTable != null) _xianghaoTable.AcceptChanges();
                if (_tuhaoTable != null) _tuhaoTable.AcceptChanges();
            }
            finally
            {
                _isRecalculating = false;
                // Stamping _lastRecalcTime starts the two-second window in which
                // Grid_DirtyStateChanged does not commit edits.
                _lastRecalcTime = DateTime.Now;
                _isReloading = false;
            }
        }

        /// <summary>
        /// 从数据库读取全部元件数据，按层级重算箱号、图号、项目总价，并写回数据库
        /// </summary>
        private void RecalcAllFromDatabase(string projectId)
        {
            // A blank projectId falls back to _currentProjectId. If that is blank too, or the
            // quote database file is missing, the method returns without computing anything or
            // showing a message.
            if (string.IsNullOrWhiteSpace(projectId))
                projectId = _currentProjectId;
            if (string.IsNullOrWhiteSpace(projectId)) return;

            string dbPath = GetQuoteDbPath(projectId);
            if (!File.Exists(dbPath)) return;

            try
            {
                // One connection serves every read and UPDATE. An exception outside the per-图号 and
                // per-箱号 handlers, such as one from opening the connection or reading the 图号 list,
                // ends the whole run with one warning and leaves the project totals unwritten.
                using (var conn = new SQLiteConnection(GetConnString(dbPath)))
                {
                    conn.Open();

                    // 1. 先读出全部图号行（防止在遍历时修改子表）
                    var tuhaoRows = new List<TuhaoCalcRow>();
                    string sqlThMeta = "SELECT rowid, 台数, 图号 FROM advancedDataGridView9Table ORDER BY rowid;";
                    using (var cmd = new SQLiteCommand(sqlThMeta, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            tuhaoRows.Add(new TuhaoCalcRow
                            {
                                RowId = reader.GetInt64(0),
                                TaiShu = ParseDecimal(reader.IsDBNull(1) ? "" : reader.GetValue(1)),
                                Tuhao = reader.IsDBNull(2) ? "" : reader.GetValue(2).ToString().Trim()
                            });
                        }
                    }

                    decimal projectBoxSum = 0m, projectCbSum = 0m, projectBcSum = 0m;

                    foreach (var th in tuhaoRows)
                    {
                        // 图号 rows with a blank 图号 keep their stored values and add nothing to the
                        // project sums.
                        if (string.IsNullOrWhiteSpace(th.Tuhao)) continue;

                        try
                        {
                            string xhTable = GetXianghaoTableByIndex(th.Tuhao, conn);
                            if (string.IsNullOrEmpty(xhTable))
                            {
                                // A drawing whose cabinet table cannot be found is reset: its
                                // money columns become NULL and 毛利率 becomes 0.
                                UpdateTuhaoCalc(conn, th.RowId, 0m, 0m, 0m, 0m, 0m, 0m);
                                continue;
                            }

                            // The name is quoted once here, and the quoted form is passed to
                            // UpdateXianghaoCalc, which puts it into the SQL as given.
                            string xhQuoted = "\"" + xhTable.Replace("\"", "\"\"") + "\"";
                            decimal tuBoxSum = 0m, tuBcSum = 0m, tuCbSum = 0m;

                            // 2. 读出箱号行
                            var xhRows = new List<XianghaoCalcRow>();
                            string sqlXh = "SELECT rowid, 数量, 箱号 FROM " + xhQuoted + " ORDER BY rowid;";
                            using (var cmd = new SQLiteCommand(sqlXh, conn))
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    xhRows.Add(new XianghaoCalcRow
                                    {
                                        RowId = reader.GetInt64(0),
                                        ShuLiang = ParseDecimal(reader.IsDBNull(1) ? "" : reader.GetValue(1)),
                                        Xianghao = reader.IsDBNull(2) ? "" : reader.GetValue(2).ToString()
                                    });
                                }
                            }

                            foreach (var xh in xhRows)
                            {
                                try
                                {
                                    // 数量 is added before anything that can throw. A 箱号 whose later
                                    // steps fail therefore still counts toward the 图号's 箱柜数量,
                                    // while its cost and quote are left out.
                                    tuBoxSum += xh.ShuLiang;

                                    // When no 元件 table is found, both sums stay 0. The 箱号 is then
                                    // written with NULL money columns and both rates as "0".
                                    string yjTable = GetYuanjianTableByIndex(th.Tuhao, xh.Xianghao, conn);
                                    decimal xhChengBenSum = 0m, xhBcSum = 0m;

                                    // 3. 元件（底层）
                                    if (!string.IsNullOrEmpty(yjTable))
                                    {
                                        string yjQuoted = "\"" + yjTable.Replace("\"", "\"\"") + "\"";
                                        string sqlYj = "SELECT rowid, 表价, 采购系数, 报出系数, 数量 FROM " + yjQuoted + " ORDER BY rowid;";
                                        using (var cmd = new SQLiteCommand(sqlYj, conn))
                                        using (var reader = cmd.ExecuteReader())
                                        {
                                            while (reader.Read())
                                            {
                                                long yjRowId = reader.GetInt64(0);
                                                decimal bj = ParseDecimal(reader.IsDBNull(1) ? "" : reader.GetValue(1));
                                                decimal cgxs = ParseDecimal(reader.IsDBNull(2) ? "" : reader.GetValue(2));
                                                decimal bcxsVal = ParseDecimal(reader.IsDBNull(3) ? "" : reader.GetValue(3));
                                                decimal sl = ParseDecimal(reader.IsDBNull(4) ? "" : reader.GetValue(4));

                                                // These are the same formulas as in
                                                // RecalcYuanjianRow. 报出单价 is 采购单价 times 报出系数, and
                                                // each total is its unit price times 数量.
                                                decimal cgdj = bj * cgxs;
                                                decimal yjCbj = cgdj * sl;
                                                decimal bcj = cgdj * bcxsVal;
                                                decimal yjBcj = bcj * sl;

                                                xhChengBenSum += yjCbj;
                                                xhBcSum += yjBcj;

                                                // UpdateYuanjianCalc stores zero results as NULL, so
                                                // an 元件 with a blank 表价 or 数量 ends up with empty
                                                // price cells.
                                                UpdateYuanjianCalc(conn, yjQuoted, yjRowId, cgdj, yjCbj, bcj, yjBcj);
                                            }
                                        }
                                    }

                                    // 4. 箱号（中层）
                                    decimal danTaiChengBen = xhChengBenSum;
                                    // Example: 元件 sums of 200 cost and 300 quote with 数量 3 give
                                    // 成本价 600, 报出价 900, 利润 300, 利润率 0.5 and 毛利率 about 0.333,
                                    // matching the grid path.
                                    decimal chengBenJia = danTaiChengBen * xh.ShuLiang;
                                    decimal danTaiBaoChu = xhBcSum;
                                    decimal baoChuJia = danTaiBaoChu * xh.ShuLiang;
                                    decimal liRun = baoChuJia - chengBenJia;
                                    decimal liRunLv = (chengBenJia == 0m) ? 0m : (liRun / chengBenJia);
                                    decimal maoLiLv = (baoChuJia == 0m) ? 0m : (liRun / baoChuJia);

                                    // Only the prices already multiplied by 数量 feed the 图号 sums,
                                    // so a 箱号 with 数量 0 adds no cost or quote.
                                    tuBcSum += baoChuJia;
                                    tuCbSum += chengBenJia;

                                    UpdateXianghaoCalc(conn, xhQuoted, xh.RowId,
                                        danTaiChengBen, chengBenJia, danTaiBaoChu, baoChuJia,
                                        liRun, liRunLv, maoLiLv);
                                }
                                catch (Exception ex)
                                {
                                    // 单个箱号读库失败时跳过，不影响其他箱号
                                    MessageBox.Show(this, "图号 " + th.Tuhao + " 箱号 " + xh.Xianghao + " 重算失败,其成本和报价未计入:\n" + ex.Message, "重算", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                            }

                            // 5. 图号（上层）
                            decimal boxSum = tuBoxSum;
                            decimal baoChuZongJia = tuBcSum;
                            // This holds the drawing total price (the quoted sum times 台数), and it
                            // is passed as 总价. The box count passed as 箱柜数量 is boxSum. For
                            // example, tuBcSum 1200 with TaiShu 3 gives 3600.
                            decimal zongJia = baoChuZongJia * th.TaiShu;
                            decimal chengBenZongJia = tuCbSum * th.TaiShu;
                            decimal maoLi = zongJia - chengBenZongJia;
                            decimal tuMaoLiLv = (zongJia == 0m) ? 0m : (maoLi / zongJia);

                            // The project sums take the 图号 money totals already multiplied by 台数,
                            // while boxSum is not multiplied. A 图号 with 台数 0 therefore adds its
                            // boxes but no money.
                            projectBoxSum += boxSum;
                            projectCbSum += chengBenZongJia;
                            projectBcSum += zongJia;

                            UpdateTuhaoCalc(conn, th.RowId,
                                boxSum, baoChuZongJia, zongJia, chengBenZongJia, maoLi, tuMaoLiLv);
                        }
                        catch (Exception ex)
                        {
                            // 单个图号读库失败时跳过，不影响其他图号
                            MessageBox.Show(this, "图号 " + th.Tuhao + " 重算失败,未计入项目总价:\n" + ex.Message, "重算", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }

                    // 6. 项目（顶层）
                    decimal projectLiRun = projectBcSum - projectCbSum;
                    // The project rate 利润率 is profit divided by the cost total, as in
                    // RecalcProjectRowFromTuhao, and it is 0 when there is no cost.
                    decimal projectLiRunLv = (projectCbSum == 0m) ? 0m : (projectLiRun / projectCbSum);

                    // The totals go to the separate projects database through
                    // UpdateProjectQuoteTotalsById. That method catches its own errors, so a
                    // failure there shows its own warning rather than the one below.
                    UpdateProjectQuoteTotalsById(projectId, projectBoxSum, projectCbSum, projectBcSum, projectLiRun, projectLiRunLv);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "重算失败:\n" + ex.Message, "重算", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Writes the four derived prices of one 元件 row, selected by rowid. yjQuoted must already
        /// be a quoted identifier, since it is concatenated into the SQL as given. Any value equal
        /// to 0 is stored as NULL.
        /// </summary>
        private static void UpdateYuanjianCalc(SQLiteConnection conn, string yjQuoted, long rowId,
            decimal caiGouDanJia, decimal caiGouJia, decimal baoChuDanJia, decimal baoChuJia)
        {
            string sqlYj = "UPDATE " + yjQuoted + " SET 采购单价=@a, 采购价=@b, 报出单价=@c, 报出价=@d WHERE rowid=@rid;";
            using (var cmd = new SQLiteCommand(sqlYj, conn))
            {
                cmd.Parameters.AddWithValue("@a", caiGouDanJia == 0m ? (object)DBNull.Value : caiGouDanJia);
                cmd.Parameters.AddWithValue("@b", caiGouJia == 0m ? (object)DBNull.Value : caiGouJia);
                cmd.Parameters.AddWithValue("@c", baoChuDanJia == 0m ? (object)DBNull.Value : baoChuDanJia);
                cmd.Parameters.AddWithValue("@d", baoChuJia == 0m ? (object)DBNull.Value : baoChuJia);
                cmd.Parameters.AddWithValue("@rid", rowId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The five money columns follow the same rule that 0 is stored as NULL. 利润率 and 毛利率 are
        /// bound as the text from decimal.ToString(), which follows the current culture, so a zero
        /// rate is stored as "0" and never as NULL.
        /// </summary>
        private static void UpdateXianghaoCalc(SQLiteConnection conn, string xhQuoted, long rowId,
            decimal danTaiChengBen, decimal chengBenJia, decimal danTaiBaoChu, decimal baoChuJia,
            decimal liRun, decimal liRunLv, decimal maoLiLv)
        {
            string sqlXh = "UPDATE " + xhQuoted + " SET 单台成本=@a, 成本价=@b, 单台报出=@c, 报出价=@d, 利润=@e, 利润率=@f, 毛利率=@g WHERE rowid=@rid;";
            using (var cmd = new SQLiteCommand(sqlXh, conn))
            {
                cmd.Parameters.AddWithValue("@a", danTaiChengBen == 0m ? (object)DBNull.Value : danTaiChengBen);
                cmd.Parameters.AddWithValue("@b", chengBenJia == 0m ? (object)DBNull.Value : chengBenJia);
                cmd.Parameters.AddWithValue("@c", danTaiBaoChu == 0m ? (object)DBNull.Value : danTaiBaoChu);
                cmd.Parameters.AddWithValue("@d", baoChuJia == 0m ? (object)DBNull.Value : baoChuJia);
                cmd.Parameters.AddWithValue("@e", liRun == 0m ? (object)DBNull.Value : liRun);
                cmd.Parameters.AddWithValue("@f", liRunLv.ToString());
                cmd.Parameters.AddWithValue("@g", maoLiLv.ToString());
                cmd.Parameters.AddWithValue("@rid", rowId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes one row of advancedDataGridView9Table, selected by rowid. The box count and money
        /// values are stored as NULL when 0, and 毛利率 is stored as text. RecalcAllFromDatabase also
        /// calls it with all zeros to blank a 图号 whose 箱号 table cannot be found.
        /// </summary>
        private static void UpdateTuhaoCalc(SQLiteConnection conn, long rowId,
            decimal xiangGuiShuLiang, decimal danJia, decimal zongJia,
            decimal chengBenZongJia, decimal maoLi, decimal maoLiLv)
        {
            string sqlTh = "UPDATE advancedDataGridView9Table SET 箱柜数量=@a, 单价=@b, 总价=@c, 成本总价=@d, 毛利=@e, 毛利率=@f WHERE rowid=@rid;";
            using (var cmd = new SQLiteCommand(sqlTh, conn))
            {
                cmd.Parameters.AddWithValue("@a", xiangGuiShuLiang == 0m ? (object)DBNull.Value : xiangGuiShuLiang);
                cmd.Parameters.AddWithValue("@b", danJia == 0m ? (object)DBNull.Value : danJia);
                cmd.Parameters.AddWithValue("@c", zongJia == 0m ? (object)DBNull.Value : zongJia);
                cmd.Parameters.AddWithValue("@d", chengBenZongJia == 0m ? (object)DBNull.Value : chengBenZongJia);
                cmd.Parameters.AddWithValue("@e", maoLi == 0m ? (object)DBNull.Value : maoLi);
                cmd.Parameters.AddWithValue("@f", maoLiLv.ToString());
                cmd.Parameters.AddWithValue("@rid", rowId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Updates the advancedDataGridView6Table row whose 项目编号 equals projectId. If no row
        /// matches, nothing changes and no message appears. A blank id or a missing database file
        /// returns silently.
        /// </summary>
        private void UpdateProjectQuoteTotalsById(string projectId, decimal xiangGuiTaiShu, decimal chengBenZongJia, decimal baoChuZongJia, decimal liRun, decimal liRunLv)
        {
            if (string.IsNullOrWhiteSpace(projectId)) return;

            string projectDbPath = GetDbFullPath(ProjectsDbPath);
            if (!File.Exists(projectDbPath)) return;

            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(GetConnString(projectDbPath)))
                {
                    conn.Open();

                    string sql = @"
UPDATE advancedDataGridView6Table
SET 箱柜台数 = @xgts,
    成本总价 = @cbzj,
    报出总价 = @bczj,
    利润 = @lr,
    利润率 = @lrl
WHERE 项目编号 = @id;";

                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@xgts", xiangGuiTaiShu == 0m ? (object)DBNull.Value : xiangGuiTaiShu);
                        cmd.Parameters.AddWithValue("@cbzj", chengBenZongJia == 0m ? (object)DBNull.Value : chengBenZongJia);
                        cmd.Parameters.AddWithValue("@bczj", baoChuZongJia == 0m ? (object)DBNull.Value : baoChuZongJia);
                        cmd.Parameters.AddWithValue("@lr", liRun == 0m ? (object)DBNull.Value : liRun);
                        // 利润率 is bound as text like the other rates, while zero money totals
                        // become NULL.
                        cmd.Parameters.AddWithValue("@lrl", liRunLv.ToString());
                        cmd.Parameters.AddWithValue("@id", projectId);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "项目总价写入失败:\n" + ex.Message, "重算", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Commits a dirty cell as soon as it changes, so the CellValueChanged handlers run without
        /// waiting for the user to leave the cell.
        /// </summary>
        private void Grid_DirtyStateChanged(object sender, EventArgs e)
        {
            if (_isRecalculating || _isReloading) return;

            // 重算后2秒内不提交编辑
            if ((DateTime.Now - _lastRecalcTime).TotalMilliseconds < 2000)
                return;

            var grid = sender as DataGridView;
            if (grid != null && grid.IsCurrentCellDirty)
            {
                grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        /// <summary>
        /// Runs after a 元件 cell changes. It recomputes the edited row, then the selected 箱号 from
        /// all loaded 元件, then the selected 图号 and the project row.
        /// </summary>
        private void Yuanjian_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (_isRecalculating || _isReloading) return;
            if (e.RowIndex < 0) return;
            Smart.CustomComponents.EnhancedDataGridView yjGrid = this.advancedDataGridView5;
            if (yjGrid == null || e.RowIndex >= yjGrid.Rows.Count) return;

            DataGridViewRow row = yjGrid.Rows[e.RowIndex];
            if (row == null || row.IsNewRow) return;

            // Raising _isRecalculating stops this handler and the other CellValueChanged handlers
            // from running again while SetCell writes derived cells, which would otherwise
            // recurse.
            _isRecalculating = true;
            try
            {
                RecalcYuanjianRow(row);
                // 只更新当前箱号，不触发其他行
                DataGridViewRow currentXh = GetFirstSelectedRow(this.advancedDataGridView4);
                // If no 箱号 row is selected, the 图号 and project rows are not touched either,
                // because the 图号 step is nested inside this check.
                if (currentXh != null)
                {
                    RecalcXianghaoRowFromYuanjian(currentXh);
                    DataGridViewRow currentTh = GetFirstSelectedRow(this.advancedDataGridView9);
                    if (currentTh != null)
                        RecalcTuhaoRowFromXianghao(currentTh);
                }
            }
            finally
            {
                _isRecalculating = false;
                _lastRecalcTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Recomputes one 箱号 row from its own 单台成本, 单台报出 and 数量, without reading the 元件 grid. It
        /// then refreshes the selected 图号 and the project row.
        /// </summary>
        private void Xianghao_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (_isRecalculating || _isReloading) return;
            if (e.RowIndex < 0) return;

            Smart.CustomComponents.EnhancedDataGridView xhGrid = this.advancedDataGridView4;
            if (xhGrid == null || e.RowIndex >= xhGrid.Rows.Count) return;

            DataGridViewRow row = xhGrid.Rows[e.RowIndex];
            if (row == null || row.IsNewRow) return;

            _isRecalculating = true;
            try
            {
                // 不从元件重算箱号：箱号按本行数量和单台价重算，再更新图号
                decimal 数量 = GetCellDecimal(row, "数量");
                // Example: 单台成本 200, 单台报出 300 and 数量 4 give 成本价 800 and 报出价 1200. The next lines
                // then write 利润 400, 利润率 0.5 and 毛利率 about 0.333.
                decimal 成本价 = GetCellDecimal(row, "单台成本") * 数量, 报出价 = GetCellDecimal(row, "单台报出") * 数量;
                SetCell(row, "成本价", 成本价);
                SetCell(row, "报出价", 报出价);
                SetCell(row, "利润", 报出价 - 成本价);
                SetCell(row, "利润率", (成本价 == 0m) ? 0m : ((报出价 - 成本价) / 成本价));
                SetCell(row, "毛利率", (报出价 == 0m) ? 0m : ((报出价 - 成本价) / 报出价));
                // The edited row need not be the selected one. Either way, the 图号 step sums every
                // row in advancedDataGridView4.
                DataGridViewRow currentTh = GetFirstSelectedRow(this.advancedDataGridView9);
                if (currentTh != null)
                    RecalcTuhaoRowFromXianghao(currentTh);
            }
            finally
            {
                _isRecalculating = false;
                _lastRecalcTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Recalculates the edited 图号 row and the project row, but only when the changed column is
        /// 台数.
        /// </summary>
        private void Tuhao_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (_isRecalculating || _isReloading) return;
            if (e.RowIndex < 0) return;

            Smart.CustomComponents.EnhancedDataGridView thGrid = this.advancedDataGridView9;
            if (thGrid == null || e.RowIndex >= thGrid.Rows.Count) return;

            DataGridViewRow row = thGrid.Rows[e.RowIndex];
            if (row == null || row.IsNewRow) return;

            // 只对"台数"生效
            DataGridViewColumn col = e.ColumnIndex >= 0 ? thGrid.Columns[e.ColumnIndex] : null;
            // The column key is its DataPropertyName, or its HeaderText when no property is bound.
            // A negative column index gives an empty key, which never matches.
            string propName = (col == null) ? "" : (!string.IsNullOrEmpty(col.DataPropertyName) ? col.DataPropertyName : col.HeaderText);
            if (propName != "台数") return;

            _isRecalculating = true;
            try
            {
                RecalcTuhaoRowFromXianghao(row);
            }
            finally
            {
                _isRecalculating = false;
                _lastRecalcTime = DateTime.Now;
            }
        }

        /// <summary>
        /// When an edit ends in a column listed in s_公式列集合, replaces the typed text with its double
        /// value, so the cell holds a double rather than a string.
        /// </summary>
        private void Grid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            DataGridView grid = sender as DataGridView;
            if (grid == null) return;
            if (e.ColumnIndex < 0 || e.ColumnIndex >= grid.Columns.Count) return;

            string propName = grid.Columns[e.ColumnIndex].DataPropertyName;
            string headerText = grid.Columns[e.ColumnIndex].HeaderText;
            // The lookup key uses the same rule as in Tuhao_CellValueChanged: DataPropertyName
            // first, with HeaderText as the fallback.
            string key = !string.IsNullOrEmpty(propName) ? propName : headerText;

            if (!s_公式列集合.Contains(key)) return;

            if (e.RowIndex < 0 || e.RowIndex >= grid.Rows.Count) return;
            var cellVal = grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value;
            // Values that are null, already double, blank or not parsable are left unchanged.
            // double.TryParse uses the current culture, so "12.5" becomes 12.5 where the dot is
            // the decimal separator.
            if (cellVal == null || cellVal is double) return;

            string s = cellVal.ToString().Trim();
            if (string.IsNullOrEmpty(s)) return;

            double dCell;
            if (double.TryParse(s, out dCell))
                grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = dCell;
        }

        /// <summary>
        /// Reloads the 箱号 grid when the selected 图号 changes. It does nothing during a reload or
        /// while more than one cell is selected, so dragging out a multi-cell selection triggers no
        /// loads.
        /// </summary>
        private void advancedDataGridView9_SelectionChanged(object sender, EventArgs e)
        {
            if (_isReloading) return;
            if (this.advancedDataGridView9 != null &&
                this.advancedDataGridView9.SelectedCells.Count > 1)
                return;

            DataGridViewRow row = GetFirstSelectedRow(this.advancedDataGridView9);
            if (row == null) return;

            string newTuhao = GetCellValueAsString(row, "图号");
            // Comparing with _currentTuhao avoids a reload when the event fires again for the same
            // 图号.
            if (newTuhao == _currentTuhao) return; // 未真正切换，不重载

            _currentTuhao = newTuhao;
            // _currentTuhao is set before the reload, and advancedDataGridView4_SelectionChanged
            // reads it when it loads 元件 rows.
            ReloadXianghaoByTuhao(_currentProjectId, _currentTuhao);
        }

        /// <summary>
        /// Does the same for the 箱号 grid. It loads the 元件 rows of the selected 箱号 under
        /// _currentTuhao, only when the 箱号 value actually changes.
        /// </summary>
        private void advancedDataGridView4_SelectionChanged(object sender, EventArgs e)
        {
            if (_isReloading) return;
            if (this.advancedDataGridView4 != null &&
                this.advancedDataGridView4.SelectedCells.Count > 1)
                return;

            DataGridViewRow row = GetFirstSelectedRow(this.advancedDataGridView4);
            if (row == null) return;

            string newXianghao = GetCellValueAsString(row, "箱号");
            if (newXianghao == _currentXianghao) return; // 未真正切换，不重载

            _currentXianghao = newXianghao;
            ReloadYuanjianByXianghao(_currentProjectId, _currentTuhao, _currentXianghao);
        }

        private void advancedDataGridView5_SelectionChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// On a cell click, reads 框Handle from the row's bound DataRowView and passes the trimmed
        /// value to ZoomToFrameHandle. Rows not bound to a DataRowView, tables without that column,
        /// and blank values lead to no zoom.
        /// </summary>
        private void Grid_CellClick_Zoom(object sender, DataGridViewCellEventArgs e)
        {
            if (_isReloading) return;
            if (e.RowIndex < 0) return;
            DataGridView grid = sender as DataGridView;
            if (grid == null) return;

            DataGridViewRow row = grid.Rows[e.RowIndex];
            if (row == null || row.IsNewRow) return;


            // 从绑定的数据行读取「框Handle」
            string handle = "";
            System.Data.DataRowView drv = row.DataBoundItem as System.Data.DataRowView;
            if (drv != null && drv.Row != null && drv.Row.Table.Columns.Contains("框Handle"))
            {
                object v = drv.Row["框Handle"];
                if (v != null && v != DBNull.Value)
                    handle = v.ToString().Trim();
            }

            if (!string.IsNullOrWhiteSpace(handle))
            {
                ZoomToFrameHandle(handle);
            }
        }
    }
}
